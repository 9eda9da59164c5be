/*
 * Turns the plan data sets returned by an IManagerPlan into lists of PlanFactorItem, PlanInfoItem
 * and PlanValueItem objects, and passes the remaining calls straight through. The two value
 * queries take sparse rows and sort each series by time. FillItems then repeats each row's value
 * at a fixed step until the next row, a closing time or the end of the row's day. The step is 3600
 * seconds for SyncZone.First and 1800 for SyncZone.Second. All stepping runs on local times from
 * TimeConverter, and each stored DT is converted back to system time. isNext stops a series from
 * getting an entry that is not later than its previous one, and IsNextItemWrong and IsBoundaryItem
 * trim the rows used for the actual plan.
 */
using System;
using System.Collections.Generic;
using Modes.DataAccess;
using Modes.Common;
using System.Data;
using System.Linq;

namespace Modes.BusinessLogic
{
    public class AdapterPlan
    {
        /// <summary>
        /// Every public method delegates to this manager, which can be replaced through ManagerPlan
        /// between calls.
        /// </summary>
        private IManagerPlan _managerPlan;

        public AdapterPlan(IManagerPlan managerPlan)
        {
            _managerPlan = managerPlan;
        }

        public IManagerPlan ManagerPlan
        {
            get { return _managerPlan; }
            set { _managerPlan = value; }
        }

        public void ImportPlan(DateTime dtTarget, PlanType planType, DateTime dtVersion, PlanValueItem[] lstValue)
        {
            _managerPlan.ImportPlan(dtTarget, planType, dtVersion, lstValue);
        }

        /// <summary>
        /// Copies each row of MODES_PlanFactors into a new PlanFactorItem in row order; an empty
        /// table gives an empty list.
        /// </summary>
        public IList<PlanFactorItem> GetPlanFactors()
        {
            PlanDataSet lstFactors = this._managerPlan.GetPlanFactors();

            IList<PlanFactorItem> lstItems = new List<PlanFactorItem>();

            for (int i = 0; i < lstFactors.MODES_PlanFactors.Count; i++)
            {
                PlanFactorItem pfi = new PlanFactorItem();
                pfi.Id = lstFactors.MODES_PlanFactors[i].id;
                pfi.Name = lstFactors.MODES_PlanFactors[i].name;
                pfi.Description = lstFactors.MODES_PlanFactors[i].description;
                pfi.DefaultColourName = lstFactors.MODES_PlanFactors[i].defaultColourName;
                lstItems.Add(pfi);
            }

            return lstItems;
        }

        /// <summary>
        /// Maps each MODES_PlanVersions row to a PlanInfoItem, casting the stored integer type to
        /// PlanType.
        /// </summary>
        public IList<PlanInfoItem> GetPlanVersions(DateTime dt)
        {
            PlanDataSet lstVersions = _managerPlan.GetPlanVersions(dt);

            IList<PlanInfoItem> lstItems = new List<PlanInfoItem>();

            for (int i = 0; i < lstVersions.MODES_PlanVersions.Rows.Count; i++)
            {
                PlanInfoItem pti = new PlanInfoItem();
                pti.Id = lstVersions.MODES_PlanVersions[i].id;
                pti.DT = lstVersions.MODES_PlanVersions[i].day;
                pti.DTReceived = lstVersions.MODES_PlanVersions[i].dtRecived;
                pti.Type = (PlanType)lstVersions.MODES_PlanVersions[i].type;
                lstItems.Add(pti);
            }

            return lstItems;
        }

        public IList<PlanInfoItem> GetPlanVersionsFromDay(DateTime dt, HeaderEquipments Eq)
        {
            // The equipment is identified to the manager by its equipment type and name only; no
            // Step is set here, unlike in GetPlanValuesActual.
            PlanDataSet lstVersions = _managerPlan.GetPlanVersionsFromDay(dt, new SerializeGenObjectId() { IdInnerObjectType = Eq.IdTypeEquipment, IdObject = Eq.Name });
            IList<PlanInfoItem> lstItems = new List<PlanInfoItem>();

            for (int i = 0; i < lstVersions.MODES_PlanVersions.Rows.Count; i++)
            {
                PlanInfoItem pti = new PlanInfoItem();
                pti.Id = lstVersions.MODES_PlanVersions[i].id;
                pti.DT = lstVersions.MODES_PlanVersions[i].day;
                pti.DTReceived = lstVersions.MODES_PlanVersions[i].dtRecived;
                pti.Type = (PlanType)lstVersions.MODES_PlanVersions[i].type;
                lstItems.Add(pti);
            }

            return lstItems;
        }

