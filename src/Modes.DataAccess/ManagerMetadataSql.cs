/*
 * Fills a MetadataDataSet either completely or with only what is in force on one day in one area,
 * and writes metadata changes and per-area version marks. Every read goes through Load, which
 * binds @date and @idArea only when the SQL text contains them; unfiltered queries pass
 * DateTime.MinValue and 0, which are then ignored. The day filter is one text, otp, used for the
 * object type characteristics and, as an IN subquery, for their task and area rows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Метаданные в базе данных: типы объектов и характеристики, действующие на сутки
    /// </summary>
    public class ManagerMetadataSql : ManagerMetadata, IManagerMetadata
    {
        private const string ObjectTypes = "SELECT id, name, description, xmlTag, infrangible, useInUI, icon FROM MODES_ObjectTypes";
        private const string Params = "SELECT id, name, xmlTag, idValueType FROM MODES_Params";
        private const string ValueTypes = "SELECT id, name, description FROM MODES_ValueTypes";
        private const string EnumValues = "SELECT id, idValueType, name, description, dtLive1, dtLive2 FROM MODES_EnumValues";
        /// <summary>
        /// The text ends with a space and no FROM, so callers append either a plain FROM or the
        /// filtered otp clause.
        /// </summary>
        private const string ObjectTypesParams = @"SELECT P.id, P.idObjectType, P.idParam, P.""const"", P.description, P.""order"", P.dtLive1, P.dtLive2,
                P.input, P.required, P.idSource, P.defVal, P.defSource, P.dontEditInUI, P.viewParamRules ";
        private const string Tasks = "SELECT T.id, T.idOtp, T.idTask, T.isClient FROM MODES_ObjectTypesParams_Task T";
        private const string Areas = "SELECT A.id, A.idOtp, A.idArea, A.step FROM MODES_ObjectTypesParams_Area A";

        private readonly Database _db;

        public ManagerMetadataSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Все метаданные: все версии характеристик типов и значений перечислений
        /// </summary>
        public override MetadataDataSet GetMetadata()
        {
            MetadataDataSet result = new MetadataDataSet();
            // No placeholder appears here, so each table is loaded in full with nothing bound.
            Load(result, "MODES_ObjectTypes", ObjectTypes, DateTime.MinValue, 0);
            Load(result, "MODES_Params", Params, DateTime.MinValue, 0);
            Load(result, "MODES_ValueTypes", ValueTypes, DateTime.MinValue, 0);
            Load(result, "MODES_EnumValues", EnumValues, DateTime.MinValue, 0);
            Load(result, "MODES_ObjectTypes_Params", ObjectTypesParams + "FROM MODES_ObjectTypes_Params P", DateTime.MinValue, 0);
            Load(result, "MODES_ObjectTypesParams_Task", Tasks, DateTime.MinValue, 0);
            Load(result, "MODES_ObjectTypesParams_Area", Areas, DateTime.MinValue, 0);
            return result;
        }

        /// <summary>
        /// Метаданные на сутки date для зоны idArea: характеристики типов, живые на date
        /// (переменные - только те, у которых задан шаг для зоны)
        /// </summary>
        public MetadataDataSet GetMetadataByDay(DateTime date, int idArea)
        {
            // A characteristic is in force at date when dtLive1 <= date < dtLive2, and a null
            // dtLive2 has no end. A const one always qualifies; a variable one qualifies only when
            // it has an area row for idArea.
            const string otp = @"FROM MODES_ObjectTypes_Params P
                WHERE P.dtLive1 <= @date AND (P.dtLive2 IS NULL OR P.dtLive2 > @date)
                  AND (P.""const"" OR EXISTS (SELECT 1 FROM MODES_ObjectTypesParams_Area A WHERE A.idOtp = P.id AND A.idArea = @idArea))";
            MetadataDataSet result = new MetadataDataSet();
            // Constraints stay off while the filtered tables are filled. They are checked when set
            // back to true, which throws if the loaded rows break any of them.
            result.EnforceConstraints = false;
            Load(result, "MODES_ObjectTypes", ObjectTypes, date, idArea);
            Load(result, "MODES_Params", Params, date, idArea);
            Load(result, "MODES_ValueTypes", ValueTypes, date, idArea);
            // Here either bound may be null and is then open. In otp, by contrast, a null dtLive1
            // fails the comparison and excludes the row.
            Load(result, "MODES_EnumValues", EnumValues + @"
                WHERE (dtLive1 IS NULL OR dtLive1 <= @date) AND (dtLive2 IS NULL OR dtLive2 > @date)", date, idArea);
            Load(result, "MODES_ObjectTypes_Params", ObjectTypesParams + otp, date, idArea);
            // Task rows are kept only for characteristics selected by otp. Area rows are further
            // limited to idArea.
            Load(result, "MODES_ObjectTypesParams_Task", Tasks + " WHERE T.idOtp IN (SELECT P.id " + otp + ")", date, idArea);
            Load(result, "MODES_ObjectTypesParams_Area", Areas + " WHERE A.idArea = @idArea AND A.idOtp IN (SELECT P.id " + otp + ")", date, idArea);
            result.EnforceConstraints = true;
            return result;
        }

        /// <summary>
        /// Неделимые типы объектов (infrangible)
        /// </summary>
        public MetadataDataSet GetInfrangibleTypes()
        {
            MetadataDataSet result = new MetadataDataSet();
            // Only the MODES_ObjectTypes table of the result is filled.
            Load(result, "MODES_ObjectTypes", ObjectTypes + " WHERE infrangible", DateTime.MinValue, 0);
            return result;
        }

        /// <summary>
        /// Версия метаданных зоны (DateTime.MinValue, если версия не записана)
        /// </summary>
        public override DateTime GetMetaDataVersion(int idArea)
        {
            DbCommand cmd = _db.GetSqlStringCommand("SELECT version FROM MODES_MetadataVersion WHERE idArea = @idArea");
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            object version = _db.ExecuteScalar(cmd);
            // ExecuteScalar gives null when the area has no row and DBNull when the version column
            // is null. Both become DateTime.MinValue.
            return version == null || version == DBNull.Value ? DateTime.MinValue : DateTime.SpecifyKind((DateTime)version, DateTimeKind.Utc);
        }

        /// <summary>
        /// Записывает изменения метаданных: удалённые, изменённые и добавленные строки всех таблиц набора
        /// (по первичному ключу таблицы; в добавленной строке пустые столбцы получают значения по умолчанию);
        /// inTransaction - одной транзакцией: при ошибке не записывается ничего
        /// </summary>
        public override void UpdateMetadata(MetadataDataSet changes, bool inTransaction)
        {
            DataSetChanges.Save(_db, changes, inTransaction);
        }

        /// <summary>
        /// Записывает версию метаданных зоны idArea
        /// </summary>
        public override void SetNewVersion(DateTime version, int idArea)
        {
            DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_MetadataVersion (idArea, version) VALUES (@idArea, @version)
                ON CONFLICT (idArea) DO UPDATE SET version = EXCLUDED.version");
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            _db.AddInParameter(cmd, "@version", DbType.DateTime, version);
            _db.ExecuteNonQuery(cmd);
        }

        private void Load(DataSet ds, string table, string sql, DateTime date, int idArea)
        {
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            // A parameter is added only when the text uses it, because a bound parameter with no
            // placeholder is not needed by the query.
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
