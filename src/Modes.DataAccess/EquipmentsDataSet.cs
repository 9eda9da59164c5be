/*
 * Builds a typed ADO.NET DataSet that holds equipment objects and their constant values, linked by
 * a relation from MODES_ConstVal.idObject to MODES_Objects.id. Each table class declares its
 * columns and primary key in its constructor. Each table also overrides the DataTable factory
 * hooks, so that NewRow, Clone and child-row lookups produce the typed row classes. Row classes
 * read and write through the column-name indexer. Callers create a row with NewMODES_...Row, fill
 * it and then add it, and walk from an object to its values with GetMODES_ConstValRows.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор данных оборудования: объекты (MODES_Objects) и их условно-постоянные значения (MODES_ConstVal)
    /// </summary>
    [Serializable]
    public partial class EquipmentsDataSet : DataSet
    {
        public EquipmentsDataSet()
        {
            DataSetName = "EquipmentsDataSet";
            // Both tables must be added before the relation, because the MODES_Objects and
            // MODES_ConstVal properties find them by name and would return null, failing on
            // .Columns.
            Tables.Add(new MODES_ObjectsDataTable());
            Tables.Add(new MODES_ConstValDataTable());
            // Связь без ограничений: значения могут ссылаться на объекты вне набора
            Relations.Add(new DataRelation("FK_MODES_ConstVal_MODES_Objects",
                MODES_Objects.Columns["id"], MODES_ConstVal.Columns["idObject"], false));
        }

        public MODES_ObjectsDataTable MODES_Objects
        {
            // The lookup uses the TableName set in the table constructor, and the cast throws if a
            // table of another type is stored under that name.
            get { return (MODES_ObjectsDataTable)Tables["MODES_Objects"]; }
        }

        public MODES_ConstValDataTable MODES_ConstVal
        {
            get { return (MODES_ConstValDataTable)Tables["MODES_ConstVal"]; }
        }

        public class MODES_ObjectsDataTable : TypedTableBase<MODES_ObjectsRow>
        {
            public MODES_ObjectsDataTable()
            {
                TableName = "MODES_Objects";
                DataColumn id = Columns.Add("id", typeof(int));
                id.AutoIncrement = true;
                // Locally generated keys count down: the first new row gets -1 and the next -2, so
                // they stay negative and never match a non-negative key already in the table.
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("inner", typeof(int));
                Columns.Add("order", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("description", typeof(string));
                Columns.Add("idObjectType", typeof(int));
                Columns.Add("higher", typeof(int));
                Columns.Add("idArea", typeof(int));
                Columns.Add("dtLive1", typeof(DateTime));
                Columns.Add("dtLive2", typeof(DateTime));
                // The primary key makes id unique, so adding a second row with an id already
                // present throws, and it is the key that FindByid searches.
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public MODES_ObjectsRow this[int index]
            {
                get { return (MODES_ObjectsRow)Rows[index]; }
            }

            public MODES_ObjectsRow NewMODES_ObjectsRow()
            {
                // NewRow goes through NewRowFromBuilder below, so the result is a typed row, and
                // it stays detached until AddMODES_ObjectsRow.
                return (MODES_ObjectsRow)NewRow();
            }

            public void AddMODES_ObjectsRow(MODES_ObjectsRow row)
            {
                Rows.Add(row);
            }

            public void RemoveMODES_ObjectsRow(MODES_ObjectsRow row)
            {
                Rows.Remove(row);
            }

            public MODES_ObjectsRow FindByid(int id)
            {
                // Returns null when no row has that id.
                return (MODES_ObjectsRow)Rows.Find(id);
            }

            protected override DataTable CreateInstance()
            {
                // Clone and Copy build the new table through this, so the copy keeps the typed
                // class and its columns.
                return new MODES_ObjectsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ObjectsRow(builder);
            }

            protected override Type GetRowType()
            {
                // DataTable creates row arrays of this type, which is what lets
                // GetMODES_ConstValRows cast the result of GetChildRows to MODES_ConstValRow[].
                return typeof(MODES_ObjectsRow);
            }
        }

        public class MODES_ObjectsRow : DataRow
        {
            internal MODES_ObjectsRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Value-type getters cast directly, so reading a column that holds DBNull throws
            /// InvalidCastException; call the matching Is...Null method first where one exists.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int inner { get { return (int)this["inner"]; } set { this["inner"] = value; } }
            public int order { get { return (int)this["order"]; } set { this["order"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            /// <summary>
            /// Unlike the value-type columns, a DBNull description is read as null.
            /// </summary>
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public int idObjectType { get { return (int)this["idObjectType"]; } set { this["idObjectType"] = value; } }
            public int higher { get { return (int)this["higher"]; } set { this["higher"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public DateTime dtLive1 { get { return (DateTime)this["dtLive1"]; } set { this["dtLive1"] = value; } }
            public DateTime dtLive2 { get { return (DateTime)this["dtLive2"]; } set { this["dtLive2"] = value; } }

            public bool IsorderNull() { return IsNull("order"); }
            public bool IshigherNull() { return IsNull("higher"); }
            public void SethigherNull() { this["higher"] = DBNull.Value; }
            public bool IsidAreaNull() { return IsNull("idArea"); }
            public void SetidAreaNull() { this["idArea"] = DBNull.Value; }
            public bool IsdtLive2Null() { return IsNull("dtLive2"); }
            public void SetdtLive2Null() { this["dtLive2"] = DBNull.Value; }

            public MODES_ConstValRow[] GetMODES_ConstValRows()
            {
                DataRelation relation = Table.ChildRelations["FK_MODES_ConstVal_MODES_Objects"];
                // A missing relation gives an empty array. Otherwise the result is the values
                // whose idObject equals this id. Because the relation has no constraints, values
                // with no matching object are never reached from any object.
                return relation == null ? new MODES_ConstValRow[0] : (MODES_ConstValRow[])GetChildRows(relation);
            }
        }

        public class MODES_ConstValDataTable : TypedTableBase<MODES_ConstValRow>
        {
            public MODES_ConstValDataTable()
            {
                TableName = "MODES_ConstVal";
                DataColumn id = Columns.Add("id", typeof(int));
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                // Same countdown as MODES_Objects: new values get -1, -2 and so on.
                id.AutoIncrementStep = -1;
                Columns.Add("idObject", typeof(int));
                Columns.Add("idParam", typeof(int));
                Columns.Add("value", typeof(string));
                Columns.Add("dt", typeof(DateTime));
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public MODES_ConstValRow this[int index]
            {
                get { return (MODES_ConstValRow)Rows[index]; }
            }

            public MODES_ConstValRow NewMODES_ConstValRow()
            {
                return (MODES_ConstValRow)NewRow();
            }

            public void AddMODES_ConstValRow(MODES_ConstValRow row)
            {
                Rows.Add(row);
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

            public bool IsvalueNull() { return IsNull("value"); }
        }
    }
}
