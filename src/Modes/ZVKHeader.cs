/*
 * Holds the header of a serializable repair request and derives its effective interval from four
 * date pairs. Only the planned pair is non-nullable; the fact, permitted and needed pairs are
 * optional, and DtFrom and DtTo pick among them on every read.
 */
using System;
using Modes.DataAccess;

namespace Modes
{
    /// <summary>
    /// Заголовок заявки на ремонт (ZVK). Интервал заявки [DtFrom, DtTo) - самые точные из заданных дат:
    /// фактические, затем разрешённые, затем необходимые, затем плановые (тот же выбор, что у AdapterZVK.AddZVK)
    /// </summary>
    [Serializable]
    public class ZVKHeader : IZVKHeader
    {
        public int Id { get; set; }
        public int SelfNumber { get; set; }
        public int AlienNumber { get; set; }
        public int IdInnerEquipment { get; set; }
        public ModelType ModelTypeEquipment { get; set; }
        public string EquipmentZVK { get; set; }
        public string EquipmentModes { get; set; }
        public string Category { get; set; }
        public string UserState { get; set; }
        public string UserStateDescription { get; set; }
        public string WorkState { get; set; }
        public string WorkStateDescription { get; set; }
        public string RepairType { get; set; }
        public int? Power { get; set; }
        public int? PowerDown { get; set; }
        /// <summary>
        /// Planned dates are the last fallback of DtFrom and DtTo, so both always have a value
        /// (DateTime.MinValue if never set).
        /// </summary>
        public DateTime PlanDateBegin { get; set; }
        public DateTime PlanDateEnd { get; set; }
        public DateTime? NeedRepairDateBegin { get; set; }
        public DateTime? NeedRepairDateEnd { get; set; }
        public DateTime? PermitRepairDateBegin { get; set; }
        public DateTime? PermitRepairDateEnd { get; set; }
        public DateTime? FactRepairDateBegin { get; set; }
        public DateTime? FactRepairDateEnd { get; set; }

        public DateTime DtFrom
        {
            // Begin and end are picked independently: with a fact begin and only a permitted end
            // set, DtFrom is the fact begin and DtTo the permitted end. No setter, so any change
            // to a date field shows here at once.
            get { return FactRepairDateBegin ?? PermitRepairDateBegin ?? NeedRepairDateBegin ?? PlanDateBegin; }
        }

        public DateTime DtTo
        {
            get { return FactRepairDateEnd ?? PermitRepairDateEnd ?? NeedRepairDateEnd ?? PlanDateEnd; }
        }
    }
}
