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

        /// <summary>
        /// Записывает изменения модулей (периоды и сборки)
        /// </summary>
        public void UpdateModule(ModulesDataSet changes, bool inTransaction)
        {
            DataSetChanges.Save(_db, changes, inTransaction);
        }

        /// <summary>
        /// Записывает версию модуля, полученную со шлюза СО
        /// </summary>
        public void SetNewVersion(DateTime version, ModesModule module)
        {
            DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_ModuleVersion (module, version) VALUES (@module, @version)
                ON CONFLICT (module) DO UPDATE SET version = EXCLUDED.version");
            _db.AddInParameter(cmd, "@module", DbType.Int32, (int)module);
            _db.AddInParameter(cmd, "@version", DbType.DateTime, version);
            _db.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Версия модуля (DateTime.MinValue, если версия не записана)
        /// </summary>
        public DateTime GetVersionModule(ModesModule module)
        {
            DbCommand cmd = _db.GetSqlStringCommand("SELECT version FROM MODES_ModuleVersion WHERE module = @module");
            _db.AddInParameter(cmd, "@module", DbType.Int32, (int)module);
            object version = _db.ExecuteScalar(cmd);
            return version == null || version == DBNull.Value ? DateTime.MinValue : DateTime.SpecifyKind((DateTime)version, DateTimeKind.Utc);
        }
    }
}
