/*
 * Builds a typed DataSet for repair requests. The constructor creates seven tables: request
 * bodies, an equipment map, an attribute-to-parameter map and four dictionaries. The four
 * dictionaries share one table class and are told apart only by the name passed in. Typed
 * properties hand the tables back by that name. Each nested table class defines its columns in its
 * constructor and overrides CreateInstance, NewRowFromBuilder and GetRowType, so Clone and NewRow
 * yield the matching typed classes. Row properties reach every column by its name string, so a
 * column name must be spelled alike in the table constructor and the row class.
 */
using System;
using System.Data;

namespace Modes.DataAccess.DataSets
{
    /// <summary>
    /// Типизированный набор заявок на ремонт: заявки (MODES_zvkBody), связь оборудования ПК Заявки с оборудованием
    /// Системы (MODES_zvkObjectsMap), соответствие атрибутов заявки характеристикам (MODES_zvkParamsMap) и справочники
    /// категорий, состояний заявки, состояний работ и видов ремонта (одна форма таблицы: id, Ident, Description)
    /// </summary>
    [Serializable]
    public partial class ZVKDataSet : DataSet
    {
        public ZVKDataSet()
        {
            // DataSetName becomes the root element name when the set is written as XML, so
            // changing it changes the XML form of saved data.
            DataSetName = "ZVKDataSet";
            Tables.Add(new MODES_zvkBodyDataTable());
            Tables.Add(new MODES_zvkObjectsMapDataTable());
            Tables.Add(new MODES_zvkParamsMapDataTable());
            // Each dictionary table gets its name here. Table names in a DataSet must be unique,
            // so reusing one of these names for another table throws DuplicateNameException. The
            // properties below look the tables up by exactly these strings.
            Tables.Add(new MODES_zvkDictionaryDataTable("MODES_zvkCategory"));
            Tables.Add(new MODES_zvkDictionaryDataTable("MODES_zvkUserState"));
            Tables.Add(new MODES_zvkDictionaryDataTable("MODES_zvkWorkState"));
            Tables.Add(new MODES_zvkDictionaryDataTable("MODES_zvkRepairType"));
        }

        public MODES_zvkBodyDataTable MODES_zvkBody
        {
            // Looks the table up by name and casts it. If the table was removed, the indexer
            // yields null and so does this property. If a plain DataTable with the same name
            // replaced it, the cast would throw InvalidCastException.
            get { return (MODES_zvkBodyDataTable)Tables["MODES_zvkBody"]; }
        }

        public MODES_zvkObjectsMapDataTable MODES_zvkObjectsMap
        {
            get { return (MODES_zvkObjectsMapDataTable)Tables["MODES_zvkObjectsMap"]; }
        }

        public MODES_zvkParamsMapDataTable MODES_zvkParamsMap
        {
            get { return (MODES_zvkParamsMapDataTable)Tables["MODES_zvkParamsMap"]; }
        }

        public MODES_zvkDictionaryDataTable MODES_zvkCategory
        {
            // All four dictionary properties return the same class, so only the name string
            // decides which dictionary comes back. It has to match the name given in the
            // constructor.
            get { return (MODES_zvkDictionaryDataTable)Tables["MODES_zvkCategory"]; }
        }

        public MODES_zvkDictionaryDataTable MODES_zvkUserState
        {
            get { return (MODES_zvkDictionaryDataTable)Tables["MODES_zvkUserState"]; }
        }

        public MODES_zvkDictionaryDataTable MODES_zvkWorkState
        {
            get { return (MODES_zvkDictionaryDataTable)Tables["MODES_zvkWorkState"]; }
        }

        public MODES_zvkDictionaryDataTable MODES_zvkRepairType
        {
            get { return (MODES_zvkDictionaryDataTable)Tables["MODES_zvkRepairType"]; }
        }

