using System;
using Modes.Common;
using Modes.DataAccess;

namespace Modes.OriginalsArchive
{
    /// <summary>
    /// Архив оригиналов обмена со шлюзом СО и абонентами: документ и ответ шлюза (UTF-16, GZip) с видом, сутками, шлюзом,
    /// автором и номером документа у автора
    /// </summary>
    public abstract class ManagerOriginalsArchive
    {
        /// <summary>
        /// Последний сохранённый документ вида type на сутки dtTarget, полученный в dt (null - нет)
        /// </summary>
        public abstract byte[] GetMaketOriginal(DateTime dtTarget, OriginalStorageType type, DateTime dt);

        /// <summary>
        /// Документ id абонента author уже в архиве
        /// </summary>
        public abstract bool OriginalContains(Guid author, int id);

        public abstract ResultOperation SaveOriginal(DateTime dtTarget, OriginalStorageType type, int idGate, DateTime dt, byte[] data, byte[] soResponse, Guid? author, int? id);
    }
}
