/*
 * Adds the descriptive text fields and two timestamps of a full repair request to the header it
 * inherits, so one serializable object carries both header and detail.
 */
using System;

namespace Modes
{
    /// <summary>
    /// Заявка на ремонт (ZVK) со всеми полями
    /// </summary>
    [Serializable]
    public class ZVK : ZVKHeader
    {
        public string CategoryDescription { get; set; }
        public string RepairTypeDescription { get; set; }
        public string EnterpriseName { get; set; }
        public string DeviceState { get; set; }
        public string CondConstruction { get; set; }
        public string ContentWork { get; set; }
        public string SecureInstructions { get; set; }
        public string RelayInstructions { get; set; }
        public string OperationalInstructions { get; set; }
        public string RemainInWork { get; set; }
        public string DerivedFromWork { get; set; }
        public string GTPGValues { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public DateTime WriteDate { get; set; }
    }
}
