/*
 * Merges data received from a gate connection into local datasets: versioned binary modules go
 * into the modules table, and reference metadata goes into the metadata and plan tables and the
 * ModelImage lookup. The reference metadata covers plan factors, value types with their enum
 * values, and object types with their parameters. Gate timestamps are converted by TimeConv with
 * the gate's area id, so that id must be known first; checkSyncZone derives it from the document's
 * object type start time and stores it on the gate when empty. Each incoming metadata item is
 * matched against ModelImage by a key: a miss adds a row and registers an incarnation, a hit
 * updates the existing row, and both mark the incarnation as derived. Incoming modules are each
 * inspected in a throwaway application domain before being stored, and raw reply documents can be
 * written to a log subfolder with every error ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.DataAccess;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.IO;
using Modes.BusinessLogic.SOInteraction;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {
        public partial class AGW_NSITask : AGW_TaskItem
        {
            /// <summary>
            /// Replaces stored versions of one module with those the gate reports for DtTarget.
            /// Versions are keyed by their converted start time, and only the first version seen
            /// for a given time is checked and kept. Stored rows dated before the earliest accepted
            /// version are left alone. From that time on, stored rows matching an accepted time get
            /// the new bytes, the rest are deleted, and unmatched versions become new rows. If no
            /// version is accepted, the table is not touched at all.
            /// </summary>
            private void GetModule( GateConnectionParam CP, string moduleName, string moduleClass, string moduleClassV3, DateTime DtTarget )
            {
                var res = MessageManager.GetModuleData( moduleName, CP, DtTarget, LogPrefix, null );
				// Holds at most one stored row per date; after the merge loop it contains only
				// rows with no incoming counterpart.
				Dictionary<DateTime, ModulesDataSet.MODES_ModulesRow> ModActual = new Dictionary<DateTime, ModulesDataSet.MODES_ModulesRow>();
				// Sorted by date so that the first key is the earliest accepted version, which
				// sets the lower bound of the range being reconciled.
				SortedDictionary<DateTime, byte[]> IncModules = new SortedDictionary<DateTime, byte[]>();
				foreach ( XmlElement E in res.Result.DocumentElement.GetElementsByTagName( "version" ) )
				{
					// Converted by TimeConv with the gate's area id; idArea.Value throws if the
					// gate has no area yet.
					var dt = TimeConv(XmlConvert.ToDateTime(E.Attributes[ "dtlive1" ].Value, XmlDateTimeSerializationMode.Unspecified), CP.Gate.idArea.Value);
					// A later version with the same converted time is skipped without being
					// decoded or checked.
					if ( !IncModules.ContainsKey( dt ) ) 
					{
						var m = Convert.FromBase64String(E.Attributes["module"].Value);
						// Each version is inspected in a fresh domain that is unloaded in finally,
						// so assemblies the check loads there are released with it.
						var domain = AppDomain.CreateDomain("test_mod", AppDomain.CurrentDomain.Evidence, new AppDomainSetup());
						try
						{
							// Once the domain exists the flag is raised, whether or not this
							// version is later accepted.
							MVers.NeedModulesUpdate = true;
							var tm = typeof(Proxy);
							// The proxy lives in the new domain and is used through a cross-domain
							// reference, so the check on the bytes runs there.
							var p = (Proxy)domain.CreateInstanceAndUnwrap(tm.Assembly.FullName, tm.FullName);
							// Kept only when HasClass returns true for the bytes and the two given
							// class names; otherwise the version is logged at debug level and
							// dropped.
							if (p.HasClass(m, moduleClass, moduleClassV3))
							{
								IncModules.Add(dt, m);
							}
							else
							{
								Logger.LogWrite(ELevel.Debug, ETaskType.AGW,
									string.Format("Со шлюза {0} был получен модуль {1}, тип которого не поддерживается.",
									CP.Gate.gateName, moduleName));
							}
						}
						catch (Exception ex)
						{
							// Any failure during the check is logged with the exception message,
							// the version is dropped, and the loop goes on to the next version.
							Logger.LogWrite(ELevel.Error, ETaskType.AGW,
								string.Format("Ошибка проверки модуля {0} со шлюза {1}: {2}", moduleName, CP.Gate.gateName, ex.Message));
						}
						finally
						{
							AppDomain.Unload(domain);
						}
					}
				}
				if(IncModules.Count > 0)
				{
					// Earliest accepted time; for example, versions at 01.03 and 01.01 give 01.01,
					// so stored rows from 01.01 onward are reconciled and older rows are kept.
					DateTime DtSkippedFrom = IncModules.First().Key;
					// Single quotes in the name are doubled so the name stays a valid literal in
					// the DataTable filter expression.
					foreach(DataRow Dr in ModuleActual.MODES_Modules.Select(string.Format( "[name] = '{0}' AND [dt] >= '{1}' ", moduleName == null ? null : moduleName.Replace("'", "''"), DtSkippedFrom ) ) )
					{
						ModulesDataSet.MODES_ModulesRow ModRow = (ModulesDataSet.MODES_ModulesRow)Dr;
						// If several stored rows share a date, the first one found is kept for
						// reconciliation and the extras are deleted.
						if (ModActual.ContainsKey(ModRow.dt))
						{
							ModRow.Delete();
						}
						else
							ModActual.Add(ModRow.dt, ModRow);
					}
				}
				foreach ( KeyValuePair<DateTime, byte[]> Inc in IncModules )
				{
						ModulesDataSet.MODES_ModulesRow R = null;
						// A stored row at the same time is reused and only gets the new bytes;
						// removing it from ModActual keeps it out of the deletion pass below.
						if ( ModActual.TryGetValue( Inc.Key, out R ) )
						{
							R.module = Inc.Value;
							ModActual.Remove( Inc.Key );
						}
						else
						{
							// No stored row exists at this time, so a new row is added with the
							// name, bytes and time.
							R = ModuleActual.MODES_Modules.NewMODES_ModulesRow();
							R.name = moduleName;
							R.module = Inc.Value;
							R.dt = Inc.Key;
							ModuleActual.MODES_Modules.AddMODES_ModulesRow( R );
						}
				}
				// Stored rows from the earliest accepted time onward that match no accepted
				// version are deleted. For example, stored 01.01, 01.02 and 01.03 with incoming
				// 01.01 and 01.03 deletes 01.02.
				foreach ( KeyValuePair<DateTime, ModulesDataSet.MODES_ModulesRow> Skip in ModActual )
					Skip.Value.Delete();
            }
            /// <summary>
            /// Writes a non-null reply document to an MPPMReply subfolder of the log folder,
            /// creating the folder if needed. The file is named with the UTC month, day and time to
            /// the second plus the prefix, so two saves with the same prefix in the same second
            /// write the same file and the later one overwrites. Every exception is swallowed, so
            /// the caller never learns whether the save happened.
            /// </summary>
            void SaveMppmReply(XmlDocument xDoc, string prefiix)
            {
                try
                {
                    if (xDoc != null)
                    {
                        if (!Directory.Exists(Logger.LogFolder + "\\MPPMReply"))
                            Directory.CreateDirectory(Logger.LogFolder + "\\MPPMReply");
                        xDoc.Save(Logger.LogFolder + "\\MPPMReply" + "\\" +
                            DateTime.UtcNow.ToString("MM_dd_HH_mm_ss") + "_" + prefiix + ".xml");
                    }
                }
                catch
                { }
            }
            /// <summary>
            /// Finds which synchronous zone the metadata times are in and checks it against the
            /// gate. The first objecttype element in the document must carry dtlive1. The zone is
            /// the one for which SystemToLocalHqEx maps that time to exactly midnight; Second is
            /// tried before First, so Second wins when both match. A gate with no area takes that
            /// zone, while a gate with a different area causes an exception, as does a time that is
            /// midnight in neither zone.
            /// </summary>
            void checkSyncZone( Meta meta )
            {
                XmlElement xDocOt = (XmlElement)meta.xDoc.SelectSingleNode("//objecttype");
                if (!xDocOt.HasAttribute("dtlive1"))
                    throw new Exception("Не удалось опеделить синхронную зону");
                DateTime dtl1 = XmlConvert.ToDateTime(xDocOt.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified);
                int syncZone = -1;
                if (TimeConverter.SystemToLocalHqEx(dtl1, SyncZone.Second).TimeOfDay.TotalMinutes == 0)
                    syncZone = (int)SyncZone.Second;
                else if (TimeConverter.SystemToLocalHqEx(dtl1, SyncZone.First).TimeOfDay.TotalMinutes == 0)
                    syncZone = (int)SyncZone.First;
                else
                    throw new Exception("Не удалось опеделить синхронную зону");

                // Assigning the area here is what lets later TimeConv calls and area rows read
                // idArea.Value.
                if (!meta.CP.Gate.idArea.HasValue)
                    meta.CP.Gate.idArea = syncZone;
                if (meta.CP.Gate.idArea.Value != syncZone)
                    throw new Exception("Ошибка НСИ. Данные не в формате синхронной зоны.");
            }
            /// <summary>
            /// Merges the reference data in meta.xDoc into PlanActulal, MetaActual and ModelImage
            /// in three passes. The passes cover plan factors, value types with their enum values,
            /// and object types with their parameters, task links and area settings. On a key miss
            /// a pass adds a row and registers an incarnation. On a hit it updates the first
            /// incarnation's row, or the date-matched one for time-versioned items. Either way the
            /// incarnation is marked derived. The gate must already have idArea set.
            /// </summary>
            void ChangesMetaData(Meta meta)
            {
                // These locals are shared by all passes and all iterations, so each value must be
                // reassigned before use; for example, dt2 is reset for each parameter and sDesc is
                // overwritten with each parameter's name.
                XmlNode nd;
                int id;
                string sName;
                string sDesc;
                string sColor;
                string sKey;
                List<Recycled> la;
                PlanDataSet.MODES_PlanFactorsRow PlFctr;
                PlanDataSet.MODES_PlanFactorsRow ModelPlFctr;
                int valueTypeId;
                List<Recycled> pfca;
                MetadataDataSet.MODES_ValueTypesRow VtypeRow;
                int enumValue; object dt2;
                MetadataDataSet.MODES_EnumValuesRow EnumRow;
                int objectTypeId; string xTag; DateTime validsince;
                object spInfrangible; DateTime dtl1;
                MetadataDataSet.MODES_ObjectTypesRow OtRow;
                bool @const; byte src; int order;
                string shortName; string prmXmlTag; object defVal; object defSource;
                bool isVSVGO, isRSV, isOU; bool isInput, isRequired; int i;
                string otName; byte[] bIcon; int prmValueTypeId;
                Recycled vta;
                List<Recycled> prma; int useInUI;
                List<Recycled> ota; MetadataDataSet.MODES_ParamsRow PrmRow;
                DateTime prmDtLive1; int step;
                int prmId; MetadataDataSet.MODES_ObjectTypes_ParamsRow OTpRow;

                foreach ( XmlNode PlanFctr in meta.xDoc.DocumentElement.SelectNodes( "planfactor" ) )
                {
                    nd = PlanFctr;
                    id = XmlConvert.ToInt32( nd.Attributes[ "id" ].Value );
                    sName = nd.Attributes[ "name" ].Value;
                    sDesc = nd.Attributes[ "description" ].Value;
                    sColor = nd.Attributes[ "color" ].Value;
                    sKey = PlanFct.GetKey( null, id );
                    la = null;
                    // A missing key, a null list and an empty list all count as a new plan factor.
                    if ( !ModelImage.TryGetValue( sKey, out la ) || la == null || la.Count == 0 )
                    {/* Добавление типа показателя плана */
                        PlFctr = PlanActulal.MODES_PlanFactors.NewMODES_PlanFactorsRow();
                        PlFctr.id = XmlConvert.ToInt32( nd.Attributes[ "id" ].Value );
                        PlFctr.name = sName;
                        PlFctr.description = sDesc;
                        PlFctr.defaultColourName = sColor;
                        PlanActulal.MODES_PlanFactors.AddMODES_PlanFactorsRow( PlFctr );
                        Recycled.AddIncarnation( ModelImage,new PlanFct( PlFctr, TOState.derived ) );
                    }
                    else
                    {/* Изменние типа показателя плана */
                        // Only the first incarnation in the list is updated and marked.
                        la[ 0 ].state = TOState.derived;
                        ModelPlFctr = (PlanDataSet.MODES_PlanFactorsRow)la[ 0 ].Dr;
                        ModelPlFctr.name = sName;
                        ModelPlFctr.description = sDesc;
                        ModelPlFctr.defaultColourName = sColor;
                    }
                }
                foreach ( XmlNode valuetype in meta.xDoc.DocumentElement.SelectNodes( "valuetype" ) )
                {
                    nd = valuetype;
                    valueTypeId = int.Parse( nd.Attributes[ "id" ].Value );
                    sName = nd.Attributes[ "name" ].Value;
                    sKey = ValueType.GetKey( null, valueTypeId );
                    pfca = null;
                    if ( !ModelImage.TryGetValue( sKey, out pfca ) || pfca == null || pfca.Count == 0 )
                    {/* Добавление типа значения */
                        VtypeRow = MetaActual.MODES_ValueTypes.NewMODES_ValueTypesRow();
                        VtypeRow.id = valueTypeId;
                        // The name also fills the description, both on insert and on update.
                        VtypeRow.name = VtypeRow.description = sName;
                        MetaActual.MODES_ValueTypes.AddMODES_ValueTypesRow( VtypeRow );
                        Recycled.AddIncarnation( ModelImage,new ValueType( VtypeRow, TOState.derived ) );
                    }
                    else
                    {/* Изменение типа значения */
                        MetadataDataSet.MODES_ValueTypesRow vtr = (MetadataDataSet.MODES_ValueTypesRow)pfca[0].Dr;
                        vtr.name = vtr.description = sName;
                        pfca[ 0 ].state = TOState.derived;
                    }
                    // Every child of a value type is read as an enum value carrying value, abbr,
                    // name and dtlive1.
                    foreach ( XmlElement enumValueNode in nd.ChildNodes )
                    {/* Добавление перечисления */
                        enumValue = XmlConvert.ToInt32( enumValueNode.Attributes[ "value" ].Value );
                        // abbr becomes the row's name and the name attribute becomes its
                        // description.
                        sName = enumValueNode.Attributes[ "abbr" ].Value;
                        sDesc = enumValueNode.Attributes[ "name" ].Value;
                        dt2 = null;
                        validsince = TimeConv(XmlConvert.ToDateTime(enumValueNode.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), 
                            meta.CP.Gate.idArea.Value);
                        // Without dtlive2, dtLive2 is stored as DBNull, also on update.
                        if ( enumValueNode.HasAttribute( "dtlive2" ) )
                        {
                            dtl1 = XmlConvert.ToDateTime( enumValueNode.Attributes[ "dtlive2" ].Value, XmlDateTimeSerializationMode.Unspecified );
                            dt2 = TimeConv( dtl1, meta.CP.Gate.idArea.Value );
                        }
                        else
                            dt2 = DBNull.Value;
                        // The key combines the enum value with its value type, so the same number
                        // under different value types stays separate.
                        sKey = Enum.GetKey( null, enumValue, valueTypeId );
                        vta = null;
                        // Enum values are looked up by start time as well as key, so a validsince
                        // with no matching incarnation yields a new row.
                        if ( !Recycled.TryGetIncarnation( ModelImage, sKey, validsince, out vta ) )
                        {
                            EnumRow = MetaActual.MODES_EnumValues.NewMODES_EnumValuesRow();
                            EnumRow.id = enumValue;
                            EnumRow.idValueType = valueTypeId;
                            EnumRow.name = sName;
                            EnumRow.description = sDesc;
                            EnumRow.dtLive1 = validsince;
                            EnumRow[ "dtLive2" ] = dt2;
                            MetaActual.MODES_EnumValues.AddMODES_EnumValuesRow( EnumRow );
                            Recycled.AddIncarnation( ModelImage,new Enum( EnumRow, TOState.derived ) );
                        }
                        else
                        {
                            vta.state = TOState.derived;
                            EnumRow = (MetadataDataSet.MODES_EnumValuesRow)vta.Dr;
                            Recycled.clearOld( ModelImage, (TimeOrdered)vta );
                            // The matched row keeps its id, value type and dtLive1; only its texts
                            // and dtLive2 are refreshed.
                            EnumRow.name = sName;
                            EnumRow.description = sDesc;
                            EnumRow[ "dtLive2" ] = dt2;
                        }
                    }
                }
                foreach ( XmlElement Type in meta.xDoc.DocumentElement.SelectNodes( "objecttype" ) )
                {
                    objectTypeId = XmlConvert.ToInt32( Type.Attributes[ "id" ].Value );
                    useInUI = XmlConvert.ToInt32(Type.Attributes["useInUI"].Value);
                    // name and xmltag are optional and become null when absent; icon is optional
                    // base64.
                    otName = Type.Attributes[ "name" ] == null ? null : Type.Attributes[ "name" ].Value;
                    xTag = Type.Attributes[ "xmltag" ] == null ? null : Type.Attributes[ "xmltag" ].Value;
                    bIcon = Type.HasAttribute( "icon" ) ? Convert.FromBase64String( Type.Attributes[ "icon" ].Value ) : null;
                    spInfrangible = DBNull.Value;
                    // Only object types tagged "station" get infrangible = 1. All others,
                    // including existing rows, get DBNull, so the flag is cleared if the tag
                    // changes.
                    if ( "station".Equals( xTag ) )
                        spInfrangible = 1;
                    sKey = ObjectType.GetKey( null, objectTypeId );
                    ota = null;
                    if ( !ModelImage.TryGetValue( sKey, out ota ) || ota == null || ota.Count == 0 )
                    {/* Добавление типа обьекта */
                        OtRow = MetaActual.MODES_ObjectTypes.NewMODES_ObjectTypesRow();
                        OtRow.id = objectTypeId;
                        OtRow.description = otName;
                        // xmltag fills both name and xmlTag, and the name attribute goes to
                        // description.
                        OtRow.xmlTag = OtRow.name = xTag;
                        OtRow.icon = bIcon;
                        OtRow[ "infrangible" ] = spInfrangible;
                        OtRow.useInUI = useInUI;
                        MetaActual.MODES_ObjectTypes.AddMODES_ObjectTypesRow( OtRow );
                        Recycled.AddIncarnation( ModelImage,new ObjectType( OtRow, TOState.derived ) );
                    }
                    else
                    {/* Изменение типа обьекта */
                        ota[ 0 ].state = TOState.derived;
                        OtRow = (MetadataDataSet.MODES_ObjectTypesRow)ota[0].Dr;
                        OtRow.xmlTag = OtRow.name = xTag;
                        OtRow.icon = bIcon;
                        OtRow[ "infrangible" ] = spInfrangible;
                        OtRow.useInUI = useInUI;
                        OtRow.description = otName;
                    }
                    // Each child element is a parameter of this object type, and its element name
                    // decides whether it is constant.
                    foreach ( XmlElement prm in Type.ChildNodes )
                    {
                        prmId = XmlConvert.ToInt32( prm.Attributes[ "id" ].Value );
                        shortName = prm.HasAttribute( "name_short" ) ? prm.Attributes[ "name_short" ].Value : string.Empty;
                        prmXmlTag = prm.HasAttribute( "xmltag" ) ? prm.Attributes[ "xmltag" ].Value : string.Empty;
                        prmValueTypeId = XmlConvert.ToInt32( prm.Attributes[ "type" ].Value );
                        prma = null;
                        // The parameter definition is keyed by id alone, so a parameter used by
                        // several object types is one row, holding the values from whichever
                        // object type is processed last.
                        sKey = Param_.GetKey( null, prmId );
                        if ( !ModelImage.TryGetValue( sKey, out prma ) || prma == null || prma.Count == 0 )
                        {/* Добавление типа параметра */
                            PrmRow = MetaActual.MODES_Params.NewMODES_ParamsRow();
                            PrmRow.id = prmId;
                            PrmRow.name = shortName;
                            PrmRow.xmlTag = prmXmlTag;
                            PrmRow.idValueType = prmValueTypeId;
                            MetaActual.MODES_Params.AddMODES_ParamsRow( PrmRow );
                            Recycled.AddIncarnation( ModelImage,new Param_( PrmRow, TOState.derived ) );
                        }
                        else
                        {/* Изменение типа параметра */
                            prma[ 0 ].state = TOState.derived;
                            PrmRow = (MetadataDataSet.MODES_ParamsRow)prma[0].Dr;
                            PrmRow.idValueType = prmValueTypeId;
                            PrmRow.name = shortName;
                            PrmRow.xmlTag = prmXmlTag;
                        }
                        /* Добавление параметра */
                        @const = prm.Name.Equals( "constparam" ); 
                        prmDtLive1 = TimeConv( XmlConvert.ToDateTime( prm.Attributes[ "dtlive1" ].Value, XmlDateTimeSerializationMode.Unspecified ), meta.CP.Gate.idArea.Value );
                        dt2 = DBNull.Value;
                        if ( prm.HasAttribute( "dtlive2" ) )
                            dt2 = TimeConv( XmlConvert.ToDateTime( prm.Attributes[ "dtlive2" ].Value, XmlDateTimeSerializationMode.Unspecified ), meta.CP.Gate.idArea.Value );
                        // source defaults to 1 and order defaults to 0.
                        src = prm.HasAttribute( "source" ) ? XmlConvert.ToByte( prm.Attributes[ "source" ].Value ) : ( byte )1;
                        sDesc = prm.Attributes[ "name" ].Value;
                        order = prm.HasAttribute("order") ? XmlConvert.ToInt32(prm.Attributes["order"].Value) : 0;

                        // These defaults stay in place for constant parameters: not input, not
                        // required, no default value or source, and step -1.
                        isInput = isRequired = false; defSource = defVal = DBNull.Value;
                        step = -1; object dontEditInUI = DBNull.Value;
                        // The three task flags default to true when absent; when present, only "1"
                        // counts as true.
                        isVSVGO = prm.HasAttribute("isVSVGO") ? prm.Attributes["isVSVGO"].Value.Equals("1") : true;
                        isRSV = prm.HasAttribute("isRSV") ? prm.Attributes["isRSV"].Value.Equals("1") : true;
                        isOU = prm.HasAttribute("isOU") ? prm.Attributes["isOU"].Value.Equals("1") : true;
                        object viewParamRules = DBNull.Value;
                        object viewIdObjType = DBNull.Value
                            , viewIdParam = DBNull.Value
                            , viewParamValue = DBNull.Value;
                        // viewIdObjType and viewIdParam stay DBNull when absent and become null
                        // when present but not an integer; either way the generated rule below is
                        // skipped.
                        if (prm.HasAttribute("viewIdObjType"))
                        {
                            if (!int.TryParse(prm.Attributes["viewIdObjType"].Value, out i))
                                viewIdObjType = null;
                            else
                                viewIdObjType = i;
                        }
                        if (prm.HasAttribute("viewIdParam"))
                        {
                            if (!int.TryParse(prm.Attributes["viewIdParam"].Value, out i))
                                viewIdParam = null;
                            else
                                viewIdParam = i;
                        }
                        if (prm.HasAttribute("viewParamValue"))
                            viewParamValue = prm.Attributes["viewParamValue"].Value;
                        // An explicit viewParamRules is used verbatim. Otherwise a single equality
                        // rule is built only when viewParamValue is non-blank and both ids parsed,
                        // and each semicolon-separated part becomes a rulevalue. For example,
                        // idparam 5, idobjtype 7 and value "1;2" give two rulevalue elements, 1
                        // and 2.
                        if (prm.HasAttribute("viewParamRules"))
                        {
                            viewParamRules = prm.Attributes["viewParamRules"].Value;
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(viewParamValue as string) &&
                                viewIdObjType is int && viewIdParam is int)
                                viewParamRules = string.Format("<viewrules><viewrule checktype=\"=\" idparam=\"{0}\" idobjtype=\"{1}\"><rulevalue>{2}</rulevalue></viewrule></viewrules>"
                                    , ((int)viewIdParam).ToString(), ((int)viewIdObjType).ToString(), (viewParamValue as string)
                                    .Replace(";", "</rulevalue><rulevalue>"));
                        }
                        // Only "1" sets dontEditInUI; an absent attribute or any other value gives
                        // false.
                        if (prm.HasAttribute("dontEditInUI"))
                        {
                            dontEditInUI = "1".Equals(prm.Attributes["dontEditInUI"].Value);
                        }
                        else
                        {
                            dontEditInUI = false;
                        }
                        // Non-constant parameters require the step, input and required attributes;
                        // defsource and defval are optional.
                        if ( !@const )
                        {
                            step = XmlConvert.ToInt32( prm.Attributes[ "step" ].Value );
                            isInput = prm.Attributes[ "input" ].Value.Equals( "1" );
                            isRequired = prm.Attributes["required"].Value.Equals("1");
                            if (prm.HasAttribute("defsource"))
                                defSource = XmlConvert.ToInt32(prm.Attributes["defsource"].Value);
                            else
                                defSource = DBNull.Value;
                            defVal = prm.HasAttribute( "defval" ) ? prm.Attributes[ "defval" ].Value : null;
                        }
                        ObjTypeParam otu = null;
                        Recycled otuIncarnation = null;
                        // The link is keyed by object type, parameter and constness, so one
                        // parameter may have both a constant and a non-constant link under the
                        // same type.
                        sKey = ObjTypeParam.GetKey( null, objectTypeId, prmId, @const);
                        // Links are looked up by prmDtLive1 as well. A start time with no matching
                        // incarnation creates a new link row, which is registered with a null date
                        // argument.
                        if ( !Recycled.TryGetIncarnation( ModelImage, sKey, prmDtLive1, out otuIncarnation ) )
                        {
                            OTpRow = MetaActual.MODES_ObjectTypes_Params.NewMODES_ObjectTypes_ParamsRow();
                            OTpRow.idObjectType = objectTypeId;
                            OTpRow.idParam = prmId;
                            OTpRow._const = @const;
                            OTpRow.dtLive1 = prmDtLive1;
                            OTpRow[ "dtLive2" ] = dt2;
                            OTpRow.input = isInput;
                            OTpRow.required = isRequired;
                            OTpRow[ "defVal" ] = defVal;
                            OTpRow[ "defSource" ] = defSource;
                            OTpRow.idSource = src;
                            OTpRow.order = order;
                            OTpRow.description = sDesc;
                            OTpRow["viewParamRules"] = viewParamRules;
                            OTpRow.dontEditInUI = (dontEditInUI as bool?).HasValue && ((bool)dontEditInUI);

                            MetaActual.MODES_ObjectTypes_Params.AddMODES_ObjectTypes_ParamsRow( OTpRow );
                            Recycled.AddIncarnation( ModelImage, otu = new ObjTypeParam( OTpRow, TOState.derived ), default( DateTime? ) );
                        }
                        else
                        {
                            // The matched link keeps its type, parameter, constness and dtLive1;
                            // all its other fields are overwritten from the document.
                            otu = (ObjTypeParam)otuIncarnation;
                            otu.state = TOState.derived;
                            Recycled.clearOld( ModelImage, otu );
                            OTpRow = ( MetadataDataSet.MODES_ObjectTypes_ParamsRow )otu.Dr;
                            OTpRow[ "dtLive2" ] = dt2;
                            OTpRow.input = isInput;
                            OTpRow.required = isRequired;
                            OTpRow[ "defVal" ] = defVal;
                            OTpRow[ "defSource" ] = defSource;
                            OTpRow.idSource = src;
                            OTpRow.order = order;
                            OTpRow.description = sDesc;
                            OTpRow.dontEditInUI = (dontEditInUI as bool?).HasValue && ((bool)dontEditInUI);
                            OTpRow["viewParamRules"] = viewParamRules;
                        }
                        ///Добавление зависимостей типам задач(клииенты, сервреа)
                        MetadataDataSet.MODES_ObjectTypesParams_TaskRow otopTask = null;
                        // The non-short-circuit & assigns otopTask from slot 0 even when isVSVGO
                        // is false, so the else branch can see an existing row. A true flag with
                        // an empty slot adds a task 0 link, a false flag with a filled slot
                        // deletes it and clears the slot, and other cases change nothing.
                        if ((otopTask = otu.Tascs[0]) == null & isVSVGO)
                        { //Планирование
                            otu.Tascs[0] = otopTask = MetaActual.MODES_ObjectTypesParams_Task.NewMODES_ObjectTypesParams_TaskRow();
                            // New task rows take idOtp from the link row's id.
                            otopTask["idOtp"] = otu.Dr["id"];
                            otopTask.idTask = 0;
                            otopTask.isClient = false;
                            MetaActual.MODES_ObjectTypesParams_Task.AddMODES_ObjectTypesParams_TaskRow(otopTask);
                        }
                        else
                            if (!(otopTask == null) && !isVSVGO)
                            { //Планирование
                                otopTask.Delete();
                                otu.Tascs[0] = null;
                            }
                        // Same rule as for slot 0, applied to slot 1 and driven by isRSV.
                        if ((otopTask = otu.Tascs[1]) == null & isRSV)
                        { //Сводки
                            otu.Tascs[1] = otopTask = MetaActual.MODES_ObjectTypesParams_Task.NewMODES_ObjectTypesParams_TaskRow();
                            otopTask["idOtp"] = otu.Dr["id"];
                            otopTask.idTask = 1;
                            otopTask.isClient = false;
                            MetaActual.MODES_ObjectTypesParams_Task.AddMODES_ObjectTypesParams_TaskRow(otopTask);
                        }
                        else
                            if (!(otopTask == null) && !isRSV)
                            { //Сводки
                                otopTask.Delete();
                                otu.Tascs[1] = null;
                            }
                        // Same rule as for slot 0, applied to slot 2 and driven by isOU.
                        if ((otopTask = otu.Tascs[2]) == null & isOU)
                        { //ОУ
                            otu.Tascs[2] = otopTask = MetaActual.MODES_ObjectTypesParams_Task.NewMODES_ObjectTypesParams_TaskRow();
                            otopTask["idOtp"] = otu.Dr["id"];
                            otopTask.idTask = 2;
                            otopTask.isClient = false;
                            MetaActual.MODES_ObjectTypesParams_Task.AddMODES_ObjectTypesParams_TaskRow(otopTask);
                        }
                        else
                            if (!(otopTask == null) && !isOU)
                            { //ОУ
                                otopTask.Delete();
                                otu.Tascs[2] = null;
                            }
                        // Only non-constant links get per-area settings, which are indexed by the
                        // gate's area id.
                        if (!@const)
                        {
                            // The remove flag for this area is reset for every non-constant link
                            // seen, whether its area row is new or existing.
                            otu.AreaRemoveFlag[ meta.CP.Gate.idArea.Value ] = false;
                            // A missing area row is created with the link's id, the area and the
                            // step; an existing row only has its step updated.
                            if ( otu.Areas[ meta.CP.Gate.idArea.Value ] == null )
                            {
                                otu.Areas[ meta.CP.Gate.idArea.Value ] = MetaActual.MODES_ObjectTypesParams_Area.NewMODES_ObjectTypesParams_AreaRow();
                                otu.Areas[ meta.CP.Gate.idArea.Value ][ "idOtp" ] = otu.Dr[ "id" ];
                                otu.Areas[ meta.CP.Gate.idArea.Value ].idArea = meta.CP.Gate.idArea.Value;
                                otu.Areas[ meta.CP.Gate.idArea.Value ].step = step;
                                MetaActual.MODES_ObjectTypesParams_Area.AddMODES_ObjectTypesParams_AreaRow( otu.Areas[ meta.CP.Gate.idArea.Value ] );
                            }
                            else
                                otu.Areas[ meta.CP.Gate.idArea.Value ].step = step;
                        }
                    }
                }
            }
        }
    }
}
