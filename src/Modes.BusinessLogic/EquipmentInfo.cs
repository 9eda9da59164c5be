/*
 * Equipment information with only an id and an accept flag.
 */
namespace Modes.BusinessLogic
{
    public class EquipmentInfo : IEquipmentInfo
    {
        public int IdInner
        {
            get;
            private set;
        }

        public bool IsAccept { get; private set; }

        /// <summary>
        /// No code here assigns StationDesc or StationName, so both stay null.
        /// </summary>
        public string StationDesc { get; private set; }

        public string StationName { get; private set; }

        public EquipmentInfo(int idInner, bool isAccept)
        {
            IdInner = idInner;
            IsAccept = isAccept;
        }
    }
}
