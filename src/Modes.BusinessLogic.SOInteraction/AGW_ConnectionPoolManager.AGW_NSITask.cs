/*
 * Runs a task that either fetches data or requests equipment versions, and reconciles stored plans
 * with plan XML received for each station connection. LoadGI reads the existing plans and live
 * objects and first marks every plan of each selected station's sub-objects for deletion. It then
 * requests that station's XML, scores each received element against existing plans of the same
 * main object in FindCoincidence, and pairs them greedily. ParseGI applies each pair, updating or
 * creating the plan and syncing its objects and timed parameter values. LoadGI needs MVers already
 * set, and ParseGI writes into the _planToUpload list that LoadGI creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using DataAccess = Modes.DataAccess;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;
using Modes.DataAccess.GraphInitialization;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask : AGW_TaskItem
        {
            #region Переменные, используемые в GetModelActual
            /// <summary>
            /// Created fresh in ExecuteOperation and read by LoadGI for the station map, the
            /// changed-equipment list and the value passed to SendNotify.
            /// </summary>
            private MetaVersion MVers = null;
            private EquipmentsDataSet EQDS = null;
            private MetadataDataSet MetaActual = null;
            private ModulesDataSet ModuleActual = null;
            private GateWayDataSet GateInfrMemberActual = null;
            private OptionsDataSet DSScheduleAbonents = null;
            private PlanDataSet PlanActulal = null;
            /// <summary>
            /// Chooses the branch in ExecuteOperation: true runs Data(), false runs Vers(100).
            /// </summary>
            private readonly bool GetData = false;
            /// <summary>
            /// When true, LoadGI processes every station in MVers.GenToStation; otherwise it skips
            /// stations whose IsActGI is set.
            /// </summary>
            private readonly bool AllForced = false;
            #endregion
            /// <summary>
            /// Only the two mode flags are kept here; every other argument goes to the base task,
            /// with DateTime.MinValue as its second argument.
            /// </summary>
            public AGW_NSITask(bool GetData, bool AllForced, Priority Priority , long TimeStart, long TimeAbsolutelyEnd, int baseIncrement, int CallPeriod, string UserLogin) : base(Priority, DateTime.MinValue, TimeStart, TimeAbsolutelyEnd, baseIncrement, CallPeriod, UserLogin)
            {
                this.GetData = GetData;
                this.AllForced = AllForced;
            }

            public override ResultTaskOperate ExecuteOperation()
            {
                ResultTaskOperate res = null;
                Logger.LogWrite(ELevel.Info, ETaskType.SetNSI, String.Format("{0}Взаимодействия НСИ(данные {1})", LogPrefix, GetData));
                MVers = new MetaVersion();
                if (GetData)
                    res = Data();
                else
                {
                    Logger.LogWrite(ELevel.Trace, ETaskType.SetNSI, String.Format("{0}Запрос версий оборудования", LogPrefix));
                    res = Vers(100);
                }
                // Drops every reference loaded during the run, including ModelImage, OTPC_idParam
                // and Objects, so the datasets are not kept alive between executions.
                MVers = null;
                PlanActulal = null;
                DSScheduleAbonents = null;
                ModuleActual = null;
                MetaActual = null;
                EQDS = null;
                GateInfrMemberActual = null;
                ModelImage = null;
                OTPC_idParam = null;
                Objects = null;
                return res;
            }
            /// <summary>
            /// Existing plans start marked for deletion and survive only if ParseGI matches them,
            /// or if the station request fails and the catch block unmarks them.
            /// </summary>
            private void LoadGI(EquipmentsDataSet eqds)
            {
                var planToDel = new HashSet<int>(); 
                // ToDictionary throws if the plan source returns two plans with the same id.
                var plans = _mngrGI.GetData().ToDictionary(item=>item.id,item=>item);
                _planToUpload = new List<Modes.DataAccess.GraphInitialization.PowerPlanMod>();
                // Groups plan ids by their MainObj, so FindCoincidence only scores plans that
                // belong to the same main object as the received element.
                var processing = new Dictionary<int, List<int>>();
                foreach(var plan in plans)
                {
                    List<int> ids;
                    if(!processing.TryGetValue(plan.Value.MainObj, out ids))
                        processing.Add(plan.Value.MainObj,ids = new List<int>());
                        ids.Add(plan.Value .id);
                }
                // Maps a name/type key to the row's inner id. Only rows that are neither detached
                // nor deleted and have a null dtLive2 are included, and the first row wins on a
                // duplicate key.
                var objects = new Dictionary<string,int>();
                foreach (EquipmentsDataSet.MODES_ObjectsRow row in eqds.MODES_Objects)
                {
                    if (row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted && row.IsdtLive2Null())
                    {
                        var key = ObjectKey(row.name, row.idObjectType);
                        if(!objects.ContainsKey(key))
                            objects.Add(key, row.inner);
                    }
                }
                foreach (KeyValuePair<GateConnectionParam, NSIStation> valuePair in MVers.GenToStation)
                {
                    // Skips the station unless AllForced is set or IsActGI is false.
                    if (!( AllForced || !valuePair.Value.IsActGI))
                        continue;
                    if (valuePair.Key.SubInfr != null)
                    {
                        foreach (var o in valuePair.Key.SubInfr)
                            MVers.lstChangedEquipmentGI.Add(new NSIStation(o.name, valuePair.Value.Version, valuePair.Value.VersionGI, true, true));
                    }
                    // Every existing plan of this station's sub-objects is marked for deletion
                    // before the request, so a plan the received XML no longer contains is removed
                    // at the end.
                    foreach (var subId in valuePair.Key.SubObjectSyntId)
                        if (processing.TryGetValue(subId.Value, out var ids))
                            for (int i = 0; i < ids.Count; i++)
                                if (!planToDel.Contains(ids[i]))
                                    planToDel.Add(ids[i]);
                    try
                    {
                        SendNotify("Полученение графика разворота от имени " + valuePair.Key.clientId, MVers.CyrPr);
                        var result = MessageManager.GetNSIGI(valuePair.Key, dtTarget, LogPrefix);
                        SendNotify("Анализ полученного графика разворота", MVers.CyrPr);
                        // On an SO error nothing is matched, but the deletion marks set above stay
                        // in place.
                        if (!result.IsSOError)
                        {
                           var planCoincidence = new List<PlanCoincidence>();
                            // Received elements whose main object is not among the live objects
                            // return null from FindCoincidence and are ignored.
                            foreach (XmlElement graphInit in result.Result.FirstChild.ChildNodes)
                            {
                                var pc = FindCoincidence(graphInit, objects, processing, plans);
                                if (pc != null)
                                    planCoincidence.Add(pc);
                            }
                            // Greedy pairing: each pass takes the candidate whose best score is
                            // highest and pairs it with that plan. With candidates A (best 9 for
                            // plan 5) and B (best 6 for plan 5), A takes plan 5 and B falls back
                            // to its next plan or a new one.
                            while (planCoincidence.Count != 0)
                            {
                                var selectedPlan = (PlanCoincidence) null;
                                var selectedIdPlan = -1;
                                var planProcent = 0d;
                                for (int i = 0; i < planCoincidence.Count; i++)
                                {
                                    var valuePair0 = planCoincidence[i];
                                    var selectedIdCoincidence = -1;
                                    var coincidenceProcent = 0d;
                                    for (int j = 0; j < valuePair0.Coincidences.Count; j++)
                                    {
                                        KeyValuePair<int, double> coincidence = valuePair0.Coincidences[j];
                                        // The <= comparison keeps the last of equally scored
                                        // plans. Because the score starts at 0, even a zero-score
                                        // plan is picked. A candidate with no plans keeps -1, so
                                        // ParseGI creates a new plan for it.
                                        if (coincidenceProcent <= coincidence.Value)
                                        {
                                            coincidenceProcent = coincidence.Value;
                                            selectedIdCoincidence = coincidence.Key;
                                        }
                                    }
                                    if (selectedPlan == null)
                                    {
                                        selectedPlan = valuePair0;
                                        selectedIdPlan = selectedIdCoincidence;
                                        planProcent = coincidenceProcent;
                                        continue;
                                    }
                                    // The strict > keeps the earliest candidate when best scores
                                    // tie.
                                    if (coincidenceProcent > planProcent)
                                    {
                                        selectedPlan = valuePair0;
                                        selectedIdPlan = selectedIdCoincidence;
                                        planProcent = coincidenceProcent;
                                    }
                                }
                                planCoincidence.Remove(selectedPlan);
                                // Removes the chosen plan id from the other candidates so no
                                // existing plan is paired twice. A -1 id matches nothing here.
                                for (int i = 0; i < planCoincidence.Count; i++)
                                {
                                    var valuePair0 = planCoincidence[i];
                                    for (int j = 0; j < valuePair0.Coincidences.Count;)
                                        if (valuePair0.Coincidences[j].Key == selectedIdPlan )
                                            valuePair0.Coincidences.RemoveAt(j);
                                        else
                                            j++;
                                }
                                ParseGI(selectedPlan,plans, selectedIdPlan,planToDel,objects);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure, including a missing required attribute that yields a null
                        // attribute, restores this station's sub-object plans. Changes already
                        // made by ParseGI for this station are not undone.
                        Logger.LogWrite(ELevel.Warning, ETaskType.SetNSI, LogPrefix + "Ошибка получения графиков разворота: " + ex.Message);
                        foreach (var subId in valuePair.Key.SubObjectSyntId)
                            if (processing.TryGetValue(subId.Value, out var ids))
                                planToDel.ExceptWith(ids);
                        // Removes the changed-equipment entries added above for this station,
                        // matched by ClietnId against the SubInfr names.
                        if (valuePair.Key.SubInfr != null)
                            MVers.lstChangedEquipmentGI.RemoveAll(st => valuePair.Key.SubInfr.Any(o => o.name == st.ClietnId));
                    }
                }
                foreach (int  idPlan in  planToDel)
                {
                    if(plans.TryGetValue(idPlan ,out var plan ))
                        plan.Delete();
                }
                // Collects every plan whose State is not Fine, including deleted and updated ones.
                // New plans were already added to _planToUpload by ParseGI.
                foreach (var plan in plans)
                    if(plan.Value .State !=  Modes.Common.State.Fine)
                        _planToUpload .Add(plan.Value );
                
            }

            /// <summary>
            /// For example, name G1 with type 3 gives "G1_3". The key joins the XML attribute pairs
            /// to the object rows.
            /// </summary>
            private string ObjectKey(string name, int idObjectType)
            {
                return $"{name}_{idObjectType}";
            }
            /// <summary>
            /// Returns null when the element's main object (attributes mon and mot) is unknown.
            /// Otherwise it copies the element's fields and scores every existing plan of that main
            /// object.
            /// </summary>
            private PlanCoincidence FindCoincidence(XmlElement graphInit, Dictionary<string,int> objects, Dictionary<int, List<int>> planByObject, Dictionary<int, Modes.DataAccess.GraphInitialization.PowerPlanMod> plans)
            {
                PlanCoincidence result = null;
                if (objects.TryGetValue(ObjectKey(graphInit.Attributes["mon"].Value, XmlConvert.ToInt32(graphInit.Attributes["mot"].Value )), out var idMO))
                {
                    result = new PlanCoincidence()
                    {
                        Type = XmlConvert.ToInt32(graphInit.Attributes["t"].Value),
                        Description = graphInit.Attributes["sd"].Value,
                        From = XmlConvert.ToInt32(graphInit.Attributes["scf"].Value),
                        To = graphInit.HasAttribute("sct") ? (int?) XmlConvert.ToInt32(graphInit.Attributes["sct"].Value) : null,
                        order = XmlConvert.ToInt32(graphInit.Attributes["o"].Value),
                        Comment = graphInit.Attributes["c"].Value,
                        ParamVal = graphInit.Attributes["pv"].Value,
                        Param = XmlConvert.ToInt32(graphInit.Attributes["p"].Value),
                        MainObj = idMO,
                        plan = graphInit
                    };
                    if (planByObject.TryGetValue(idMO, out var idPlans))
                        for (int i = 0; i < idPlans.Count; i++)
                            if (plans.TryGetValue(idPlans[i], out var plan ))
                            {
                                // Weights: type, from, to, parameter values and parameter each add
                                // 2; description, order and comment each add 1, for a maximum of
                                // 13. Matching type, from and to only scores 6.
                                var rate = 0d;
                                if (result.Type == plan.Type)
                                    rate += 2;
                                if (string.Equals(result.Description, plan.StateDescription))
                                    rate += 1;
                                if (result.From == plan.StateControlFrom)
                                    rate += 2;
                                if (result.To == plan.StateControlTo)
                                    rate += 2;
                                if (result.order == plan.Order)
                                    rate += 1;
                                if (string.Equals(result.Comment, plan.Comment))
                                    rate += 1;
                                if (string.Equals(result.ParamVal,plan.AnalyzeParamValues))
                                    rate += 2;
                                if (result.Param == plan.AnalyzeParam)
                                    rate += 2;
                                result.Coincidences.Add(new KeyValuePair<int, double>(plan.id,rate));
                            }
                }

                return result;
            }
            /// <summary>
            /// An idPlan that is missing from plans, such as -1 from the pairing, creates a new
            /// plan. An id that is found has all of that plan's fields overwritten.
            /// </summary>
            private void ParseGI(PlanCoincidence pc, Dictionary<int, Modes.DataAccess.GraphInitialization.PowerPlanMod> plans, int idPlan, HashSet<int> planToDel, Dictionary<string,int> objects)
            {
                if (!plans.TryGetValue(idPlan, out var plan))
                {
                    _planToUpload.Add(plan = new Modes.DataAccess.GraphInitialization.PowerPlanMod(pc.MainObj,pc.order,pc.Type,pc.Comment,pc.From,pc.To,pc.Description,pc.Param,pc.ParamVal));
                }
                else
                {
                    plan.Order = pc.order;
                    plan.Type = pc.Type;
                    plan.Comment = pc.Comment;
                    plan.StateControlFrom = pc.From;
                    plan.StateControlTo = pc.To;
                    plan.StateDescription = pc.Description;
                    plan.AnalyzeParam = pc.Param;
                    plan.AnalyzeParamValues = pc.ParamVal;
                }
                // Unmarks the paired plan so the final deletion pass in LoadGI keeps it.
                planToDel.Remove(idPlan);
                // Plan objects still in this map after the loop were not mentioned in the XML, or
                // their key did not resolve, and they are removed at the end. Duplicate IdInner
                // values make ToDictionary throw.
                var objectsInPlanFromFile = plan.Objects.ToDictionary(obj => obj.IdInner, obj => obj);
                List<Modes.DataAccess.GraphInitialization.PowerPlanObjParamValueMod> paramToClean = new List<Modes.DataAccess.GraphInitialization.PowerPlanObjParamValueMod>();
                foreach (XmlElement co in pc.plan.ChildNodes)
                {
                    if (objects.TryGetValue(ObjectKey(co.Attributes["n"].Value, XmlConvert.ToInt32(co.Attributes["t"].Value)),out var idObj ))
                    {
                        Modes.DataAccess.GraphInitialization.PowerPlanObjMod ppom;
                        if (objectsInPlanFromFile.TryGetValue(idObj, out ppom))
                            objectsInPlanFromFile.Remove(idObj);
                        else
                            plan.AddObject(ppom = new Modes.DataAccess.GraphInitialization.PowerPlanObjMod(idObj));
                        // Indexes the object's existing values by parameter id and then by time.
                        // Every existing value also goes into paramToClean, and is deleted unless
                        // the XML updates it.
                        Dictionary<int, Dictionary<int, Modes.DataAccess.GraphInitialization.PowerPlanObjParamValueMod>> values = new Dictionary<int, Dictionary<int, Modes.DataAccess.GraphInitialization.PowerPlanObjParamValueMod>>();
                        paramToClean.Clear();
                        foreach (var ppovom in ppom.Params)
                        {
                            Dictionary<int, Modes.DataAccess.GraphInitialization.PowerPlanObjParamValueMod> values2;
                            if (!values.TryGetValue(ppovom.IdParam, out values2))
                                values.Add(ppovom.IdParam, values2 = new Dictionary<int, Modes.DataAccess.GraphInitialization.PowerPlanObjParamValueMod>());
                            paramToClean.Add(ppovom);
                            // When two existing values share a parameter and time, only the first
                            // is indexed. The second stays in paramToClean and is deleted.
                            if(!values2.ContainsKey(ppovom.Time))
                                values2.Add(ppovom.Time, ppovom);
                        }
                        foreach (XmlElement co2 in co.ChildNodes)
                        {
                            
                            int pid = XmlConvert.ToInt32(co2.Attributes["i"].Value);
                            Dictionary<int, Modes.DataAccess.GraphInitialization.PowerPlanObjParamValueMod> values2;
                            if (!values.TryGetValue(pid, out values2))
                                values.Add(pid, values2 = new Dictionary<int, PowerPlanObjParamValueMod>());
                            foreach (XmlElement subEl in co2.ChildNodes)
                            {
                                int time = XmlConvert.ToInt32(subEl.Attributes["t"].Value);
                                double value = XmlConvert.ToDouble(subEl.Attributes["v"].Value);
                                PowerPlanObjParamValueMod ppovm;
                                // A new value is added to the index too, so a repeated time in the
                                // XML updates it instead of adding a second one. Removing it from
                                // paramToClean then does nothing.
                                if (!values2.TryGetValue(time, out ppovm))
                                {
                                    values2.Add(time,ppovm = new PowerPlanObjParamValueMod(time,value,pid));
                                    ppom.AddParam(ppovm);
                                }
                                else
                                {
                                    ppovm.Value = value;
                                    paramToClean.Remove(ppovm);
                                }
                            }
                        }
                        foreach (var c in paramToClean)
                        {
                            c.Delete();
                        }
                    }
                }
                // Drops plan objects that the received plan no longer lists.
                foreach (var valuePair in objectsInPlanFromFile)
                    plan.RemoveObject(valuePair.Value);
            }
        }
    }
}
