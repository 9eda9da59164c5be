/*
 * Fetches the plan schedules of one stage from gateway connections and saves them, and reports
 * per-gate versions of back-direction notifications. In AGW_PlanGTask, Data first collects the
 * locally known versions. Unless AllForced is set, it asks the first connection for the gate's
 * published version. It then calls GetPG only for connections whose subordinate objects do not all
 * already hold that version. GetPG saves the original and acknowledges it, and Data then
 * acknowledges and marks complete the versions it collected. Progress goes through SendNotify
 * using the CyrPr and PrAdd counters shared across these calls; AGW_BackTask.ExecuteOperation
 * chooses between Data and Vers by GetData.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Xml;
using Modes.Common;
using Modes.NetAccess;
using Modes.DataAccess;
using System.Linq;

namespace Modes.BusinessLogic.SOInteraction
{
	public static partial class AGW_ConnectionPoolManager
	{

		#region Plan_G_stage

		/// <summary>
		/// Класс описывает задачу получения и сохранения версий плановых графиков выбранного этапа
		/// </summary>
		public partial class AGW_PlanGTask : AGW_TaskItem
		{
			/// <summary>
			/// Plan versions returned by one gateway connection for one day; GetPlansInfo uses an
			/// instance with CP left null for a gate that answered but published no plans.
			/// </summary>
			class PlansInfo
			{
				public GateConnectionParam CP;
				/// <summary>
				/// Keys are the numbers that follow the "plan" prefix in attribute names, and
				/// values are the version times.
				/// </summary>
				public Dictionary<int, DateTime> Plans = new Dictionary<int, DateTime>(6);
				public DateTime day;
			}

			private ResultTaskOperate Data()
			{
				PL = new List<PlanValueItem>();
				Logger.LogWrite(ELevel.Debug, ETaskType.ttSOInteract, string.Format("{0}Получение {1} {2} ПГ{3}: тип {4}; дата {5}", LogPrefix,
					GetPriority(), AllForced ? "всех" : "неактуальных",
					string.IsNullOrWhiteSpace(ClientId) ? null : string.Format(" участником {0} ({1})", ClientId, Gate),
					TargetPlan, TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString()));
				//Сравнение версий графиков
				var vs = new Dictionary<int, DateTime>(10);// равнять версии планов можно только если они совпадают по времени
				// Under LockerManager, keeps for each inner id the latest Version among mngrPaln's
				// short versions whose xTask matches TargetPlan. For example, 10:00 and 12:00 for
				// the same inner leave 12:00. If mngrPaln is null, vs stays empty, so any
				// connection with at least one subordinate object will be fetched.
				lock (LockerManager)
				{
					if (mngrPaln != null)
						foreach (var gtvs in mngrPaln.GetShortVersion(dtTarget))
						{
							if (gtvs.xTask == (int)this.TargetPlan)
							{
								DateTime tmp = DateTime.MinValue;
								if (vs.TryGetValue(gtvs.inner, out tmp))
								{
									if (tmp < gtvs.Version)
										vs[gtvs.inner] = gtvs.Version;
								}
								else
									vs.Add(gtvs.inner, gtvs.Version);
							}
						}
				}
				var manRes = new List<GateTaskVersion>();//итоговый перечень графиков на сохранение
				// Starts as complete; GetPG and GetPlansVersionInfo clear IsComplete when they
				// fail.
				var rez = new ResultTaskOperate { IsComplete = true };
				try
				{
					// If no connection is available, the exception is caught below and becomes the
					// task's only result message.
					var conl = GetAvalibleConections(GateTasks.PG, ClientId, dtTarget, true, Gate);
					if (conl.Count == 0)
						throw new Exception(string.Format("У пользователя '{0}' нет прав на получение ПГ", UserDescription(UserLogin)));
					
					rez.MaxWait = SysGateParams().PGReset;

					// GoodVersion stays MinValue if AllForced is set, if the version query fails
					// (which also marks rez incomplete), or if the gate lists no version for
					// TargetPlan; in each of these cases every connection is fetched.
					DateTime GoodVersion = DateTime.MinValue;
					if (!AllForced)
					{
						SendNotify("Получение версий графика от участника " + GetClietn(conl[0]), 15);
						var pi = GetPlansVersionInfo(conl[0], rez);
						if (pi != null)
						{
							if (!pi.Plans.TryGetValue((int)TargetPlan, out GoodVersion))
								GoodVersion = DateTime.MinValue;
						}
					}
					DateTime PPversion = DateTime.MinValue;
					// Reserves 30% of progress and splits 70% among connections by integer
					// division. For 3 connections PrAdd is 23, so notices report 53, 76 and 99.
					// conl.Count is at least 1 here because of the earlier throw.
					CyrPr = 30;
					PrAdd = 70 / conl.Count;
					foreach (var CS in conl)
					{
						bool GetForced = AllForced;
						// A connection is skipped only when every subordinate inner id has a local
						// version exactly equal to GoodVersion.
						if (!GetForced)
							if (GoodVersion == DateTime.MinValue)
								GetForced = true;
							else
							{
								DateTime valp = DateTime.MinValue;
								foreach (var ss in CS.SubInfr)
									if (!vs.TryGetValue(ss.inner, out valp) || valp != GoodVersion)
									{
										GetForced = true;
										break;
									}
							}

						if (GetForced)
						{
							SendNotify("Получение графика от участника " + GetClietn(CS), CyrPr += PrAdd);
							//Получение графика от участника
							PPversion = GetPG(CS, rez, manRes);
							// On success, GetPG has already added the connection's own
							// acknowledged entry (AccLevel 0) unless the acknowledgment failed.
							// Subordinate names not yet in manRes are then added with a null
							// AccLevel, so the loop below acknowledges them separately.
							if (PPversion != DateTime.MinValue)
							{
								foreach (var SS in CS.SubInfr)
								{
									// found stays true only when no entry in manRes has this
									// subordinate's name, which prevents duplicates across
									// connections.
									bool found = true;
									foreach (var gtv in manRes)
										if (gtv.clientId == SS.name)
										{ found = false; break; }
									if (found)
										manRes.Add(new GateTaskVersion(GateTasks.PG)
										{
											AccLevel = null,
											clientId = SS.name,
											DtTarget = this.dtTarget,
											inner = SS.inner,
											Version = PPversion,
											xTask = (int)TargetPlan,
											idGate = CS.Gate.idGate
										});
								}
							}
						}
						else
							rez.ResultMessages.Add(new MEventPG((int)MessageCodes.mcPG119_ActualPlanResult)
							{
								clientId = SubStationsToString(CS),
								Day = dtTarget,
								Message = string.Format("Для участника {0} плановые графики этапа {1} на шлюзе {2} актуальны.", GetClietn(CS), TargetPlan, CS.Gate.gateName),
								Type = TargetPlan
							});
					}
					if (manRes.Count != 0)
					{
						foreach (var gtvf in manRes)
						{
							// Entries still without AccLevel are acknowledged through the first
							// connection available for that client. Success sets AccLevel to 0. A
							// failure is only logged, and the entry is then left out of
							// SetAccComplete.
							if (gtvf.AccLevel == null)
							{
								try
								{
									var cspv = GetAvalibleConections(GateTasks.PG, gtvf.clientId, dtTarget, true, Gate);
									if (cspv.Count > 0)
									{
										MessageManager.SendPGAcknowledge(cspv[0], TimeConverter.SystemToLocalHqEx(dtTarget), (int)TargetPlan, LogPrefix, true, true);
										gtvf.AccLevel = 0;
									}
								}
								catch (Exception send_ack_ex)
								{
									Logger.LogWrite(ELevel.levAlarm, ETaskType.ttSOInteract, string.Format("{0}Ошибка отправки квитанции от клиента {1}: {2}", LogPrefix, gtvf.clientId, send_ack_ex.Message));
								}
							}
						}
						if (SysGateParams().SaveForcedBackPGMPPMReply)
							Logger.LogWrite(ELevel.levAlarm, ETaskType.ttSOInteract, string.Format("{0}Сохраняем {1} значений", LogPrefix, PL.Count));
						GetMApi().SetAccComplete( manRes.Where(res=>res.AccLevel != null).ToArray() );
					}
				}
				catch (Exception ex)
				{
					// Any exception drops all collected messages and replaces them with a single
					// error. Versions in manRes are then not passed to SetAccComplete if the
					// failure came before that call.
					rez.IsComplete = false;
					rez.ResultMessages.Clear();
					rez.ResultMessages.Add(new MEventPG((int)MessageCodes.mcPG119_ActualPlanResult)
					{
						Day = dtTarget,
						Message = string.Format("При получении плановых графиков {0} возникла ошибка:\r\n {1}", GetPriority(), ex.Message),
						Type = TargetPlan
					}
					);
					Logger.LogWrite(ELevel.levAlarm, ETaskType.ttSOInteract, string.Format("{0}Ошибка получения {1} ПГ: {2}", LogPrefix, GetPriority(), ex.Message));
				}
				// Runs on both the success and the failure path, so PL is released and
				// _accWaitEvent is signalled either way.
				PL = null;
				AGW_ConnectionPoolManager._accWaitEvent.Set();
				return rez;
			}

			/// <summary>
			/// Reads the plan for the local date, saves it as an original with the gate id and the
			/// current UTC time, and returns the saved version. A failure in the acknowledgment is
			/// swallowed: the version is still returned, but no entry is added to RezVersion.
			/// </summary>
			private DateTime GetPG(GateConnectionParam CP, ResultTaskOperate rez, List<GateTaskVersion> RezVersion)
			{
				DateTime rez_ver = DateTime.MinValue;
				var dt = TimeConverter.SystemToLocalHqEx(dtTarget).Date;

				// t names the failing stage inside the error message.
				string t = null;
				try
				{
					t = string.Format("ошибка ");
					var ReadedPlan = MessageManager.GetPGData(CP, dt, (int)TargetPlan, LogPrefix);
					if (ReadedPlan.IsSOError)
						throw new Exception(ReadedPlan.SOError);
					//Сохраняем как оригинал
					SendNotify("Сохранение оригинала планового графика участника " + GetClietn(CP), CyrPr);
					var rop = GetMApi().SaveOriginal(dtTarget, TargetPlan, CP.Gate.idGate, DateTime.UtcNow, ReadedPlan.Result);
					if (!rop.Completed)
						throw new Exception(rop.CompletedMessage);
					rez_ver = ((ResultOperationSaveOriginal)rop).Version;

					t = string.Format("ошибка отправки квитанции о получении планового графика");
					//Отвечаем серверу - значение принято.
					SendNotify("Отправка квитанции о получени от участника " + GetClietn(CP), CyrPr);
					try
					{
						MessageManager.SendPGAcknowledge(CP, TimeConverter.SystemToLocalHqEx(dtTarget), (int)TargetPlan, LogPrefix, true, true);
						RezVersion.Add(new GateTaskVersion(GateTasks.PG) { AccLevel = 0, clientId = CP.clientId, DtTarget = this.dtTarget, xTask = (int)TargetPlan, Version = rez_ver, idGate = CP.Gate.idGate });
					}
					catch
					{
					}
				}
				catch (Exception e)
				{
					// On any failure, returns MinValue, clears PL, marks the task incomplete and
					// reports the client.
					rez_ver = DateTime.MinValue;
					PL.Clear();
					rez.IsComplete = false;
					rez.ResultMessages.Add(new MEventPG((int)MessageCodes.mcPG119_ActualPlanResult)
					{
						Day = dtTarget,
						Type = TargetPlan,
						Message = string.Format("При получении ПГ_{0} для '{3}' произошла {1}: {2}", TargetPlan, t, e.Message, GetClietn(CP)),
						clientId = SubStationsToString(CP)
					}
					);
				}
				return rez_ver;
			}

			private PlansInfo GetPlansVersionInfo(GateConnectionParam CP, ResultTaskOperate result)
			{
				// Returns null on any failure, after marking result incomplete if result was
				// given.
				PlansInfo rez = new PlansInfo();
				string t = "ошибка";
				rez.CP = CP;
				rez.day = dtTarget;
				DateTime dt = TimeConverter.SystemToLocalHqEx(dtTarget);
				try
				{
					var mrpg = MessageManager.GetPGInfo(CP, dt, LogPrefix);
					if (mrpg.IsSOError)
						throw new Exception(mrpg.SOError);
					XmlDocument doc = mrpg.Result;

					t = string.Format("ошибка анализа полученных данных");
					foreach (XmlNode N in doc.DocumentElement.SelectNodes("pg_date"))
					{
						// The date attribute must equal dt exactly, including its time part. For
						// example, an attribute plan3 yields key 3. A repeated plan number makes
						// Add throw, and the method then returns null.
						if (dt == XmlConvert.ToDateTime(N.Attributes["date"].Value, XmlDateTimeSerializationMode.Unspecified))
						{
							foreach (XmlAttribute at in N.Attributes)
								if (at.Name.StartsWith("plan"))
									rez.Plans.Add(int.Parse(at.Name.Substring(4)), XmlConvert.ToDateTime(at.Value, XmlDateTimeSerializationMode.Unspecified));
						}
					}
				}
				catch (Exception e)
				{
					rez = null;
					if (result != null)
					{
						result.IsComplete = false;
						result.ResultMessages.Add(new MEventPG((int)MessageCodes.mcPG119_ActualPlanResult)
						{
							Day = dtTarget,
							Message = string.Format("При получении версии ПГ от имени '{0}' на '{1}' произошла {2}: {3}", GetClietn(CP), dt.ToShortDateString(), t, e.Message),
							clientId = SubStationsToString(CP)
						}
						);
					}
				}
				return rez;
			}

			/// <summary>
			/// Queries each distinct gate once, through its first connection. Gates with plans map
			/// to their info. Gates that answered with no plans map to a PlansInfo with null CP.
			/// Gates whose query failed are absent from the result.
			/// </summary>
			private Dictionary<GateWay, PlansInfo> GetPlansInfo(ResultTaskOperate result)
			{
				Dictionary<int, PlansInfo> Gate_PlansInfo = new Dictionary<int, PlansInfo>(4);
				Dictionary<int, GateWay> LastGate = new Dictionary<int, GateWay>(4);
				//Сначала получаем список подстанций для получения
				var conl = GetAvalibleConections(GateTasks.PG, ClientId, dtTarget, false);
				if (conl.Count == 0)
					throw new Exception(string.Format("У пользователя '{0}' нет прав на получение ПГ ни с одного шлюза", UserDescription(UserLogin)));
				// Progress is added only for each new gate. For example, PrAdd 100 with 4
				// connections gives steps of 25.
				int nPrAdd = PrAdd / conl.Count;

				foreach (var CS in conl)
					if (!Gate_PlansInfo.ContainsKey(CS.Gate.idGate))
					{
						SendNotify("Получение версий плановых графиков на шлюзе " + CS.Gate.gateName, CyrPr += nPrAdd);
						var pi = GetPlansVersionInfo(CS, result);
						if (pi != null)
						{
							if (pi.Plans.Count > 0)
								Gate_PlansInfo.Add(CS.Gate.idGate, pi);
							if (!LastGate.ContainsKey(CS.Gate.idGate))
								LastGate.Add(CS.Gate.idGate, CS.Gate);
						}
					}

				Dictionary<GateWay, PlansInfo> rez = new Dictionary<GateWay, PlansInfo>(Gate_PlansInfo.Count + 1);
				foreach (var item in Gate_PlansInfo)
					rez.Add(LastGate[item.Key], item.Value);

				foreach (var item in LastGate)
					if (!Gate_PlansInfo.ContainsKey(item.Key))
						rez.Add(item.Value, new  PlansInfo() {CP = null});
				return rez;
			}

			/// <summary>
			/// Wraps external error text in a single plan-schedule message dated dtTarget, without
			/// a Type.
			/// </summary>
			internal override List<MEvent> GetExternalError(string ErrorText)
			{
				List<MEvent> L_P = new List<MEvent>();
				L_P.Add(new MEventPG((int)MessageCodes.mcPG119_ActualPlanResult)
				{
					Day = dtTarget,
					Message = ErrorText
				});
				return L_P;
			}

			/// <summary>
			/// Формирует описательную стоку о задаче получения или сохранения плановых графиков
			/// </summary>
			/// <returns>Строковое представление задачи</returns>
			public override string ToString()
			{
				// GetData selects between describing a plan fetch and a version query.
				if (GetData)
					return string.Format("{0}Получение планового графика '{1}'{2} на '{3}', ожидание {4}",
						LogPrefix, TargetPlan,
						string.IsNullOrWhiteSpace(ClientId) ? null : " участником " + ClientId,
						TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString(), WaitTime());
				else
					return string.Format("{0}Получение версий плановых графиков на '{1}', ожидание {2}", LogPrefix, TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString(), WaitTime());
			}
		}

		#endregion




		#region BackingUp

		/// <summary>
		/// Класс задачи получения и сохранения графиков обратного хода (уведомлений и расписанияПВБ)
		/// </summary>
		public partial class AGW_BackTask : AGW_TaskItem
		{
			private readonly ModesTaskType TargetTask;
			private readonly string ClientId;
			/// <summary>
			/// Progress counters; Vers resets them to 0 and 100.
			/// </summary>
			private int CyrPr = 0;
			private int PrAdd = 0;

			private readonly bool GetData = false;
			private bool AllForced = false;

			private readonly int Gate = 0;

			/// <summary>
			/// Конструктор класса задачи на процедуру получения и сохранения графиков обратного хода
			/// </summary>
			/// <param name="GetData">Признак получения данных</param>
			/// <param name="dtTarget">Дата выполнения</param>
			/// <param name="TargetTask">Тип задачи</param>
			/// <param name="ClientId">Идентификатор абонента, от которого должны быть получены данные</param>
			/// <param name="Priority">Приоритет выполнения задачи</param>
			/// <param name="TimeStart">Время начала выполнения задачи</param>
			/// <param name="TimeAbsolutelyEnd">Время, после которого прекращается выполнение задачи</param>
			public AGW_BackTask(bool GetData, bool AllForced, DateTime dtTarget, ModesTaskType TargetTask, int Gate, string ClientId, Priority Priority, long TimeStart, long TimeAbsolutelyEnd,
				int baseIncrement, int CallPeriod, string UserLogin)
				: base(Priority, dtTarget, TimeStart, TimeAbsolutelyEnd, baseIncrement, CallPeriod,  UserLogin)
			{
				this.GetData = GetData;
				this.AllForced = AllForced;
				// Marks the value as UTC without converting it.
				this.dtTarget = DateTime.SpecifyKind(dtTarget, DateTimeKind.Utc);
				this.TargetTask = TargetTask;

				this.Gate = Gate;
				this.ClientId = ClientId;
			}

			/// <summary>
			/// Выполнение задачи
			/// </summary>
			/// <returns>Результаты выполнения задачи</returns>
			public override ResultTaskOperate ExecuteOperation()
			{
				ResultTaskOperate operateResult = null;
				Logger.LogWrite(ELevel.Info, ETaskType.ttSOInteract, string.Format("{0}Плановые графики (данные {1})", LogPrefix, GetData));
				if (GetData)
				{
					operateResult = Data();
					// The non-short-circuit & calls SysGateParams() even when the priority is not
					// Schedule.
					if (this.Priority == Priority.Schedule & SysGateParams().BackCheck)
					{
						if (operateResult.IsComplete)
						{
							// A successful scheduled run is reported as incomplete, with a wait of
							// one sixth of the task span but at least 10. For example, a span of
							// 600 gives 100. The cast applies to the difference before the
							// division.
							operateResult.MaxWait = Math.Max(10, (int)(TimeAbsolutelyEnd - TimeStart) / 6);
							operateResult.IsComplete = false;
						}
					}
				}
				else
					operateResult = Vers();
				return operateResult;
			}

			/// <summary>
			/// Получение версий данных обратного хода и логгирование их наличия
			/// </summary>
			/// <returns>Результаты выполнения задачи</returns>
			ResultTaskOperate Vers()
			{
				this.PrAdd = 100;
				this.CyrPr = 0;
				Logger.LogWrite(ELevel.levAlarm, ETaskType.ttSOInteract, string.Format(LogPrefix + "Получение версий обратного хода на мск={0}", TimeConverter.SystemToLocalHqEx(this.dtTarget).ToShortDateString()));
				var operateResult = new ResultTaskOperate { IsComplete = true, ResultMessages = new List<MEvent>() };
				try
				{
					foreach (var gb in this.GetBackInfo(operateResult))
					{
						if (gb.Value.Count == 0)
						{
							var msg = new MEventBack((int)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible);
							msg.Day = dtTarget;
							msg.Message = string.Format("На шлюзе '{0}' нет опубликованных на '{1}' уведомлений обратного хода", gb.Key.gateName, TimeConverter.SystemToLocalHqEx(dtTarget).ToShortDateString());
							operateResult.ResultMessages.Add(msg);
							continue;
						}
						foreach (var bi in gb.Value)
						{
							var msg = new MEventBack((int)MessageCodes.mcBack954_VersionGraphicsBackAvalible);
							msg.Message = "Доступно уведомление СО";
							msg.Day = bi.day;
							msg.idGate = gb.Key.idGate;
							msg.Type = bi.Type;
							msg.Version = bi.version;
							operateResult.ResultMessages.Add(msg);
						}
					}
					operateResult.IsComplete = true;
				}
				catch (Exception e)
				{
					// On failure, all messages are replaced by one error, and the same text is
					// assigned to both Comment and the message.
					operateResult.ResultMessages.Clear();
					operateResult.IsComplete = false;
					var msg = new MEventBack((int)MessageCodes.mcBack955_VersionGraphicsBackNotAvalible);
					msg.Day = dtTarget;
					operateResult.Comment =
					msg.Message = string.Format("При получении версий обратного хода  возникла ошибка:\r\n {0}", e.Message);
					operateResult.ResultMessages.Add(msg);
				}
				Logger.LogWrite(ELevel.Debug, ETaskType.ttSOInteract, LogPrefix + "Завершено получение версий обратного хода.");
				return operateResult;
			}
		}

		#endregion
	}
}