        /// <summary>
        /// Request body table, one row per request. No DataRelation is added to the dictionary
        /// tables, so the codes in RepairType, UserState, WorkState and zvkCategory are not checked
        /// against them.
        /// </summary>
        public class MODES_zvkBodyDataTable : TypedTableBase<MODES_zvkBodyRow>
        {
            public MODES_zvkBodyDataTable()
            {
                TableName = "MODES_zvkBody";
                // The ID column is kept in a local so it can become the primary key once all
                // columns exist.
                DataColumn id = Columns.Add("ID", typeof(int));
                Columns.Add("idInnerEquipment", typeof(int));
                Columns.Add("modelType", typeof(int));
                Columns.Add("deviceId", typeof(int));
                Columns.Add("RepairType", typeof(int));
                Columns.Add("writeDate", typeof(DateTime));
                Columns.Add("SelfNumber", typeof(int));
                Columns.Add("AlienNumber", typeof(int));
                Columns.Add("UserState", typeof(int));
                Columns.Add("WorkState", typeof(int));
                Columns.Add("DeviceState", typeof(string));
                Columns.Add("CreateDate", typeof(DateTime));
                Columns.Add("PlanDateBegin", typeof(DateTime));
                Columns.Add("PlanDateEnd", typeof(DateTime));
                Columns.Add("NeedRepairDateBegin", typeof(DateTime));
                Columns.Add("NeedRepairDateEnd", typeof(DateTime));
                Columns.Add("PermitRepairDateBegin", typeof(DateTime));
                Columns.Add("PermitRepairDateEnd", typeof(DateTime));
                Columns.Add("FactRepairDateBegin", typeof(DateTime));
                Columns.Add("FactRepairDateEnd", typeof(DateTime));
                Columns.Add("EnterpriseName", typeof(string));
                Columns.Add("zvkCategory", typeof(int));
                Columns.Add("CondConstruction", typeof(string));
                Columns.Add("DeviceTypeId", typeof(int));
                Columns.Add("ContentWorks", typeof(string));
                Columns.Add("SecureInstructions", typeof(string));
                Columns.Add("RelayInstructions", typeof(string));
                Columns.Add("OperationalInstructions", typeof(string));
                Columns.Add("RemainInWork", typeof(string));
                Columns.Add("DerivedFromWork", typeof(string));
                Columns.Add("Power", typeof(double));
                Columns.Add("PowerDown", typeof(double));
                Columns.Add("GTPGValues", typeof(string));
                // Making ID the key makes it unique and refuses DBNull. Adding a second row with
                // ID 5 throws ConstraintException, and Rows.Find(5) locates the row by its ID.
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// The index is the position in Rows, not the ID. With rows of ID 40 and 12 added in
            /// that order, this[1] returns the row whose ID is 12.
            /// </summary>
            public MODES_zvkBodyRow this[int index]
            {
                get { return (MODES_zvkBodyRow)Rows[index]; }
            }

            /// <summary>
            /// Returns a detached row carrying this table's columns. The table has no add helper,
            /// so the caller puts the row in with Rows.Add, which is where the ID key is checked.
            /// </summary>
            public MODES_zvkBodyRow NewMODES_zvkBodyRow()
            {
                return (MODES_zvkBodyRow)NewRow();
            }

            /// <summary>
            /// Clone and Copy call this, so a cloned table is again of this class and the typed
            /// casts keep working.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_zvkBodyDataTable();
            }

            /// <summary>
            /// NewRow calls this, which is why the casts in NewMODES_zvkBodyRow and in the indexer
            /// succeed.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_zvkBodyRow(builder);
            }

