/*
 * Loads and saves plans together with their objects and characteristic points, mapping three
 * tables onto the in-memory PowerPlanMod, PowerPlanObjMod and PowerPlanObjParamValueMod tree.
 * GetData reads all three tables in one batch. It links objects to plans by idPlan and points to
 * objects by idPlan and "inner", then marks every loaded plan as Fine. SetData writes back only
 * plans whose State is not Fine, all in one transaction, and rewrites their objects and points
 * from scratch. It copies database ids and the Fine state onto the plans only after the commit
 * succeeds, and it reports failures through ResultOperation instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.Common;

namespace Modes.DataAccess.GraphInitialization
{
    /// <summary>
    /// Графики разворота (графики инициализации) в базе данных: планы (MODES_PowerPlan), их объекты (MODES_PowerPlanObj)
    /// и точки характеристик объектов (MODES_PowerPlanValue)
    /// </summary>
    public class ManagerGI
    {
        private readonly Database _db;

        public ManagerGI(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Все графики разворота с объектами и точками
        /// </summary>
        public IEnumerable<PowerPlanMod> GetData()
        {
            // The three SELECTs run as one batch, so data.Tables[0], [1] and [2] hold plans,
            // objects and points in that order, and the loops below depend on that order.
            DataSet data = _db.ExecuteDataSet(_db.GetSqlStringCommand(@"SELECT id, mainObj, ""order"", type, comment, stateControlFrom, stateControlTo,
                    stateDescription, analyzeParam, analyzeParamValues FROM MODES_PowerPlan ORDER BY id;
                SELECT idPlan, ""inner"" FROM MODES_PowerPlanObj;
                SELECT idPlan, ""inner"", idParam, time, value FROM MODES_PowerPlanValue"));
            // Plans are indexed by database id so that object and point rows can find their plan;
            // a duplicate id in MODES_PowerPlan makes Add throw.
            Dictionary<int, PowerPlanMod> plans = new Dictionary<int, PowerPlanMod>();
            foreach (DataRow row in data.Tables[0].Rows)
            {
                // Columns are read by position in SELECT order. `as string` turns a database NULL
                // into null, and stateControlTo is the only nullable integer, so it is read
                // through IsNull. The other integer columns must be non-null, or the cast throws.
                plans.Add((int)row[0], new PowerPlanMod((int)row[1], (int)row[2], (int)row[3], row[4] as string, (int)row[5],
                    row.IsNull(6) ? (int?)null : (int)row[6], row[7] as string, (int)row[8], row[9] as string) { id = (int)row[0] });
            }
            foreach (DataRow row in data.Tables[1].Rows)
            {
                // An object row whose idPlan matches no plan makes the indexer throw
                // KeyNotFoundException. AddObject also sets the object's back-reference to the
                // plan, which later point edits use to mark the plan changed.
                plans[(int)row[0]].AddObject(new PowerPlanObjMod((int)row[1]));
            }
            foreach (DataRow row in data.Tables[2].Rows)
            {
                // The point goes to the first object of its plan with the same "inner", and First
                // throws if there is none. The constructor takes time, value, idParam, so the
                // columns are passed as 3, 4, 2 rather than in SELECT order, and value must come
                // back as a double for the cast to work.
                plans[(int)row[0]].Objects.First(n => n.IdInner == (int)row[1]).AddParam(new PowerPlanObjParamValueMod((int)row[3], (double)row[4], (int)row[2]));
            }
            foreach (PowerPlanMod plan in plans.Values)
            {
                // A new plan starts in State.Add and Change only moves Fine to Add, so every plan
                // is still in Add after the loading calls above. Resetting them to Fine here is
                // what stops SetData from rewriting every loaded plan.
                plan.State = State.Fine;
            }
            return plans.Values.ToList();
        }

        /// <summary>
        /// Записывает изменённые, новые и удалённые графики одной транзакцией: объекты и точки плана записываются заново
        /// </summary>
        public ResultOperation SetData(List<PowerPlanMod> plans)
        {
            // id записанных планов: плану - только после фиксации транзакции
            Dictionary<PowerPlanMod, int> ids = new Dictionary<PowerPlanMod, int>();
            try
            {
                using (DbConnection connection = _db.CreateConnection())
                {
                    connection.Open();
                    // If any command throws, the transaction is disposed without Commit and
                    // everything written so far is rolled back, so the database gets all the
                    // listed changes or none of them.
                    using (DbTransaction transaction = connection.BeginTransaction())
                    {
                        // Plans that are not Fine are either State.Add (new, or loaded and then
                        // changed) or State.Delete.
                        foreach (PowerPlanMod plan in plans.Where(n => n.State != State.Fine))
                        {
                            // A stored plan (id > 0) first loses all its points and then its
                            // objects, children before the plan row they reference through idPlan.
                            // For a deleted plan, the same command also removes the plan row.
                            if (plan.id > 0)
                            {
                                DbCommand delete = _db.GetSqlStringCommand(@"DELETE FROM MODES_PowerPlanValue WHERE idPlan = @id;
                                    DELETE FROM MODES_PowerPlanObj WHERE idPlan = @id" + (plan.State == State.Delete ? "; DELETE FROM MODES_PowerPlan WHERE id = @id" : null));
                                _db.AddInParameter(delete, "@id", DbType.Int32, plan.id);
                                _db.ExecuteNonQuery(delete, transaction);
                            }
                            // A deleted plan that was never stored (id 0) reaches this point
                            // without any statement having run, and is simply skipped.
                            if (plan.State == State.Delete)
                            {
                                continue;
                            }
                            // id > 0 selects UPDATE and anything else selects INSERT. Both return
                            // the plan's id, so one path serves new and changed plans alike.
                            DbCommand cmd = _db.GetSqlStringCommand(plan.id > 0
                                ? @"UPDATE MODES_PowerPlan SET mainObj = @mainObj, ""order"" = @order, type = @type, comment = @comment, stateControlFrom = @from,
                                    stateControlTo = @to, stateDescription = @description, analyzeParam = @param, analyzeParamValues = @values WHERE id = @id RETURNING id"
                                : @"INSERT INTO MODES_PowerPlan (mainObj, ""order"", type, comment, stateControlFrom, stateControlTo, stateDescription, analyzeParam,
                                    analyzeParamValues) VALUES (@mainObj, @order, @type, @comment, @from, @to, @description, @param, @values) RETURNING id");
                            _db.AddInParameter(cmd, "@id", DbType.Int32, plan.id);
                            _db.AddInParameter(cmd, "@mainObj", DbType.Int32, plan.MainObj);
                            _db.AddInParameter(cmd, "@order", DbType.Int32, plan.Order);
                            _db.AddInParameter(cmd, "@type", DbType.Int32, plan.Type);
                            _db.AddInParameter(cmd, "@comment", DbType.String, plan.Comment);
                            _db.AddInParameter(cmd, "@from", DbType.Int32, plan.StateControlFrom);
                            _db.AddInParameter(cmd, "@to", DbType.Int32, plan.StateControlTo);
                            _db.AddInParameter(cmd, "@description", DbType.String, plan.StateDescription);
                            _db.AddInParameter(cmd, "@param", DbType.Int32, plan.AnalyzeParam);
                            _db.AddInParameter(cmd, "@values", DbType.String, plan.AnalyzeParamValues);
                            // The id is kept in ids rather than plan.id, so a rollback leaves the
                            // plans unchanged. Convert accepts whichever numeric type the provider
                            // returns for the scalar.
                            ids[plan] = Convert.ToInt32(_db.ExecuteScalar(cmd, transaction));
                            // Objects and points are inserted anew because their old rows were
                            // deleted above. Params leaves out points flagged Deleted, so those
                            // points drop out of the database here.
                            foreach (PowerPlanObjMod obj in plan.Objects)
                            {
                                DbCommand objCmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_PowerPlanObj (idPlan, ""inner"") VALUES (@id, @inner)");
                                _db.AddInParameter(objCmd, "@id", DbType.Int32, ids[plan]);
                                _db.AddInParameter(objCmd, "@inner", DbType.Int32, obj.IdInner);
                                _db.ExecuteNonQuery(objCmd, transaction);
                                foreach (PowerPlanObjParamValueMod point in obj.Params)
                                {
                                    DbCommand pointCmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_PowerPlanValue (idPlan, ""inner"", idParam, time, value)
                                        VALUES (@id, @inner, @param, @time, @value)");
                                    _db.AddInParameter(pointCmd, "@id", DbType.Int32, ids[plan]);
                                    _db.AddInParameter(pointCmd, "@inner", DbType.Int32, obj.IdInner);
                                    _db.AddInParameter(pointCmd, "@param", DbType.Int32, point.IdParam);
                                    _db.AddInParameter(pointCmd, "@time", DbType.Int32, point.Time);
                                    _db.AddInParameter(pointCmd, "@value", DbType.Double, point.Value);
                                    _db.ExecuteNonQuery(pointCmd, transaction);
                                }
                            }
                        }
                        transaction.Commit();
                    }
                }
                // New and changed plans are both in State.Add, so this loop writes back the new id
                // for inserted plans and the same id for updated ones, then marks them Fine. Plans
                // in State.Delete keep that state.
                foreach (PowerPlanMod plan in plans.Where(n => n.State == State.Add))
                {
                    plan.id = ids[plan];
                    plan.State = State.Fine;
                }
                return new ResultOperation { Completed = true };
            }
            catch (Exception ex)
            {
                // Any failure, including one that rolled the transaction back, becomes Completed =
                // false with the exception text. The plans keep their ids and states, so the same
                // list can be passed to SetData again.
                return new ResultOperation { Completed = false, CompletedMessage = ex.Message };
            }
        }
    }
}
