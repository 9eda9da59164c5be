/*
 * Defines the typed in-memory schema of the settings set: planning layers, tasks, per-layer
 * gateway offsets, the gateway query schedule and model subscribers, together with the repair-type
 * mapping and options tables. The constructor creates and registers every table. Each table class
 * declares its columns and key in its own constructor and overrides CreateInstance,
 * NewRowFromBuilder and GetRowType, so cloning, NewRow and row arrays produce the matching typed
 * row class. The set's properties fetch tables by name, so each property string must match the
 * TableName its table sets.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор настроек: слои планирования (MODES_Layers), задачи (MODES_Tasks), ограничения слоёв
    /// шлюзом (MODES_GateWayLayer), расписание запросов к шлюзу (MODES_Schedule), абоненты макетов (MODES_MaketAbonents)
    /// </summary>
    [Serializable]
    public partial class OptionsDataSet : DataSet
    {
        public OptionsDataSet()
        {
            // DataSetName becomes the root element name when the set is written to or read from
            // XML.
            DataSetName = "OptionsDataSet";
            Tables.Add(new MODES_LayersDataTable());
            Tables.Add(new MODES_TasksDataTable());
            Tables.Add(new MODES_GateWayLayerDataTable());
            Tables.Add(new MODES_ScheduleDataTable());
            Tables.Add(new MODES_MaketAbonentsDataTable());
            // The repair-type mapping and options tables are declared in OptionsDataSet.ZVK.cs.
            // Registering them here is what makes the MODES_zvkRepairTypeMapping and MODES_Options
            // properties return a table.
            Tables.Add(new MODES_zvkRepairTypeMappingDataTable());
            Tables.Add(new MODES_OptionsDataTable());
        }

        public MODES_LayersDataTable MODES_Layers
        {
            // If no table with this name is in Tables, the indexer yields null and the property
            // returns null rather than throwing.
            get { return (MODES_LayersDataTable)Tables["MODES_Layers"]; }
        }

        public MODES_TasksDataTable MODES_Tasks
        {
            get { return (MODES_TasksDataTable)Tables["MODES_Tasks"]; }
        }

        public MODES_GateWayLayerDataTable MODES_GateWayLayer
        {
            get { return (MODES_GateWayLayerDataTable)Tables["MODES_GateWayLayer"]; }
        }

        public MODES_ScheduleDataTable MODES_Schedule
        {
            get { return (MODES_ScheduleDataTable)Tables["MODES_Schedule"]; }
        }

        public MODES_MaketAbonentsDataTable MODES_MaketAbonents
        {
            get { return (MODES_MaketAbonentsDataTable)Tables["MODES_MaketAbonents"]; }
        }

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
                // Only id is constrained. Every other column accepts DBNull by default; null
                // checks exist only for day and period.
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// Gives positional access in the current order of Rows, from 0 to Count - 1. An index
            /// outside that range throws.
            /// </summary>
            public MODES_LayersRow this[int index]
            {
                get { return (MODES_LayersRow)Rows[index]; }
            }

            /// <summary>
            /// Mirrors Rows.Count, which still includes rows marked Deleted until AcceptChanges.
            /// Reading columns of such a row throws DeletedRowInaccessibleException.
            /// </summary>
            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// Keeps Clone and Copy of this table typed as MODES_LayersDataTable.
            /// </summary>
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

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idTask { get { return (int)this["idTask"]; } set { this["idTask"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public int localOffSet { get { return (int)this["localOffSet"]; } set { this["localOffSet"] = value; } }
            public int offset { get { return (int)this["offset"]; } set { this["offset"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public int idTreeKind { get { return (int)this["idTreeKind"]; } set { this["idTreeKind"] = value; } }
            /// <summary>
            /// day and period are cast without a null check. Call IsdayNull or IsperiodNull first,
            /// because a DBNull value makes the cast throw InvalidCastException.
            /// </summary>
            public int day { get { return (int)this["day"]; } set { this["day"] = value; } }
            public int period { get { return (int)this["period"]; } set { this["period"] = value; } }

            public bool IsdayNull() { return IsNull("day"); }
            public bool IsperiodNull() { return IsNull("period"); }
        }

        public class MODES_TasksDataTable : TypedTableBase<MODES_TasksRow>
        {
            public MODES_TasksDataTable()
            {
                TableName = "MODES_Tasks";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("name", typeof(string));
                // id is the key, so two tasks cannot share an id.
                PrimaryKey = new[] { id };
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_TasksDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_TasksRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_TasksRow);
            }
        }

        public class MODES_TasksRow : DataRow
        {
            internal MODES_TasksRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
        }

        /// <summary>
        /// Ограничения слоёв шлюзом: type 0 - смещение оповещения, 1 - системное смещение слоя
        /// </summary>
        public class MODES_GateWayLayerDataTable : TypedTableBase<MODES_GateWayLayerRow>
        {
            public MODES_GateWayLayerDataTable()
            {
                TableName = "MODES_GateWayLayer";
                DataColumn idLayer = Columns.Add("idLayer", typeof(int));
                DataColumn type = Columns.Add("type", typeof(int));
                Columns.Add("offset", typeof(int));
                // The key is the pair (idLayer, type), so a layer holds at most one offset per
                // type. For example, adding (5, 0) twice throws ConstraintException, while (5, 0)
                // and (5, 1) coexist. Use Rows.Find(new object[] { idLayer, type }) to retrieve
                // one.
                PrimaryKey = new[] { idLayer, type };
            }

            /// <summary>
            /// The new row is detached: it is not in the table and is not checked against the key
            /// until AddMODES_GateWayLayerRow.
            /// </summary>
            public MODES_GateWayLayerRow NewMODES_GateWayLayerRow()
            {
                return (MODES_GateWayLayerRow)NewRow();
            }

            /// <summary>
            /// Rows.Add enforces the composite key here and throws on a duplicate pair.
            /// </summary>
            public void AddMODES_GateWayLayerRow(MODES_GateWayLayerRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_GateWayLayerDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_GateWayLayerRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_GateWayLayerRow);
            }
        }

        public class MODES_GateWayLayerRow : DataRow
        {
            internal MODES_GateWayLayerRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int idLayer { get { return (int)this["idLayer"]; } set { this["idLayer"] = value; } }
            public int type { get { return (int)this["type"]; } set { this["type"] = value; } }
            public int offset { get { return (int)this["offset"]; } set { this["offset"] = value; } }
        }

        /// <summary>
        /// Расписание запросов к шлюзу СО: день недели и время запроса (минуты от начала суток), смещение целевых суток
        /// </summary>
        public class MODES_ScheduleDataTable : TypedTableBase<MODES_ScheduleRow>
        {
            public MODES_ScheduleDataTable()
            {
                TableName = "MODES_Schedule";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("type", typeof(int));
                Columns.Add("dayQuery", typeof(int));
                // timeQuery counts minutes from the start of the day. A query at 06:30, for
                // example, is stored as 390 (6 × 60 + 30).
                Columns.Add("timeQuery", typeof(int));
                Columns.Add("dtTargetOffset", typeof(int));
                Columns.Add("uidQuery", typeof(string));
                Columns.Add("description", typeof(string));
                Columns.Add("idArea", typeof(int));
                // Only id is the key, so several schedule entries may share the same day, time and
                // area.
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            /// <summary>
            /// Returns a detached row; it joins the table only through AddMODES_ScheduleRow.
            /// </summary>
            public MODES_ScheduleRow NewMODES_ScheduleRow()
            {
                return (MODES_ScheduleRow)NewRow();
            }

            public void AddMODES_ScheduleRow(MODES_ScheduleRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_ScheduleDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_ScheduleRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_ScheduleRow);
            }
        }

        public class MODES_ScheduleRow : DataRow
        {
            internal MODES_ScheduleRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int type { get { return (int)this["type"]; } set { this["type"] = value; } }
            public int dayQuery { get { return (int)this["dayQuery"]; } set { this["dayQuery"] = value; } }
            public int timeQuery { get { return (int)this["timeQuery"]; } set { this["timeQuery"] = value; } }
            public int dtTargetOffset { get { return (int)this["dtTargetOffset"]; } set { this["dtTargetOffset"] = value; } }
            public string uidQuery { get { return (string)this["uidQuery"]; } set { this["uidQuery"] = value; } }
            /// <summary>
            /// description is the only column of this row read with a null check, and DBNull comes
            /// back as null. The other getters cast directly and throw on DBNull.
            /// </summary>
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
        }

        /// <summary>
        /// Абоненты макетов: имя абонента шлюза idGate, действующее с даты date
        /// </summary>
        public class MODES_MaketAbonentsDataTable : TypedTableBase<MODES_MaketAbonentsRow>
        {
            public MODES_MaketAbonentsDataTable()
            {
                TableName = "MODES_MaketAbonents";
                DataColumn id = Columns.Add("id", typeof(int));
                // With seed -1 and step -1, new rows are numbered -1, -2, -3 and so on. Ids made
                // in memory are therefore negative and cannot equal any positive id already
                // loaded.
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("idGate", typeof(int));
                Columns.Add("date", typeof(DateTime));
                Columns.Add("name", typeof(string));
                // Only the generated id is the key. Nothing stops two rows from having the same
                // idGate and date.
                PrimaryKey = new[] { id };
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            /// <summary>
            /// NewRow takes the next negative id when it creates the row. A row that is never added
            /// still uses up its number.
            /// </summary>
            public MODES_MaketAbonentsRow NewMODES_MaketAbonentsRow()
            {
                return (MODES_MaketAbonentsRow)NewRow();
            }

            public void AddMODES_MaketAbonentsRow(MODES_MaketAbonentsRow row)
            {
                // Rows.Add checks the row's id against the key. Rows from
                // NewMODES_MaketAbonentsRow already carry a fresh negative id.
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_MaketAbonentsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_MaketAbonentsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_MaketAbonentsRow);
            }
        }

        public class MODES_MaketAbonentsRow : DataRow
        {
            internal MODES_MaketAbonentsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idGate { get { return (int)this["idGate"]; } set { this["idGate"] = value; } }
            public DateTime date { get { return (DateTime)this["date"]; } set { this["date"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
        }
    }
}
