/*
 * Stores and reads archived originals in MODES_Originals through an Enterprise Library Database,
 * using PostgreSQL SQL. Both public save overloads end in Save, which inserts one row; the XML
 * overload first compresses the documents with Bytes. Queries that return several originals build
 * their SELECT with Select and map the rows with Read, which reads columns by fixed position. The
 * Guid author form written on save is the form OriginalContains matches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.Common;
using Modes.OriginalsArchive;

namespace Modes.DataAccess.OriginalsArchive
{
    /// <summary>
    /// Архив оригиналов в базе данных (MODES_Originals): автор - логин отправителя или код абонента
    /// </summary>
    public class ManagerOriginalsArchiveSQL : ManagerOriginalsArchive
    {
        private readonly Database _db;

        public ManagerOriginalsArchiveSQL(Database db)
        {
            _db = db;
        }

        public override byte[] GetMaketOriginal(DateTime dtTarget, OriginalStorageType type, DateTime dt)
        {
            // When several rows share dtTarget, type and dt, the one with the highest id wins. The
            // as cast yields null both when no row matches and when data is NULL.
            DbCommand cmd = _db.GetSqlStringCommand("SELECT data FROM MODES_Originals WHERE dtTarget = @dtTarget AND type = @type AND dt = @dt ORDER BY id DESC LIMIT 1");
            _db.AddInParameter(cmd, "@dtTarget", DbType.DateTime, dtTarget);
            _db.AddInParameter(cmd, "@type", DbType.Int32, (int)type);
            _db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
            return _db.ExecuteScalar(cmd) as byte[];
        }

        public override bool OriginalContains(Guid author, int id)
        {
            // author is matched on the Guid's text form, the same form the Guid overload of
            // SaveOriginal writes. count(*) comes back as bigint, hence Convert.ToInt64.
            DbCommand cmd = _db.GetSqlStringCommand("SELECT count(*) FROM MODES_Originals WHERE author = @author AND idSource = @id");
            _db.AddInParameter(cmd, "@author", DbType.String, author.ToString());
            _db.AddInParameter(cmd, "@id", DbType.Int32, id);
            return Convert.ToInt64(_db.ExecuteScalar(cmd)) > 0;
        }

        public override ResultOperation SaveOriginal(DateTime dtTarget, OriginalStorageType type, int idGate, DateTime dt, byte[] data, byte[] soResponse, Guid? author, int? id)
        {
            // id is stored as idSource. After saving with author g and id 7, OriginalContains(g,
            // 7) returns true.
            return Save(dtTarget, type, idGate, dt, data, soResponse, author == null ? null : author.Value.ToString(), id);
        }

        /// <summary>
        /// Оригинал обмена со шлюзом (запрос и ответ шлюза) от отправителя author
        /// </summary>
        public ResultOperation SaveOriginal(DateTime dtTarget, OriginalStorageType type, int idGate, DateTime dt, XmlDocument original, XmlDocument reply, string author)
        {
            // Both documents go through Bytes before storing, and idSource stays NULL, so
            // OriginalContains never matches these rows.
            return Save(dtTarget, type, idGate, dt, Bytes(original), Bytes(reply), author, null);
        }

        /// <summary>
        /// Оригиналы по кодам
        /// </summary>
        public DataModel[] GetMaketOriginal(int[] ids, bool withData, bool withResponse)
        {
            DbCommand cmd = Select("id = ANY(string_to_array(@ids, ';')::integer[])", withData, withResponse);
            // The ids travel as one string: {3, 7} becomes "3;7", which string_to_array splits and
            // the query casts to integer[]. A null array makes string.Join throw
            // ArgumentNullException.
            _db.AddInParameter(cmd, "@ids", DbType.String, string.Join(";", ids));
            return Read(cmd);
        }

        /// <summary>
        /// Оригиналы на сутки с dtFrom до dtTo (null - без границы)
        /// </summary>
        public DataModel[] GetMaketOriginal(DateTime? dtFrom, DateTime? dtTo, bool withData, bool withResponse)
        {
            // The range on dtTarget is half-open: a row at dtFrom is included and a row at dtTo is
            // not, so equal bounds return nothing. The CAST lets a NULL parameter switch its bound
            // off.
            DbCommand cmd = Select("(CAST(@dtFrom AS timestamp) IS NULL OR dtTarget >= @dtFrom) AND (CAST(@dtTo AS timestamp) IS NULL OR dtTarget < @dtTo)", withData, withResponse);
            _db.AddInParameter(cmd, "@dtFrom", DbType.DateTime, (object)dtFrom ?? DBNull.Value);
            _db.AddInParameter(cmd, "@dtTo", DbType.DateTime, (object)dtTo ?? DBNull.Value);
            return Read(cmd);
        }

        private ResultOperation Save(DateTime dtTarget, OriginalStorageType type, int idGate, DateTime dt, byte[] data, byte[] soResponse, string author, int? id)
        {
            DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_Originals (dtTarget, type, idGate, dt, data, soResponse, author, idSource)
                VALUES (@dtTarget, @type, @idGate, @dt, @data, @soResponse, @author, @idSource)");
            _db.AddInParameter(cmd, "@dtTarget", DbType.DateTime, dtTarget);
            _db.AddInParameter(cmd, "@type", DbType.Int32, (int)type);
            _db.AddInParameter(cmd, "@idGate", DbType.Int32, idGate);
            _db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
            _db.AddInParameter(cmd, "@data", DbType.Binary, (object)data ?? DBNull.Value);
            _db.AddInParameter(cmd, "@soResponse", DbType.Binary, (object)soResponse ?? DBNull.Value);
            _db.AddInParameter(cmd, "@author", DbType.String, (object)author ?? DBNull.Value);
            _db.AddInParameter(cmd, "@idSource", DbType.Int32, (object)id ?? DBNull.Value);
            _db.ExecuteNonQuery(cmd);
            // Completed is always true here; a failed insert throws from ExecuteNonQuery instead.
            return new ResultOperation { Completed = true };
        }

        private DbCommand Select(string where, bool withData, bool withResponse)
        {
            // Unrequested data or soResponse columns are selected as NULL, so every row keeps nine
            // columns in this order, and Read depends on those positions. The where text is
            // spliced into the SQL and comes from the fixed strings in the two callers above.
            return _db.GetSqlStringCommand("SELECT id, dtTarget, type, idGate, dt, author, idSource, "
                + (withData ? "data" : "NULL") + " AS data, " + (withResponse ? "soResponse" : "NULL") + " AS soResponse FROM MODES_Originals WHERE " + where + " ORDER BY id");
        }

        private DataModel[] Read(DbCommand cmd)
        {
            List<DataModel> result = new List<DataModel>();
            using (IDataReader reader = _db.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    // SpecifyKind labels both dates as UTC without shifting their values. Nullable
                    // columns are checked with IsDBNull before reading.
                    result.Add(new DataModel
                    {
                        Id = reader.GetInt32(0),
                        DtTarget = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc),
                        Type = (OriginalStorageType)reader.GetInt32(2),
                        IdGate = reader.GetInt32(3),
                        Dt = DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc),
                        Author = reader.IsDBNull(5) ? null : reader.GetString(5),
                        IdSource = reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                        Data = reader.IsDBNull(7) ? null : (byte[])reader[7],
                        SoResponse = reader.IsDBNull(8) ? null : (byte[])reader[8]
                    });
                }
            }
            return result.ToArray();
        }

        private static byte[] Bytes(XmlDocument doc)
        {
            // A null document gives null, which is stored as NULL. Otherwise OuterXml is encoded
            // as UTF-16 and compressed, so readers must decompress and decode it the same way.
            return doc == null ? null : GZipCompressor.Compress(Encoding.Unicode.GetBytes(doc.OuterXml));
        }
    }
}
