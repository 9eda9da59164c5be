/*
 * Loads a catalogue of event categories, event definitions and parameter definitions once from the
 * data manager, then uses it to create, read back and store typed event objects. The constructor
 * calls FillEventsDefinition to fill eventCategoryCollection. CreateEventById, GetEventsByFilter
 * and AddEvent all depend on that collection to turn an event id into its definition, display name
 * and category. Reading turns MODES_Event rows and their MODES_EventParams child rows into MEvent
 * subclasses chosen by category id, matching each parameter by its definition name. AddEvent does
 * the reverse, writing one event row plus one text parameter row per value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modes.NetAccess;
using Modes.DataAccess;
using Renteza.Modes.Event.Filtration;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// The catalogue is built only in the constructor, so it reflects the manager passed there for
    /// the whole life of the object, even if ManagerEvents is later replaced.
    /// </summary>
    public class AdapterEvents
    {
        /// <summary>
        /// Exposes the catalogue through the NetAccess interface type with no setter, so callers
        /// can inspect definitions but cannot swap the collection.
        /// </summary>
        public Modes.NetAccess.IEventCategoryCollecton EventCategoryCollection { get { return eventCategoryCollection; } }
        private Modes.DataAccess.IManagerEvents managerEvents;
        /// <summary>
        /// Replacing the manager changes where GetEventsByFilter reads and AddEvent writes, but it
        /// does not reload the catalogue built from the first manager.
        /// </summary>
        public Modes.DataAccess.IManagerEvents ManagerEvents
        {
            get { return managerEvents; }
            set { managerEvents = value; }
        }

        /// <summary>
        /// Catalogue keyed by category id; each category holds event definitions keyed by event id,
        /// and each definition holds parameter definitions reachable by id and by name. It stays
        /// null until FillEventsDefinition runs, which CreateEventById checks.
        /// </summary>
        private EventCategoryCollecton eventCategoryCollection = null;

        /// <summary>
        /// The manager is stored before FillEventsDefinition runs because that method reads
        /// metadata through the field. Any exception from GetMetaEvents or from converting a
        /// metadata row propagates out of the constructor.
        /// </summary>
        public AdapterEvents(Modes.DataAccess.IManagerEvents managerEvents)
        {
            this.managerEvents = managerEvents;

            FillEventsDefinition();            
        }        

        /// <summary>
        /// Expects the first table of the metadata DataSet to be flat, one row per parameter, with
        /// category and event columns repeated on each row. Example: rows (idCat 1, idEv 10,
        /// idParam 1), (1, 10, 2) and (1, 11, 3) yield one category 1 holding event 10 with params
        /// 1 and 2, and event 11 with param 3. A fresh collection is created first, so calling this
        /// again would discard the earlier catalogue.
        /// </summary>
        private void FillEventsDefinition()
        {
            eventCategoryCollection = new EventCategoryCollecton();

            // GetMetaEvents is called once per construction, and only Tables[0] of its result is
            // read.
            DataSet meta = managerEvents.GetMetaEvents();

            int idCat, idEvent, idParam;
            string nameCat, nameEvent, nameParam;

            // Order within each row matters: the category must exist before its Events are indexed
            // by idCat, and the event must exist before AddParam is reached through
            // Events[idEvent].
            foreach (DataRow r in meta.Tables[0].Rows)
            {
                // Convert.ToInt32 throws on DBNull or non-numeric text, so every metadata row
                // needs all three ids.
                idCat     = Convert.ToInt32(r["idCat"]);
                idEvent   = Convert.ToInt32(r["idEv"]);
                idParam   = Convert.ToInt32(r["idParam"]);

                nameCat   = r["nameCat"].ToString();
                nameEvent = r["nameEv"].ToString();
                nameParam = r["nameParam"].ToString();

                // Если категория событий не добавлена, - добавить
                if (!eventCategoryCollection.ContainsId(idCat))
                    eventCategoryCollection.AddCategory( new EventCategory(idCat, nameCat) );

                // Если тип события не добавлен, - добавить
                if (!eventCategoryCollection[idCat].Events.ContainsId(idEvent))
                    eventCategoryCollection[idCat].Events.AddEventDefinition( 
                            new EventDefinition(idEvent, nameEvent, eventCategoryCollection[idCat]) );

                // Добавить параметр события
                eventCategoryCollection[idCat].Events[idEvent].AddParam(
                    new EventParamDefinition(idParam, nameParam, Convert.ToBoolean(r["listParam"]), r["descrParam"].ToString()));
            }
        }

        /// <summary>
        /// Builds a blank event of the subclass that matches type, sets Message and Name, and
        /// throws if the type has no subclass here or the catalogue has no definition for it.
        /// Nothing is stored; pass the result to AddEvent to save it.
        /// </summary>
        public Modes.NetAccess.MEvent CreateEventById(Modes.EventType type, string message)
        {
            MEvent resultEvent = null;
            // Guards against use before the catalogue exists, since the name lookup below needs
            // it.
            if (eventCategoryCollection == null)
                throw new Exception("Справочник событий не инициализирован");
            // Each constructor receives the enum value cast to int as its id argument. Types
            // grouped under one case share a subclass and differ only in that id.
            switch (type)
            {
                case Modes.EventType.ImportNSI:
                    resultEvent = new MEventNSIInfo((int)type);
                break;

                case Modes.EventType.ImportModelMarket:
                case Modes.EventType.ExportModelMarket:
                case Modes.EventType.ImportModelMarketError:
                case Modes.EventType.ExportModelMarketError:
                case Modes.EventType.MODELING_START:
                case Modes.EventType.MODELING_FINISH:
                case Modes.EventType.MODELING_ERROR:
                case Modes.EventType.SYNC_IMPORT_START:
                case Modes.EventType.SYNC_IMPORT_END:
                case Modes.EventType.SYNC_IMPORT_ERROR:
                    resultEvent = new MEventMaket((int)type);
                break;

                case Modes.EventType.ExportData:
                    resultEvent = new MEventDataInfo((int)type);
                break;

                case Modes.EventType.PasswordChange:
                case Modes.EventType.RoleChange:
                    resultEvent = new MEventUserAccess((int)type);
                break;

                case Modes.EventType.Confirm150:
                    resultEvent = new MEventZVK((int)type);
                break;

                case Modes.EventType.PG_Uploaded:
                case Modes.EventType.PG_Changed:
                case Modes.EventType.PG_Succesfully:
                case Modes.EventType.PG_Notification:
                case Modes.EventType.PG_Activated:
                    resultEvent = new MEventPG((int)type);
                break;

                case Modes.EventType.CommandStartModule:
                case Modes.EventType.LogKorrModule:
                    resultEvent = new MEventModuleWorkProcess((int)type);
                break;
            }

            // Помощь
            if (resultEvent == null)
            {
                // Types not matched above are tried in a second switch. It returns null when it
                // has no case either, which leads to the throw below.
                resultEvent = CreateEventByIdHelperMC(type);
            }

            if (resultEvent == null)
            {
                // The message includes the EventType value that neither switch handled.
                throw new Exception(
                    String.Format("Не удалось создать событие : отсутствует указанный идентификатор - {0}", type)
                    );
            }

            // Message is set before the definition check, but the event is discarded if that check
            // throws.
            resultEvent.Message = message;
            // The display name comes from the catalogue, not from the enum, so an EventType that
            // has a subclass but no metadata row still fails here.
            EventDefinition definition = eventCategoryCollection.FindEventById( resultEvent.Id );
            if (definition == null)
            {
                throw new Exception(
                    String.Format("Не удалось создать событие : нет описания события - {0}", type)
                    );
            }
            resultEvent.Name = definition.Name;

            return resultEvent;            
        }

        /// <summary>
        /// Converts each stored event returned for the given ids, request type and time range into
        /// the subclass chosen by its category id in the catalogue. Rows whose event id is not in
        /// the catalogue, whose category id has no case below, or whose conversion throws are left
        /// out, so the list can be shorter than the row set. List order follows the rows of
        /// dst.MODES_Event.
        /// </summary>
        public List<MEvent> GetEventsByFilter(int[] idsEvent, EventRequestType reuestType, DateTime dtFrom, DateTime dtTo)
        {
            List<MEvent> retEventList = new List<MEvent>();

            // The filtering is done by the data manager; this method only converts the rows it
            // returns.
            EventsDataSet dst = managerEvents.GetEventsByFilter(idsEvent, reuestType, dtFrom, dtTo);
            EventDefinition finded;
            DateTime dtTemp;

            // Each row is handled in its own try block. Because the catch is empty, a row with a
            // non-numeric Task or a malformed Mrid is skipped while the remaining rows are still
            // converted.
            foreach (EventsDataSet.MODES_EventRow r in dst.MODES_Event)
            {
                try
                {
                    // FindEventById searches the whole catalogue by event id. A null result means
                    // the stored event has no definition, and the row is skipped.
                    finded = eventCategoryCollection.FindEventById(r.evId);
                    if (finded != null)
                    {
                        // The category id of the event's definition picks the subclass. Every case
                        // copies user, time, catalogue name and host, plus the message, then walks
                        // the child parameter rows.
                        switch (finded.Category.Id)
                        {
                            #region NSI Info

                            // Tables may occur in several parameter rows. They are collected in
                            // order into the Tables array, and an event with no Tables rows gets
                            // an empty array.
                            case 0:
                                MEventNSIInfo e1 = new MEventNSIInfo(r.evId);
                                e1.User = r.user;
                                e1.Date = r.time;
                                e1.Name = finded.Name;
                                // A null message becomes an empty string, so Message is not null
                                // after reading.
                                e1.Message = r.IsmessageNull() ? "" : r.message;
                                e1.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param1 = r.GetMODES_EventParamsRows();
                                List<string> tables = new List<string>();

                                foreach (EventsDataSet.MODES_EventParamsRow p in param1)
                                {
                                    // A parameter row whose idParam is not defined for this event
                                    // is skipped. The rest are dispatched on the definition's
                                    // parameter name, and names not listed are ignored.
                                    if (finded.Params.ContainsId(p.idParam))
                                    switch (finded.Params[p.idParam].Name)
                                    {
                                        case "Tables": tables.Add(p.value);
                                            break;

                                        // The value is stored as the integer of the enum, as
                                        // AddEvent writes it. The cast accepts any integer, even
                                        // one with no NSIType member.
                                        case "NsiType": e1.Type = (NSIType)Convert.ToInt32(p.value);
                                            break;

                                        // AddEvent writes dates in round-trip format with no
                                        // offset, so TryParse returns Kind Unspecified, and
                                        // SpecifyKind(Utc) relabels the same clock time as UTC
                                        // without shifting it. Text that fails to parse leaves
                                        // DTTarget unchanged.
                                        case "DTTarget": if (DateTime.TryParse(p.value, out dtTemp)) 
                                            e1.DTTarget = 
                                                DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                            break;
                                    }
                                }

                                // The list is copied to an array after all parameter rows are
                                // read, so the order matches the order of the child rows.
                                e1.Tables = tables.ToArray();

                                retEventList.Add(e1);
                                break;

                            #endregion

                            #region Export/Import ModelMarket

                            // These are single-value fields, so a later parameter row with the
                            // same name overwrites the value from an earlier one.
                            case 1:
                                MEventMaket mm = new MEventMaket(r.evId);
                                mm.User = r.user;
                                mm.Date = r.time;
                                mm.Name = finded.Name;
                                mm.Message = r.IsmessageNull() ? "" : r.message;
                                mm.Host = r.host;


                                EventsDataSet.MODES_EventParamsRow[] param2 = r.GetMODES_EventParamsRows();

                                foreach (EventsDataSet.MODES_EventParamsRow p in param2)
                                {
                                    if (finded.Params.ContainsId(p.idParam))
                                    switch (finded.Params[p.idParam].Name)
                                    {
                                        case "DTTarget":
                                            if (DateTime.TryParse(p.value, out dtTemp))
                                                mm.DTTarget = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                            break;

                                        case "Task":
                                            mm.Task = Convert.ToInt32(p.value);
                                            break;

                                        case "Layer":
                                            mm.Layer = Convert.ToInt32(p.value);
                                            break;

                                        case "Sender":
                                            mm.Sender = p.value;
                                            break;

                                        case "Mrid":
                                            // new Guid throws FormatException on text that is not
                                            // a GUID, and the outer catch then drops the whole
                                            // event.
                                            mm.Mrid = new Guid(p.value);
                                            break;
                                    }
                                }

                                retEventList.Add(mm);
                                break;

                            #endregion

                            #region Export/Import Data Info

                            // Equipments works like Tables in the first case: one parameter row
                            // per id, collected into an int array.
                            case 2:
                                MEventDataInfo d2 = new MEventDataInfo(r.evId);
                                d2.User = r.user;
                                d2.Date = r.time;
                                d2.Name = finded.Name;
                                d2.Message = r.IsmessageNull() ? "" : r.message;
                                d2.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param3 = r.GetMODES_EventParamsRows();

                                List<int> equipments = new List<int>();

                                foreach (EventsDataSet.MODES_EventParamsRow p in param3)
                                {
                                    if (finded.Params.ContainsId(p.idParam))
                                        switch (finded.Params[p.idParam].Name)
                                        {
                                            case "DTTarget":
                                                if (DateTime.TryParse(p.value, out dtTemp))
                                                    d2.DTTarget = DateTime.SpecifyKind( dtTemp, DateTimeKind.Utc );
                                                break;

                                            case "Task":
                                                d2.Task = Convert.ToInt32(p.value);
                                                break;

                                            case "Layer":
                                                d2.Layer = Convert.ToInt32(p.value);
                                                break;

                                            case "Equipments":
                                                equipments.Add(Convert.ToInt32(p.value));
                                                break;
                                        }
                                }

                                d2.Equipments = equipments.ToArray();
                                retEventList.Add(d2);
                                break;

                            #endregion

                            #region Change Password/Role

                            // Only the first parameter row is read, and its idParam is not checked
                            // against the definition. It is taken as UserAffected, which matches
                            // AddEvent writing exactly one parameter for this category.
                            case 3:
                                MEventUserAccess e3 = new MEventUserAccess(r.evId);

                                e3.User = r.user;
                                e3.Date = r.time;
                                e3.Name = finded.Name;
                                e3.Message = r.IsmessageNull() ? "" : r.message;
                                e3.Host = r.host;
                                EventsDataSet.MODES_EventParamsRow[] param4 = r.GetMODES_EventParamsRows();
                                // Skips events stored with no parameter rows, where indexing the
                                // first element would throw.
                                if (param4.Length > 0)
                                    e3.UserAffected = param4[0].value;

                                retEventList.Add(e3);

                            break;

                            #endregion

                            #region Business Process

                            // IdInner, IdStage and IdBP go through Convert.ToInt32, so a
                            // non-numeric value drops the event. An unparsable Day leaves Day as
                            // the constructor set it.
                            case 4:
                                MEventBusinesProcess bp = new MEventBusinesProcess(r.evId);

                                bp.User = r.user;
                                bp.Date = r.time;
                                bp.Name = finded.Name;
                                bp.Message = r.IsmessageNull() ? "" : r.message;
                                bp.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param5 = r.GetMODES_EventParamsRows();
                                if (param5 != null)
                                {
                                    foreach (EventsDataSet.MODES_EventParamsRow p in param5)
                                    {
                                        if (finded.Params.ContainsId(p.idParam))
                                        {
                                            switch (finded.Params[p.idParam].Name)
                                            {
                                                case "IdInner":
                                                    bp.IdInner = Convert.ToInt32(p.value);
                                                    break;
                                                case "Day":
                                                    if (DateTime.TryParse(p.value, out dtTemp))
                                                        bp.Day = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                    break;
                                                case "IdStage":
                                                    bp.IdStage = Convert.ToInt32(p.value);
                                                    break;
                                                case "IdBP":
                                                    bp.IdBP = Convert.ToInt32(p.value);
                                                    break;
                                            }
                                        }
                                    }
                                }

                                retEventList.Add(bp);
                                break;

                            #endregion

                            #region Authentical Events


                            // As with UserAffected, only the first parameter row is read, without
                            // checking its idParam, and converted to Module. An event with no
                            // parameter rows keeps whatever Module the constructor set.
                            case 5:
                                MEventModuleWorkProcess amwp = new MEventModuleWorkProcess(r.evId);

                                amwp.User = r.user;
                                amwp.Date = r.time;
                                amwp.Name = finded.Name;
                                amwp.Message = r.IsmessageNull() ? "" : r.message;
                                amwp.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param6 = r.GetMODES_EventParamsRows();
                                if (param6.Length > 0)
                                    amwp.Module = Convert.ToInt32(param6[0].value);

                                retEventList.Add(amwp);

                                break;
                            #endregion

                            #region NSI Info GW

                            // AddEvent writes no parameters for this category when SubSystem is
                            // empty, so such events come back with SubSystem and Version as the
                            // constructor set them.
                            case 6:
                                MEventNSIInfoGW e1gw = new MEventNSIInfoGW(r.evId);
                                e1gw.User = r.user;
                                e1gw.Date = r.time;
                                e1gw.Name = finded.Name;
                                e1gw.Message = r.IsmessageNull() ? "" : r.message;
                                e1gw.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param1gw = r.GetMODES_EventParamsRows();
                                if (param1gw != null)
                                {
                                    foreach (EventsDataSet.MODES_EventParamsRow p in param1gw)
                                    {
                                        if (finded.Params.ContainsId(p.idParam))
                                            switch (finded.Params[p.idParam].Name)
                                            {
                                                case "SubSystem":
                                                    e1gw.SubSystem = p.value;
                                                    break;

                                                case "Version":
                                                    if (DateTime.TryParse(p.value, out dtTemp))
                                                        e1gw.Version = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                    break;
                                            }
                                    }
                                }

                                retEventList.Add(e1gw);
                                break;

                            #endregion

                            #region Fetch Backward

                            // This case is listed before category 7; the order of cases has no
                            // effect on which one runs. ModesTask is cast back from its stored
                            // integer.
                            case 8:
                                MEventBack e8 = new MEventBack(r.evId);
                                e8.User = r.user;
                                e8.Date = r.time;
                                e8.Name = finded.Name;
                                e8.Message = r.IsmessageNull() ? "" : r.message;
                                e8.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param8 = r.GetMODES_EventParamsRows();
                                if (param8 != null)
                                {
                                    foreach (EventsDataSet.MODES_EventParamsRow p in param8)
                                    {
                                        if (finded.Params.ContainsId(p.idParam))
                                            switch (finded.Params[p.idParam].Name)
                                            {
                                                case "ModesTask":
                                                    e8.Type = (ModesTaskType)Convert.ToInt32(p.value);
                                                    break;

                                                case "Day" :
                                                    if (DateTime.TryParse(p.value, out dtTemp))
                                                        e8.Day = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                    break;

                                                case "Gate":
                                                    e8.idGate = Convert.ToInt32(p.value);
                                                    break;

                                                case "Version":
                                                    if (DateTime.TryParse(p.value, out dtTemp))
                                                        e8.Version = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                    break;
                                                case "clientId":
                                                    e8.clientId = p.value;
                                                    break;
                                            }
                                    }
                                }

                                retEventList.Add(e8);
                                break;

                            #endregion

                            #region Planning Grapch

                            // Gate, Version and clientId follow the same layout as category 8, and
                            // PlanType is cast back from its stored integer.
                            case 7:
                                MEventPG e7 = new MEventPG(r.evId);
                                e7.User = r.user;
                                e7.Date = r.time;
                                e7.Name = finded.Name;

                                e7.Message = r.IsmessageNull() ? "" : r.message;
                                e7.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param7 = r.GetMODES_EventParamsRows();
                                if (param7 != null)
                                {
                                    foreach (EventsDataSet.MODES_EventParamsRow p in param7)
                                    {
                                        if (finded.Params.ContainsId(p.idParam))
                                            switch (finded.Params[p.idParam].Name)
                                            {
                                                case "PlanType":
                                                    e7.Type = (PlanType)Convert.ToInt32(p.value);
                                                    break;

                                                case "Day":
                                                    if (DateTime.TryParse(p.value, out dtTemp))
                                                        e7.Day = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                    break;
                                                case "Version":
                                                    if (DateTime.TryParse(p.value, out dtTemp))
                                                        e7.Version = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                    break;

                                                case "Gate":
                                                    e7.idGate = Convert.ToInt32(p.value);
                                                    break;
                                                case "clientId":
                                                    e7.clientId = p.value;
                                                    break;
                                            }
                                    }
                                }

                                retEventList.Add(e7);
                                break;

                            #endregion

                            #region Confirmations 150

                            // DTFrom and DTTo are parsed independently, so one can be set while
                            // the other keeps its prior value when its text fails to parse.
                            case 9:
                                MEventZVK e9 = new MEventZVK(r.evId);

                                e9.User = r.user;
                                e9.Date = r.time;
                                e9.Name = finded.Name;
                                e9.Message = r.IsmessageNull() ? "" : r.message;
                                e9.Host = r.host;

                                EventsDataSet.MODES_EventParamsRow[] param9 = r.GetMODES_EventParamsRows();
                                foreach (EventsDataSet.MODES_EventParamsRow p in param9)
                                {
                                    if (finded.Params.ContainsId(p.idParam))
                                        switch (finded.Params[p.idParam].Name)
                                        {
                                            case "IdZVK":
                                                e9.IdZVK = Convert.ToInt32(p.value);
                                                break;

                                            case "DTFrom":
                                                if (DateTime.TryParse(p.value, out dtTemp))
                                                    e9.DTFrom = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                break;

                                            case "DTTo":
                                                if (DateTime.TryParse(p.value, out dtTemp))
                                                    e9.DTTo = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                break;

                                            case "IdInnerEquipment":
                                                e9.IdInnerEquipment = Convert.ToInt32(p.value);
                                                break;

                                            case "SubSystemEquipment":
                                                e9.SubSystemEquipment = (ModelType)Convert.ToInt32(p.value);
                                                break;
                                        }
                                }

                                retEventList.Add(e9);
                                break;
                            

                            #endregion

                            #region Export

                            // Names here use DtTarget with a lower-case t, unlike the DTTarget of
                            // other categories. A switch on strings is case-sensitive, so the text
                            // must match the catalogue name exactly.
                            case 10:
                                MEventExport event10 = new MEventExport(r.evId);
                                event10.User = r.user;
                                event10.Date = r.time;
                                event10.Name = finded.Name;
                                event10.Message = r.IsmessageNull() ? "" : r.message;
                                event10.Host = r.host;
                                EventsDataSet.MODES_EventParamsRow[] param10 = r.GetMODES_EventParamsRows();
                                foreach (EventsDataSet.MODES_EventParamsRow p in param10)
                                {
                                    if (finded.Params.ContainsId(p.idParam))
                                        switch (finded.Params[p.idParam].Name)
                                        {
                                            case "Station":
                                                event10.Station = p.value;
                                                break;

                                            case "DtTarget":
                                                if (DateTime.TryParse(p.value, out dtTemp))
                                                    event10.DtTarget = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                break;
                                            case "TargetSystem":
                                                    event10.TargetSystem = (ExportSystem)Convert.ToInt32(p.value);
                                                break;
                                            case "DataType":
                                                event10.DataType = (ExportDataType)Convert.ToInt32(p.value);
                                                break;
                                        }
                                }

                                retEventList.Add(event10);
                                break;
                            #endregion

                            #region Task of planning notifications

                            // Shares the Station and DtTarget names with category 10 and adds
                            // TaskType, cast back from its stored integer.
                            case 11:
                                MEventReglametTaskNotification event11 = new MEventReglametTaskNotification(r.evId);
                                event11.User = r.user;
                                event11.Date = r.time;
                                event11.Name = finded.Name;
                                event11.Message = r.IsmessageNull() ? "" : r.message;
                                event11.Host = r.host;
                                EventsDataSet.MODES_EventParamsRow[] param11 = r.GetMODES_EventParamsRows();
                                foreach (EventsDataSet.MODES_EventParamsRow p in param11)
                                {
                                    if (finded.Params.ContainsId(p.idParam))
                                        switch (finded.Params[p.idParam].Name)
                                        {
                                            case "Station":
                                                event11.Station = p.value;
                                                break;
                                            case "DtTarget":
                                                if (DateTime.TryParse(p.value, out dtTemp))
                                                    event11.DtTarget = DateTime.SpecifyKind(dtTemp, DateTimeKind.Utc);
                                                break;
                                            case "TaskType":
                                                event11.TaskType = (ModesTaskType)Convert.ToInt32(p.value);
                                                break;
                                        }
                                }

                                retEventList.Add(event11);
                                break;
                                #endregion
                        }

                    }
                }
                catch { }
            }

            // The result is an empty list, not null, when nothing matched or every row was
            // skipped.
            return retEventList;
        }

        /// <summary>
        /// Writes one event with its parameters and returns the data manager's result. It returns
        /// true without writing for event id 456, and false without writing when the id has no
        /// definition in the catalogue. The object must be of the subclass that matches its
        /// category, or the direct casts below throw InvalidCastException.
        /// </summary>
        public bool AddEvent(Modes.NetAccess.MEvent eventToSave)
        {
            if (eventToSave.Id == 456)
                return true;

            EventDefinition ed = eventCategoryCollection.FindEventById(eventToSave.Id);
            if (ed == null)
                return false;

            // A new typed DataSet holds just this event. The main row is added first so that each
            // AddMODES_EventParamsRow call can link its parameter row to r as its parent.
            EventsDataSet dst = new EventsDataSet();

            EventsDataSet.MODES_EventRow r = dst.MODES_Event.NewMODES_EventRow();
            r.evId = eventToSave.Id;
            r.user = eventToSave.User;
            r.time = eventToSave.Date;
            r.message = eventToSave.Message;
            r.host = eventToSave.Host;

            dst.MODES_Event.AddMODES_EventRow(r);

            // Each case looks up parameter ids by name in the definition and stores every value as
            // text, using the names GetEventsByFilter parses back. A category with no case below
            // saves the main row with no parameters.
            switch (ed.Category.Id)
            {
                #region NSI Info

                case 0:
                    MEventNSIInfo e1 = (MEventNSIInfo)eventToSave;

                    // Writes one parameter row per table name, all under the same parameter id; an
                    // empty Tables array writes none.
                    foreach (string tableName in e1.Tables)
                        dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Tables"].Id, tableName);

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["NsiType"].Id,
                        ((int)e1.Type).ToString());

                    // The kind is cleared before formatting, so the round-trip text carries no Z
                    // or offset and stores the clock time as given, with no time-zone conversion.
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["DTTarget"].Id,
                        DateTime.SpecifyKind(e1.DTTarget, DateTimeKind.Unspecified).ToString("o"));

                    break;

                #endregion

                #region Export/Import ModelMarket

                case 1:
                    MEventMaket mm = (MEventMaket)eventToSave;

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["DTTarget"].Id,
                        DateTime.SpecifyKind(mm.DTTarget, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Task"].Id,
                        mm.Task.ToString());


                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Layer"].Id,
                        mm.Layer.ToString());

                    // A null Sender is stored as an empty string, so a Sender parameter row is
                    // written either way.
                    if(mm.Sender == null)
                        dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Sender"].Id, "");
                    else
                        dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Sender"].Id,
                            mm.Sender.ToString());

                    // Guid.ToString gives the hyphenated form that new Guid accepts when the event
                    // is read back.
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Mrid"].Id,
                        mm.Mrid.ToString());

                    break;

                #endregion

                #region Export/Import Data Info

                case 2:
                    MEventDataInfo d2 = (MEventDataInfo)eventToSave;

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["DTTarget"].Id,
                        DateTime.SpecifyKind(d2.DTTarget, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Task"].Id,
                        d2.Task.ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Layer"].Id,
                        d2.Layer.ToString());

                    // Writes one row per equipment id, all under the Equipments parameter id;
                    // reading collects them back in row order.
                    foreach (int id in d2.Equipments)
                        dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Equipments"].Id,
                            id.ToString());

                    break;

                #endregion

                #region Change Password/Role

                case 3:
                    MEventUserAccess e3 = (MEventUserAccess)eventToSave;

                    // Exactly one parameter row is written, which matches GetEventsByFilter
                    // reading only the first parameter of this category.
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["UserAffected"].Id,
                        e3.UserAffected);

                    break;

                #endregion

                #region Business Process

                case 4:
                    MEventBusinesProcess bp = (MEventBusinesProcess)eventToSave;

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Day"].Id,
                        DateTime.SpecifyKind(bp.Day, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["IdInner"].Id,
                        bp.IdInner.ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["IdStage"].Id,
                        bp.IdStage.ToString());
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["IdBP"].Id,
                        bp.IdBP.ToString());
                   
                    break;

                #endregion

                #region Authentical Events

                case 5:
                    MEventModuleWorkProcess amwp = (MEventModuleWorkProcess)eventToSave;

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Module"].Id,
                        amwp.Module.ToString());

                    break;

                #endregion

                #region NSI Info GW

                case 6:
                    MEventNSIInfoGW e1gw = (MEventNSIInfoGW)eventToSave;
                    // SubSystem and Version are written together or not at all; an empty SubSystem
                    // skips both.
                    if (e1gw.SubSystem != "")
                    {
                        dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["SubSystem"].Id,
                            e1gw.SubSystem.ToString());

                        dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Version"].Id,
                            DateTime.SpecifyKind(e1gw.Version, DateTimeKind.Unspecified).ToString("o"));
                    }
                    break;

                #endregion

                #region Fetch backward

                case 8:
                    // Convert.ToInt32 on the enum gives the same integer that the reader casts
                    // back to ModesTaskType.
                    MEventBack e8 = eventToSave as MEventBack;

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["ModesTask"].Id,
                        Convert.ToInt32(e8.Type).ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Day"].Id,
                        DateTime.SpecifyKind(e8.Day, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Gate"].Id,
                        e8.idGate.ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Version"].Id,
                        DateTime.SpecifyKind(e8.Version, DateTimeKind.Unspecified).ToString("o"));

                    // A null clientId is saved as an empty string, so this parameter row is
                    // present for every event of this category.
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["clientId"].Id,
                        e8.clientId == null ? string.Empty : e8.clientId);


                    break;

                #endregion

                #region Planning Gtaph

                case 7:
                    MEventPG e7 = (MEventPG)eventToSave;

                    // PlanType is written as its integer value, matching the cast back to PlanType
                    // on read.
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["PlanType"].Id,
                        Convert.ToInt32(e7.Type).ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Day"].Id,
                        DateTime.SpecifyKind(e7.Day, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Version"].Id,
                        DateTime.SpecifyKind(e7.Version, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["Gate"].Id,
                        e7.idGate.ToString());
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["clientId"].Id,
                        e7.clientId == null ? string.Empty : e7.clientId);

                    break;
                #endregion

                #region Confirmations 150

                case 9:
                    MEventZVK e9 = eventToSave as MEventZVK;

                    // SubSystemEquipment is written as its integer enum value, matching the
                    // ModelType cast on read; the dates use the same offset-free round-trip format
                    // as elsewhere.
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["IdZVK"].Id,
                        e9.IdZVK.ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["DTFrom"].Id,
                        DateTime.SpecifyKind(e9.DTFrom, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["DTTo"].Id,
                        DateTime.SpecifyKind(e9.DTTo, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["IdInnerEquipment"].Id,
                        e9.IdInnerEquipment.ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r, ed.Params["SubSystemEquipment"].Id,
                        ((int)e9.SubSystemEquipment).ToString());

                    break;

                #endregion

                #region Export

                case 10:
                    MEventExport e10 = eventToSave as MEventExport;

                    // TargetSystem and DataType are stored as integer enum values, and Station is
                    // stored as given.
                    dst.MODES_EventParams.AddMODES_EventParamsRow(r,
                        ed.Params["TargetSystem"].Id,
                        ((int)e10.TargetSystem).ToString());

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r,
                        ed.Params["DtTarget"].Id,
                        DateTime.SpecifyKind(e10.DtTarget, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r,
                        ed.Params["Station"].Id,
                        e10.Station);

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r,
                        ed.Params["DataType"].Id,
                        ((int)e10.DataType).ToString());

                    break;

                #endregion

                #region Task of planning notifications

                case 11:
                    // TaskType is stored as an integer so the reader can cast it back to
                    // ModesTaskType.
                    MEventReglametTaskNotification e11 = eventToSave as MEventReglametTaskNotification;

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r,
                        ed.Params["DtTarget"].Id,
                        DateTime.SpecifyKind(e11.DtTarget, DateTimeKind.Unspecified).ToString("o"));

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r,
                        ed.Params["Station"].Id,
                        e11.Station);

                    dst.MODES_EventParams.AddMODES_EventParamsRow(r,
                        ed.Params["TaskType"].Id,
                        ((int)e11.TaskType).ToString());
                    break;

                #endregion
            }

            // The whole DataSet, one event row with its parameter rows, goes to the data manager
            // in a single call, and its bool result is returned unchanged.
            return managerEvents.AddEvents(dst);
        }
        
        /// <summary>
        /// Second lookup that CreateEventById uses for types its own switch does not handle; it
        /// returns null when no case matches. The subclass chosen here must be the one AddEvent
        /// casts to for the type's catalogue category, or saving the event fails on the cast.
        /// </summary>
        private MEvent CreateEventByIdHelperMC(Modes.EventType type)
        {
            MEvent resultEvent = null;
            switch (type)
            {
                // Both history cases pass the same enum value they match on, so they behave like
                // the grouped cases below that pass type.
                case Modes.EventType.ImportModelMarketHist:
                    resultEvent = new Modes.NetAccess.MEventMaket((int)Modes.EventType.ImportModelMarketHist);
                    break;
                case Modes.EventType.ExportModelMarketHist:
                    resultEvent = new Modes.NetAccess.MEventMaket((int)Modes.EventType.ExportModelMarketHist);
                    break;
                    
                // These warning, error, notice and fetch types share MEventMaket and differ only
                // in the id passed in.
                case Modes.EventType.SC_ALARM_LOG:
                case Modes.EventType.GW_Warning:
                case Modes.EventType.GW_Error:

                case Modes.EventType.MODELING_NOTICE:

                case Modes.EventType.MODELING_FETCH_BACWARD_START:
                case Modes.EventType.MODELING_FETCH_BACWARD_END:
                    resultEvent = new Modes.NetAccess.MEventMaket((int)type);
                    break;

                // All business-process types build MEventBusinesProcess, whose Day, IdInner,
                // IdStage and IdBP parameters are read and written under category 4.
                case Modes.EventType.BP_Started:
                case Modes.EventType.BP_Finished:
                case Modes.EventType.BP_Stopped:
                case Modes.EventType.BP_Selected:
                case Modes.EventType.BP_Error:
                case Modes.EventType.BP_Stupid:
                case Modes.EventType.BP_TimeOUT:
                    resultEvent = new Modes.NetAccess.MEventBusinesProcess((int)type);
                    break;

                // The file-event types here and the NSI import types below all build
                // MEventNSIInfoGW, whose parameters are SubSystem and Version.
                case EventType.DefaultFileExportEvents:
                case EventType.DefaultFileImportEvents:
                    resultEvent = new MEventNSIInfoGW((int)type);
                    break;

                case EventType.ImportNSICaa:
                case EventType.ImportNSICim:
                case EventType.ImportNSIHistModeling:
                case EventType.ImportNSIArchivePG:
                    resultEvent = new MEventNSIInfoGW((int)type);
                    break;

                // These error types build MEventBack, the class that AddEvent and
                // GetEventsByFilter use for category 8.
                case Modes.EventType.MODELING_FETCH_BACKWARD_CIMTRANSFERBUILDER_ERROR:
                case Modes.EventType.MODELING_FETCH_BACKWARD_CIMINFOPORTION_ERROR:
                case Modes.EventType.MODELING_FETCH_BACKWARD_CIMSTATESAMPLETASK_ERROR:
                case Modes.EventType.MODELING_FETCH_BACKWARD_CIMIStateSample_ERROR:
                case Modes.EventType.MODELING_FETCH_BACKWARD_CIMSTATESAMPLE_ERROR:
                    resultEvent = new MEventBack((int)type);
                    break;                    

                // Both export types build MEventExport, whose DtTarget, Station, TargetSystem and
                // DataType parameters are handled under category 10.
                case EventType.ExportNSIInfo:                    
                case EventType.ExportNSIInfoLong:
                    resultEvent = new Modes.NetAccess.MEventExport((int)type);
                    break;                    
            }

            // Null here tells CreateEventById that the type is unknown, and it then throws.
            return resultEvent;
        }
    }
}
