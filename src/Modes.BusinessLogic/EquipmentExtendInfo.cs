/*
 * Equipment information with station details and an optional task type, all fixed at construction.
 */
namespace Modes.BusinessLogic
{
    public class EquipmentExtendInfo: IEquipmentInfo
    {
        public int IdInner
        {
            get;
            private set;
        }

        public ModesTaskType? AcceptTask
        {
            get;
            private set;
        }

        /// <summary>
        /// Derived rather than stored: true exactly when AcceptTask holds a value, for example
        /// AcceptTask null gives false.
        /// </summary>
        public bool IsAccept
        {
            get { return AcceptTask.HasValue; }
        }

        public string StationDesc
        {
            get;
            private set;
        }

        public string StationName
        {
            get;
            private set;
        }

        public EquipmentExtendInfo(int idInner, string StationDesc, ModesTaskType? AcceptTask, string stationName)
        {
            IdInner = idInner;
            this.AcceptTask = AcceptTask;
            this.StationDesc = StationDesc;
            StationName = stationName;
        }
    }
}
