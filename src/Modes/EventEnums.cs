namespace Modes
{
    /// <summary>
    /// Вид обновлённой НСИ в событии MEventNSIInfo (хранится числом в параметре NsiType)
    /// </summary>
    public enum NSIType
    {
        /// <summary>
        /// Stored as a number in NsiType, so renumbering breaks events that are already stored or
        /// sent.
        /// </summary>
        GateWays = 0,
        GateConnect = 1,
        IEC = 2,
        /// <summary>
        /// Слои планирования (MODES_Layers)
        /// </summary>
        Layers = 3,
        Schedule = 4,
        Equipments = 5,
        Modules = 6,
        /// <summary>
        /// Метаданные
        /// </summary>
        NSI = 7,
        /// <summary>
        /// Вся НСИ (очистка кэшей после синхронизации)
        /// </summary>
        НСИOID = 8
    }

    /// <summary>
    /// Система-получатель экспорта в событии MEventExport (хранится числом в параметре TargetSystem)
    /// </summary>
    public enum ExportSystem
    {
    }

    /// <summary>
    /// Вид экспортированных данных в событии MEventExport (хранится числом в параметре DataType)
    /// </summary>
    public enum ExportDataType
    {
    }
}