        /// <summary>
        /// Expands the stored values for one day into a step grid for every object, plan type and
        /// factor. Each row's value fills the slots up to the next row of its series, and the last
        /// row fills up to the start of the following local day.
        /// </summary>
        public IList<PlanValueItem> GetPlanByDay(DateTime day, PlanType[] types, HeaderEquipments[] genObjects)
        {
            // The area of the last object with a non-null IdArea sets the step for the whole
            // request; if none has one, an empty list is returned before the manager is queried.
            int areaId = int.MinValue;
            foreach (HeaderEquipments item in genObjects)
            {
                if (item.IdArea != null)
                {
                    areaId = (int)item.IdArea;
                }
            }

            if (areaId == int.MinValue)
            {
                return new List<PlanValueItem>();
            }

            int[] typ = types.Select(n => (int)n).ToArray();
            // One identifier per object, in the order of genObjects, carrying its name and
            // equipment type.
            SerializeGenObjectId[] genobj = new SerializeGenObjectId[genObjects.Length];
            for (int i = 0; i < genObjects.Length; i++)
            {
                genobj[i].IdObject = genObjects[i].Name;
                genobj[i].IdInnerObjectType = genObjects[i].IdTypeEquipment;
            }

            PlanDataSet plan = _managerPlan.GetPlanByDay(day, typ, genobj);
            IList<PlanValueItem> items = new List<PlanValueItem>();

            // Step in seconds: 3600 for the first sync zone, 1800 for the second; any other area
            // id throws.
            int step = 0;
            if (genObjects.Length > 0)
            {
                switch ((SyncZone)areaId)
                {
                    case SyncZone.First:
                        step = 3600;
                        break;
                    case SyncZone.Second:
                        step = 1800;
                        break;
                    default:
                        throw new Exception("Неверный тип синхронной зоны.");
                }
            }
            else
            {
                throw new Exception("Пустой список объектов.");
            }
            var objTemp = plan.MODES_PlanValues.GroupBy(n => n.objType.ToString() + n.objName); //Отделение различных типов и имен оборудования
            // The last row of each series is filled up to and including the start of the next
            // local day: day is turned into local time, one day is added and the result is turned
            // back into system time.
            DateTime dtForCorrectFormationLastItem = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(day).AddDays(1));
            foreach (var item in objTemp)
            {
                var typeTemp = item.GroupBy(n => n.type); //Отделение различных типов графиков
                foreach (var itemType in typeTemp)
                {
                    var factorTemp = itemType.GroupBy(n => n.idFactor); //Отделение различных факторов
                    foreach (var itemFact in factorTemp)
                    {
                        // Sorting by dt makes row i + 1 the end of the interval filled from row i.
                        IEnumerable<PlanDataSet.MODES_PlanValuesRow> sortedFactorGroup = itemFact.OrderBy(n => n.dt);
                        for (int i = 0; i < sortedFactorGroup.Count(); i++)
                        {
                            PlanDataSet.MODES_PlanValuesRow row = sortedFactorGroup.ElementAt(i);
                            // With step 3600 and rows at local 10:00 and 13:00, the first row
                            // yields 10:00, 11:00 and 12:00, and the last row yields 13:00 onward
                            // to the closing midnight.
                            if (i == sortedFactorGroup.Count() - 1)
                            {
                                FillItems(row, dtForCorrectFormationLastItem, step, ref items);
                            }
                            else
                            {
                                FillItems(row, sortedFactorGroup.ElementAt(i + 1), step, ref items);
                            }
                        }
                    }
                }
            }

            return items;
        }

        public bool ExistsPlan(DateTime day, PlanType type)
        {
            return _managerPlan.ExistsPlan(day, type);
        }

