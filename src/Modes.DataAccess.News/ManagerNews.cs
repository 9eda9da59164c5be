/*
 * Reads and writes news items and per-gate news versions through an Enterprise Library Database,
 * using PostgreSQL upserts. A gate's version is read by GetNewsVersionByGate and stored by
 * SetNewsVersionByGate. SetNews writes a batch of items in one transaction. The only state the
 * class holds is the injected Database.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess.News
{
    /// <summary>
    /// Новости СО в базе данных (MODES_News) и версии новостей по шлюзам (MODES_NewsVersion)
    /// </summary>
    public class ManagerNews
    {
        private readonly Database _db;

        public ManagerNews(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Версия новостей, полученных со шлюза idGate (DateTime.MinValue, если новостей с него не было)
        /// </summary>
        public DateTime GetNewsVersionByGate(int idGate)
        {
            DbCommand cmd = _db.GetSqlStringCommand("SELECT version FROM MODES_NewsVersion WHERE idGate = @idGate");
            _db.AddInParameter(cmd, "@idGate", DbType.Int32, idGate);
            object version = _db.ExecuteScalar(cmd);
            // ExecuteScalar gives null when no row matches and DBNull when the stored version is
            // NULL. Both become DateTime.MinValue, which compares earlier than any real version.
            return version == null || version == DBNull.Value ? DateTime.MinValue : (DateTime)version;
        }

        public void SetNewsVersionByGate(int idGate, DateTime version)
        {
            // Upsert keyed on idGate: the first call for a gate inserts a row, and later calls
            // overwrite its version. PostgreSQL needs a unique constraint or index on idGate for
            // this ON CONFLICT clause.
            DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_NewsVersion (idGate, version) VALUES (@idGate, @version)
                ON CONFLICT (idGate) DO UPDATE SET version = EXCLUDED.version");
            _db.AddInParameter(cmd, "@idGate", DbType.Int32, idGate);
            _db.AddInParameter(cmd, "@version", DbType.DateTime, version);
            _db.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Записывает новости: новые добавляются, уже полученные (тот же uid) обновляются с сохранением отметки о прочтении
        /// </summary>
        public void SetNews(Modes.Common.News[] news)
        {
            // One connection and one transaction cover the whole batch. If any insert throws,
            // Commit is never reached and disposing the transaction rolls back the earlier rows.
            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    // A null array throws here, after the connection is open. An empty array
                    // commits a transaction with no statements. If two items share a uid, the
                    // second updates the row the first inserted.
                    foreach (Modes.Common.News item in news)
                    {
                        DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_News (uid, created, modified, published, caption, body, author, idGate, isRead)
                            VALUES (@uid, @created, @modified, @published, @caption, @body, @author, @idGate, @isRead)
                            ON CONFLICT (uid) DO UPDATE SET created = EXCLUDED.created, modified = EXCLUDED.modified, published = EXCLUDED.published,
                                caption = EXCLUDED.caption, body = EXCLUDED.body, author = EXCLUDED.author, idGate = EXCLUDED.idGate");
                        _db.AddInParameter(cmd, "@uid", DbType.Guid, item.Uid);
                        _db.AddInParameter(cmd, "@created", DbType.DateTime, item.Created);
                        _db.AddInParameter(cmd, "@modified", DbType.DateTime, item.Modified);
                        _db.AddInParameter(cmd, "@published", DbType.DateTime, item.Published);
                        _db.AddInParameter(cmd, "@caption", DbType.String, item.Caption);
                        _db.AddInParameter(cmd, "@body", DbType.String, item.Body);
                        _db.AddInParameter(cmd, "@author", DbType.String, item.Author);
                        _db.AddInParameter(cmd, "@idGate", DbType.Int32, item.IdGate);
                        _db.AddInParameter(cmd, "@isRead", DbType.Boolean, item.IsRead);
                        _db.ExecuteNonQuery(cmd, transaction);
                    }
                    transaction.Commit();
                }
            }
        }
    }
}
