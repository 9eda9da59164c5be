namespace Modes.DataAccess
{
    /// <summary>
    /// Состояние объекта конфигурации, переданного на сохранение (шлюз, подключение); имена одного состояния - одно значение
    /// </summary>
    public enum DBObjectState
    {
        /// <summary>
        /// Default value, so an uninitialised state field reads as none rather than New.
        /// </summary>
        none = 0,
        New = 1,
        modify = 2,
        delete = 3
    }

    /// <summary>
    /// Внешний модуль (MODES_Modules.name: autofill, calc, check)
    /// </summary>
    public enum ModesModule
    {
        /// <summary>
        /// Member names differ from MODES_Modules.name (autofill, calc, check), so ToString() does
        /// not give the stored name.
        /// </summary>
        AutoFill = 0,
        Calculator = 1,
        Check = 2
    }

    /// <summary>
    /// Имена таблиц НСИ в событиях об обновлении (MEventNSIInfo.Tables)
    /// </summary>
    public static class SqlTables
    {
        /// <summary>
        /// Each value equals its constant's name and must match the table name exactly as it
        /// appears in MEventNSIInfo.Tables.
        /// </summary>
        public const string MODES_GateWay = "MODES_GateWay";
        public const string MODES_Schedule = "MODES_Schedule";
        public const string MODES_ValueTypes = "MODES_ValueTypes";
        public const string MODES_EnumValues = "MODES_EnumValues";
        public const string MODES_ObjectTypes = "MODES_ObjectTypes";
        public const string MODES_ObjectTypes_Params = "MODES_ObjectTypes_Params";
        public const string MODES_Params = "MODES_Params";
        public const string MODES_ObjectTypesParams_Area = "MODES_ObjectTypesParams_Area";
        public const string MODES_ConstVal = "MODES_ConstVal";
        public const string MODES_Objects = "MODES_Objects";
        public const string MODES_Modules = "MODES_Modules";
    }
}
