/*
 * Builds an in-memory typed DataSet by hand: eleven tables, each with fixed columns and a primary
 * key, plus five parent-child relations between them. The constructor adds every table first and
 * then the relations, because each relation reads its columns through a table property that finds
 * the table by name. Each nested table class overrides the row factory methods of DataTable, so
 * every row it creates or loads is its matching typed row class. The row classes wrap the untyped
 * DataRow indexer with casts. Getters for nullable columns return null for DBNull, and the other
 * getters assume a value is present.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Сводный набор данных модели: таблицы MetadataDataSet, EquipmentsDataSet и DataDataSet
    /// (те же имена, типы столбцов, ключи и связи - для Merge с MissingSchemaAction.Error)
    /// и слои MODES_Layers из OptionsDataSet
    /// </summary>
    [Serializable]
    public partial class ModesStorageDataSet : DataSet
    {
        /// <summary>
        /// The order matters: the Relations.Add calls below read columns through properties such as
        /// MODES_ObjectTypes, which look the table up by name, so a relation added before its
        /// tables would get null back and throw NullReferenceException.
        /// </summary>
        public ModesStorageDataSet()
        {
            // DataSetName is the root element name when the set is written to or read from XML.
            DataSetName = "ModesStorageDataSet";
            // Each table constructor sets its own TableName, and the typed properties below depend
            // on those exact names to find the tables again.
            Tables.Add(new MODES_ObjectTypesDataTable());
            Tables.Add(new MODES_ObjectTypes_ParamsDataTable());
            Tables.Add(new MODES_ObjectTypesParams_TaskDataTable());
            Tables.Add(new MODES_ObjectTypesParams_AreaDataTable());
            Tables.Add(new MODES_ParamsDataTable());
            Tables.Add(new MODES_ValueTypesDataTable());
            Tables.Add(new MODES_EnumValuesDataTable());
            Tables.Add(new MODES_ObjectsDataTable());
            Tables.Add(new MODES_ConstValDataTable());
            Tables.Add(new MODES_VarValDataTable());
            // MODES_Layers takes part in no relation here, so its rows carry no link to the other
            // tables.
            Tables.Add(new MODES_LayersDataTable());
            // Те же связи, что в MetadataDataSet: Merge с MissingSchemaAction.Error требует их наличия
            Relations.Add(new DataRelation("FK_MODES_ObjectTypes_Params_MODES_ObjectTypes",
                MODES_ObjectTypes.Columns["id"], MODES_ObjectTypes_Params.Columns["idObjectType"], false));
            // MODES_ObjectTypesParams_Task and MODES_ObjectTypesParams_Area both hang off
            // MODES_ObjectTypes_Params.id through their idOtp column. The false argument means no
            // ForeignKeyConstraint is created, so a child row whose parent is absent can still be
            // added or loaded. GetChildRows and GetParentRow still work over the relation.
            Relations.Add(new DataRelation("FK_MODES_ObjectTypesParams_Task_MODES_ObjectTypes_Params",
                MODES_ObjectTypes_Params.Columns["id"], MODES_ObjectTypesParams_Task.Columns["idOtp"], false));
            Relations.Add(new DataRelation("FK_MODES_ObjectTypesParams_Area_MODES_ObjectTypes_Params",
                MODES_ObjectTypes_Params.Columns["id"], MODES_ObjectTypesParams_Area.Columns["idOtp"], false));
            // Links enum values to their value type through idValueType, which is also the first
            // column of the composite key of MODES_EnumValues.
            Relations.Add(new DataRelation("FK_MODES_EnumValues_MODES_ValueTypes",
                MODES_ValueTypes.Columns["id"], MODES_EnumValues.Columns["idValueType"], false));
            // Та же связь, что в EquipmentsDataSet
            Relations.Add(new DataRelation("FK_MODES_ConstVal_MODES_Objects",
                MODES_Objects.Columns["id"], MODES_ConstVal.Columns["idObject"], false));
        }

        /// <summary>
        /// Each property looks the table up by name on every call and casts it. If the table was
        /// removed, the indexer returns null. If it was replaced by a plain DataTable of the same
        /// name, the cast throws InvalidCastException.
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

        public MODES_ObjectsDataTable MODES_Objects
        {
            get { return (MODES_ObjectsDataTable)Tables["MODES_Objects"]; }
        }

        public MODES_ConstValDataTable MODES_ConstVal
        {
            get { return (MODES_ConstValDataTable)Tables["MODES_ConstVal"]; }
        }

        public MODES_VarValDataTable MODES_VarVal
        {
            get { return (MODES_VarValDataTable)Tables["MODES_VarVal"]; }
        }

        public MODES_LayersDataTable MODES_Layers
        {
            get { return (MODES_LayersDataTable)Tables["MODES_Layers"]; }
        }

        /// <summary>
        /// TypedTableBase&lt;T&gt; makes the table enumerable as MODES_ObjectTypesRow, so foreach
        /// and LINQ yield typed rows without a cast. That only holds because NewRowFromBuilder
        /// below creates that row type.
        /// </summary>
        public class MODES_ObjectTypesDataTable : TypedTableBase<MODES_ObjectTypesRow>
        {
            public MODES_ObjectTypesDataTable()
            {
                TableName = "MODES_ObjectTypes";
                // The id column is kept in a local so it can become the primary key. Being the key
                // makes id unique and non-nullable, and lets Rows.Find(id) locate a row.
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("description", typeof(string));
                Columns.Add("xmlTag", typeof(string));
                // infrangible and useInUI are read through non-nullable getters, so a row loaded
                // with DBNull there throws InvalidCastException on read.
                Columns.Add("infrangible", typeof(bool));
                Columns.Add("useInUI", typeof(int));
                Columns.Add("icon", typeof(byte[]));
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// The indexer goes by position in Rows, not by id. An index outside 0..Rows.Count-1
            /// throws, and after rows are removed or sorted, positions shift.
            /// </summary>
            public MODES_ObjectTypesRow this[int index]
            {
                get { return (MODES_ObjectTypesRow)Rows[index]; }
            }

            /// <summary>
            /// DataTable.Clone and Copy get their new table from this method, so a copied table
            /// stays a MODES_ObjectTypesDataTable and not a plain DataTable.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_ObjectTypesDataTable();
            }

            /// <summary>
            /// NewRow, Rows.Add from values and loading all build rows through this factory, so
            /// every row in the table is a MODES_ObjectTypesRow. The cast in the indexer relies on
            /// that.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ObjectTypesRow(builder);
            }

            /// <summary>
            /// Reports the row type to the base class, which uses it when it builds typed arrays of
            /// rows, as for Select results.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(MODES_ObjectTypesRow);
            }
        }

        /// <summary>
        /// The constructor is internal, so outside code gets a row only through the table's NewRow
        /// or a load, never as a standalone row without a schema.
        /// </summary>
        public class MODES_ObjectTypesRow : DataRow
        {
            internal MODES_ObjectTypesRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Getters for key and required columns cast directly, so they throw
            /// InvalidCastException on DBNull. Setters write through the indexer and are checked
            /// against the column type, so a value of the wrong type throws ArgumentException.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            /// <summary>
            /// For nullable text and binary columns, the getter checks IsNull first and returns
            /// null in place of DBNull, so callers can test for null.
            /// </summary>
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public string xmlTag { get { return IsNull("xmlTag") ? null : (string)this["xmlTag"]; } set { this["xmlTag"] = value; } }
            public bool infrangible { get { return (bool)this["infrangible"]; } set { this["infrangible"] = value; } }
            public int useInUI { get { return (int)this["useInUI"]; } set { this["useInUI"] = value; } }
            public byte[] icon { get { return IsNull("icon") ? null : (byte[])this["icon"]; } set { this["icon"] = value; } }
        }

        /// <summary>
        /// Sits between MODES_ObjectTypes, through idObjectType, and the Task and Area tables,
        /// which refer to its id through idOtp.
        /// </summary>
        public class MODES_ObjectTypes_ParamsDataTable : TypedTableBase<MODES_ObjectTypes_ParamsRow>
        {
            public MODES_ObjectTypes_ParamsDataTable()
            {
                TableName = "MODES_ObjectTypes_Params";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("idObjectType", typeof(int));
                Columns.Add("idParam", typeof(int));
                // The column keeps the name const. The row exposes it as _const because const is a
                // C# keyword.
                Columns.Add("const", typeof(bool));
                Columns.Add("description", typeof(string));
                Columns.Add("order", typeof(int));
                // dtLive1 and dtLive2 are exposed through non-nullable getters, so rows are
                // expected to carry both dates.
                Columns.Add("dtLive1", typeof(DateTime));
                Columns.Add("dtLive2", typeof(DateTime));
                Columns.Add("input", typeof(bool));
                Columns.Add("required", typeof(bool));
                Columns.Add("idSource", typeof(int));
                Columns.Add("defVal", typeof(string));
                // defSource may hold DBNull even though its getter returns int. Call
                // IsdefSourceNull before reading it, or the cast throws.
                Columns.Add("defSource", typeof(int));
                Columns.Add("dontEditInUI", typeof(bool));
                Columns.Add("viewParamRules", typeof(string));
                PrimaryKey = new[] { id };
            }

            public MODES_ObjectTypes_ParamsRow this[int index]
            {
                get { return (MODES_ObjectTypes_ParamsRow)Rows[index]; }
            }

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
            /// The property reads and writes column "const". Only the C# member name carries the
            /// underscore.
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
            /// Guard for defSource, whose getter cannot represent a missing value.
            /// </summary>
            public bool IsdefSourceNull() { return IsNull("defSource"); }
        }

        /// <summary>
        /// Maps a MODES_ObjectTypes_Params row (idOtp) to a task (idTask), with isClient as a
        /// per-link flag. Several rows may share one idOtp, because only id is the key.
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

            public MODES_ObjectTypesParams_TaskRow this[int index]
            {
                get { return (MODES_ObjectTypesParams_TaskRow)Rows[index]; }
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

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idOtp { get { return (int)this["idOtp"]; } set { this["idOtp"] = value; } }
            public int idTask { get { return (int)this["idTask"]; } set { this["idTask"] = value; } }
            public bool isClient { get { return (bool)this["isClient"]; } set { this["isClient"] = value; } }
        }

        /// <summary>
        /// Same shape as the Task table, but maps a MODES_ObjectTypes_Params row to an area
        /// (idArea) with a step value for that area.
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

            public MODES_ObjectTypesParams_AreaRow this[int index]
            {
                get { return (MODES_ObjectTypesParams_AreaRow)Rows[index]; }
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

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idOtp { get { return (int)this["idOtp"]; } set { this["idOtp"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public int step { get { return (int)this["step"]; } set { this["step"] = value; } }
        }

        /// <summary>
        /// idValueType points to MODES_ValueTypes, but no DataRelation is declared for it, so
        /// nothing here checks that the value type exists.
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

            public MODES_ParamsRow this[int index]
            {
                get { return (MODES_ParamsRow)Rows[index]; }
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
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public string xmlTag { get { return IsNull("xmlTag") ? null : (string)this["xmlTag"]; } set { this["xmlTag"] = value; } }
            public int idValueType { get { return (int)this["idValueType"]; } set { this["idValueType"] = value; } }
        }

        /// <summary>
        /// Parent of MODES_EnumValues through FK_MODES_EnumValues_MODES_ValueTypes. Both name and
        /// description may be null, and their getters return null then.
        /// </summary>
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

            public MODES_ValueTypesRow this[int index]
            {
                get { return (MODES_ValueTypesRow)Rows[index]; }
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
        }

        /// <summary>
        /// Unlike most tables here, the key is composite. One enum id can appear under several
        /// value types, and under one value type once per dtLive1.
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
                // Example: (idValueType 5, id 1, dtLive1 A) and (5, 1, B) can coexist when A and B
                // differ. Adding a second row (5, 1, A) throws ConstraintException. All three key
                // columns become non-nullable.
                PrimaryKey = new[] { idValueType, id, dtLive1 };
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
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public DateTime dtLive1 { get { return (DateTime)this["dtLive1"]; } set { this["dtLive1"] = value; } }
            public DateTime dtLive2 { get { return (DateTime)this["dtLive2"]; } set { this["dtLive2"] = value; } }
        }

        /// <summary>
        /// Parent table of MODES_ConstVal through FK_MODES_ConstVal_MODES_Objects, on id.
        /// </summary>
        public class MODES_ObjectsDataTable : TypedTableBase<MODES_ObjectsRow>
        {
            public MODES_ObjectsDataTable()
            {
                TableName = "MODES_Objects";
                DataColumn id = Columns.Add("id", typeof(int));
                // With seed -1 and step -1, rows added without an id get -1, -2, -3 and so on in a
                // fresh table. Locally created objects therefore stay below zero and do not clash
                // with non-negative ids already loaded.
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("inner", typeof(int));
                Columns.Add("order", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("description", typeof(string));
                Columns.Add("idObjectType", typeof(int));
                // higher and order may be null in the data even though their getters return int.
                // Check IshigherNull and IsorderNull before reading them.
                Columns.Add("higher", typeof(int));
                Columns.Add("idArea", typeof(int));
                Columns.Add("dtLive1", typeof(DateTime));
                Columns.Add("dtLive2", typeof(DateTime));
                PrimaryKey = new[] { id };
            }

            public MODES_ObjectsRow this[int index]
            {
                get { return (MODES_ObjectsRow)Rows[index]; }
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ObjectsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ObjectsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ObjectsRow);
            }
        }

        public class MODES_ObjectsRow : DataRow
        {
            internal MODES_ObjectsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int inner { get { return (int)this["inner"]; } set { this["inner"] = value; } }
            public int order { get { return (int)this["order"]; } set { this["order"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public int idObjectType { get { return (int)this["idObjectType"]; } set { this["idObjectType"] = value; } }
            public int higher { get { return (int)this["higher"]; } set { this["higher"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public DateTime dtLive1 { get { return (DateTime)this["dtLive1"]; } set { this["dtLive1"] = value; } }
            public DateTime dtLive2 { get { return (DateTime)this["dtLive2"]; } set { this["dtLive2"] = value; } }

            /// <summary>
            /// Guards for the two int columns of this row that may hold DBNull.
            /// </summary>
            public bool IsorderNull() { return IsNull("order"); }
            public bool IshigherNull() { return IsNull("higher"); }
        }

        /// <summary>
        /// Each row holds one value of a parameter (idParam) for an object (idObject) from a date
        /// dt. The value is kept as text whatever its type, and it may be null.
        /// </summary>
        public class MODES_ConstValDataTable : TypedTableBase<MODES_ConstValRow>
        {
            public MODES_ConstValDataTable()
            {
                TableName = "MODES_ConstVal";
                DataColumn id = Columns.Add("id", typeof(int));
                // Uses the same negative auto-increment as MODES_Objects: new values get -1, -2, …
                // so they stay apart from non-negative loaded ids.
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("idObject", typeof(int));
                Columns.Add("idParam", typeof(int));
                Columns.Add("value", typeof(string));
                Columns.Add("dt", typeof(DateTime));
                PrimaryKey = new[] { id };
            }

            public MODES_ConstValRow this[int index]
            {
                get { return (MODES_ConstValRow)Rows[index]; }
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ConstValDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ConstValRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ConstValRow);
            }
        }

        public class MODES_ConstValRow : DataRow
        {
            internal MODES_ConstValRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idObject { get { return (int)this["idObject"]; } set { this["idObject"] = value; } }
            public int idParam { get { return (int)this["idParam"]; } set { this["idParam"] = value; } }
            public string value { get { return IsNull("value") ? null : (string)this["value"]; } set { this["value"] = value; } }
            public DateTime dt { get { return (DateTime)this["dt"]; } set { this["dt"] = value; } }
        }

        /// <summary>
        /// This table has no surrogate id. A value is named by object, parameter, layer, source and
        /// dt together.
        /// </summary>
        public class MODES_VarValDataTable : TypedTableBase<MODES_VarValRow>
        {
            public MODES_VarValDataTable()
            {
                TableName = "MODES_VarVal";
                DataColumn idObject = Columns.Add("idObject", typeof(int));
                DataColumn idParam = Columns.Add("idParam", typeof(int));
                DataColumn idLayer = Columns.Add("idLayer", typeof(int));
                DataColumn idSource = Columns.Add("idSource", typeof(int));
                DataColumn dt = Columns.Add("dt", typeof(DateTime));
                Columns.Add("value", typeof(string));
                Columns.Add("manual", typeof(bool));
                Columns.Add("user", typeof(int));
                Columns.Add("comment", typeof(string));
                // With a five-column key, one object/parameter/layer/source combination holds one
                // value per dt. Adding a row that matches an existing one in all five columns
                // throws ConstraintException, and none of the five may be null.
                PrimaryKey = new[] { idObject, idParam, idLayer, idSource, dt };
            }

            public MODES_VarValRow this[int index]
            {
                get { return (MODES_VarValRow)Rows[index]; }
            }

            /// <summary>
            /// Returns a detached row with this table's schema and defaults. It is not in the table
            /// until AddMODES_VarValRow is called, and all five key fields must be set first or the
            /// add fails.
            /// </summary>
            public MODES_VarValRow NewMODES_VarValRow()
            {
                return (MODES_VarValRow)NewRow();
            }

            /// <summary>
            /// Adding checks the composite primary key at once, so a duplicate key throws here and
            /// not at a later save.
            /// </summary>
            public void AddMODES_VarValRow(MODES_VarValRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// Rows.Remove takes the row out of the table entirely rather than marking it Deleted.
            /// Code that later reads changes from this table (GetChanges, DataRowState.Deleted)
            /// will not see it as a deletion.
            /// </summary>
            public void RemoveMODES_VarValRow(MODES_VarValRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_VarValDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_VarValRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_VarValRow);
            }
        }

        public class MODES_VarValRow : DataRow
        {
            internal MODES_VarValRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// value and comment are the only nullable members. manual and user are read with casts
            /// and throw if the row holds DBNull there.
            /// </summary>
            public int idObject { get { return (int)this["idObject"]; } set { this["idObject"] = value; } }
            public int idParam { get { return (int)this["idParam"]; } set { this["idParam"] = value; } }
            public int idLayer { get { return (int)this["idLayer"]; } set { this["idLayer"] = value; } }
            public int idSource { get { return (int)this["idSource"]; } set { this["idSource"] = value; } }
            public DateTime dt { get { return (DateTime)this["dt"]; } set { this["dt"] = value; } }
            public string value { get { return IsNull("value") ? null : (string)this["value"]; } set { this["value"] = value; } }
            public bool manual { get { return (bool)this["manual"]; } set { this["manual"] = value; } }
            public int user { get { return (int)this["user"]; } set { this["user"] = value; } }
            public string comment { get { return IsNull("comment") ? null : (string)this["comment"]; } set { this["comment"] = value; } }

            /// <summary>
            /// The value getter already maps DBNull to null. This lets a caller test for absence
            /// without going through the getter.
            /// </summary>
            public bool IsvalueNull() { return IsNull("value"); }
        }

        /// <summary>
        /// Layers carry no relation to the other tables. localOffSet and offset are two separate
        /// int columns with their own values.
        /// </summary>
        public class MODES_LayersDataTable : TypedTableBase<MODES_LayersRow>
        {
            public MODES_LayersDataTable()
            {
                TableName = "MODES_Layers";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("idTask", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("localOffSet", typeof(int));
                Columns.Add("offset", typeof(int));
                Columns.Add("idArea", typeof(int));
                Columns.Add("idTreeKind", typeof(int));
                Columns.Add("day", typeof(int));
                Columns.Add("period", typeof(int));
                PrimaryKey = new[] { id };
            }

            public MODES_LayersRow this[int index]
            {
                get { return (MODES_LayersRow)Rows[index]; }
            }

            /// <summary>
            /// Shortcut for Rows.Count. Valid indexes for the indexer above run from 0 to Count -
            /// 1.
            /// </summary>
            public int Count
            {
                get { return Rows.Count; }
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_LayersDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_LayersRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_LayersRow);
            }
        }

        public class MODES_LayersRow : DataRow
        {
            internal MODES_LayersRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// idArea, idTreeKind and the offsets are non-nullable getters. Only day and period
            /// have null checks below.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idTask { get { return (int)this["idTask"]; } set { this["idTask"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public int localOffSet { get { return (int)this["localOffSet"]; } set { this["localOffSet"] = value; } }
            public int offset { get { return (int)this["offset"]; } set { this["offset"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public int idTreeKind { get { return (int)this["idTreeKind"]; } set { this["idTreeKind"] = value; } }
            public int day { get { return (int)this["day"]; } set { this["day"] = value; } }
            public int period { get { return (int)this["period"]; } set { this["period"] = value; } }

            /// <summary>
            /// day and period may be DBNull. Test with these before reading the int getters, which
            /// would throw on a missing value.
            /// </summary>
            public bool IsdayNull() { return IsNull("day"); }
            public bool IsperiodNull() { return IsNull("period"); }
        }
    }
}
