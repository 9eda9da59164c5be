using System;
using Modes.Common;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Архив оригиналов обмена со шлюзом СО (MODES_Originals): документ и ответ шлюза (UTF-8) с видом, сутками, шлюзом и автором
    /// </summary>
    public class ManagerOriginals
    {
        private readonly Database _db;

        public ManagerOriginals(Database db)
        {
            _db = db;
        }

        public ResultOperation SaveOriginal(DateTime dtTarget, OriginalStorageType type, int idGate, DateTime dt, XmlDocument original, XmlDocument reply, string author)
        {
            DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_Originals (dtTarget, type, idGate, dt, data, soResponse, author)
                VALUES (@dtTarget, @type, @idGate, @dt, @data, @soResponse, @author)");
            _db.AddInParameter(cmd, "@dtTarget", DbType.DateTime, dtTarget);
            _db.AddInParameter(cmd, "@type", DbType.Int32, (int)type);
            _db.AddInParameter(cmd, "@idGate", DbType.Int32, idGate);
            _db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
            _db.AddInParameter(cmd, "@data", DbType.Binary, Bytes(original));
            _db.AddInParameter(cmd, "@soResponse", DbType.Binary, Bytes(reply));
            _db.AddInParameter(cmd, "@author", DbType.String, author);
            _db.ExecuteNonQuery(cmd);
            return new ResultOperation { Completed = true };
        }

        private static object Bytes(XmlDocument doc)
        {
            return doc == null ? (object)DBNull.Value : Encoding.UTF8.GetBytes(doc.OuterXml);
        }
    }
}
