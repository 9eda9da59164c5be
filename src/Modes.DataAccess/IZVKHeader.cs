using System;

namespace Modes.DataAccess
{
    /// <summary>
    /// Заголовок заявки (ZVK): номер и интервал ремонта в системном времени
    /// </summary>
    public interface IZVKHeader
    {
        DateTime DtFrom { get; }
        DateTime DtTo { get; }
        int SelfNumber { get; }
    }
}
