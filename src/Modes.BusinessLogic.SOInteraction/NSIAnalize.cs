/*
 * Builds an in-memory model of reference data from typed DataSets or from two XML documents,
 * checks it for lifetime and hierarchy conflicts, can correct those conflicts in memory, and
 * writes the result back to the source rows. The reference data covers value types, enumeration
 * values, object types, parameters, type-parameter bindings, plan factors, abonent entries and a
 * time-versioned object hierarchy. NSIAnalize wraps one NSIModel loaded from DataSets and passes
 * calls through to it. Load fills the nsiItem collections and FlatNSI, links each object to the
 * parent incarnations whose lifetimes overlap it, and records objects that got no parent
 * (WOparent) and objects that cannot be reached from a root (Isolated). CheckModel reads and
 * changes those structures and sorts its messages by date into low-importance and important text.
 * Apply then copies the final state into the DataRows, so changes made by a correcting check reach
 * the rows only when Apply runs afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Xml;
using System.Data;
using Modes.DataAccess;

namespace Modes.BusinessLogic.SOInteraction
{


    /// <summary>
    /// Thin wrapper that owns a single model, built once in the constructor and used for the whole
    /// life of the instance.
    /// </summary>
    class NSIAnalize
    {

        /// <summary>
        /// Built from DataSets, so every unit and object in it that came from a non-deleted row
        /// keeps that row for Apply.
        /// </summary>
        private NSIModel MainModel;
        
        public NSIAnalize(PlanDataSet pds, EquipmentsDataSet eqds, MetadataDataSet meta, OptionsDataSet schedule)
        {
            // Both sync versions get the same moment, eight months before the current UTC time, so
            // commonVersion equals that moment. The XML loader is not used on this path, so idArea
            // stays null.
            MainModel = NSIModel.Load(pds, eqds, meta, schedule, DateTime.UtcNow.AddMonths(-8), DateTime.UtcNow.AddMonths(-8));
        }

        /// <summary>
        /// Returns the important messages, or null when there are none; messages dated before
        /// dtBorder go to lowImportantCause. With correct set, the model is changed in memory, and
        /// the rows change only on a later Apply.
        /// </summary>
        public string CheckModel(DateTime dtBorder, bool correct, out string lowImportantCause)
        {
            return MainModel.CheckModel(dtBorder,correct, out  lowImportantCause);
        }


        /// <summary>
        /// Writes the model's current dates, names and deletion marks into the DataSet rows it was
        /// loaded from.
        /// </summary>
        public void Apply()
        {
            MainModel.Apply();
        }


        class NSIModel
        {

            /// <summary>
            /// Keys (strInner) of root objects, meaning objects without a higher reference, in
            /// first-seen order and without duplicates. They are the starting points for the
            /// reachability walk in Load and for the recursive check in CheckModel.
            /// </summary>
            private List<String> GenTree;
            /// <summary>
            /// Maps each object key to all incarnations of that object, kept in ascending dtLive1
            /// order by the insertion loops in Load. Stays null when the DataSet loader gets no
            /// equipment set.
            /// </summary>
            private Dictionary<string, List<NSIObject>> FlatNSI;
            /// <summary>
            /// Objects taken out of their FlatNSI buckets during correction. Apply still visits
            /// them, so their ToDelete flag causes their rows to be deleted.
            /// </summary>
            private List<NSIObject> excludedItems;
            /// <summary>
            /// Objects whose parent key exists or was resolved but that no parent incarnation took
            /// as a child because no lifetimes overlapped. Null when every such object found a
            /// parent.
            /// </summary>
            private List<NSIObject> WOparent;
            /// <summary>
            /// Objects the walk from the GenTree roots never reached; null when all objects were
            /// reached.
            /// </summary>
            private List<NSIObject> Isolated;


            private DateTime versionSync0;
            private DateTime versionSync1;


            /// <summary>
            /// The later of the two sync versions. For example, with versionSync0 at the fixed date
            /// set by the XML loader and versionSync1 at the XML version, the result is the XML
            /// version whenever that version is later.
            /// </summary>
            DateTime commonVersion
            {
                get { return versionSync0 > versionSync1 ? versionSync0 : versionSync1; }
            }

            /// <summary>
            /// One keyed collection per metadata table; each pairs the in-memory value with its
            /// source row, or with null when the value came from XML.
            /// </summary>
            objTypes ObjTypes;
            _params Params;
            valueTypes ValTypes;
            plans Plans;
            enums Enums;
            typeParams TypeParams;
            maketAbonents MaketAbonents;
            
            
            //0-первая, 1-вторая, null-подготовка состояния (совмещение)
            int? idArea = null;

            /// <summary>
            /// Fills only the collections that exist for both loaders; FlatNSI, WOparent and
            /// Isolated stay null until Load decides they are needed.
            /// </summary>
            private NSIModel()
            {
                GenTree = new List<string>();
                excludedItems = new List<NSIObject>();
                Enums = new enums();
                ObjTypes = new objTypes();
                ValTypes = new valueTypes();
                Params = new _params();
                TypeParams = new typeParams();
                Plans = new plans();
                MaketAbonents = new maketAbonents();
                 
            }
            /// <summary>
            /// meta is read without a null check, so it is required; plan, schedule and eqds are
            /// optional and their parts are skipped when null. Dates from the rows are used as
            /// stored, with no zone conversion.
            /// </summary>
            public static NSIModel Load(PlanDataSet plan, EquipmentsDataSet eqds, MetadataDataSet meta, OptionsDataSet schedule, DateTime versionSync0, DateTime versionSync1)
            {
                
                NSIModel MainModel = new NSIModel();
                MainModel.versionSync0 = versionSync0;
                MainModel.versionSync1 = versionSync1;

                // Every table loop skips deleted rows, because reading the current values of a
                // deleted DataRow throws.
                foreach (var item in meta.MODES_ValueTypes)
                    if (item.RowState != DataRowState.Deleted)
                        MainModel.ValTypes.AddItem(item);
                foreach (var item in meta.MODES_EnumValues)
                    if (item.RowState != DataRowState.Deleted)
                        MainModel.Enums.AddItem(item);
                foreach (var item in meta.MODES_ObjectTypes)
                    if (item.RowState != DataRowState.Deleted)
                        MainModel.ObjTypes.AddItem(item);
                foreach (var item in meta.MODES_Params)
                    if (item.RowState != DataRowState.Deleted)
                        MainModel.Params.AddItem(item);
                foreach (var item in meta.MODES_ObjectTypes_Params)
                    if (item.RowState != DataRowState.Deleted)
                        MainModel.TypeParams.AddItem(item);
                if (plan != null)
                {
                    foreach (var item in plan.MODES_PlanFactors)
                        if (item.RowState != DataRowState.Deleted)
                            MainModel.Plans.AddItem(item);
                }
                if (schedule != null)
                {
                    foreach (var item in schedule.MODES_MaketAbonents)
                        if (item.RowState != DataRowState.Deleted)
                            MainModel.MaketAbonents.AddItem(item);
                }

                if (eqds != null)
                { 
                    MainModel.FlatNSI = new Dictionary<string, List<NSIObject>>(100);
                    // Maps an object's inner number to its key. Only the first object seen with a
                    // given inner number is recorded, so later incarnations sharing that number do
                    // not overwrite it.
                    Dictionary<int, string> invCA = new Dictionary<int, string>(100);
                    // Tracks every object by row id until the walk below removes the reachable
                    // ones; Add throws if two rows share an id.
                    Dictionary<int, NSIObject> Isolated = new Dictionary<int, NSIObject>(10);
                    foreach (var item in eqds.MODES_Objects)
                        if (item.RowState != DataRowState.Deleted)
                        {
                            NSIObject nsiObj = new NSIObject(item, MainModel);
                            if (!invCA.ContainsKey(nsiObj.Inner))
                                invCA.Add(nsiObj.Inner, nsiObj.strInner);
                            Isolated.Add(item.id, nsiObj);
                            List<NSIObject> bucket;
                            if (!MainModel.FlatNSI.TryGetValue(nsiObj.strInner, out bucket))
                                MainModel.FlatNSI.Add(nsiObj.strInner, bucket = new List<NSIObject>());
                            // Insertion sort that keeps the bucket ordered by dtLive1. For
                            // example, with [Jan, Mar] and a new Feb, i stops at 1 and the result
                            // is [Jan, Feb, Mar]. Because the comparison is strict, a new item
                            // with an equal start goes in front of the existing equal ones.
                            int i = 0;
                            while ((bucket.Count > i) && (bucket[i].dtLive1 < nsiObj.dtLive1))
                                i++;
                            bucket.Insert(i, nsiObj);
                            // A row with a null higher reference marks its key as a root; the
                            // whole bucket for that key is walked later, not just this
                            // incarnation.
                            if ((item.IshigherNull()) && (!MainModel.GenTree.Contains(nsiObj.strInner)))
                                MainModel.GenTree.Add(nsiObj.strInner);

                        }
      

                    // Second pass, run once every key is known, so a parent can be found no
                    // matmatter which row came first.
                    foreach (var bucket in MainModel.FlatNSI)
                    {
                        foreach (var item in bucket.Value)
                            if (item.Higher.HasValue)
                                if (invCA.TryGetValue(item.Higher.Value, out item.strHigher))
                                {
                                    bool bWO = true;
                                    List<NSIObject> parents;
                                    if (MainModel.FlatNSI.TryGetValue(item.strHigher, out parents))
                                    {
                                        int i = 0;
                                        for (; i != parents.Count; i++)
                                        {
                                            // Skips parent incarnations that do not overlap the
                                            // child: either the parent starts earlier and closes
                                            // at or before the child starts, or the child starts
                                            // earlier and closes at or before the parent starts.
                                            // For example, a parent living Jan–Mar and a child
                                            // starting in Mar are skipped. Equal starts are never
                                            // skipped, and one child can be attached to several
                                            // parent incarnations.
                                            if ((((parents[i].dtLive1 < item.dtLive1) && (parents[i].dtLive2.HasValue && (parents[i].dtLive2.Value <= item.dtLive1)))) ||
                                                ((item.dtLive1 < parents[i].dtLive1) && (item.dtLive2.HasValue && (item.dtLive2.Value <= parents[i].dtLive1))))
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                if (parents[i].Children == null) parents[i].Children = new List<NSIObject>();
                                                // The Contains check stops the same child being
                                                // added twice; bWO is cleared only when a child is
                                                // actually added.
                                                if (!parents[i].Children.Contains(item))
                                                {
                                                    parents[i].Children.Add(item);
                                                    bWO = false;
                                                }
                                            }

                                        }
                                    }
                                    if (bWO)
                                    {
                                        if (MainModel.WOparent == null) MainModel.WOparent = new List<NSIObject>();
                                        MainModel.WOparent.Add(item);
                                    }
                                }
                                else
                                {
                                    item.Higher = null;
                                    item.strHigher = null;
                                }
                    }

                    // Walks the hierarchy with a stack of enumerators instead of recursion. Each
                    // popped enumerator is drained, and every child list found along the way is
                    // pushed for later. Only the set of reached objects matters here, not the
                    // visiting order.
                    Stack<IEnumerator<NSIObject>> stRecurse = new Stack<IEnumerator<NSIObject>>();
                    foreach (var gti in MainModel.GenTree)
                        stRecurse.Push(MainModel.FlatNSI[gti].GetEnumerator());
                    while (stRecurse.Count > 0)
                    {
                        var it = stRecurse.Pop();
                        while (it.MoveNext())
                        {
                            // id is always set for objects built from rows. Removing an id that is
                            // already gone does nothing, so an object reached through several
                            // parents causes no error.
                            Isolated.Remove(it.Current.id.Value);
                            if (it.Current.Children != null)
                                stRecurse.Push(it.Current.Children.GetEnumerator());
                        }
                    }
                    if (Isolated.Count > 0)
                        MainModel.Isolated = Isolated.Values.ToList();

                }
                
                return MainModel;
            }

            /// <summary>
            /// Builds the model from a metadata document and an object document. Every unit and
            /// object created here has no DataRow, so Apply on such a model changes no row. All
            /// dates are converted into zone 0 form by TimeConv.
            /// </summary>
            public static NSIModel Load(XmlDocument meta, XmlDocument nsi)
            {
                
                NSIModel MainModel = new NSIModel();
                // The first objecttype element anywhere in the metadata supplies the date that
                // decides the sync zone; without a dtlive1 attribute the load throws.
                XmlElement xeMeta = (XmlElement)meta.SelectSingleNode("//objecttype");
                if (!xeMeta.HasAttribute("dtlive1"))
                    throw new Exception("Не удалось опеделить синхронную зону");
                DateTime versionDt1 = XmlConvert.ToDateTime(xeMeta.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified);
                // Zone 0 is chosen if the date converted for SyncZone.First falls exactly on
                // midnight, otherwise zone 1 if the SyncZone.Second conversion does, and otherwise
                // the load throws. If both give midnight, zone 0 wins because it is tested first.
                if (versionDt1.SystemToLocalHqEx(SyncZone.First).TimeOfDay.TotalMinutes == 0)
                    MainModel.idArea = 0;
                else if (versionDt1.SystemToLocalHqEx(SyncZone.Second).TimeOfDay.TotalMinutes == 0)
                    MainModel.idArea = 1;
                else
                    throw new Exception("Не удалось опеделить синхронную зону");

               

                // The chosen zone's version comes from the version attribute on the first document
                // child, parsed as UTC. The other zone gets a fixed date, so commonVersion yields
                // the XML version whenever that version is later.
                switch (MainModel.idArea)
                {
                    case 0:
                        {
                            MainModel.versionSync0 = XmlConvert.ToDateTime(meta.ChildNodes[0].Attributes["version"].Value, XmlDateTimeSerializationMode.Utc);
                            MainModel.versionSync1 = new DateTime(1937, 1, 1);
                        };
                        break;
                    case 1:
                        {
                            MainModel.versionSync0 = new DateTime(1937, 1, 1);
                            MainModel.versionSync1 = XmlConvert.ToDateTime(meta.ChildNodes[0].Attributes["version"].Value, XmlDateTimeSerializationMode.Utc);
                        }; break;
                }

                //<planfactor id="1102" name="0" description="Нет" color="12255232" />
                foreach (var elem in meta.DocumentElement.SelectNodes("planfactor"))
                {
                    XmlNode node = (XmlNode)elem;
                    // Each planfactor element adds a Plan that holds only its id.
                    int? id = XmlConvert.ToInt32(node.Attributes["id"].Value);
                    string name = node.Attributes["name"].Value;
                    string desc = node.Attributes["description"].Value;
                    string color = node.Attributes["color"].Value;
                    if (id.HasValue)
                        MainModel.Plans.AddItem(new Plan(id.Value));
                }

                //<valuetype id="1" name="factors">
                foreach (var elem in meta.DocumentElement.SelectNodes("valuetype"))
                {
                    XmlNode node = (XmlNode)elem;
                    // Each valuetype adds a ValType, and each of its child value elements becomes
                    // an EnumV keyed by value, type id and start ticks, so every incarnation is a
                    // separate unit.
                    int idTypeVal = int.Parse(node.Attributes["id"].Value);
                    string name = node.Attributes["name"].Value;
                    MainModel.ValTypes.AddItem(new ValType(idTypeVal));
                    //<value dtlive1="2001-01-01T00:00:00" value="0" abbr="Н" name="Нет" />
                    foreach (XmlElement child in node.ChildNodes)
                    {
                        int value = XmlConvert.ToInt32(child.Attributes["value"].Value);
                        string abbr = child.Attributes["abbr"].Value;
                        string nameEnum = child.Attributes["name"].Value;
                        // TimeConv with output zone 0 leaves zone-0 dates unchanged and converts
                        // zone-1 dates, so every lifetime in this model is in zone 0 form.
                        DateTime dtLive1 = TimeConv(XmlConvert.ToDateTime(child.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), MainModel.idArea.Value, 0);
                        DateTime? dtLive2 = child.HasAttribute("dtlive2") ? TimeConv(XmlConvert.ToDateTime(child.Attributes["dtlive2"].Value, XmlDateTimeSerializationMode.Unspecified), MainModel.idArea.Value, 0) : (DateTime?)null;
                        MainModel.Enums.AddItem(new EnumV(idTypeVal, value, dtLive1, dtLive2));

                    }


                }
                //<objecttype id="0" useInUI="-1" name="Группа объектов" xmltag="unit_holder" symbol="" mapSearchsource="">
                foreach (XmlElement elem in meta.DocumentElement.SelectNodes("objecttype"))
                {                   
                    // Object types are keyed by xmltag; a second objecttype with the same xmltag
                    // is ignored by addItem.
                    int id = XmlConvert.ToInt32(elem.Attributes["id"].Value);
                    int useInUI = XmlConvert.ToInt32(elem.Attributes["useInUI"].Value);
                    string name = elem.Attributes["name"] == null ? null : elem.Attributes["name"].Value;
                    string xmltag = elem.Attributes["xmltag"] == null ? null : elem.Attributes["xmltag"].Value;
                    byte[] icon = elem.HasAttribute("icon") ? Convert.FromBase64String(elem.Attributes["icon"].Value) : null;
                    object station = DBNull.Value;
                    if (xmltag.Equals("station")) station = 1;
                    MainModel.ObjTypes.AddItem(new ObjType(xmltag, id));
                    foreach (XmlElement child in elem.ChildNodes)
                    {

                        //<param id="4" name_short="-Dтек" xmltag="y1" name="-Dтек" param="1" />
                        //<constparam y="y4" value="0" dtlive1="2001-01-01T00:00:00" />
                        int idParam = XmlConvert.ToInt32(child.Attributes["id"].Value);
                        string shortName = child.HasAttribute("name_short") ? child.Attributes["name_short"].Value : String.Empty;
                        string Xtag = child.HasAttribute("xmltag") ? child.Attributes["xmltag"].Value : idParam.ToString();
                        int? param = XmlConvert.ToInt32(child.Attributes["type"].Value);

                        Param p = new Param(idParam, Xtag, shortName);
                        MainModel.Params.AddItem(p);
                        {
                            bool isConst = child.Name.Equals("constparam");
                            DateTime dtLive1 = TimeConv(XmlConvert.ToDateTime(child.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), MainModel.idArea.Value, 0);
                            DateTime? dtLive2 = child.HasAttribute("dtlive2") ? TimeConv(XmlConvert.ToDateTime(child.Attributes["dtlive2"].Value, XmlDateTimeSerializationMode.Unspecified), MainModel.idArea.Value, 0) : (DateTime?)null;
                            byte source = child.HasAttribute("source") ? XmlConvert.ToByte(child.Attributes["source"].Value) : (byte)1;

                            string disp = child.Attributes["name"].Value;
                            int order = child.HasAttribute("order") ? XmlConvert.ToInt32(child.Attributes["order"].Value) : 0;

                            // Each task flag is true when its attribute is absent; when present,
                            // only the exact text "1" gives true.
                            bool bVSVGO = child.HasAttribute("isVSVGO") ? child.Attributes["isVSVGO"].Value.Equals("1") : true;
                            bool bRSV = child.HasAttribute("isRSV") ? child.Attributes["isRSV"].Value.Equals("1") : true;
                            bool bOU = child.HasAttribute("isOU") ? child.Attributes["isOU"].Value.Equals("1") : true;

                            // The binding is marked as present only in the zone found above, so
                            // exactly one of isFirst or isSecond is set.
                            MainModel.TypeParams.AddItem(new TypeParam(id, idParam, isConst, dtLive1, dtLive2, bOU, bRSV, bVSVGO, MainModel.idArea.Value));
                        }

                    }
                   
                }

                //<obj2 id="0003.1501" h_id="0002.1301" h_svn="CA.PS.LEPP.AKY" h_name="САЗЫК ПС" h_type="4" svn="0003.1501" name="CA.PS.LEPP.AKY.110.ZRU1"/>
                MainModel.FlatNSI = new Dictionary<string, List<NSIObject>>(100);
                HashSet<NSIObject> Isolated = new HashSet<NSIObject>();
                // Const parameter elements are resolved by element name against parameter xmltags;
                // when two parameters share a tag, the first one enumerated wins.
                Dictionary<string, Param> paramsGroup = MainModel.Params.GetGroupByTag();
                foreach (XmlElement unit in nsi.ChildNodes[0].ChildNodes)
                {
                    ObjType ot;
                    if (!MainModel.ObjTypes.TryGetValue(unit.Name, out ot))
                        throw new Exception("Не найден тип оборудования: " + unit.Name);
                    string name = unit.Attributes["name"].Value;
                    string id = unit.Attributes["id"].Value;
                    DateTime dtLive1 = TimeConv(XmlConvert.ToDateTime(unit.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), MainModel.idArea.Value, 0);
                    DateTime? dtLive2 = unit.HasAttribute("dtlive2") ? TimeConv(XmlConvert.ToDateTime(unit.Attributes["dtlive2"].Value, XmlDateTimeSerializationMode.Unspecified), MainModel.idArea.Value, 0) : (DateTime?)null;
                    object order = DBNull.Value;
                    if (unit.HasAttribute("order")) order = XmlConvert.ToInt32(unit.Attributes["order"].Value);

                    // The parent key is built with the same getKey format as strInner, so it
                    // matches bucket keys directly. For example, h_id "A" with h_type 4 gives
                    // "4,A".
                    string strHigher = (unit.HasAttribute("h_id")) && unit.HasAttribute("h_id") ? NSIObject.getKey(unit.Attributes["h_id"].Value, Convert.ToInt32(unit.Attributes["h_type"].Value)) : null;

                    // The id attribute is passed as the object's Name, so strInner here is
                    // "type,id"; the object's id and Higher stay null.
                    NSIObject NSIobj = new NSIObject(id, ot.id, dtLive1, dtLive2, strHigher, MainModel);
                    Isolated.Add(NSIobj);
                    List<NSIObject> bucket;
                    if (!MainModel.FlatNSI.TryGetValue(NSIobj.strInner, out bucket))
                        MainModel.FlatNSI.Add(NSIobj.strInner, bucket = new List<NSIObject>());
                    int i = 0;
                    while ((bucket.Count > i) && (bucket[i].dtLive1 < NSIobj.dtLive1))
                        i++;
                    bucket.Insert(i, NSIobj);
                    // An object without a parent key is a root.
                    if (string.IsNullOrWhiteSpace(strHigher))
                        if (!MainModel.GenTree.Contains(NSIobj.strInner))
                            MainModel.GenTree.Add(NSIobj.strInner);



                    // Each child element of an object is a const value whose element name must be
                    // a parameter xmltag, or the load throws. Only its start date and parameter id
                    // are kept.
                    foreach (XmlElement constParam in unit.ChildNodes)
                    {
                        //<constparam y="y4" value="0" dtlive1="2001-01-01T00:00:00" />
                        DateTime dtLive1c = TimeConv(XmlConvert.ToDateTime(constParam.Attributes["dtlive1"].Value, XmlDateTimeSerializationMode.Unspecified), MainModel.idArea.Value, 0);
                        string value1c = constParam.Attributes["value"].Value;
                        Param param;
                        if (!paramsGroup.TryGetValue(constParam.Name, out param))
                            throw new Exception("параметр не найден: " + constParam.Name);

                        if (NSIobj.ConstV == null) NSIobj.ConstV = new List<NSIModel.ConstVal>();
                        NSIobj.ConstV.Add(new ConstVal(dtLive1c, param.id));

                    }
                }

                // Same overlap linking as in the DataSet loader, but keyed directly by strHigher.
                // Here, an object whose parent key has no bucket at all goes to WOparent, instead
                // of having its parent cleared.
                foreach (var bucket in MainModel.FlatNSI)
                {
                    foreach (var item in bucket.Value)
                        if (!string.IsNullOrWhiteSpace(item.strHigher))
                        {
                            bool bWO = true;
                            List<NSIObject> parents;
                            if (MainModel.FlatNSI.TryGetValue(item.strHigher, out parents))
                            {
                                int i = 0;
                                for (; i != parents.Count; i++)
                                {
                                    if ((((parents[i].dtLive1 < item.dtLive1) && (parents[i].dtLive2.HasValue && (parents[i].dtLive2.Value <= item.dtLive1)))) ||
                                        ((item.dtLive1 < parents[i].dtLive1) && (item.dtLive2.HasValue && (item.dtLive2.Value <= parents[i].dtLive1))))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        if (parents[i].Children == null) parents[i].Children = new List<NSIObject>();
                                        if (!parents[i].Children.Contains(item))
                                        {
                                            parents[i].Children.Add(item);
                                            bWO = false;
                                        }
                                    }

                                }
                            }
                            if (bWO)
                            {
                                if (MainModel.WOparent == null) MainModel.WOparent = new List<NSIObject>();
                                MainModel.WOparent.Add(item);
                            }

                        }



                }


                // Same stack-of-enumerators walk as above; reached objects are removed from the
                // set by instance.
                Stack<IEnumerator<NSIObject>> stRecurse = new Stack<IEnumerator<NSIObject>>();
                foreach (var item in MainModel.GenTree)
                    stRecurse.Push(MainModel.FlatNSI[item].GetEnumerator());
                while (stRecurse.Count > 0)
                {
                    var it = stRecurse.Pop();
                    while (it.MoveNext())
                    {
                        Isolated.Remove(it.Current);
                        if (it.Current.Children != null)
                            stRecurse.Push(it.Current.Children.GetEnumerator());
                    }
                }
                if (Isolated.Count > 0)
                    MainModel.Isolated = Isolated.ToList();




                return MainModel;
            }


            /// <summary>
            /// Routes one message by date. If dt is earlier than dtBorder, the message goes to
            /// info; otherwise, including when they are equal, it goes to important. For example,
            /// with a border of 2020-01-01, a message dated 2019-12-31 goes to info. The builders
            /// are created on first use, so null means there were no messages of that kind.
            /// </summary>
            private static void errorToLog(ref StringBuilder info, ref StringBuilder important, DateTime dtBorder, DateTime dt, string Message)
            {
                if (dtBorder > dt)
                {
                    if (info == null) info = new StringBuilder();
                    info.Append(Message);
                }
                else
                {
                    if (important == null) important = new StringBuilder();
                    important.Append(Message);
                }
            }

            /// <summary>
            /// Runs four stages in order: enumeration lifetimes, type-parameter lifetimes,
            /// parameter name uniqueness, then the object hierarchy. With correct set, each problem
            /// is fixed in memory right after it is logged, so later stages see the corrected data.
            /// </summary>
            public string CheckModel(DateTime dtBorder, bool correct, out string lowImportantCause) 
            {
                StringBuilder importantError = null;
                StringBuilder info = null;

                // Groups the enumeration incarnations by value and type, each group sorted by
                // start, so the overlap test only needs to compare neighbours.
                foreach (var enums in Enums.buildLiveHierachy())
                {
                    for (int i = 0; i < enums.Value.Count; i++)
                    {
                        // An incarnation whose start is not before its end gets, when correcting,
                        // an end equal to its start.
                        if ((enums.Value[i].C.dtLive2.HasValue) && (enums.Value[i].C.dtLive1 >= enums.Value[i].C.dtLive2.Value))
                        {
                            errorToLog(ref info, ref importantError, dtBorder, enums.Value[i].C.dtLive1,
                                    String.Format("Время рождения перечисление '{0},{1}'({2}) позже времени закрытия {3}{4}.\n", enums.Value[i].C.id, enums.Value[i].C.idValueType, enums.Value[i].C.id, enums.Value[i].C.dtLive1.ToString("yyyy-MM-dd HH:mm:ss"),correct?", будет жить сутки":null));
                            if (correct)
                                enums.Value[i].C.dtLive2 = enums.Value[i].C.dtLive1;
                        }
                        // Overlap with the previous incarnation means the previous one is
                        // open-ended or ends after the current one starts. Correction truncates
                        // the previous one. For example, previous Jan–Apr and current starting in
                        // Mar makes the previous end Mar.
                        if ((i != 0))
                        {
                            if (!enums.Value[i - 1].C.dtLive2.HasValue || (enums.Value[i - 1].C.dtLive2.Value > enums.Value[i].C.dtLive1))
                            {
                                errorToLog(ref info, ref importantError, dtBorder, enums.Value[i].C.dtLive1,
                                String.Format("Инкарнация перечисление '{0},{1}'({2}) пересекает следующую {3}{4}.\n", enums.Value[i].C.id, enums.Value[i].C.idValueType, enums.Value[i - 1].C.id, enums.Value[i - 1].C.dtLive2.HasValue ? enums.Value[i - 1].C.dtLive2.Value.ToString("yyyy-MM-dd HH:mm:ss") : "---", correct ? ", будет усечена" : null));
                                if (correct)
                                    enums.Value[i - 1].C.dtLive2 = enums.Value[i].C.dtLive1;

                            }
                        }

                    }
                }

                // Same two lifetime rules, applied to type-parameter bindings grouped by object
                // type, parameter and const flag.
                foreach (var typeParams in TypeParams.buildLiveHierachy())
                {
                    for (int i = 0; i < typeParams.Value.Count; i++)
                    {
                        if ((typeParams.Value[i].C.dtLive2.HasValue) && (typeParams.Value[i].C.dtLive1 >= typeParams.Value[i].C.dtLive2.Value))
                        {
                            errorToLog(ref info, ref importantError, dtBorder, typeParams.Value[i].C.dtLive1,
                                    String.Format("Время рождения параметра типа '{0},{1}'({2}) больше времени закрытия {3}{4}.\n", typeParams.Value[i].C.idObjType, typeParams.Value[i].C.idParam, typeParams.Value[i].C.isConst ? "const" : null, typeParams.Value[i].C.dtLive1.ToString("yyyy-MM-dd HH:mm:ss"), correct ? ", будет жить сутки" : null));
                            if (correct)
                            {
                                typeParams.Value[i].C.dtLive2 = typeParams.Value[i].C.dtLive1;
                            }
                        }
                        if ((i != 0))
                        {
                            if ((!typeParams.Value[i - 1].C.dtLive2.HasValue) || (typeParams.Value[i - 1].C.dtLive2.Value > typeParams.Value[i].C.dtLive1))
                            {
                                errorToLog(ref info, ref importantError, dtBorder, typeParams.Value[i].C.dtLive1,
                                String.Format("Инкарнация параметра типа '{0},{1}'({2}) пересекает следующую {3}{4}.\n", typeParams.Value[i].C.idObjType, typeParams.Value[i].C.idParam, typeParams.Value[i].C.isConst ? "const" : null, typeParams.Value[i - 1].C.dtLive2.HasValue ? typeParams.Value[i - 1].C.dtLive2.Value.ToString("yyyy-MM-dd HH:mm:ss") : "---", correct ? ", будет усечена" : null));

                                if (correct)
                                    typeParams.Value[i - 1].C.dtLive2 = typeParams.Value[i].C.dtLive1;

                            }
                        }
                    }

                }

                

                // Only names shared by more than one parameter are checked. Ids of 10000 or more
                // are always renamed with suffix _i. Among the others, the first in the group
                // keeps its name and later ones are renamed. For example, [10001, 5, 7] gives
                // 10001 renamed Name_0, 5 kept and 7 renamed Name_2. These messages use dtBorder
                // as their date, so they always count as important.
                foreach(var pgn in  Params.GetGroupByName())
                    if (pgn.Value.Count > 1)
                    {
                        bool bInit = true;
                        for (int i = 0; i < pgn.Value.Count; i++)
                        {
                            if (pgn.Value[i].id >= 10000)
                            { 
                                errorToLog(ref info, ref importantError, dtBorder, dtBorder,
                                                String.Format("Название параметра {0} ('{1}') не уникально.{2}\n", pgn.Value[i].id,pgn.Value[i].Name,correct?" Будет добавлен префикс.":null));
                                if (correct)
                                    pgn.Value[i].Name = string.Format("{0}_{1}", pgn.Value[i].Name, i);
                                continue;
                             }
                            if (!bInit)
                            {
                                errorToLog(ref info, ref importantError, dtBorder, dtBorder,
                                            String.Format("Название параметра {0} ('{1}') не уникально.{2}\n", pgn.Value[i].id, pgn.Value[i].Name, correct ? " Будет добавлен префикс." : null));
                                if (correct)
                                    pgn.Value[i].Name = string.Format("{0}_{1}", pgn.Value[i].Name, i);
                               
                            }
                            bInit = false;
                        }
                    }


                // Object checks run when objects were loaded, or when correction is requested.
                // With correction requested and no objects, a fixed message is returned with an
                // empty lowImportantCause, and the messages gathered above are dropped, though
                // their in-memory corrections remain.
                if ((FlatNSI != null) || (correct))
                {
                    if (FlatNSI == null)
                    {
                        lowImportantCause = String.Empty;
                        return "ошибка проверки целостности модели";
                    }
                    
                    // Same two lifetime rules per object key, relying on the buckets being sorted
                    // by dtLive1 when they were loaded.
                    foreach (var bucket in FlatNSI)
                        for (int i = 0; i < bucket.Value.Count; i++)
                        {
                            if ((bucket.Value[i].dtLive2.HasValue) && (bucket.Value[i].dtLive1 >= bucket.Value[i].dtLive2.Value))
                            {
                                errorToLog(ref info, ref importantError, dtBorder, bucket.Value[i].dtLive1,
                                    String.Format("Время рождения объект {0}({1};{2}) позже времени закрытия {3}{4}.\n", bucket.Value[i].Name, bucket.Value[i].Type, bucket.Value[i].id, bucket.Value[i].dtLive1.ToString("yyyy-MM-dd HH:mm:ss"), correct ? ", будет жить сутки" : null));

                                if (correct)
                                    bucket.Value[i].dtLive2 = bucket.Value[i].dtLive1;

                            }

                            if (i != 0)
                            {
                                if ((!bucket.Value[i - 1].dtLive2.HasValue) || (bucket.Value[i - 1].dtLive2.Value > bucket.Value[i].dtLive1))
                                {
                                    errorToLog(ref info, ref importantError, dtBorder, bucket.Value[i].dtLive1,
                                        String.Format("Инкарнация {0}({1};{2}) пересекает следующую {3}{4}.\n", bucket.Value[i].Name, bucket.Value[i].Type, bucket.Value[i - 1].id, bucket.Value[i - 1].dtLive2.HasValue ? bucket.Value[i - 1].dtLive2.Value.ToString("yyyy-MM-dd HH:mm:ss") : "---", correct ? ", будет усечена" : null));

                                    if (correct)
                                        bucket.Value[i - 1].dtLive2 = bucket.Value[i].dtLive1;
                                }
                            }
                            
                        }
                    // When correcting, each parentless object is marked for deletion, moved from
                    // its bucket to excludedItems, and then checked with no parents. That check
                    // still visits its children against the bucket without it, so children that
                    // only overlapped it lose their parent and are removed in turn.
                    if(WOparent!=null)
                        for (int i = 0; i < WOparent.Count; i++)
                        {
                            errorToLog(ref info, ref importantError, dtBorder, WOparent[i].dtLive1,
                                       String.Format("Объект {0}({1};{2}) не имеет родителя родителя {3}{4}.\n", WOparent[i].Name, WOparent[i].Type, WOparent[i].id, WOparent[i].dtLive1.ToString("yyyy-MM-dd HH:mm:ss"), correct ? ", будет удален" : null));
                            if (correct)
                            {
                                WOparent[i].ToDelete = true;
                                List<NSIObject> oldbucket;
                                if (FlatNSI.TryGetValue(WOparent[i].strInner, out oldbucket))
                                {
                                    oldbucket.Remove(WOparent[i]);
                                    excludedItems.Add(WOparent[i]);
                                }
                                WOparent[i].CheckObject(null, true, ref info, ref importantError, dtBorder);
                            }
                        }
                    // Isolated objects are marked, taken out of their buckets and excluded, but
                    // unlike the parentless ones their children are not checked here.
                    if(Isolated!=null)
                    for (int i = 0; i < Isolated.Count; i++)
                    {
                        
                        errorToLog(ref info, ref importantError, dtBorder, Isolated[i].dtLive1,
                                   String.Format("Объект {0}({1};{2}) изолирован {3}{4}.\n", Isolated[i].Name, Isolated[i].Type, Isolated[i].id, Isolated[i].dtLive1.ToString("yyyy-MM-dd HH:mm:ss"), correct ? ", будет удален" : null));
                        if (correct)
                        {
                            Isolated[i].ToDelete = true;
                            List<NSIObject> oldbucket;
                            if (FlatNSI.TryGetValue(Isolated[i].strInner, out oldbucket))
                            {
                                oldbucket.Remove(Isolated[i]);
                                excludedItems.Add(Isolated[i]);
                            }
                        }
                    }

                    // Each root incarnation is checked with no parents, so roots themselves are
                    // never trimmed; the recursion below them compares every child with all
                    // incarnations of its parent key.
                    for (int i = 0; i != GenTree.Count; i++)
                        for(int j=0;j!=FlatNSI[GenTree[i]].Count;j++)
                            FlatNSI[GenTree[i]][j].CheckObject(null,correct, ref info, ref importantError, dtBorder);
                }

                // Both results are null when no message of that kind was logged.
                lowImportantCause = info==null? null : info.ToString();
                return importantError == null ? null : importantError.ToString();
                
            }

            /// <summary>
            /// Converts only when the zones differ; any input zone other than 0 is treated as zone
            /// 1.
            /// </summary>
            static DateTime TimeConv(DateTime dt, int InArea, int OutArea)
            {
                if (InArea != OutArea)
                    if (InArea == 0) return dt.SystemHq1ToSystemHq2();
                    else return dt.SystemHq2ToSystemHq1();
                else
                    return dt;
            }



            /// <summary>
            /// Objects still in FlatNSI have their dates written back; objects in excludedItems
            /// carry ToDelete, so their rows and const-value rows are deleted.
            /// </summary>
            public void Apply()
            {

                Enums.Apply();
                ObjTypes.Apply();
                ValTypes.Apply();
                Params.Apply();
                TypeParams.Apply();
                Plans.Apply();
                MaketAbonents.Apply();
                if (FlatNSI != null)
                    foreach (var scan in FlatNSI)
                        foreach(var item in scan.Value)
                            item.Apply();
                foreach (var item in excludedItems)
                    item.Apply();

            }
            /// <summary>
            /// Keyed store pairing each in-memory value with its source row; the first value added
            /// under a key is kept.
            /// </summary>
            abstract class nsiItem<cover,dr> where cover: apply where dr:DataRow
            {
                /// <summary>
                /// C is the in-memory value that checks read and change, D is the source row, or
                /// null for values from XML, and idDelete marks D for deletion in Apply.
                /// </summary>
                public class unit<cv, d>
                {
                    
                    public cv C;
                    public d D;
                    public bool idDelete;
                    public unit(d D, cv C)
                    {
                        this.D = D;
                        this.C = C;
                        this.idDelete = false;
                    }
                }

                protected Dictionary<string, unit<cover, dr>> currentItems;

                /// <summary>
                /// A duplicate key is silently ignored, which keeps the first occurrence.
                /// </summary>
                protected void addItem(string key, dr D, cover C)
                {
                    if (!currentItems.ContainsKey(key))
                        currentItems.Add(key, new unit<cover, dr>(D,C));
                }
                public nsiItem()
                {
                    currentItems = new Dictionary<string, unit<cover, dr>>();
                }
                /// <summary>
                /// Groups the units not marked for deletion by GeneralKey, each group in ascending
                /// dtLive1 order using the same insertion sort as the object buckets. If the value
                /// type does not implement live, the loop stops at the first unit, so such
                /// collections return an empty dictionary.
                /// </summary>
                public Dictionary<string, List<unit<cover, dr>>> buildLiveHierachy()
                {
                    Dictionary<string, List<unit<cover, dr>>> resLive = new Dictionary<string, List<unit<cover, dr>>>();
                    foreach (var item in currentItems)
                    {
                        if (item.Value.idDelete)
                            continue;
                        live en = item.Value.C as live;
                        if (en == null)
                            break;
                        List<unit<cover, dr>> bucket;
                        if (!resLive.TryGetValue(en.GeneralKey, out bucket))
                            resLive.Add(en.GeneralKey, bucket = new List<unit<cover, dr>>());
                        int i = 0;
                        while ((bucket.Count > i) && (((live)bucket[i].C).dtLive1 < en.dtLive1))
                            i++;
                        bucket.Insert(i, item.Value);

                    }
                    return resLive;

                }

                /// <summary>
                /// Source values replace the values of matching keys and clear their deletion mark,
                /// and new keys take over the source unit, row included. Units missing from the
                /// source, and starting at or after border when a border is given, are marked for
                /// deletion if they have a row. The cast to live is reached only when border has a
                /// value, which only enums.Merge supplies.
                /// </summary>
                protected void simpleMerge(nsiItem<cover, dr> src, DateTime? border)
                {
                    foreach (var srcitem in src.currentItems)
                        if (currentItems.ContainsKey(srcitem.Key))
                        {
                            unit<cover, dr> dst = currentItems[srcitem.Key];
                            dst.idDelete = false;
                            dst.C = srcitem.Value.C;
                        }
                        else
                        {
                            currentItems.Add(srcitem.Key, srcitem.Value);
                        }

                    List<string> toI = null;
                    foreach (var item in currentItems)
                        if (!src.currentItems.ContainsKey(item.Key))
                            if (!border.HasValue || (((live)item.Value.C).dtLive1 >= border.Value))
                                if (item.Value.D == null)
                                {
                                    if (toI == null) toI = new List<string>();
                                    toI.Add(item.Key);
                                }
                                else
                                    item.Value.idDelete = true;
                }


                /// <summary>
                /// Units without a row are skipped; marked rows are deleted, and the rest receive
                /// the value's fields through its Apply.
                /// </summary>
                public virtual void Apply()
                {
                    foreach (var item in currentItems)
                    {
                        {
                            if (item.Value.D != null)
                                if (item.Value.idDelete)
                                    item.Value.D.Delete();
                                else
                                    item.Value.C.Apply(item.Value.D);
                        }
                    }
                }

            }

            /// <summary>
            /// Plan keeps only an id, and its Apply writes nothing, so plan-factor rows are never
            /// updated.
            /// </summary>
            class Plan:apply
            {
                public int id;
                public Plan(int id)
                {
                    this.id = id;
                }

                public void Apply(DataRow dr)
                {
                }
            }

            class plans: nsiItem<Plan, PlanDataSet.MODES_PlanFactorsRow>
            {
                public void AddItem(PlanDataSet.MODES_PlanFactorsRow item)
                {
                    addItem(item.id.ToString(), item, new Plan(item.id));
                }
                public void AddItem(Plan item)
                {
                    addItem(item.id.ToString(),null, item);
                }

                public void Merge(plans src)
                {
                    simpleMerge(src, null);
                }
            }

            /// <summary>
            /// An abonent entry keyed by gate and start ticks. Its dtLive2 always reads null and
            /// ignores assignment, so every entry is open-ended.
            /// </summary>
            class maketAbonent : apply, live
            {
                public int gate;
                public DateTime dtLive1 { get; set; }
                public string GeneralKey
                {
                    get { return gate.ToString(); }
                }
                public DateTime? dtLive2
                {
                    get { return null; }
                    set { }
                }

                public string value { get; private set; }

                public maketAbonent(int gate, DateTime dtLive1, string value)
                {
                    this.gate = gate;
                    this.dtLive1 = dtLive1;
                    this.value = value;
                }

                public void Apply(DataRow dr)
                {
                }

                public string Key
                {
                    get { return string.Format("{0}_{1}", gate, dtLive1.Ticks); }
                }
            }
            class maketAbonents : nsiItem<maketAbonent, OptionsDataSet.MODES_MaketAbonentsRow>
            {
                public void AddItem(OptionsDataSet.MODES_MaketAbonentsRow item)
                {
                    // The row's gate, date and name become the gate, start and value of the entry.
                    maketAbonent mak = new maketAbonent(item.idGate, item.date, item.name);
                    addItem(mak.Key, item, mak);
                }
                public void AddItem(maketAbonent item)
                {
                    addItem(item.Key, null, item);
                }
            }

            /// <summary>
            /// Key includes the start ticks, so each incarnation is its own unit; GeneralKey leaves
            /// them out so that incarnations group together. The key is computed when the item is
            /// added, so later date corrections do not re-key it.
            /// </summary>
            class EnumV: NSIModel.live, apply
            {
                public int idValueType;
                public int id;

                public DateTime dtLive1 { get; set; }

                public DateTime? dtLive2 { get; set; }

                public EnumV(MetadataDataSet.MODES_EnumValuesRow rw)
                {
                    id = rw.id;
                    idValueType = rw.idValueType;
                    dtLive1 = rw.dtLive1;
                    dtLive2 = rw.IsdtLive2Null() ? (DateTime?)null : rw.dtLive2;
                }

                public EnumV(int idValueType, int id, DateTime dtLive1, DateTime? dtLive2)
                {
                    this.id = id;
                    this.idValueType = idValueType;
                    this.dtLive1 = dtLive1;
                    this.dtLive2 = dtLive2;
                }

                public string GeneralKey
                {
                    get { return string.Format("{0},{1}", id, idValueType); }
                }

                public string Key
                {
                    get
                    {
                        return string.Format("{0},{1},{2}", id, idValueType, dtLive1.Ticks);
                    }
                }

                /// <summary>
                /// Writes both dates back to an enumeration row; any other row type is ignored.
                /// </summary>
                public void Apply(DataRow dr)
                {
                    MetadataDataSet.MODES_EnumValuesRow en = dr as MetadataDataSet.MODES_EnumValuesRow;
                    
                    if (en != null)
                    {
                        en.dtLive1 = dtLive1;
                        if(dtLive2.HasValue)
                            en.dtLive2 = dtLive2.Value;
                        else 
                            en.SetdtLive2Null();

                    }
                }
            }
            class enums : nsiItem<EnumV, MetadataDataSet.MODES_EnumValuesRow>
            {
                /// <summary>
                /// Earliest start seen so far, passed to Merge so that units starting before it are
                /// never marked for deletion.
                /// </summary>
                private DateTime? border = null; 
                public void AddItem(MetadataDataSet.MODES_EnumValuesRow item)
                {
                    // Keeps the minimum. For example, adding Mar sets the border to Mar, adding
                    // Jan lowers it to Jan, and adding Jun leaves it at Jan.
                    border =  (!border.HasValue || (border.Value > item.dtLive1)) ? item.dtLive1 : border.Value;
                    EnumV en = new EnumV(item);
                    addItem(en.Key, item, en);
                }

                public void AddItem(EnumV item)
                {
                    border = (!border.HasValue || (border.Value > item.dtLive1)) ? item.dtLive1 : border.Value;
                    addItem(item.Key, null, item);
                }

                public void Merge(enums src)
                {
                    simpleMerge(src, border);
                }
            }

            /// <summary>
            /// Holds only an id; its Apply writes nothing.
            /// </summary>
            class ValType : NSIModel.apply
            {
                public int id;

                public ValType(MetadataDataSet.MODES_ValueTypesRow rw)
                {
                    id = rw.id;

                }

                public ValType(int id)
                {
                    this.id = id;
                }



                public void Apply(DataRow dr)
                {
                }
            }
            class valueTypes : nsiItem<ValType, MetadataDataSet.MODES_ValueTypesRow>
            {
                public void AddItem(MetadataDataSet.MODES_ValueTypesRow item)
                {
                    addItem(item.id.ToString(), item, new ValType(item));
                }

                public void AddItem(ValType item)
                {
                    addItem(item.id.ToString(), null, item);
                }

                public void Merge(valueTypes src)
                {
                    simpleMerge(src, null);
                }

                
            }

            class ObjType : NSIModel.apply
            {
                public string xmlTag;
                public int id;

                public ObjType(MetadataDataSet.MODES_ObjectTypesRow rw)
                {
                    id = rw.id;
                    xmlTag = rw.xmlTag;
                }

                public ObjType(string xmlTag, int id)
                {
                    this.id = id;
                    this.xmlTag = xmlTag;
                }

                

                public void Apply(DataRow dr)
                {
                }
            }

            /// <summary>
            /// Object types are keyed by xmlTag, the name the XML loader looks up; rows without an
            /// xmlTag are not added.
            /// </summary>
            class objTypes: nsiItem<ObjType, MetadataDataSet.MODES_ObjectTypesRow>
            {
                /// <summary>
                /// Looks up by xml tag and returns the value even if its unit is marked for
                /// deletion.
                /// </summary>
                public bool TryGetValue(string key, out ObjType value)
                {
                    unit<ObjType, MetadataDataSet.MODES_ObjectTypesRow> tmp = null;

                    if (!currentItems.TryGetValue(key, out tmp))
                    {
                        value = null;
                        return false;
                    }
                    else
                    {
                        value = tmp.C;
                        return true;
                    }
                }
                public void AddItem(MetadataDataSet.MODES_ObjectTypesRow item)
                {
                    if (item.xmlTag != null)
                        addItem(item.xmlTag, item,new ObjType(item));
                }

                public void AddItem(ObjType item)
                {
                    addItem(item.xmlTag, null, item);
                }

                public void Merge(objTypes src)
                {
                   simpleMerge(src,null);
                }


            }

            /// <summary>
            /// Apply writes only the name, which is the one field the uniqueness correction
            /// changes.
            /// </summary>
            class Param: apply
            {
                
                public int id;
                public string xmlTag;
                public string Name;


                public Param(MetadataDataSet.MODES_ParamsRow rw)
                {
                    id = rw.id;
                    xmlTag = rw.IsxmlTagNull() ? String.Empty : rw.xmlTag;
                    Name = rw.IsnameNull() ? String.Empty : rw.name;
                    
                }

                public Param(int id, string xmlTag, string name)
                {
                    this.id = id;
                    this.xmlTag = xmlTag;
                    this.Name = name;
                }

                public void Apply(DataRow dr)
                {
                    MetadataDataSet.MODES_ParamsRow info = dr as MetadataDataSet.MODES_ParamsRow;
                    if (info != null)
                    {
                        info.name = Name;
                    }

                }
            }

            class _params : nsiItem<Param, MetadataDataSet.MODES_ParamsRow>
            {

                /// <summary>
                /// Groups every unit, including ones marked for deletion, by name; within a group,
                /// order follows the dictionary's enumeration. The Param instances are shared, so
                /// renaming them changes what Apply writes.
                /// </summary>
                public Dictionary<string, List<Param>> GetGroupByName()
                {
                    Dictionary<string, List<Param>> res = new Dictionary<string, List<Param>>();
                    foreach (var item in currentItems)
                    {
                        List<Param> bucket=null;
                        if (!res.TryGetValue(item.Value.C.Name, out bucket))
                            res.Add(item.Value.C.Name, bucket = new List<Param>());
                        bucket.Add(item.Value.C);
                    }
                    return res;
                }

                /// <summary>
                /// First parameter wins for each tag.
                /// </summary>
                public Dictionary<string, Param> GetGroupByTag()
                {
                    Dictionary<string, Param> res = new Dictionary<string, Param>();
                    foreach (var item in currentItems)
                        if (!res.ContainsKey(item.Value.C.xmlTag))
                            res.Add(item.Value.C.xmlTag, item.Value.C);
                    return res;
                }
                
                public void AddItem(MetadataDataSet.MODES_ParamsRow item)
                {
                    addItem(item.id.ToString(), item, new Param(item));
                }

                public void AddItem(Param item)
                {
                    addItem(item.id.ToString(), null,item);
                }

                public void Merge(_params src)
                {
                    simpleMerge(src, null);
                }
            }

            /// <summary>
            /// A parameter bound to an object type over a lifetime. Task rows are stored by idTask
            /// in three slots and area rows by idArea in two, so those ids must be 0–2 and 0–1 or
            /// the indexing throws.
            /// </summary>
            class TypeParam : NSIModel.live, apply
            {
                public int idObjType;
                public int idParam;
                public bool isConst;
                public DateTime dtLive1 { get; set; }
                public DateTime? dtLive2 { get; set; }
                public MetadataDataSet.MODES_ObjectTypesParams_TaskRow[] Task;
                public MetadataDataSet.MODES_ObjectTypesParams_AreaRow[] Area;
                public string GeneralKey
                {
                    get
                    {
                        return String.Format("{0},{1},{2}", idObjType, idParam, isConst ? "1" : "0");
                    }
                }
                public string Key
                {
                    get
                    {
                        return String.Format("{0},{1},{2},{3}", idObjType, idParam, isConst ? "1" : "0", dtLive1.Ticks);
                    }
                }
                /// <summary>
                /// Starts null, so both constructors set it to this instance's own dtLive1.
                /// </summary>
                private DateTime? border = null;
                public bool isOU;
                public bool isRSV;
                public bool isVSVGO;
                public bool isFirst;
                public bool isSecond;

                public TypeParam(MetadataDataSet.MODES_ObjectTypes_ParamsRow item)
                {
                    Task = new MetadataDataSet.MODES_ObjectTypesParams_TaskRow[3];
                    Area = new MetadataDataSet.MODES_ObjectTypesParams_AreaRow[2];


                    idObjType = item.idObjectType;
                    idParam = item.idParam;
                    isConst = item._const;
                    dtLive1 = item.dtLive1;
                    dtLive2 = item.IsdtLive2Null() ? (DateTime?)null : item.dtLive2;

                    border = (!border.HasValue || (border.Value > item.dtLive1)) ? item.dtLive1 : border.Value;

                    foreach (var r in item.GetMODES_ObjectTypesParams_TaskRows())
                        if (r.RowState != DataRowState.Deleted)
                            Task[r.idTask] = r;


                    foreach (var r in item.GetMODES_ObjectTypesParams_AreaRows())
                        if (r.RowState != DataRowState.Deleted)
                            Area[r.idArea] = r;

                    // Slot 2 sets isOU, slot 1 isRSV and slot 0 isVSVGO; area slot 0 sets isFirst
                    // and slot 1 isSecond.
                    isOU = (Task[2]!=null);
                    isRSV = (Task[1]!=null);
                    isVSVGO = (Task[0]!=null);
                    isFirst = (Area[0] != null);
                    isSecond = (Area[1] != null);

                }
                
                /// <summary>
                /// For XML input the Task and Area arrays stay empty, and only the flag for the
                /// loading zone is set.
                /// </summary>
                public TypeParam(int idObjType, int idParam, bool isConst, DateTime dtLive1, DateTime? dtLive2, bool isOU, bool isRSV, bool isVSVGO, int idArea)
                {
                    Task = new MetadataDataSet.MODES_ObjectTypesParams_TaskRow[3];
                    Area = new MetadataDataSet.MODES_ObjectTypesParams_AreaRow[2];
                    this.idObjType = idObjType;
                    this.idParam = idParam;
                    this.isConst = isConst;
                    this.dtLive1 = dtLive1;
                    this.dtLive2 = dtLive2;
                    border = (!border.HasValue || (border.Value > dtLive1)) ? dtLive1 : border.Value;
                    this.isOU = isOU;
                    this.isRSV = isRSV;
                    this.isVSVGO = isVSVGO;
                    this.isFirst = idArea==0;
                    this.isSecond = idArea==1;
                }

                /// <summary>
                /// Only the dates are written back; the task and area flags are not.
                /// </summary>
                public void Apply(DataRow dr)
                {
                    MetadataDataSet.MODES_ObjectTypes_ParamsRow info = dr as MetadataDataSet.MODES_ObjectTypes_ParamsRow;
                    if (info != null)
                    {
                        info.dtLive1 = dtLive1;
                        if (dtLive2.HasValue)
                            info.dtLive2 = dtLive2.Value;
                        else
                            info.SetdtLive2Null();
                    }
                }
            }

            class typeParams : nsiItem<TypeParam, MetadataDataSet.MODES_ObjectTypes_ParamsRow>
            {

                private DateTime? border = null;
                public void AddItem(MetadataDataSet.MODES_ObjectTypes_ParamsRow item)
                {
                    border = (!border.HasValue || (border.Value > item.dtLive1)) ? item.dtLive1 : border.Value;
                    TypeParam typ = new TypeParam(item);
                    addItem(typ.Key, item, typ);
                }

                public void AddItem(TypeParam item)
                {
                    border = (!border.HasValue || (border.Value > item.dtLive1)) ? item.dtLive1 : border.Value;
                    addItem(item.Key, null, item);
                }

                /// <summary>
                /// Merges the bindings of one zone, srcSync, into this set. For a matching key with
                /// recentMain, the source value replaces the existing one but keeps the existing
                /// flag of the other zone. Without recentMain, the existing value is just marked
                /// present in the source zone. Units missing from the source and starting at or
                /// after border lose that zone's flag, and once neither zone remains, a unit with a
                /// row is marked for deletion.
                /// </summary>
                public void Merge(typeParams src,int srcSync, bool recentMain)
                {
                    foreach (var srcitem in src.currentItems)
                        if (currentItems.ContainsKey(srcitem.Key))
                        {
                            unit<TypeParam, MetadataDataSet.MODES_ObjectTypes_ParamsRow> dst = currentItems[srcitem.Key];
                            if (recentMain)
                            {
                                // For example, merging zone 0 with the existing unit's isSecond
                                // true gives the new value isSecond true, with its own isFirst
                                // unchanged.
                                if (srcSync == 0) srcitem.Value.C.isSecond = dst.C.isSecond;
                                else srcitem.Value.C.isFirst = dst.C.isFirst;
                                dst.idDelete = false;
                                dst.C = srcitem.Value.C;
                            }
                            else
                            {
                                if (srcSync == 0) dst.C.isFirst = true;
                                else dst.C.isSecond = true;
                            }
                        }
                        else
                        {
                            currentItems.Add(srcitem.Key, srcitem.Value);
                        }


                    List<string> toI = null;
                    foreach (var item in currentItems)
                        if (!src.currentItems.ContainsKey(item.Key))
                            if (!border.HasValue || (item.Value.C.dtLive1 >= border.Value))
                            {
                                if (srcSync == 0) item.Value.C.isFirst = false;
                                else item.Value.C.isSecond = false;

                                if (!item.Value.C.isFirst & !item.Value.C.isSecond)
                                    if (item.Value.D == null)
                                    {
                                        if (toI == null) toI = new List<string>();
                                        toI.Add(item.Key);
                                    }
                                    else
                                        item.Value.idDelete = true;
                            }
                }



                /// <summary>
                /// For a binding marked for deletion, its area and task child rows are deleted
                /// explicitly before the binding row itself.
                /// </summary>
                public override void Apply()
                {
                    foreach (var item in currentItems)
                    {
                        {
                            if (item.Value.D != null)
                                if (item.Value.idDelete)
                                {
                                    foreach (var r in item.Value.D.GetMODES_ObjectTypesParams_AreaRows())
                                        r.Delete();
                                    foreach (var r in item.Value.D.GetMODES_ObjectTypesParams_TaskRows())
                                        r.Delete();
                                    item.Value.D.Delete();
                                }
                                else
                                    item.Value.C.Apply(item.Value.D);
                        }
                    }
                }
            }

            /// <summary>
            /// Implemented by every stored value; each implementation casts the row to its own type
            /// and ignores any other.
            /// </summary>
            interface apply
            {
                void Apply(DataRow dr);
            }

            /// <summary>
            /// A value with a lifetime; GeneralKey identifies which incarnations belong to the same
            /// logical item.
            /// </summary>
            interface live
            {
                string GeneralKey { get; }
                DateTime dtLive1 { get; set; }
                DateTime? dtLive2 { get; set; }
            }

            /// <summary>
            /// One incarnation of an object in the hierarchy. rw is the source row, or null when
            /// loaded from XML, and Children holds overlapping child incarnations from any key.
            /// </summary>
            class NSIObject
            {
                private EquipmentsDataSet.MODES_ObjectsRow rw;

                public string Name;
                public int Type;
                public string strHigher;
                public int Inner;
                public int? Higher;
                public int? id;

                private NSIModel model;

                public DateTime dtLive1;
                public DateTime? dtLive2;

                public List<NSIObject> Children;
                public List<ConstVal> ConstV;

                public bool ToDelete;
                /// <summary>
                /// Builds the key as type then name. For example, type 4 and name "X" give "4,X".
                /// </summary>
                public static string getKey(string name, int type)
                {
                    return String.Format("{0},{1}", type, name);
                }

                /// <summary>
                /// Computed on every read from Name and Type, which is what makes it match bucket
                /// keys and parent keys.
                /// </summary>
                public string strInner
                {
                    get { return getKey(Name, Type); }
                }

                /// <summary>
                /// Copies the row's fields; strHigher is left unset here and is filled in by Load's
                /// second pass.
                /// </summary>
                public NSIObject(EquipmentsDataSet.MODES_ObjectsRow rw, NSIModel model)
                {
                    this.rw = rw;
                    this.Name = rw.name;
                    this.Inner = rw.inner;
                    this.Type = rw.idObjectType;
                    this.dtLive1 = rw.dtLive1;
                    this.dtLive2 = rw.IsdtLive2Null() ? (DateTime?)null : rw.dtLive2;
                    this.Higher = rw.IshigherNull() ? (int?)null : rw.higher;
                    this.id = rw.id;
                    this.model = model;
                    ToDelete = false;
                    // Const values come from the row's non-deleted child rows; ConstV stays null
                    // when there are none.
                    foreach (var cv in rw.GetMODES_ConstValRows())
                        if (cv.RowState != DataRowState.Deleted)
                        {
                            if (ConstV == null) ConstV = new List<ConstVal>();
                            ConstV.Add(new ConstVal(cv));
                        }
                }

                /// <summary>
                /// Id and Higher stay null and Inner stays 0; the object is linked through
                /// strHigher only.
                /// </summary>
                public NSIObject(string name, int idObjectType, DateTime dtLive1, DateTime? dtLive2, string strHigher, NSIModel model)
                {
                    this.rw = null;
                    this.Name = name;

                    this.Type = idObjectType;
                    this.dtLive1 = dtLive1;
                    this.dtLive2 = dtLive2;
                    this.strHigher = strHigher;
                    this.model = model;
                    ToDelete = false;
                }

                public override string ToString()
                {
                    return String.Format("{0},{1}", Name, Type);
                }
                /// <summary>
                /// parents holds all incarnations of the parent key, sorted by start. The loop
                /// scans from the end for the contiguous run that overlaps this object, with last
                /// as the highest index and first the lowest. For example, with parents Jan–Mar,
                /// Mar–Jun and Jun–open and a child Apr–Aug, indexes 2 and 1 overlap and index 0
                /// does not, so first=1 and last=2.
                /// </summary>
                public void CheckObject(List<NSIObject> parents, bool correct, ref StringBuilder info, ref StringBuilder important, DateTime dtBorder)
                {
                    if (parents != null)
                    {
                        int? first = null;
                        int? last = null;
                        for (int i = parents.Count - 1; i != -1; i--)
                        {

                            // Overlap means this object starts inside the parent's lifetime, or
                            // the parent starts inside this object's lifetime; a missing end
                            // counts as open. Comparing a null lifted DateTime gives false, which
                            // is why the HasValue alternatives are needed.
                            if ((dtLive1 >= parents[i].dtLive1) && ((parents[i].dtLive2 > dtLive1) || !parents[i].dtLive2.HasValue) ||
                                    ((parents[i].dtLive1 >= dtLive1) && ((dtLive2 > parents[i].dtLive1) || !dtLive2.HasValue)))
                            {
                                if (!last.HasValue) last = i;
                                first = i;
                                continue;
                            }
                            else
                            {
                                // Once an overlap has been found, the first non-overlapping parent
                                // ends the run, so only one contiguous block of parents is used.
                                if (first.HasValue) break;
                            }
                        }
                        if (!first.HasValue)
                        {

                            // With no overlapping parent, correction detaches this object from the
                            // Children of every incarnation of its parent key, removes it from its
                            // own bucket and records it in excludedItems. Its own children are
                            // still checked below, against the bucket that no longer contains it.
                            errorToLog(ref info, ref important, dtBorder, dtLive1,
                                String.Format("Объект {0}({1};{2}) не имеет родителя родителя {3}{4}.\n", Name, Type, id, dtLive1.ToString("yyyy-MM-dd HH:mm:ss"), correct ? ", будет удален" : null));
                            if (correct)
                            {
                                ToDelete = true;
                                if (!String.IsNullOrWhiteSpace(strHigher))
                                {
                                    List<NSIObject> parent;
                                    if (model.FlatNSI.TryGetValue(strHigher, out parent))
                                        for (int i = 0; i < parent.Count; i++)
                                            if (parent[i].Children != null)
                                                parent[i].Children.Remove(this);
                                }
                                List<NSIObject> bucket;
                                if (model.FlatNSI.TryGetValue(strInner, out bucket))
                                {
                                    model.excludedItems.Add(this);
                                    bucket.Remove(this);
                                }


                            }
                        }
                        else
                        {


                            // A start earlier than the first overlapping parent is moved to that
                            // parent's start.
                            if (dtLive1 < parents[first.Value].dtLive1)
                            {
                                errorToLog(ref info, ref important, dtBorder, dtLive1,
                                            String.Format("Объект {0}({1};{2}) рожден раньше родителя {3}{4}.\n", Name, Type, id, dtLive1.ToString("yyyy-MM-dd HH:mm:ss"), correct ? ", будет усечен" : null));
                                if (correct)
                                {

                                    dtLive1 = parents[first.Value].dtLive1;
                                }
                            }

                            // An end later than the last overlapping parent's end, or an open end
                            // under a closed parent, is set to that parent's end. The message is
                            // dated with the parent's end.
                            if (parents[last.Value].dtLive2.HasValue && (!dtLive2.HasValue || (dtLive2.Value > parents[last.Value].dtLive2.Value)))
                            {


                                errorToLog(ref info, ref important, dtBorder, parents[last.Value].dtLive2.HasValue ? parents[last.Value].dtLive2.Value : dtBorder,
                                 String.Format("Объект {0}({1};{2}) живет дольше родителя {3}{4}.\n", Name, Type, id, dtLive2.HasValue ? dtLive2.Value.ToString("yyyy-MM-dd HH:mm:ss") : "---", correct ? ", будет усечен" : null));


                                if (correct)
                                    this.dtLive2 = parents[last.Value].dtLive2;
                            }

                        }
                    }

                    // Iterates over a copy because a child's check can remove that child from this
                    // list, and changing a List during foreach throws.
                    if (Children != null)
                    {
                        // Children are checked against all incarnations of this object's key, not
                        // only this incarnation.
                        List<NSIObject> parentsC = model.FlatNSI[strInner];
                        foreach (var child in Children.ToArray())
                            child.CheckObject(parentsC, correct, ref info, ref important, dtBorder);
                    }
                }

                /// <summary>
                /// Rows that are already deleted or detached are left alone. A marked object
                /// deletes its const-value rows and then its own row; otherwise both dates are
                /// written back.
                /// </summary>
                public void Apply()
                {
                    if ((rw != null)&&(rw.RowState!=DataRowState.Deleted) && (rw.RowState != DataRowState.Detached))
                        if (ToDelete)
                        {
                            foreach (var cv in rw.GetMODES_ConstValRows())
                                cv.Delete();
                            rw.Delete();
                        }
                        else
                        {
                            rw.dtLive1 = dtLive1;
                            if (dtLive2.HasValue)
                                rw.dtLive2 = dtLive2.Value;
                            else
                                rw.SetdtLive2Null();
                        }
                }
            }

            /// <summary>
            /// A const value of an object: its date and parameter, plus the source row when loaded
            /// from a DataSet.
            /// </summary>
            class ConstVal
            {
                public EquipmentsDataSet.MODES_ConstValRow rw;
                public DateTime dt;
                public int id;
                public int idParam;
                public ConstVal(EquipmentsDataSet.MODES_ConstValRow rw)
                {
                    this.rw = rw;
                    this.dt = rw.dt;
                    this.id = rw.id;
                    this.idParam = rw.idParam;
                }

                /// <summary>
                /// Built from XML, so the row is null and id stays 0.
                /// </summary>
                public ConstVal(DateTime dt, int idParam)
                {
                    this.rw = null;
                    this.dt = dt;
                    this.idParam = idParam;
                }

                public override string ToString()
                {
                    return id.ToString();
                }
            }
        }

    }
}
