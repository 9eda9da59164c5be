/*
 * Fetches metamodels, schedules and modules from the gate and loads station equipment registries
 * into the configuration cache for a connection pool task. GetGateMeta pulls model XML for the
 * zones without synchronisation. It then decides, for each sync zone (index 0 and 1), whether the
 * received version is newer than the cached one, and rebuilds the object cache in ModelImage from
 * the current metadata, plan, schedule and abonent tables. After that it applies the new
 * metamodels and fetches schedules and the autofill, check and calculation modules when their
 * versions are newer or AllForced is set. Both methods advance the shared MVers progress counter
 * and keep a stage label, so a failure is rethrown as one exception naming the stage, after the
 * replies received so far are saved. GetStationNSI records each substation of a connection as
 * changed equipment, requests its registry and hands the reply to ChangesEquipmet.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.Win32;
using Modes.DataAccess;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Linq;


namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask : AGW_TaskItem
        {   
            /// <summary>
            /// The order of steps matters here: the cache rebuild reads updateZ1 and updateZ2, and
            /// the metamodels are applied only after every cache row has been added.
            /// </summary>
            void GetGateMeta()
            {
                // Stays null until the module stage, so a failure before that gives an empty stage
                // name in the rethrown message.
                string what = null;//для обработки последующих исключений
                try
                {
                    // ------Получение версий метамодели совместно с версией сеансов  -----------------
                    SendNotify("Полученение метаданных", MVers.CyrPr += MVers.PrAdd);
                    // Each notify first adds the previous step's weight to CyrPr, then PrAdd is
                    // set to the weight of the step now starting; here the metadata step is worth
                    // 20.
                    MVers.PrAdd = 20;
                    // Zones without synchronisation get their model XML with no version
                    // comparison.
                    if (MVers.WithOutSyncZone != null)
                    {
                        for (int i = 0; i < MVers.WithOutSyncZone.Count; i++)
                            GetModelXml(MVers.WithOutSyncZone[i]);
                    }

                    bool updateZ1 = false;
                    bool updateZ2 = false;
                    // Cached versions are read under the manager lock; index 0 stands for the
                    // first sync zone and index 1 for the second.
                    lock (mngrMetaData)
                    {
                        // Both comparisons are evaluated by the non-short-circuit | and merged
                        // into one flag, so a newer version in either zone marks every zone whose
                        // model is present. Example: ModelSZ1 is newer and ModelSZ2 is present
                        // with the same version, which gives updateZ1 and updateZ2 both true.
                        bool changed = AllForced
                            || (MVers.ModelSZ1 != null && MVers.ModelSZ1.Version > mngrMetaData.GetMetaDataVersion(0))
                             | (MVers.ModelSZ2 != null && MVers.ModelSZ2.Version > mngrMetaData.GetMetaDataVersion(1));
                        updateZ1 = MVers.ModelSZ1 != null && changed;
                        updateZ2 = MVers.ModelSZ2 != null && changed;
                    }
                    // XML is fetched only when it is not already loaded, so a document obtained in
                    // the loop above is reused.
                    if (updateZ1 && MVers.ModelSZ1.xDoc == null) GetModelXml(MVers.ModelSZ1);
                    if (updateZ2 && MVers.ModelSZ2.xDoc == null) GetModelXml(MVers.ModelSZ2);

                    // --- Заполнение объектного представлениякэша конфигурации объектов модели --------
                    SendNotify("Анализ метаданных", MVers.CyrPr += MVers.PrAdd);
                    MVers.PrAdd = 10;
                    // Object types, value types, parameters and enum values are added as existing
                    // entries; of these, only enum values pass dtTarget.
                    foreach (DataRow R in MetaActual.MODES_ObjectTypes.Select())
                    {
                        MetadataDataSet.MODES_ObjectTypesRow oTR = (MetadataDataSet.MODES_ObjectTypesRow)R;
                        Recycled.AddIncarnation(ModelImage, new ObjectType(oTR, TOState.existent));
                    }
                    foreach (DataRow R in MetaActual.MODES_ValueTypes.Select())
                    {
                        MetadataDataSet.MODES_ValueTypesRow vTR = (MetadataDataSet.MODES_ValueTypesRow)R;
                        Recycled.AddIncarnation(ModelImage, new ValueType(vTR, TOState.existent));
                    }
                    foreach (DataRow R in MetaActual.MODES_Params.Select())
                    {
                        MetadataDataSet.MODES_ParamsRow cPTR = (MetadataDataSet.MODES_ParamsRow)R;
                        Recycled.AddIncarnation(ModelImage, new Param_(cPTR, TOState.existent));
                    }
                    foreach (DataRow R in MetaActual.MODES_EnumValues.Select())
                    {
                        MetadataDataSet.MODES_EnumValuesRow eVR = (MetadataDataSet.MODES_EnumValuesRow)R;
                        Recycled.AddIncarnation(ModelImage, new Enum(eVR, TOState.existent), dtTarget);
                    }
                    // Every plan factor row is added with the deleted state.
                    foreach (DataRow R in PlanActulal.MODES_PlanFactors.Select())
                    {
                        PlanDataSet.MODES_PlanFactorsRow pFR = (PlanDataSet.MODES_PlanFactorsRow)R;
                        Recycled.AddIncarnation(ModelImage, new PlanFct(pFR, TOState.deleted));
                    }
                    // записи из кэша ObjTypeParamTable заносятся в кэш конфигурации ParamTable
                    foreach (DataRow R in MetaActual.MODES_ObjectTypes_Params.Select())
                    {
                        MetadataDataSet.MODES_ObjectTypes_ParamsRow oPTR = (MetadataDataSet.MODES_ObjectTypes_ParamsRow)R;
                        ObjTypeParam otp = new ObjTypeParam(oPTR, TOState.existent);
                        // The remove flags mirror the zone update decisions, index 0 for the first
                        // zone and 1 for the second.
                        otp.AreaRemoveFlag[0] = updateZ1;
                        otp.AreaRemoveFlag[1] = updateZ2;
                        // By precedence this reads idSource == 3 || (!(both zones updated) &&
                        // ((updateZ1 && Areas[0] null) || (updateZ2 && Areas[1] null))), and when
                        // it is true the row is added without dtTarget. Example: only zone 1
                        // updated with Areas[0] null takes the first branch, while with both zones
                        // updated only idSource 3 rows go there.
                        if (oPTR.idSource == 3
                            || !(updateZ1 & updateZ2)
                               && (updateZ1 & otp.Areas[0] == null | updateZ2 & otp.Areas[1] == null))
                            Recycled.AddIncarnation(ModelImage, otp);
                        else
                            Recycled.AddIncarnation(ModelImage, otp, dtTarget);
                    }
                    foreach (DataRow R in DSScheduleAbonents.MODES_Schedule.Select())
                    {
                        OptionsDataSet.MODES_ScheduleRow sR = (OptionsDataSet.MODES_ScheduleRow)R;
                        // A schedule row becomes deleted when its area's zone is being updated.
                        // Example: with updateZ2 true, a row with idArea 1 is deleted and rows
                        // with idArea 0 stay existent.
                        Recycled.AddIncarnation(ModelImage, new Schedule_(sR,
                            updateZ1 & sR.idArea == 0 | updateZ2 & sR.idArea == 1 ? TOState.deleted : TOState.existent));
                    }
                    foreach (DataRow R in DSScheduleAbonents.MODES_MaketAbonents.Select())
                    {
                        OptionsDataSet.MODES_MaketAbonentsRow mAR = (OptionsDataSet.MODES_MaketAbonentsRow)R;
                        Recycled.AddIncarnation(ModelImage, new MaketAbonent(mAR, TOState.existent));
                    }

                    // ------- Применение метамодели к кэшу концигурации ---------------------
                    // Кэш конфигурации просматривается на предмет выявления объектов со связанными типами, 
                    // для которых отсутствует описание в МПИ метамоделях
                    // при нахождении таких объектов мы исключаем их, переводя имя объекта в Dummy
                    if (updateZ1)
                    {
                        // Applied after the cache is filled, so ChangesMetaData sees every row
                        // added above; once any zone changes, the flag stays set.
                        MVers.IsMetaDataChanged = true;
                        ChangesMetaData(MVers.ModelSZ1);
                    }
                    if (updateZ2)
                    {
                        MVers.IsMetaDataChanged = true;
                        ChangesMetaData(MVers.ModelSZ2);
                    }

                    // --- получение и анализ дополнительных объектов ----------------------
                    foreach (Meta mM in MVers.GateMaketAbonets)
                    {
                        // A missing document is fetched once; if it is still null, the entry is
                        // logged as an error and skipped without stopping the loop.
                        if (mM.xDoc == null) GetModelXml(mM);
                        if (mM.xDoc != null) GetMaketAbonents(mM);
                        else Logger.LogWrite(ELevel.Error, ETaskType.NSI, LogPrefix + " ошибка при получении метаданных");
                    }
                    // если происходит удаление объектов модели то должен произойти 
                    // пересмотр расписаний и автоматически сформированных записей Makets,MaketAbonents

                    // --- Плучение и обработка раписаний ------------------------------
                    updateZ1 = false;
                    // The flags are reused for the schedule stage, so they are reset first and the
                    // metadata decisions do not carry over.
                    updateZ2 = false;
                    lock (mngrMetaData)
                    {
                        // A zone's schedule is fetched only when it has connection parameters and
                        // either its version is newer than the one cached in mngrOptions or
                        // AllForced is set.
                        if (MVers.ScheduleZ1 != null && MVers.ScheduleZ1.CP != null
                            && (AllForced || mngrOptions.GetScheduleVersion(0) < MVers.ScheduleZ1.Version))
                            updateZ1 = true;
                        if (MVers.ScheduleZ2 != null && MVers.ScheduleZ2.CP != null
                            && (AllForced || mngrOptions.GetScheduleVersion(1) < MVers.ScheduleZ2.Version))
                            updateZ2 = true;
                    }
                    if (updateZ1)
                        GetSchedule(MVers.ScheduleZ1.CP);
                    if (updateZ2)
                        GetSchedule(MVers.ScheduleZ2.CP);                    
                    // ---Получение модулей и сборок-------------------------------
                    bool update;
                    // Names the stage in the rethrown message if a module step fails.
                    what = "автозаполнения";
                    SendNotify("Полученение модуля " + what, MVers.CyrPr += MVers.PrAdd);
                    MVers.PrAdd = 3;
                    // Each module version is compared under LockerManager, while the fetch itself
                    // runs outside the lock.
                    lock (LockerManager)
                        update = MVers.Autofill.Version > mngrModules.GetVersionModule(ModesModule.AutoFill) || AllForced;
                    if (update) GetModule(MVers.Autofill.CP, "autofill", "Modes.MdModules.AutoFill", "Renteza.Modes.DomainModel.AutoFill", dtTarget);
                    what = "проверки";
                    SendNotify("Полученение модуля " + what, MVers.CyrPr += MVers.PrAdd);
                    lock (LockerManager)
                        update = MVers.Check.Version > mngrModules.GetVersionModule(ModesModule.Check) || AllForced;
                    if (update) GetModule(MVers.Check.CP, "check", "Modes.MdModules.Check", "Renteza.Modes.DomainModel.Check", dtTarget);
                    what = "дорасчетов";
                    SendNotify("Полученение модуля " + what, MVers.CyrPr += MVers.PrAdd);
                    lock (LockerManager)
                        update = MVers.Calc.Version > mngrModules.GetVersionModule(ModesModule.Calculator) || AllForced;
                    if (update) GetModule(MVers.Calc.CP,"calc", "Modes.MdModules.Calculator", "Renteza.Modes.DomainModel.Calculator", dtTarget);
                    // Progress is set to a fixed 50 here, whatever had been added up before.
                    MVers.CyrPr = 50;
                }
                catch (Exception e)
                {
                    // сохранение рапортов в случае сбоя
                    if (MVers.ModelSZ1 != null) SaveMppmReply(MVers.ModelSZ1.xDoc, "sz1_meta");
                    // Both zone models and each zone without synchronisation are saved with
                    // whatever XML they hold at the moment of failure.
                    if (MVers.ModelSZ2 != null) SaveMppmReply(MVers.ModelSZ2.xDoc, "sz2_meta");
                    if (MVers.WithOutSyncZone != null)
                    {
                        foreach (Meta mM in MVers.WithOutSyncZone)
                        {
                            SaveMppmReply(mM.xDoc, "UnSZ_meta");                        
                        }
                    }
                    // The new exception carries the stage label and the caught message.
                    throw (new Exception(String.Format("Ошибка получения метаданных({0}): '{1}'", what, e.Message)));
                }
            }

            /// <summary>
            /// Collects the equipment registry for one gate connection. version and versionGI are
            /// copied into each NSIStation record, and paramTypes is passed on to ChangesEquipmet.
            /// </summary>
            private void GetStationNSI(
                GateConnectionParam CP, 
                DateTime version, DateTime versionGI,
                Dictionary<string, List<Recycled>> paramTypes
            )
            {
                // ------- Получение версии Ок и списка новых объектов ----------------
                string what = "получении";
                // Declared outside the try so the catch can save whatever reply arrived; it is
                // null if the request itself threw.
                XmlDocument reply = null;//для сохранении полученного НСИ в случае ошибки

                // Substations are registered as changed equipment before the request, so they stay
                // in lstChangedEquipment even when the request or processing fails.
                if (CP.SubInfr != null)
                {
                    foreach (SubStations SS in CP.SubInfr)
                        MVers.lstChangedEquipment.Add(new NSIStation(SS.name, version, versionGI, true, false));
                }

                try
                {
                    // Запрос НСИ
                    SendNotify("Полученение реестра оборудования от имени " + CP.clientId, MVers.CyrPr += (int)(MVers.PrAdd * 0.8));
                    // The step weight is split 80/20 between the request and its analysis,
                    // truncated to int. Example: with PrAdd 3, CyrPr gains 2 and then 0.
                    MessageManager.ResultSOSend res = MessageManager.GetNSIObjects(CP, dtTarget, LogPrefix);

                    reply = res.Result;
                    SendNotify("Анализ полученного реестра оборудования", MVers.CyrPr += (int)(MVers.PrAdd * 0.2));

                    // From here on, a failure is reported as a processing error rather than a
                    // retrieval error.
                    what = "обработке";
                    // выявление несоответствия моделям в кэше конфигурации
                    ChangesEquipmet(
                        res.Result,
                        CP.Gate.idArea.Value, CP.Gate.idGate,
                        dtTarget, paramTypes
                    );
                    // On success the reply is saved only when the gate setting asks for it;
                    // backslashes in the login are replaced with '#' in the label.
                    if (SysGateParams().SaveForcedBackPGMPPMReply)
                        SaveMppmReply(res.Result,
                                        string.Format("NSI_ Client {0}, gate {1}, User {2}",
                                            CP.clientId, CP.Gate.gateName, UserLogin.Replace('\\', '#'))
                        );
                }

                catch (Exception e)
                {
                    // The saved reply is labelled with this connection's client id.
                    SaveMppmReply(reply, "eq_" + CP.clientId);
                    throw (new Exception(String.Format(
                        "При {0} НСИ произошла ошибка: '{1}'", what, e.Message
                        )));
                }
            }
        }
    }
}
