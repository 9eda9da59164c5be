/*
 * Reads the event catalogue and logged events with their parameters, and writes new events. The
 * event query and the parameter query share one WHERE text, and the parameter query joins
 * MODES_Event, so both tables of the returned EventsDataSet cover the same events; Command binds
 * the two time bounds. AddEvents writes each event and then its parameters in a single
 * transaction, linking the parameters through the id the database returns.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Renteza.Modes.Event.Filtration;

namespace Modes.DataAccess
{
    /// <summary>
    /// Журнал событий в базе данных: справочник (MODES_EventCategories, MODES_EventTypes, MODES_EventTypeParams),
    /// события (MODES_Event) и значения их параметров (MODES_EventParams)
    /// </summary>
    public class ManagerEventsSql : IManagerEvents
    {
        /// <summary>
        /// Quoted aliases keep the mixed-case names, which PostgreSQL would otherwise fold to lower
        /// case.
        /// </summary>
        private const string Events = @"SELECT E.id, E.evId AS ""evId"", E.""user"", E.""time"", E.message, E.host FROM MODES_Event E";
        private const string Params = @"SELECT P.idEvent AS ""idEvent"", P.idParam AS ""idParam"", P.value
            FROM MODES_EventParams P JOIN MODES_Event E ON E.id = P.idEvent";

        private readonly Database _db;

        public ManagerEventsSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Справочник событий: строка на каждый параметр типа события (тип без параметров в справочник не попадает:
        /// AdapterEvents читает idParam каждой строки как число)
        /// </summary>
        public DataSet GetMetaEvents()
        {
            // Inner joins leave out categories without types and types without parameters.
            // Ordering by the ids groups the rows by category, then by type.
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT C.id AS ""idCat"", T.id AS ""idEv"", P.id AS ""idParam"",
                    C.name AS ""nameCat"", T.name AS ""nameEv"", P.name AS ""nameParam"", P.listParam AS ""listParam"", P.description AS ""descrParam""
                FROM MODES_EventCategories C
                JOIN MODES_EventTypes T ON T.idCategory = C.id
                JOIN MODES_EventTypeParams P ON P.idEvent = T.id
                ORDER BY C.id, T.id, P.id");
            return _db.ExecuteDataSet(cmd);
        }

        /// <summary>
        /// События с временем в [dtFrom, dtTo] и их параметры; idsEvent - типы событий (null - все типы)
        /// </summary>
        public EventsDataSet GetEventsByFilter(int[] idsEvent, EventRequestType requestType, DateTime dtFrom, DateTime dtTo)
        {
            EventsDataSet result = new EventsDataSet();
            // An empty array means no types, so no query runs; null means all types.
            if (idsEvent != null && idsEvent.Length == 0)
            {
                return result;
            }

            // Both time bounds are inclusive.
            string where = @" WHERE E.""time"" >= @dtFrom AND E.""time"" <= @dtTo";
            if (idsEvent != null)
            {
                where += " AND E.evId IN (" + string.Join(",", idsEvent) + ")";
            }

            _db.LoadDataSet(Command(Events + where + " ORDER BY E.\"time\", E.id", dtFrom, dtTo), result, "MODES_Event");
            // The parameter query reuses the same WHERE through its join on MODES_Event, so it
            // returns only the parameters of the events loaded above.
            _db.LoadDataSet(Command(Params + where, dtFrom, dtTo), result, "MODES_EventParams");
            return result;
        }

        /// <summary>
        /// Записывает события набора с их параметрами в одной транзакции
        /// </summary>
        public bool AddEvents(EventsDataSet events)
        {
            // The method opens a connection of its own so that every insert shares one
            // transaction.
            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    foreach (EventsDataSet.MODES_EventRow row in events.MODES_Event)
                    {
                        DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_Event (evId, ""user"", ""time"", message, host)
                            VALUES (@evId, @user, @time, @message, @host) RETURNING id");
                        _db.AddInParameter(cmd, "@evId", DbType.Int32, row.evId);
                        _db.AddInParameter(cmd, "@user", DbType.String, row.user);
                        _db.AddInParameter(cmd, "@time", DbType.DateTime, row.time);
                        _db.AddInParameter(cmd, "@message", DbType.String, row.message);
                        _db.AddInParameter(cmd, "@host", DbType.String, row.host);
                        // RETURNING id yields the id the database assigned. The row's own id is
                        // not sent, and the parameters below are linked by this value.
                        int id = Convert.ToInt32(_db.ExecuteScalar(cmd, transaction));

                        // These are the child rows reached through the dataset relation between
                        // the two tables.
                        foreach (EventsDataSet.MODES_EventParamsRow param in row.GetMODES_EventParamsRows())
                        {
                            cmd = _db.GetSqlStringCommand("INSERT INTO MODES_EventParams (idEvent, idParam, value) VALUES (@idEvent, @idParam, @value)");
                            _db.AddInParameter(cmd, "@idEvent", DbType.Int32, id);
                            _db.AddInParameter(cmd, "@idParam", DbType.Int32, param.idParam);
                            _db.AddInParameter(cmd, "@value", DbType.String, param.value);
                            _db.ExecuteNonQuery(cmd, transaction);
                        }
                    }
                    // Commit is reached only when no insert threw. Otherwise, disposing the
                    // uncommitted transaction rolls everything back and the exception propagates,
                    // so true means the commit happened.
                    transaction.Commit();
                }
            }
            return true;
        }

        private DbCommand Command(string sql, DateTime dtFrom, DateTime dtTo)
        {
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "@dtFrom", DbType.DateTime, dtFrom);
            _db.AddInParameter(cmd, "@dtTo", DbType.DateTime, dtTo);
            return cmd;
        }
    }
}
