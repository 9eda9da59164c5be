/*
 * Reads and writes exchange abonents and their station codes in PostgreSQL through the Enterprise
 * Library Database passed to the constructor. Get runs one query that joins each abonent to its
 * stations and folds the ordered rows into one InterLevelAbonent per id. Set replaces each given
 * abonent and its stations inside a single transaction and reports the outcome as a
 * ResultOperation instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.Common;

namespace Modes.InterLevel
{
    /// <summary>
    /// Абоненты межуровневого обмена в базе данных (MODES_InterLevelAbonents, станции - MODES_InterLevelObjects)
    /// </summary>
    public class ManagerInterLevelSql
    {
        private readonly Database _db;

        public ManagerInterLevelSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Абоненты с кодами ids (null - все)
        /// </summary>
        public IEnumerable<InterLevelAbonent> Get(int[] ids)
        {
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT A.id, A.sql_uid, O.idInner FROM MODES_InterLevelAbonents A
                LEFT JOIN MODES_InterLevelObjects O ON O.idAbonent = A.id
                WHERE CAST(@ids AS text) IS NULL OR A.id = ANY(string_to_array(@ids, ';')::integer[]) ORDER BY A.id, O.idInner");
            // ids travel as one string: { 3, 7 } becomes "3;7", which the query splits and casts
            // to integer[]. A null array is sent as DBNull, so the IS NULL branch returns every
            // abonent. An empty array becomes an empty string, which is not NULL, so that branch
            // does not apply.
            _db.AddInParameter(cmd, "@ids", DbType.String, ids == null ? (object)DBNull.Value : string.Join(";", ids));
            List<InterLevelAbonent> result = new List<InterLevelAbonent>();
            using (IDataReader reader = _db.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    // Rows are sorted by A.id, so all rows of one abonent are consecutive and
                    // comparing with the last abonent built is enough. For example, rows (1,u,10),
                    // (1,u,12), (2,v,NULL) give abonent 1 with Objects [10, 12] and abonent 2 with
                    // an empty list. The NULL comes from the LEFT JOIN when an abonent has no
                    // stations.
                    InterLevelAbonent abonent = result.LastOrDefault();
                    if (abonent == null || abonent.id != reader.GetInt32(0))
                        result.Add(abonent = new InterLevelAbonent { id = reader.GetInt32(0), Sql_uid = reader.GetGuid(1), Objects = new List<int>() });
                    if (!reader.IsDBNull(2))
                        abonent.Objects.Add(reader.GetInt32(2));
                }
            }
            // The reader is disposed before returning, and the caller receives a fully built list.
            return result;
        }

        /// <summary>
        /// Записывает абонентов (заменяет абонентов с теми же кодами и их станции)
        /// </summary>
        public ResultOperation Set(IEnumerable<InterLevelAbonent> abonents)
        {
            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                DbTransaction transaction = connection.BeginTransaction();
                try
                {
                    foreach (InterLevelAbonent abonent in abonents)
                    {
                        // For each abonent, its station rows are deleted first, then its own row;
                        // both are then inserted again. An id listed twice in the input ends with
                        // the data of its last entry.
                        DbCommand cmd = _db.GetSqlStringCommand(@"DELETE FROM MODES_InterLevelObjects WHERE idAbonent = @id;
                            DELETE FROM MODES_InterLevelAbonents WHERE id = @id;
                            INSERT INTO MODES_InterLevelAbonents (id, sql_uid) VALUES (@id, @uid);
                            INSERT INTO MODES_InterLevelObjects (idAbonent, idInner) SELECT @id, unnest(string_to_array(@objects, ';')::integer[])");
                        _db.AddInParameter(cmd, "@id", DbType.Int32, abonent.id);
                        _db.AddInParameter(cmd, "@uid", DbType.Guid, abonent.Sql_uid);
                        // Null Objects is sent as an empty string, the same as an empty list.
                        _db.AddInParameter(cmd, "@objects", DbType.String, string.Join(";", abonent.Objects ?? new List<int>()));
                        _db.ExecuteNonQuery(cmd, transaction);
                    }
                    transaction.Commit();
                    return new ResultOperation { Completed = true };
                }
                catch (Exception ex)
                {
                    // Any failure undoes every abonent of this call. Open and BeginTransaction run
                    // before the try, so their exceptions reach the caller instead of a
                    // ResultOperation.
                    transaction.Rollback();
                    return new ResultOperation { Completed = false, CompletedMessage = "Ошибка записи абонентов: " + ex.Message };
                }
            }
        }
    }
}
