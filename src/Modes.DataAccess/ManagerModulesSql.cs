using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Внешние модули в базе данных (MODES_Modules)
    /// </summary>
    public class ManagerModulesSql : IManagerModules
    {
        private readonly Database _db;

        public ManagerModulesSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Периоды действия модулей (без сборок) по возрастанию даты
        /// </summary>
        public ModulesDataSet GetAllPeriods()
        {
            ModulesDataSet result = new ModulesDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, name, dt FROM MODES_Modules ORDER BY name, dt"), result, "MODES_Modules");
            return result;
        }

        /// <summary>
        /// Модуль name, действующий с даты dt, со сборкой
        /// </summary>
        public ModulesDataSet GetModuleByDate(DateTime dt, string name)
        {
            ModulesDataSet result = new ModulesDataSet();
            DbCommand cmd = _db.GetSqlStringCommand("SELECT id, name, dt, module FROM MODES_Modules WHERE name = @name AND dt = @dt");
            _db.AddInParameter(cmd, "@name", DbType.String, name);
            _db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
            _db.LoadDataSet(cmd, result, "MODES_Modules");
            return result;
        }
    }
}
