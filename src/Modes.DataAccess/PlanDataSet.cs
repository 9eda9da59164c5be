/*
 * Holds planned schedules in memory as three typed tables. Factors have an id, a name and an
 * optional description and colour name. Versions record a day, the time the version was received
 * and a type. Value rows give a double for an object, type, factor and moment. The constructor
 * registers all three tables, and the set's properties find them by table name. Each table
 * overrides CreateInstance, NewRowFromBuilder and GetRowType, so clones and new rows keep their
 * typed classes.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор плановых графиков: факторы, версии графиков и значения
    /// </summary>
    [Serializable]
    public partial class PlanDataSet : DataSet
    {
        public PlanDataSet()
        {
            DataSetName = "PlanDataSet";
            Tables.Add(new MODES_PlanFactorsDataTable());
            Tables.Add(new MODES_PlanVersionsDataTable());
            // The properties below find tables by these TableName strings. A mismatch makes a
            // property return null.
            Tables.Add(new MODES_PlanValuesDataTable());
        }

        public MODES_PlanFactorsDataTable MODES_PlanFactors
        {
            get { return (MODES_PlanFactorsDataTable)Tables["MODES_PlanFactors"]; }
        }

        public MODES_PlanVersionsDataTable MODES_PlanVersions
        {
            get { return (MODES_PlanVersionsDataTable)Tables["MODES_PlanVersions"]; }
        }

        public MODES_PlanValuesDataTable MODES_PlanValues
        {
            get { return (MODES_PlanValuesDataTable)Tables["MODES_PlanValues"]; }
        }

        public class MODES_PlanFactorsDataTable : TypedTableBase<MODES_PlanFactorsRow>
        {
            public MODES_PlanFactorsDataTable()
            {
                TableName = "MODES_PlanFactors";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("description", typeof(string));
                Columns.Add("defaultColourName", typeof(string));
                // id is the key. Adding two factors with the same id throws ConstraintException,
                // and Rows.Find(id) retrieves one.
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// Returns a detached row that is not checked against the key until
            /// AddMODES_PlanFactorsRow.
            /// </summary>
            public MODES_PlanFactorsRow NewMODES_PlanFactorsRow()
            {
                return (MODES_PlanFactorsRow)NewRow();
            }

            public void AddMODES_PlanFactorsRow(MODES_PlanFactorsRow row)
            {
                Rows.Add(row);
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            /// <summary>
            /// Positional access from 0 to Count - 1 in the current order of Rows. An index outside
            /// that range throws.
            /// </summary>
            public MODES_PlanFactorsRow this[int index]
            {
                get { return (MODES_PlanFactorsRow)Rows[index]; }
            }

            /// <summary>
            /// Equals Rows.Count, which includes rows marked Deleted until AcceptChanges. Reading
            /// columns of such a row throws.
            /// </summary>
            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// Lets Clone and Copy return MODES_PlanFactorsDataTable rather than a plain DataTable.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_PlanFactorsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_PlanFactorsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_PlanFactorsRow);
            }
        }

        public class MODES_PlanFactorsRow : DataRow
        {
            internal MODES_PlanFactorsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            /// <summary>
            /// description and defaultColourName return null for DBNull instead of throwing. id and
            /// name cast directly and throw on DBNull.
            /// </summary>
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public string defaultColourName { get { return IsNull("defaultColourName") ? null : (string)this["defaultColourName"]; } set { this["defaultColourName"] = value; } }
        }

        public class MODES_PlanVersionsDataTable : TypedTableBase<MODES_PlanVersionsRow>
        {
            public MODES_PlanVersionsDataTable()
            {
                TableName = "MODES_PlanVersions";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("day", typeof(DateTime));
                Columns.Add("dtRecived", typeof(DateTime));
                Columns.Add("type", typeof(int));
                // Only id is the key, so several versions may share the same day and type and
                // differ only by id and dtRecived.
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// Indexes Rows by position; pair it with Rows.Count to bound the index.
            /// </summary>
            public MODES_PlanVersionsRow this[int index]
            {
                get { return (MODES_PlanVersionsRow)Rows[index]; }
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_PlanVersionsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_PlanVersionsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_PlanVersionsRow);
            }
        }

        public class MODES_PlanVersionsRow : DataRow
        {
            internal MODES_PlanVersionsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public DateTime day { get { return (DateTime)this["day"]; } set { this["day"] = value; } }
            public DateTime dtRecived { get { return (DateTime)this["dtRecived"]; } set { this["dtRecived"] = value; } }
            public int type { get { return (int)this["type"]; } set { this["type"] = value; } }
        }

        public class MODES_PlanValuesDataTable : TypedTableBase<MODES_PlanValuesRow>
        {
            public MODES_PlanValuesDataTable()
            {
                TableName = "MODES_PlanValues";
                Columns.Add("objType", typeof(int));
                Columns.Add("objName", typeof(string));
                Columns.Add("type", typeof(int));
                Columns.Add("idFactor", typeof(int));
                Columns.Add("dt", typeof(DateTime));
                // No primary key is set. The same objType, objName, type, idFactor and dt may
                // occur in several rows, so finding a value means scanning Rows or filtering, for
                // example Select("idFactor = 3").
                Columns.Add("value", typeof(double));
            }

            /// <summary>
            /// Positional access by index into Rows; an index outside the range of Rows throws.
            /// </summary>
            public MODES_PlanValuesRow this[int index]
            {
                get { return (MODES_PlanValuesRow)Rows[index]; }
            }

            /// <summary>
            /// Keeps clones and copies typed as MODES_PlanValuesDataTable.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_PlanValuesDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_PlanValuesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_PlanValuesRow);
            }
        }

        public class MODES_PlanValuesRow : DataRow
        {
            internal MODES_PlanValuesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int objType { get { return (int)this["objType"]; } set { this["objType"] = value; } }
            public string objName { get { return (string)this["objName"]; } set { this["objName"] = value; } }
            public int type { get { return (int)this["type"]; } set { this["type"] = value; } }
            public int idFactor { get { return (int)this["idFactor"]; } set { this["idFactor"] = value; } }
            /// <summary>
            /// dt and value are cast without a null check, so a DBNull in either column throws
            /// InvalidCastException on read.
            /// </summary>
            public DateTime dt { get { return (DateTime)this["dt"]; } set { this["dt"] = value; } }
            public double value { get { return (double)this["value"]; } set { this["value"] = value; } }
        }
    }
}