            /// <summary>
            /// Tells the base table which row type to use when it builds arrays of rows.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(MODES_zvkBodyRow);
            }
        }

        /// <summary>
        /// The constructor is internal and needs a builder from the table, so rows are made only
        /// through the table.
        /// </summary>
        public class MODES_zvkBodyRow : DataRow
        {
            internal MODES_zvkBodyRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Each getter casts the stored object directly, so reading a column that holds DBNull
            /// throws InvalidCastException. For columns that have an Is…Null method below, call it
            /// first.
            /// </summary>
            public int ID { get { return (int)this["ID"]; } set { this["ID"] = value; } }
            public int idInnerEquipment { get { return (int)this["idInnerEquipment"]; } set { this["idInnerEquipment"] = value; } }
            public int modelType { get { return (int)this["modelType"]; } set { this["modelType"] = value; } }
            public int deviceId { get { return (int)this["deviceId"]; } set { this["deviceId"] = value; } }
            public int RepairType { get { return (int)this["RepairType"]; } set { this["RepairType"] = value; } }
            public DateTime writeDate { get { return (DateTime)this["writeDate"]; } set { this["writeDate"] = value; } }
            public int SelfNumber { get { return (int)this["SelfNumber"]; } set { this["SelfNumber"] = value; } }
            public int AlienNumber { get { return (int)this["AlienNumber"]; } set { this["AlienNumber"] = value; } }
            public int UserState { get { return (int)this["UserState"]; } set { this["UserState"] = value; } }
            public int WorkState { get { return (int)this["WorkState"]; } set { this["WorkState"] = value; } }
            public string DeviceState { get { return (string)this["DeviceState"]; } set { this["DeviceState"] = value; } }
            public DateTime CreateDate { get { return (DateTime)this["CreateDate"]; } set { this["CreateDate"] = value; } }
            public DateTime PlanDateBegin { get { return (DateTime)this["PlanDateBegin"]; } set { this["PlanDateBegin"] = value; } }
            public DateTime PlanDateEnd { get { return (DateTime)this["PlanDateEnd"]; } set { this["PlanDateEnd"] = value; } }
            public DateTime NeedRepairDateBegin { get { return (DateTime)this["NeedRepairDateBegin"]; } set { this["NeedRepairDateBegin"] = value; } }
            public DateTime NeedRepairDateEnd { get { return (DateTime)this["NeedRepairDateEnd"]; } set { this["NeedRepairDateEnd"] = value; } }
            public DateTime PermitRepairDateBegin { get { return (DateTime)this["PermitRepairDateBegin"]; } set { this["PermitRepairDateBegin"] = value; } }
            public DateTime PermitRepairDateEnd { get { return (DateTime)this["PermitRepairDateEnd"]; } set { this["PermitRepairDateEnd"] = value; } }
            public DateTime FactRepairDateBegin { get { return (DateTime)this["FactRepairDateBegin"]; } set { this["FactRepairDateBegin"] = value; } }
            public DateTime FactRepairDateEnd { get { return (DateTime)this["FactRepairDateEnd"]; } set { this["FactRepairDateEnd"] = value; } }
            public string EnterpriseName { get { return (string)this["EnterpriseName"]; } set { this["EnterpriseName"] = value; } }
            public int zvkCategory { get { return (int)this["zvkCategory"]; } set { this["zvkCategory"] = value; } }
            public string CondConstruction { get { return (string)this["CondConstruction"]; } set { this["CondConstruction"] = value; } }
            public int DeviceTypeId { get { return (int)this["DeviceTypeId"]; } set { this["DeviceTypeId"] = value; } }
            public string ContentWorks { get { return (string)this["ContentWorks"]; } set { this["ContentWorks"] = value; } }
            public string SecureInstructions { get { return (string)this["SecureInstructions"]; } set { this["SecureInstructions"] = value; } }
            public string RelayInstructions { get { return (string)this["RelayInstructions"]; } set { this["RelayInstructions"] = value; } }
            public string OperationalInstructions { get { return (string)this["OperationalInstructions"]; } set { this["OperationalInstructions"] = value; } }
            public string RemainInWork { get { return (string)this["RemainInWork"]; } set { this["RemainInWork"] = value; } }
            public string DerivedFromWork { get { return (string)this["DerivedFromWork"]; } set { this["DerivedFromWork"] = value; } }
            public double Power { get { return (double)this["Power"]; } set { this["Power"] = value; } }
            public double PowerDown { get { return (double)this["PowerDown"]; } set { this["PowerDown"] = value; } }
            public string GTPGValues { get { return (string)this["GTPGValues"]; } set { this["GTPGValues"] = value; } }

            /// <summary>
            /// These checks cover only some columns. ID, the int code columns, writeDate and
            /// CreateDate have no such method here, and reading any of them while it holds DBNull
            /// throws the same way.
            /// </summary>
            public bool IsDeviceStateNull() { return IsNull("DeviceState"); }
            public bool IsPlanDateBeginNull() { return IsNull("PlanDateBegin"); }
            public bool IsPlanDateEndNull() { return IsNull("PlanDateEnd"); }
            public bool IsNeedRepairDateBeginNull() { return IsNull("NeedRepairDateBegin"); }
            public bool IsNeedRepairDateEndNull() { return IsNull("NeedRepairDateEnd"); }
            public bool IsPermitRepairDateBeginNull() { return IsNull("PermitRepairDateBegin"); }
            public bool IsPermitRepairDateEndNull() { return IsNull("PermitRepairDateEnd"); }
            public bool IsFactRepairDateBeginNull() { return IsNull("FactRepairDateBegin"); }
            public bool IsFactRepairDateEndNull() { return IsNull("FactRepairDateEnd"); }
            public bool IsEnterpriseNameNull() { return IsNull("EnterpriseName"); }
            public bool IsCondConstructionNull() { return IsNull("CondConstruction"); }
            public bool IsContentWorksNull() { return IsNull("ContentWorks"); }
            public bool IsSecureInstructionsNull() { return IsNull("SecureInstructions"); }
            public bool IsRelayInstructionsNull() { return IsNull("RelayInstructions"); }
            public bool IsOperationalInstructionsNull() { return IsNull("OperationalInstructions"); }
            public bool IsRemainInWorkNull() { return IsNull("RemainInWork"); }
            public bool IsDerivedFromWorkNull() { return IsNull("DerivedFromWork"); }
            public bool IsPowerNull() { return IsNull("Power"); }
            public bool IsPowerDownNull() { return IsNull("PowerDown"); }
            public bool IsGTPGValuesNull() { return IsNull("GTPGValues"); }
        }

        /// <summary>
        /// Equipment map table. No primary key is set, so duplicate id values are accepted and
        /// Rows.Find throws MissingPrimaryKeyException.
        /// </summary>
        public class MODES_zvkObjectsMapDataTable : TypedTableBase<MODES_zvkObjectsMapRow>
        {
            public MODES_zvkObjectsMapDataTable()
            {
                TableName = "MODES_zvkObjectsMap";
                Columns.Add("id", typeof(int));
                Columns.Add("deviceId", typeof(int));
                Columns.Add("Ident", typeof(string));
                Columns.Add("idInnerEquipment", typeof(int));
                Columns.Add("modelType", typeof(int));
            }

            public MODES_zvkObjectsMapRow NewMODES_zvkObjectsMapRow()
            {
                return (MODES_zvkObjectsMapRow)NewRow();
            }

            /// <summary>
            /// Adds a row made by NewMODES_zvkObjectsMapRow. A row that already belongs to a table
            /// makes Rows.Add throw ArgumentException.
            /// </summary>
            public void AddMODES_zvkObjectsMapRow(MODES_zvkObjectsMapRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_zvkObjectsMapDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_zvkObjectsMapRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_zvkObjectsMapRow);
            }
        }

        /// <summary>
        /// Связь оборудования; id новой строки назначает база данных
        /// </summary>
        public class MODES_zvkObjectsMapRow : DataRow
        {
            internal MODES_zvkObjectsMapRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Until the database assigns it, a new row's id is DBNull and this getter throws
            /// InvalidCastException.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int deviceId { get { return (int)this["deviceId"]; } set { this["deviceId"] = value; } }
            public string Ident { get { return (string)this["Ident"]; } set { this["Ident"] = value; } }
            public int idInnerEquipment { get { return (int)this["idInnerEquipment"]; } set { this["idInnerEquipment"] = value; } }
            public int modelType { get { return (int)this["modelType"]; } set { this["modelType"] = value; } }
        }

        /// <summary>
        /// Attribute map table, with no key and no New or Add helper. Rows come from NewRow cast to
        /// MODES_zvkParamsMapRow and go in through Rows.Add.
        /// </summary>
        public class MODES_zvkParamsMapDataTable : TypedTableBase<MODES_zvkParamsMapRow>
        {
            public MODES_zvkParamsMapDataTable()
            {
                TableName = "MODES_zvkParamsMap";
                Columns.Add("attrZVK", typeof(string));
                Columns.Add("autofill", typeof(bool));
                Columns.Add("nameParam", typeof(string));
                Columns.Add("order", typeof(int));
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_zvkParamsMapDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_zvkParamsMapRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_zvkParamsMapRow);
            }
        }

        public class MODES_zvkParamsMapRow : DataRow
        {
            internal MODES_zvkParamsMapRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string attrZVK { get { return (string)this["attrZVK"]; } set { this["attrZVK"] = value; } }
            public bool autofill { get { return (bool)this["autofill"]; } set { this["autofill"] = value; } }
            public string nameParam { get { return (string)this["nameParam"]; } set { this["nameParam"] = value; } }
            public int order { get { return (int)this["order"]; } set { this["order"] = value; } }
        }

        /// <summary>
        /// Справочник заявок (категории, состояния заявки, состояния работ, виды ремонта)
        /// </summary>
        public class MODES_zvkDictionaryDataTable : TypedTableBase<MODES_zvkDictionaryRow>
        {
            /// <summary>
            /// Builds the columns and the id key but leaves TableName empty. The named constructor
            /// below sets it afterwards.
            /// </summary>
            public MODES_zvkDictionaryDataTable()
            {
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("Ident", typeof(string));
                Columns.Add("Description", typeof(string));
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// this() runs first, so the columns and key exist before the name is set. The DataSet
            /// constructor uses only this overload.
            /// </summary>
            public MODES_zvkDictionaryDataTable(string tableName) : this()
            {
                TableName = tableName;
            }

            protected override DataTable CreateInstance()
            {
                // Clone and Copy call this, so the copy is typed but starts without the name given
                // to the named constructor.
                return new MODES_zvkDictionaryDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_zvkDictionaryRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_zvkDictionaryRow);
            }
        }

        public class MODES_zvkDictionaryRow : DataRow
        {
            internal MODES_zvkDictionaryRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            /// <summary>
            /// Unlike Description, Ident is cast directly and throws on DBNull.
            /// </summary>
            public string Ident { get { return (string)this["Ident"]; } set { this["Ident"] = value; } }
            /// <summary>
            /// Description turns DBNull into null, so callers can read it without calling
            /// IsDescriptionNull first.
            /// </summary>
            public string Description { get { return IsNull("Description") ? null : (string)this["Description"]; } set { this["Description"] = value; } }

            public bool IsDescriptionNull() { return IsNull("Description"); }
        }
    }
}
