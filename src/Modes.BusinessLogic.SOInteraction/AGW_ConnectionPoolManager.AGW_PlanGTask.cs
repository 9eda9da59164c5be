/*
 * Runs one gateway step for planned schedules. The GetData flag fixed at construction makes
 * ExecuteOperation run either Data() or Vers(). Vers() turns the per-gate plan information from
 * GetPlansInfo into event messages on the result. For Schedule-priority runs on gates with
 * PGCheck, a completed data pass is returned as incomplete with a MaxWait value. PL is set to null
 * before ExecuteOperation returns, whichever branch ran.
 */
using Modes.DataAccess;
using Modes.NetAccess;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Services.Protocols;

namespace Modes.BusinessLogic.SOInteraction {
    public static partial class AGW_ConnectionPoolManager {
        /// <summary>
        /// Планирование получения данных по плановым графикам
        /// </summary>
        public partial class AGW_PlanGTask : AGW_TaskItem {
            /// <summary>
            /// Selects the branch in ExecuteOperation: true runs Data(), false runs only the
            /// version query in Vers(); it is readonly, so it stays fixed for the task.
            /// </summary>
            private readonly bool GetData = false;
            private readonly bool AllForced = false;
            private readonly PlanType TargetPlan;
            private readonly int Gate = 0;
            private readonly string ClientId;

            #region "Работа с данными"

            /// <summary>
            /// Vers resets CyrPr to 0 and PrAdd to 100 at the start of each versions pass.
            /// </summary>
            private int CyrPr = 0;
            private int PrAdd = 0;

            private List<PlanValueItem> PL = null;

            public AGW_PlanGTask(bool GetData, bool AllForced, DateTime dtTarget, PlanType TargetPlan, int Gate, string ClientId, Priority Priority, long TimeStart, long TimeAbsolutelyEnd, int baseIncrement, int CallPeriod,string UserLogin)
                : base(Priority, dtTarget, TimeStart, TimeAbsolutelyEnd, baseIncrement, CallPeriod, UserLogin) {
                this.GetData = GetData;
                this.AllForced = AllForced;
                this.TargetPlan = TargetPlan;
                this.Gate = Gate;
                this.ClientId = ClientId;      
            }

            public override ResultTaskOperate ExecuteOperation() {
                ResultTaskOperate result = null;

                Logger.LogWrite(ELevel.Info, Modes.ETaskType.ttSOInteract, string.Format("{0}Плановые графики (данные {1})", LogPrefix, GetData));

                if (GetData) {
                    result = Data();
                    // & does not short-circuit, so SysGateParams() is evaluated even when Priority
                    // is not Schedule.
                    if ((Priority == Priority.Schedule) & SysGateParams().PGCheck) {
                        if (result.IsComplete) {
                            // The cast applies to the difference before integer division, with a
                            // floor of 10: a window of 120 gives 20, a window of 30 gives 5, which
                            // is raised to 10.
                            result.MaxWait = Math.Max(10, (int)(TimeAbsolutelyEnd - TimeStart) / 6);
                            result.IsComplete = false;
                        }
                    }
                } else {
                    result = Vers();
                }

                PL = null;
                return result;
            }

            /// <summary>
            /// Загрузка информации о версиях плановых графиков
            /// </summary>
            private ResultTaskOperate Vers() {

                PrAdd = 100;
                CyrPr = 0;

                Logger.LogWrite(ELevel.Info, ETaskType.ttSOInteract, LogPrefix + "Получение версий ПГ  на " + TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString());

                var ret = new ResultTaskOperate { IsComplete = true, ResultMessages = new List<MEvent>() };

                try {

                    // The loop variable Gate hides the Gate field here: Key gives gate id and
                    // name, Value gives day, connection and the plan-type-to-version map.
                    foreach (var Gate in GetPlansInfo(ret)) {
                        if (Gate.Value.Plans.Count > 0) {
                            //Доступны версии плановых графиков
                            foreach (var Plan in Gate.Value.Plans) {
                                // One 854 event per published plan type, carrying the gate's day,
                                // gate id, client id, the map key cast to PlanType and the
                                // version.
                                var msg = new NetAccess.MEventPG(854);
                                msg.Message = "Доступна версия планового графика";
                                msg.Day = Gate.Value.day;
                                msg.idGate = Gate.Key.idGate;
                                msg.clientId = Gate.Value.CP.clientId;
                                msg.Type = (PlanType)Plan.Key;
                                msg.Version = Plan.Value;
                                ret.ResultMessages.Add(msg);
                            }
                        } else {
                            // A gate with no published plans yields a single 855 event dated with
                            // dtTarget, not with the gate's own day.
                            var msg = new NetAccess.MEventPG(855);
                            msg.Day = dtTarget;
                            msg.Message =
                                $@"На шлюзе '{Gate.Key.gateName}' нет опубликованных на '{TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString()}' ПГ";
                            ret.ResultMessages.Add(msg);
                        }
                    }

                } catch (Exception ex) {

                    // A failure discards events already gathered from earlier gates, so the result
                    // holds only the one error event and is marked incomplete.
                    ret.ResultMessages.Clear();
                    ret.IsComplete = false;

                    var message = new MEventPG(855)
                    {
                        Day = dtTarget
                    };
                    // The same error text is stored both as the task comment and as the event
                    // message.
                    ret.Comment = message.Message = $"При получении версий плановых графиков возникла ошибка: \r\n{ex.Message}";
                    ret.ResultMessages.Add(message);

                    Logger.LogWrite(ELevel.Error, ETaskType.ttSOInteract, LogPrefix + "Попытка получения версий ПГ: " + ex.Message);
                }

                Logger.LogWrite(ELevel.Info, ETaskType.ttSOInteract, LogPrefix + "Завершено получение версии ПГ.");

                return ret;
            }

            #endregion
        }
    }
}
