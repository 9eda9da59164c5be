/*
 * Builds a typed ADO.NET DataSet for the event log: MODES_Event rows and their parameter values in
 * MODES_EventParams, linked by idEvent to the event's id. Events have a primary key with negative
 * autoincrement ids. Parameter rows have no key, so the same event and parameter may appear more
 * than once. AddMODES_EventParamsRow creates and adds a parameter row in one call, copying its
 * parent's id, and GetMODES_EventParamsRows returns those rows from an event.
 */
using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор журнала событий: события (MODES_Event) и значения их параметров (MODES_EventParams)
    /// </summary>
    [Serializable]
    public partial class EventsDataSet : DataSet
    {
        public EventsDataSet()
        {
            DataSetName = "EventsDataSet";
            Tables.Add(new MODES_EventDataTable());
            Tables.Add(new MODES_EventParamsDataTable());
            // Passing false creates no ForeignKeyConstraint, so parameter rows may point at ids
            // absent from MODES_Event, and changes to an event's id are not cascaded to them.
            Relations.Add(new DataRelation("FK_MODES_EventParams_MODES_Event",
                MODES_Event.Columns["id"], MODES_EventParams.Columns["idEvent"], false));
        }

        public MODES_EventDataTable MODES_Event
        {
            get { return (MODES_EventDataTable)Tables["MODES_Event"]; }
        }

        public MODES_EventParamsDataTable MODES_EventParams
        {
            get { return (MODES_EventParamsDataTable)Tables["MODES_EventParams"]; }
        }

        public class MODES_EventDataTable : TypedTableBase<MODES_EventRow>
        {
            public MODES_EventDataTable()
            {
                TableName = "MODES_Event";
                // id новой строки - AutoIncrement от -1; в базе его задаёт serial
                DataColumn id = Columns.Add("id", typeof(int));
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                Columns.Add("evId", typeof(int));
                Columns.Add("user", typeof(string));
                Columns.Add("time", typeof(DateTime));
                Columns.Add("message", typeof(string));
                Columns.Add("host", typeof(string));
                // The primary key rejects a second event with the same id in the table.
                PrimaryKey = new[] { id };
            }

            public MODES_EventRow NewMODES_EventRow()
            {
                // The row is typed through NewRowFromBuilder and stays detached until
                // AddMODES_EventRow.
                return (MODES_EventRow)NewRow();
            }

            public void AddMODES_EventRow(MODES_EventRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                // Clone and Copy create the typed table through this.
                return new MODES_EventDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_EventRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_EventRow);
            }
        }

        public class MODES_EventParamsDataTable : TypedTableBase<MODES_EventParamsRow>
        {
            public MODES_EventParamsDataTable()
            {
                TableName = "MODES_EventParams";
                // No primary key is set, so duplicate rows are allowed and there is no lookup by
                // key.
                Columns.Add("idEvent", typeof(int));
                Columns.Add("idParam", typeof(int));
                Columns.Add("value", typeof(string));
            }

            public MODES_EventParamsRow AddMODES_EventParamsRow(MODES_EventRow parentMODES_EventRowByFK_MODES_EventParams_MODES_Event, int idParam, string value)
            {
                MODES_EventParamsRow row = (MODES_EventParamsRow)NewRow();
                // The parent's id is copied once, as a value. A null parent throws here before any
                // row is added, and a later change to the parent's id is not carried to this row.
                row.idEvent = parentMODES_EventRowByFK_MODES_EventParams_MODES_Event.id;
                row.idParam = idParam;
                row.value = value;
                Rows.Add(row);
                return row;
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_EventParamsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_EventParamsRow(builder);
            }

            protected override Type GetRowType()
            {
                // Row arrays from GetChildRows are created with this type, so the cast in
                // GetMODES_EventParamsRows succeeds.
                return typeof(MODES_EventParamsRow);
            }
        }

        public class MODES_EventRow : DataRow
        {
            internal MODES_EventRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int evId { get { return (int)this["evId"]; } set { this["evId"] = value; } }
            /// <summary>
            /// user, message and host read DBNull as null, while evId and time cast directly and
            /// throw on DBNull.
            /// </summary>
            public string user { get { return IsNull("user") ? null : (string)this["user"]; } set { this["user"] = value; } }
            public DateTime time { get { return (DateTime)this["time"]; } set { this["time"] = value; } }
            public string message { get { return IsNull("message") ? null : (string)this["message"]; } set { this["message"] = value; } }
            public string host { get { return IsNull("host") ? null : (string)this["host"]; } set { this["host"] = value; } }

            public bool IsmessageNull() { return IsNull("message"); }

            public MODES_EventParamsRow[] GetMODES_EventParamsRows()
            {
                // The relation is taken from the owning data set by name, so the table must belong
                // to a data set that holds that relation. The result lists the rows whose idEvent
                // equals this id.
                return (MODES_EventParamsRow[])GetChildRows(Table.DataSet.Relations["FK_MODES_EventParams_MODES_Event"]);
            }
        }

        public class MODES_EventParamsRow : DataRow
        {
            internal MODES_EventParamsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int idEvent { get { return (int)this["idEvent"]; } set { this["idEvent"] = value; } }
            public int idParam { get { return (int)this["idParam"]; } set { this["idParam"] = value; } }
            public string value { get { return IsNull("value") ? null : (string)this["value"]; } set { this["value"] = value; } }
        }
    }
}