        /// <summary>
        /// Получение актуального плана для заданного логического оборудования на указанный временный интервал.
        /// <para>Если версия ActualVersion не найдена, то ActualVersion получает DateTime.MinValue</para>
        /// </summary>
        public IList<PlanValueItem> GetPlanValuesActual(DateTime dtFrom, DateTime dtTo, HeaderEquipments genObject, ref PlanType ActualPlan, ref DateTime ActualVersion)
        {
            // Without an area there is no step, so an empty list is returned and ActualPlan and
            // ActualVersion keep the values passed in.
            if (genObject.IdArea == null)
            {
                return new List<PlanValueItem>();
            }

            int step;

            switch ((SyncZone)genObject.IdArea)
            {
                case SyncZone.First:
                    step = 3600;
                    break;
                case SyncZone.Second:
                    step = 1800;
                    break;
                default:
                    throw new Exception("Неверный тип синхронной зоны.");
            }

            // Unlike the day query, the object id sent here also carries the step.
            SerializeGenObjectId targetGenObject = new SerializeGenObjectId()
            {
                IdObject = genObject.Name,
                IdInnerObjectType = genObject.IdTypeEquipment,
                Step = step
            };

            PlanDataSet p = _managerPlan.GetPlanValuesActual(dtFrom, dtTo, targetGenObject);

            // On input ActualVersion holds the day to look for among the returned versions. A
            // match replaces it with that version's receive time, sets ActualPlan from its type
            // and sets flagNoData to true; without a match ActualVersion becomes
            // DateTime.MinValue.
            bool flagNoData = false;
            foreach (PlanDataSet.MODES_PlanVersionsRow item in p.MODES_PlanVersions)
            {
                if (item.day == ActualVersion)
                {
                    ActualPlan = (PlanType)item.type;
                    ActualVersion = item.dtRecived;
                    flagNoData = true;
                    break;
                }
            }

            if (!flagNoData)
                ActualVersion = DateTime.MinValue;

            IList<PlanValueItem> items = new List<PlanValueItem>();

            // Rows are grouped only by factor, so rows of different plan types for one factor fall
            // into a single time-sorted series.
            var objTemp = p.MODES_PlanValues.GroupBy(n => n.idFactor); //Отделение различных факторов
            foreach (var itemFact in objTemp)
            {
                IOrderedEnumerable<PlanDataSet.MODES_PlanValuesRow> sortedFactorGroup = itemFact.OrderBy(n => n.dt);
                // first is cleared after the first pass over each factor series, so only the
                // earliest row can be moved to dtFrom.
                bool first = true;
                for (int i = 0; i < sortedFactorGroup.Count(); i++)
                {
                    PlanDataSet.MODES_PlanValuesRow item = sortedFactorGroup.ElementAt(i);
                    // While the row after index i has a lower type value than the held row and
                    // falls on the same shifted day, i moves forward. item stays the row read
                    // before the loop, and the fill below pairs it with the row after the advanced
                    // index.
                    while (IsNextItemWrong(i, sortedFactorGroup.Count(), step, item, sortedFactorGroup))
                    {
                        i++;
                    }

                    // An earliest row that starts before dtFrom is used only if dtFrom lies on its
                    // step grid. IsBoundaryItem then moves that row's dt to dtFrom; otherwise the
                    // row adds nothing.
                    if (first && item.dt < dtFrom)
                    {
                        bool isBoundary = IsBoundaryItem(ref item, dtFrom, step);
                        if (isBoundary && i == sortedFactorGroup.Count() - 1)
                        {
                            FillItems(item, dtTo, step, ref items);
                        }
                        else if (isBoundary)
                        {
                            FillItems(item, sortedFactorGroup.ElementAt(i + 1), step, ref items);
                        }
                    }
                    else
                    {
                        // The final row is filled up to and including dtTo; every other row is
                        // filled up to the next row's time.
                        if (i == sortedFactorGroup.Count() - 1)
                        {
                            FillItems(item, dtTo, step, ref items);
                        }
                        else
                        {
                            FillItems(item, sortedFactorGroup.ElementAt(i + 1), step, ref items);
                        }
                    }
                    if (first)
                    {
                        first = false;
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Lists the local times from the row's dt, in steps, up to the midnight that closes its
        /// day, and checks whether dtStart in local time is among them. With step 3600, a row at
        /// 08:00 and dtStart 10:00 match, so the row's dt is set to dtStart in the data set and
        /// true is returned. dtStart 10:30 gives false and leaves the row unchanged.
        /// </summary>
        private bool IsBoundaryItem(ref PlanDataSet.MODES_PlanValuesRow row, DateTime dtStart, int step)
        {
            DateTime dtSource = TimeConverter.SystemToLocalHqEx(row.dt);
            // Going back one step before taking Date makes a row stamped exactly at midnight
            // belong to the day that ends there. For example, 00:00 minus an hour is 23:00 of the
            // previous day, whose following midnight is that same 00:00.
            DateTime dtSauveOfTheDay = dtSource.AddSeconds(-step).Date.AddDays(1);
            List<DateTime> formationWorkTime = new List<DateTime>();
            while (dtSource <= dtSauveOfTheDay)
            {
                formationWorkTime.Add(dtSource);
                dtSource = dtSource.AddSeconds(step);
            }
            if (!formationWorkTime.Contains(TimeConverter.SystemToLocalHqEx(dtStart)))
            {
                return false;
            }
            row.dt = dtStart;
            return true;
        }

        /// <summary>
        /// Copies a row into a PlanValueItem with the row's own time; the overload below takes the
        /// time from the caller for the repeated slots.
        /// </summary>
        private PlanValueItem CreatePvi(PlanDataSet.MODES_PlanValuesRow row)
        {
            return new PlanValueItem()
            {
                DT = row.dt,
                ObjFactor = row.idFactor,
                ObjName = row.objName,
                ObjType = row.objType,
                Type = (PlanType)row.type,
                Value = row.value
            };
        }

        private PlanValueItem CreatePvi(PlanDataSet.MODES_PlanValuesRow row, DateTime dt)
        {
            return new PlanValueItem()
            {
                DT = dt,
                ObjFactor = row.idFactor,
                ObjName = row.objName,
                ObjType = row.objType,
                Type = (PlanType)row.type,
                Value = row.value
            };
        }

        /// <summary>
        /// Adds the row's value at its own time, then at each later step while the slot is before
        /// nextRow's time and not after the midnight closing the row's day. With step 1800, a row
        /// at 22:00 and a next row at 23:00 give 22:00 and 22:30. A row at 23:00 with the next row
        /// on the following morning gives 23:00, 23:30 and 00:00.
        /// </summary>
        private void FillItems(PlanDataSet.MODES_PlanValuesRow row, PlanDataSet.MODES_PlanValuesRow nextRow, int step, ref IList<PlanValueItem> pvItems)
        {
            PlanValueItem pvi = CreatePvi(row);
            PlanValueItem pviSource = pvi;
            DateTime dtSauveOfDay = TimeConverter.SystemToLocalHqEx(row.dt).AddSeconds(-step).Date.AddDays(1);
            // A slot is added only if the list is empty or isNext accepts it against the last item
            // added.
            if (pvItems.Count == 0 || isNext(pvi, pvItems[pvItems.Count - 1]))
                pvItems.Add(pvi); //Добавление первичного элемента
            while (TimeConverter.SystemToLocalHqEx(pviSource.DT).AddSeconds(step) < TimeConverter.SystemToLocalHqEx(nextRow.dt)
                && TimeConverter.SystemToLocalHqEx(pviSource.DT).AddSeconds(step) <= dtSauveOfDay)
            {
                // Each slot is stepped in local time and stored back in system time.
                pviSource = CreatePvi(row, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(pviSource.DT).AddSeconds(step)));
                if (pvItems.Count == 0 || isNext(pviSource, pvItems[pvItems.Count - 1]))
                    pvItems.Add(pviSource);
            }
        }

        /// <summary>
        /// Fills the same way, but the end is inclusive: slots continue while they are not after
        /// dtTo and not after the midnight closing the row's day. With step 3600, a row at 22:00
        /// and a dtTo past midnight give 22:00, 23:00 and 00:00.
        /// </summary>
        private void FillItems(PlanDataSet.MODES_PlanValuesRow row, DateTime dtTo, int step, ref IList<PlanValueItem> pvItems)
        {
            PlanValueItem pvi = CreatePvi(row);

            if (pvItems.Count == 0 || isNext(pvi, pvItems[pvItems.Count - 1]))
                pvItems.Add(pvi);
            DateTime dtSauveOfDay = TimeConverter.SystemToLocalHqEx(row.dt).AddSeconds(-step).Date.AddDays(1);

            while (TimeConverter.SystemToLocalHqEx(pvi.DT).AddSeconds(step) <= dtSauveOfDay
                   && TimeConverter.SystemToLocalHqEx(pvi.DT).AddSeconds(step) <= TimeConverter.SystemToLocalHqEx(dtTo))
            {
                pvi = CreatePvi(row, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(pvi.DT).AddSeconds(step)));
                if (pvItems.Count == 0 || isNext(pvi, pvItems[pvItems.Count - 1]))
                    pvItems.Add(pvi);
            }
        }

        /// <summary>
        /// True when the new item belongs to another series (name, object type, factor or plan type
        /// differ), or when it is in the same series and strictly later in local time. An equal or
        /// earlier time returns false.
        /// </summary>
        private bool isNext(PlanValueItem _new, PlanValueItem _old)
        {
            return (_new.ObjName != _old.ObjName || _new.ObjType != _old.ObjType || _new.ObjFactor != _old.ObjFactor
                || _new.Type != _old.Type) || TimeConverter.SystemToLocalHqEx(_new.DT) > TimeConverter.SystemToLocalHqEx(_old.DT);
        }

        /// <summary>
        /// Tells whether the row after index i should take the place of item. The result is false
        /// at the last index or when item's type is not greater than the next row's type; otherwise
        /// it is true only when both times, moved back one step, fall on the same local date. With
        /// step 3600, an item at 23:00 and a next row at 00:00 count as the same day, but a next
        /// row at 01:00 does not.
        /// </summary>
        private bool IsNextItemWrong(int i, int count, int step, PlanDataSet.MODES_PlanValuesRow item, IOrderedEnumerable<PlanDataSet.MODES_PlanValuesRow> sortedFactorGroup)
        {
            if (i == count - 1)
            {
                return false;
            }

            PlanDataSet.MODES_PlanValuesRow nextItem = sortedFactorGroup.ElementAt(i + 1);
            if (item.type <= nextItem.type)
            {
                return false;
            }

            DateTime calcDateTime = TimeConverter.SystemToLocalHqEx(item.dt);
            calcDateTime = calcDateTime.AddSeconds(-step);
            var tempDate = calcDateTime.Date;

            calcDateTime = TimeConverter.SystemToLocalHqEx(nextItem.dt);
            calcDateTime = calcDateTime.AddSeconds(-step);

            if (tempDate != calcDateTime.Date)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Запрашивает у шлюзов текущие версии планов на запрошенный день для запрошенного клиента
        /// </summary>
        /// <param name="dt">Расчетные сутки</param>
        /// <param name="ClientId">Клиент</param>
        /// <param name="UserLogin">Логин пользователя, которому оптравлен запрос</param>
        /// <returns>массив версий планов, которые предполагают дат составления и получения</returns>
        public Modes.DataAccess.GateTaskVersion[] GetCurrentGatePlanVersionByDay(DateTime dt, string ClientId, string UserLogin)
        {
            // Casts the manager to the concrete DataAccess.ManagerPlan, so any other IManagerPlan
            // implementation throws InvalidCastException here.
            return ((DataAccess.ManagerPlan)_managerPlan).GetCurrentGatePlanVersionByDay(dt, ClientId, UserLogin);
        }

        public KeyValuePair<DateTime, KeyValuePair<string, PlanType>[]>[] GetPlanNoData(KeyValuePair<DateTime, PlanType>[][] query)
        {
            return _managerPlan.GetPlanNoData(query);
        }
    }

}
