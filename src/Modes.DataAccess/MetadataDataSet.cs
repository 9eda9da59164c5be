/*
 * Holds metadata in seven typed tables: object types, the characteristics attached to them, task
 * and area rows for those characteristics, characteristics, value types and enumeration values.
 * Each table class declares its columns and primary key in its constructor. Its overrides make the
 * table create, clone and build arrays of its own row class. Row classes read and write columns by
 * name through typed properties, and four named relations let a parent row list its children.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор метаданных: типы объектов, их характеристики по заданиям и областям,
    /// характеристики, типы значений и значения перечислений
    /// </summary>
    [Serializable]
    public partial class MetadataDataSet : DataSet
    {
        /// <summary>
        /// Tables are added before the relations because each relation is built from columns
        /// reached through the typed table getters.
        /// </summary>
        public MetadataDataSet()
        {
            DataSetName = "MetadataDataSet";
            Tables.Add(new MODES_ObjectTypesDataTable());
            Tables.Add(new MODES_ObjectTypes_ParamsDataTable());
            Tables.Add(new MODES_ObjectTypesParams_TaskDataTable());
            Tables.Add(new MODES_ObjectTypesParams_AreaDataTable());
            Tables.Add(new MODES_ParamsDataTable());
            Tables.Add(new MODES_ValueTypesDataTable());
            Tables.Add(new MODES_EnumValuesDataTable());
            // Связи без ограничений: метаданные на день и область могут ссылаться на строки вне набора
            Relations.Add(new DataRelation("FK_MODES_ObjectTypes_Params_MODES_ObjectTypes",
                MODES_ObjectTypes.Columns["id"], MODES_ObjectTypes_Params.Columns["idObjectType"], false));
            // Both the task rows and the area rows hang off MODES_ObjectTypes_Params by idOtp,
            // which refers to that table's id.
            Relations.Add(new DataRelation("FK_MODES_ObjectTypesParams_Task_MODES_ObjectTypes_Params",
                MODES_ObjectTypes_Params.Columns["id"], MODES_ObjectTypesParams_Task.Columns["idOtp"], false));
            Relations.Add(new DataRelation("FK_MODES_ObjectTypesParams_Area_MODES_ObjectTypes_Params",
                MODES_ObjectTypes_Params.Columns["id"], MODES_ObjectTypesParams_Area.Columns["idOtp"], false));
            // Enumeration values hang off value types by idValueType. Their key also includes id
            // and dtLive1, so one value type can have many values and each value many start dates.
            Relations.Add(new DataRelation("FK_MODES_EnumValues_MODES_ValueTypes",
                MODES_ValueTypes.Columns["id"], MODES_EnumValues.Columns["idValueType"], false));
        }

        /// <summary>
        /// Each getter finds its table by name and casts it. If a table constructor set a different
        /// TableName, the lookup would find nothing and the getter would return null.
        /// </summary>
        public MODES_ObjectTypesDataTable MODES_ObjectTypes
        {
            get { return (MODES_ObjectTypesDataTable)Tables["MODES_ObjectTypes"]; }
        }

        public MODES_ObjectTypes_ParamsDataTable MODES_ObjectTypes_Params
        {
            get { return (MODES_ObjectTypes_ParamsDataTable)Tables["MODES_ObjectTypes_Params"]; }
        }

        public MODES_ObjectTypesParams_TaskDataTable MODES_ObjectTypesParams_Task
        {
            get { return (MODES_ObjectTypesParams_TaskDataTable)Tables["MODES_ObjectTypesParams_Task"]; }
        }

        public MODES_ObjectTypesParams_AreaDataTable MODES_ObjectTypesParams_Area
        {
            get { return (MODES_ObjectTypesParams_AreaDataTable)Tables["MODES_ObjectTypesParams_Area"]; }
        }

        public MODES_ParamsDataTable MODES_Params
        {
            get { return (MODES_ParamsDataTable)Tables["MODES_Params"]; }
        }

        public MODES_ValueTypesDataTable MODES_ValueTypes
        {
            get { return (MODES_ValueTypesDataTable)Tables["MODES_ValueTypes"]; }
        }

        public MODES_EnumValuesDataTable MODES_EnumValues
        {
            get { return (MODES_EnumValuesDataTable)Tables["MODES_EnumValues"]; }
        }

        /// <summary>
        /// Deriving from TypedTableBase lets the table be enumerated as MODES_ObjectTypesRow, for
        /// example in LINQ queries.
        /// </summary>
        public class MODES_ObjectTypesDataTable : TypedTableBase<MODES_ObjectTypesRow>
        {
            public MODES_ObjectTypesDataTable()
            {
                TableName = "MODES_ObjectTypes";
                // Setting PrimaryKey makes id unique and non-null; the other columns keep the
                // default of allowing DBNull.
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("description", typeof(string));
                Columns.Add("xmlTag", typeof(string));
                Columns.Add("infrangible", typeof(bool));
                Columns.Add("useInUI", typeof(int));
                // icon holds raw bytes, and its getter returns null when it is unset.
                Columns.Add("icon", typeof(byte[]));
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// NewRow returns the row class because NewRowFromBuilder is overridden, so this cast
            /// holds. The row is not in the table until AddMODES_ObjectTypesRow is called.
            /// </summary>
            public MODES_ObjectTypesRow NewMODES_ObjectTypesRow()
            {
                return (MODES_ObjectTypesRow)NewRow();
            }

            public void AddMODES_ObjectTypesRow(MODES_ObjectTypesRow row)
            {
                Rows.Add(row);
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            /// <summary>
            /// Indexes Rows by position, not by id.
            /// </summary>
            public MODES_ObjectTypesRow this[int index]
            {
                get { return (MODES_ObjectTypesRow)Rows[index]; }
            }

            /// <summary>
            /// CreateInstance lets Clone and Copy produce this typed table rather than a plain
            /// DataTable.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_ObjectTypesDataTable();
            }

            /// <summary>
            /// The framework calls this for every new or loaded row, which is what makes every row
            /// of this table typed.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ObjectTypesRow(builder);
            }

            /// <summary>
            /// GetRowType makes the framework build row arrays, such as those from GetChildRows, of
            /// this class. That is why the typed array casts in the Get...Rows methods succeed.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(MODES_ObjectTypesRow);
            }
        }

        /// <summary>
        /// Value-type properties cast straight from the column and throw InvalidCastException on
        /// DBNull, so check the matching Is...Null method first. The string and byte[] properties
        /// return null instead.
        /// </summary>
        public class MODES_ObjectTypesRow : DataRow
        {
            internal MODES_ObjectTypesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public string name { get { return IsNull("name") ? null : (string)this["name"]; } set { this["name"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public string xmlTag { get { return IsNull("xmlTag") ? null : (string)this["xmlTag"]; } set { this["xmlTag"] = value; } }
            /// <summary>
            /// infrangible and useInUI throw on DBNull; check them first with IsinfrangibleNull and
            /// IsuseInUINull.
            /// </summary>
            public bool infrangible { get { return (bool)this["infrangible"]; } set { this["infrangible"] = value; } }
            public int useInUI { get { return (int)this["useInUI"]; } set { this["useInUI"] = value; } }
            public byte[] icon { get { return IsNull("icon") ? null : (byte[])this["icon"]; } set { this["icon"] = value; } }

            public bool IsxmlTagNull() { return IsNull("xmlTag"); }
            public bool IsinfrangibleNull() { return IsNull("infrangible"); }
            public bool IsuseInUINull() { return IsNull("useInUI"); }
            public bool IsiconNull() { return IsNull("icon"); }

            /// <summary>
            /// Returns the characteristic rows whose idObjectType equals this id. The array is
            /// empty when the relation is absent, as for a table standing alone outside this set.
            /// </summary>
            public MODES_ObjectTypes_ParamsRow[] GetMODES_ObjectTypes_ParamsRows()
            {
                DataRelation relation = Table.ChildRelations["FK_MODES_ObjectTypes_Params_MODES_ObjectTypes"];
                return relation == null ? new MODES_ObjectTypes_ParamsRow[0] : (MODES_ObjectTypes_ParamsRow[])GetChildRows(relation);
            }
        }

        public class MODES_ObjectTypes_ParamsDataTable : TypedTableBase<MODES_ObjectTypes_ParamsRow>
        {
            public MODES_ObjectTypes_ParamsDataTable()
            {
                TableName = "MODES_ObjectTypes_Params";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("idObjectType", typeof(int));
                Columns.Add("idParam", typeof(int));
                Columns.Add("const", typeof(bool));
                Columns.Add("description", typeof(string));
                Columns.Add("order", typeof(int));
                // dtLive2 can be cleared with SetdtLive2Null and must be tested with IsdtLive2Null
                // before it is read. dtLive1 has no null check in the row class.
                Columns.Add("dtLive1", typeof(DateTime));
                Columns.Add("dtLive2", typeof(DateTime));
                Columns.Add("input", typeof(bool));
                Columns.Add("required", typeof(bool));
                Columns.Add("idSource", typeof(int));
                Columns.Add("defVal", typeof(string));
                Columns.Add("defSource", typeof(int));
                // dontEditInUI defaults to false, so a new row reads false instead of throwing on
                // DBNull.
                Columns.Add("dontEditInUI", typeof(bool)).DefaultValue = false;
                Columns.Add("viewParamRules", typeof(string));
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public MODES_ObjectTypes_ParamsRow this[int index]
            {
                get { return (MODES_ObjectTypes_ParamsRow)Rows[index]; }
            }

            public MODES_ObjectTypes_ParamsRow NewMODES_ObjectTypes_ParamsRow()
            {
                return (MODES_ObjectTypes_ParamsRow)NewRow();
            }

            public void AddMODES_ObjectTypes_ParamsRow(MODES_ObjectTypes_ParamsRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// As in the other tables, this override lets Clone and Copy keep the typed class.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_ObjectTypes_ParamsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ObjectTypes_ParamsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ObjectTypes_ParamsRow);
            }
        }

        public class MODES_ObjectTypes_ParamsRow : DataRow
        {
            internal MODES_ObjectTypes_ParamsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idObjectType { get { return (int)this["idObjectType"]; } set { this["idObjectType"] = value; } }
            public int idParam { get { return (int)this["idParam"]; } set { this["idParam"] = value; } }
            /// <summary>
            /// Named _const because const is a C# keyword; it maps to the column const.
            /// </summary>
            public bool _const { get { return (bool)this["const"]; } set { this["const"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public int order { get { return (int)this["order"]; } set { this["order"] = value; } }
            public DateTime dtLive1 { get { return (DateTime)this["dtLive1"]; } set { this["dtLive1"] = value; } }
            public DateTime dtLive2 { get { return (DateTime)this["dtLive2"]; } set { this["dtLive2"] = value; } }
            public bool input { get { return (bool)this["input"]; } set { this["input"] = value; } }
            public bool required { get { return (bool)this["required"]; } set { this["required"] = value; } }
            public int idSource { get { return (int)this["idSource"]; } set { this["idSource"] = value; } }
            public string defVal { get { return IsNull("defVal") ? null : (string)this["defVal"]; } set { this["defVal"] = value; } }
            public int defSource { get { return (int)this["defSource"]; } set { this["defSource"] = value; } }
            public bool dontEditInUI { get { return (bool)this["dontEditInUI"]; } set { this["dontEditInUI"] = value; } }
            public string viewParamRules { get { return IsNull("viewParamRules") ? null : (string)this["viewParamRules"]; } set { this["viewParamRules"] = value; } }

            /// <summary>
            /// Only order, dtLive2, defVal and defSource have null checks here; the other
            /// value-type properties expect a value and throw on DBNull.
            /// </summary>
            public bool IsorderNull() { return IsNull("order"); }
            public bool IsdtLive2Null() { return IsNull("dtLive2"); }
            /// <summary>
            /// Writes DBNull.Value, after which the dtLive2 getter throws until a date is set
            /// again.
            /// </summary>
            public void SetdtLive2Null() { this["dtLive2"] = DBNull.Value; }
            public bool IsdefValNull() { return IsNull("defVal"); }
            public void SetdefValNull() { this["defVal"] = DBNull.Value; }
            public bool IsdefSourceNull() { return IsNull("defSource"); }
            public void SetdefSourceNull() { this["defSource"] = DBNull.Value; }

            /// <summary>
            /// Returns the task rows whose idOtp equals this id, or an empty array when the
            /// relation is absent.
            /// </summary>
            public MODES_ObjectTypesParams_TaskRow[] GetMODES_ObjectTypesParams_TaskRows()
            {
                DataRelation relation = Table.ChildRelations["FK_MODES_ObjectTypesParams_Task_MODES_ObjectTypes_Params"];
                return relation == null ? new MODES_ObjectTypesParams_TaskRow[0] : (MODES_ObjectTypesParams_TaskRow[])GetChildRows(relation);
            }

            /// <summary>
            /// Returns the area rows whose idOtp equals this id, or an empty array when the
            /// relation is absent.
            /// </summary>
            public MODES_ObjectTypesParams_AreaRow[] GetMODES_ObjectTypesParams_AreaRows()
            {
                DataRelation relation = Table.ChildRelations["FK_MODES_ObjectTypesParams_Area_MODES_ObjectTypes_Params"];
                return relation == null ? new MODES_ObjectTypesParams_AreaRow[0] : (MODES_ObjectTypesParams_AreaRow[])GetChildRows(relation);
            }
        }

        /// <summary>
        /// Each row links a characteristic row (idOtp) to an idTask, with a boolean isClient
        /// column; id alone is the key.
        /// </summary>
        public class MODES_ObjectTypesParams_TaskDataTable : TypedTableBase<MODES_ObjectTypesParams_TaskRow>
        {
            public MODES_ObjectTypesParams_TaskDataTable()
            {
                TableName = "MODES_ObjectTypesParams_Task";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("idOtp", typeof(int));
                Columns.Add("idTask", typeof(int));
                Columns.Add("isClient", typeof(bool));
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public MODES_ObjectTypesParams_TaskRow this[int index]
            {
                get { return (MODES_ObjectTypesParams_TaskRow)Rows[index]; }
            }

            public MODES_ObjectTypesParams_TaskRow NewMODES_ObjectTypesParams_TaskRow()
            {
                return (MODES_ObjectTypesParams_TaskRow)NewRow();
            }

            public void AddMODES_ObjectTypesParams_TaskRow(MODES_ObjectTypesParams_TaskRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ObjectTypesParams_TaskDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ObjectTypesParams_TaskRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ObjectTypesParams_TaskRow);
            }
        }

        public class MODES_ObjectTypesParams_TaskRow : DataRow
        {
            internal MODES_ObjectTypesParams_TaskRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// This row class has no null checks, so every property throws on DBNull.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            /// <summary>
            /// idOtp refers to MODES_ObjectTypes_Params.id through the relation set up in the data
            /// set constructor.
            /// </summary>
            public int idOtp { get { return (int)this["idOtp"]; } set { this["idOtp"] = value; } }
            public int idTask { get { return (int)this["idTask"]; } set { this["idTask"] = value; } }
            public bool isClient { get { return (bool)this["isClient"]; } set { this["isClient"] = value; } }
        }

        /// <summary>
        /// Has the same shape as the task table, with idArea and an integer step in place of idTask
        /// and isClient.
        /// </summary>
        public class MODES_ObjectTypesParams_AreaDataTable : TypedTableBase<MODES_ObjectTypesParams_AreaRow>
        {
            public MODES_ObjectTypesParams_AreaDataTable()
            {
                TableName = "MODES_ObjectTypesParams_Area";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("idOtp", typeof(int));
                Columns.Add("idArea", typeof(int));
                Columns.Add("step", typeof(int));
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public MODES_ObjectTypesParams_AreaRow this[int index]
            {
                get { return (MODES_ObjectTypesParams_AreaRow)Rows[index]; }
            }

            public MODES_ObjectTypesParams_AreaRow NewMODES_ObjectTypesParams_AreaRow()
            {
                return (MODES_ObjectTypesParams_AreaRow)NewRow();
            }

            public void AddMODES_ObjectTypesParams_AreaRow(MODES_ObjectTypesParams_AreaRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ObjectTypesParams_AreaDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ObjectTypesParams_AreaRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ObjectTypesParams_AreaRow);
            }
        }

        public class MODES_ObjectTypesParams_AreaRow : DataRow
        {
            internal MODES_ObjectTypesParams_AreaRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// As with task rows, every property here throws on DBNull.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idOtp { get { return (int)this["idOtp"]; } set { this["idOtp"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public int step { get { return (int)this["step"]; } set { this["step"] = value; } }
        }

        /// <summary>
        /// Only this table and MODES_ValueTypes offer FindByid, which looks up rows by their
        /// single-column key.
        /// </summary>
        public class MODES_ParamsDataTable : TypedTableBase<MODES_ParamsRow>
        {
            public MODES_ParamsDataTable()
            {
                TableName = "MODES_Params";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("xmlTag", typeof(string));
                Columns.Add("idValueType", typeof(int));
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public MODES_ParamsRow this[int index]
            {
                get { return (MODES_ParamsRow)Rows[index]; }
            }

            public MODES_ParamsRow NewMODES_ParamsRow()
            {
                return (MODES_ParamsRow)NewRow();
            }

            public void AddMODES_ParamsRow(MODES_ParamsRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// Rows.Find uses the primary key set in the constructor and returns null when no row
            /// has this id.
            /// </summary>
            public MODES_ParamsRow FindByid(int id)
            {
                return (MODES_ParamsRow)Rows.Find(id);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ParamsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ParamsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ParamsRow);
            }
        }

        public class MODES_ParamsRow : DataRow
        {
            internal MODES_ParamsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            /// <summary>
            /// Unlike xmlTag, name is cast without a null check and throws on DBNull, so test
            /// IsnameNull first.
            /// </summary>
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public string xmlTag { get { return IsNull("xmlTag") ? null : (string)this["xmlTag"]; } set { this["xmlTag"] = value; } }
            /// <summary>
            /// idValueType holds a MODES_ValueTypes id. No relation is defined for it in this set,
            /// so the matching row is found with MODES_ValueTypes.FindByid.
            /// </summary>
            public int idValueType { get { return (int)this["idValueType"]; } set { this["idValueType"] = value; } }

            public bool IsnameNull() { return IsNull("name"); }
            public bool IsxmlTagNull() { return IsNull("xmlTag"); }
        }

        public class MODES_ValueTypesDataTable : TypedTableBase<MODES_ValueTypesRow>
        {
            public MODES_ValueTypesDataTable()
            {
                TableName = "MODES_ValueTypes";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("description", typeof(string));
                PrimaryKey = new[] { id };
            }

            public MODES_ValueTypesRow NewMODES_ValueTypesRow()
            {
                return (MODES_ValueTypesRow)NewRow();
            }

            public void AddMODES_ValueTypesRow(MODES_ValueTypesRow row)
            {
                Rows.Add(row);
            }

            public MODES_ValueTypesRow this[int index]
            {
                get { return (MODES_ValueTypesRow)Rows[index]; }
            }

            /// <summary>
            /// Returns null when no value type has this id.
            /// </summary>
            public MODES_ValueTypesRow FindByid(int id)
            {
                return (MODES_ValueTypesRow)Rows.Find(id);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ValueTypesDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ValueTypesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ValueTypesRow);
            }
        }

        public class MODES_ValueTypesRow : DataRow
        {
            internal MODES_ValueTypesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public string name { get { return IsNull("name") ? null : (string)this["name"]; } set { this["name"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }

            public bool IsnameNull() { return IsNull("name"); }

            /// <summary>
            /// Returns the enumeration values whose idValueType equals this id, across every
            /// dtLive1.
            /// </summary>
            public MODES_EnumValuesRow[] GetMODES_EnumValuesRows()
            {
                DataRelation relation = Table.ChildRelations["FK_MODES_EnumValues_MODES_ValueTypes"];
                return relation == null ? new MODES_EnumValuesRow[0] : (MODES_EnumValuesRow[])GetChildRows(relation);
            }
        }

        /// <summary>
        /// The composite key lets the same id recur under another value type or with another
        /// dtLive1.
        /// </summary>
        public class MODES_EnumValuesDataTable : TypedTableBase<MODES_EnumValuesRow>
        {
            public MODES_EnumValuesDataTable()
            {
                TableName = "MODES_EnumValues";
                DataColumn id = Columns.Add("id", typeof(int));
                DataColumn idValueType = Columns.Add("idValueType", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("description", typeof(string));
                DataColumn dtLive1 = Columns.Add("dtLive1", typeof(DateTime));
                Columns.Add("dtLive2", typeof(DateTime));
                // Rows.Find on this table would need the three key values in this order:
                // idValueType, id, dtLive1.
                PrimaryKey = new[] { idValueType, id, dtLive1 };
            }

            public MODES_EnumValuesRow NewMODES_EnumValuesRow()
            {
                return (MODES_EnumValuesRow)NewRow();
            }

            public void AddMODES_EnumValuesRow(MODES_EnumValuesRow row)
            {
                Rows.Add(row);
            }

            public MODES_EnumValuesRow this[int index]
            {
                get { return (MODES_EnumValuesRow)Rows[index]; }
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_EnumValuesDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_EnumValuesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_EnumValuesRow);
            }
        }

        public class MODES_EnumValuesRow : DataRow
        {
            internal MODES_EnumValuesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idValueType { get { return (int)this["idValueType"]; } set { this["idValueType"] = value; } }
            /// <summary>
            /// name throws on DBNull, unlike description, which returns null.
            /// </summary>
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public DateTime dtLive1 { get { return (DateTime)this["dtLive1"]; } set { this["dtLive1"] = value; } }
            /// <summary>
            /// dtLive2 throws when null, so check IsdtLive2Null. dtLive1 is part of the key and so
            /// is never null.
            /// </summary>
            public DateTime dtLive2 { get { return (DateTime)this["dtLive2"]; } set { this["dtLive2"] = value; } }

            public bool IsdtLive2Null() { return IsNull("dtLive2"); }
            public void SetdtLive2Null() { this["dtLive2"] = DBNull.Value; }
        }
    }
}
