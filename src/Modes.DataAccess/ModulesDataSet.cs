/*
 * Holds the external modules table in memory as a typed DataSet. It has one table,
 * MODES_ModulesDataTable, with columns id, name, dt and module, and the set's constructor
 * registers it. The table hands out MODES_ModulesRow objects through its NewRowFromBuilder
 * override, and each row property casts the stored value to its CLR type.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор внешних модулей (MODES_Modules): сборка модуля name, действующая с даты dt
    /// </summary>
    [Serializable]
    public partial class ModulesDataSet : DataSet
    {
        public ModulesDataSet()
        {
            DataSetName = "ModulesDataSet";
            // The MODES_Modules property finds this table by the TableName set in the table's
            // constructor. If the two strings differ, Tables returns null and so does the
            // property.
            Tables.Add(new MODES_ModulesDataTable());
        }

        public MODES_ModulesDataTable MODES_Modules
        {
            get { return (MODES_ModulesDataTable)Tables["MODES_Modules"]; }
        }

        /// <summary>
        /// Столбцы в порядке id, name, dt, module: AdapterModules берёт сборку по индексу 3
        /// </summary>
        public class MODES_ModulesDataTable : TypedTableBase<MODES_ModulesRow>
        {
            public MODES_ModulesDataTable()
            {
                TableName = "MODES_Modules";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("dt", typeof(DateTime));
                Columns.Add("module", typeof(byte[]));
                // id is the primary key. Adding a second row with an existing id throws
                // ConstraintException, and Rows.Find(id) can locate a row.
                PrimaryKey = new[] { id };
            }

            public MODES_ModulesRow NewMODES_ModulesRow()
            {
                return (MODES_ModulesRow)NewRow();
            }

            public void AddMODES_ModulesRow(MODES_ModulesRow row)
            {
                Rows.Add(row);
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            /// <summary>
            /// DataTable calls CreateInstance when it clones or copies itself, so copies stay
            /// MODES_ModulesDataTable.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new MODES_ModulesDataTable();
            }

            /// <summary>
            /// NewRow goes through this override. That is why NewMODES_ModulesRow can safely cast
            /// its result to MODES_ModulesRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ModulesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ModulesRow);
            }
        }

        public class MODES_ModulesRow : DataRow
        {
            internal MODES_ModulesRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Each getter casts the stored value with no null check. Reading a column that holds
            /// DBNull therefore throws InvalidCastException.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public DateTime dt { get { return (DateTime)this["dt"]; } set { this["dt"] = value; } }
            public byte[] module { get { return (byte[])this["module"]; } set { this["module"] = value; } }
        }
    }
}
