using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Метаданные в базе данных: типы объектов и характеристики, действующие на сутки
    /// </summary>
    public class ManagerMetadataSql : IManagerMetadata
    {
        private readonly Database _db;

        public ManagerMetadataSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Метаданные на сутки date для зоны idArea: характеристики типов, живые на date
        /// (переменные - только те, у которых задан шаг для зоны)
        /// </summary>
        public MetadataDataSet GetMetadataByDay(DateTime date, int idArea)
        {
            const string otp = @"FROM MODES_ObjectTypes_Params P
                WHERE P.dtLive1 <= @date AND (P.dtLive2 IS NULL OR P.dtLive2 > @date)
                  AND (P.""const"" OR EXISTS (SELECT 1 FROM MODES_ObjectTypesParams_Area A WHERE A.idOtp = P.id AND A.idArea = @idArea))";
            MetadataDataSet result = new MetadataDataSet();
            result.EnforceConstraints = false;
            Load(result, "MODES_ObjectTypes", "SELECT id, name, description, xmlTag, infrangible, useInUI, icon FROM MODES_ObjectTypes", date, idArea);
            Load(result, "MODES_Params", "SELECT id, name, xmlTag, idValueType FROM MODES_Params", date, idArea);
            Load(result, "MODES_ValueTypes", "SELECT id, name, description FROM MODES_ValueTypes", date, idArea);
            Load(result, "MODES_EnumValues", @"SELECT id, idValueType, name, description, dtLive1, dtLive2 FROM MODES_EnumValues
                WHERE (dtLive1 IS NULL OR dtLive1 <= @date) AND (dtLive2 IS NULL OR dtLive2 > @date)", date, idArea);
            Load(result, "MODES_ObjectTypes_Params", @"SELECT P.id, P.idObjectType, P.idParam, P.""const"", P.description, P.""order"", P.dtLive1, P.dtLive2,
                P.input, P.required, P.idSource, P.defVal, P.defSource, P.dontEditInUI, P.viewParamRules " + otp, date, idArea);
            Load(result, "MODES_ObjectTypesParams_Task", "SELECT T.id, T.idOtp, T.idTask, T.isClient FROM MODES_ObjectTypesParams_Task T WHERE T.idOtp IN (SELECT P.id " + otp + ")", date, idArea);
            Load(result, "MODES_ObjectTypesParams_Area", "SELECT A.id, A.idOtp, A.idArea, A.step FROM MODES_ObjectTypesParams_Area A WHERE A.idArea = @idArea AND A.idOtp IN (SELECT P.id " + otp + ")", date, idArea);
            result.EnforceConstraints = true;
            return result;
        }

        /// <summary>
        /// Версия метаданных зоны (DateTime.MinValue, если версия не записана)
        /// </summary>
        public DateTime GetMetaDataVersion(int idArea)
        {
            DbCommand cmd = _db.GetSqlStringCommand("SELECT version FROM MODES_MetadataVersion WHERE idArea = @idArea");
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            object version = _db.ExecuteScalar(cmd);
            return version == null || version == DBNull.Value ? DateTime.MinValue : DateTime.SpecifyKind((DateTime)version, DateTimeKind.Utc);
        }

        private void Load(DataSet ds, string table, string sql, DateTime date, int idArea)
        {
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            if (sql.Contains("@date"))
            {
                _db.AddInParameter(cmd, "@date", DbType.DateTime, date);
            }
            if (sql.Contains("@idArea"))
            {
                _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            }
            _db.LoadDataSet(cmd, ds, table);
        }
    }
}
