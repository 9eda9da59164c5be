using System;

namespace Modes.DataAccess
{
    /// <summary>
    /// Внешние модули (проверка, расчёт, автозаполнение) по датам действия
    /// </summary>
    public interface IManagerModules
    {
        ModulesDataSet GetAllPeriods();
        ModulesDataSet GetModuleByDate(DateTime dt, string name);
    }
}
