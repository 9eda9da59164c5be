using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Настройки в базе данных: слои задач
    /// </summary>
    public class ManagerOptionsSql : IManagerOptions
    {
        private const string Layers = @"SELECT id, idTask, name, localOffSet, ""offset"", idArea, idTreeKind, day, period FROM MODES_Layers";

        private readonly Database _db;

        public ManagerOptionsSql(Database db)
        {
            _db = db;
        }

        public OptionsDataSet GetLayers()
        {
            OptionsDataSet result = new OptionsDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand(Layers), result, "MODES_Layers");
            return result;
        }

        public OptionsDataSet GetLayersByArea(int idArea)
        {
            OptionsDataSet result = new OptionsDataSet();
            DbCommand cmd = _db.GetSqlStringCommand(Layers + " WHERE idArea = @idArea");
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            _db.LoadDataSet(cmd, result, "MODES_Layers");
            return result;
        }
    }
}
