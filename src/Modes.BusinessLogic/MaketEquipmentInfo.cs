using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Класс, содержащий информацию о дереве ГО для макета формата 53800
    /// </summary>
    public class MaketEquipmentInfo : IMaketEquipmentInfo
    {
        private List<IEquipmentInfo> _equipmentInfo;

        private Guid _mrid;
        /// <summary>
        /// Id-макета
        /// </summary>
        public Guid Mrid
        {
            get { return _mrid; }
            private set { _mrid = value; }
        }

        /// <summary>
        /// Коллекция энергообъкетов
        /// </summary>
        public ReadOnlyCollection<IEquipmentInfo> EquipmentInfo
        {
            // Each read builds a new read-only wrapper over the same list, so stations added later
            // by AddStation also show in wrappers obtained earlier.
            get { return new ReadOnlyCollection<IEquipmentInfo>(_equipmentInfo); }
            set {}
        }

        /// <summary>
        /// конструктор класса, записывающий Id-макета и делающий коллекцию энергообъектов
        /// </summary>
        /// <param name="mrid">Id-макета</param>
        public MaketEquipmentInfo(Guid mrid)
        {
            Mrid = mrid;
            _equipmentInfo = new List<IEquipmentInfo>();
        }

        internal void AddStation(IEquipmentInfo equipmentInfo)
        {
            // An item already present by Equals is skipped, so each station is kept at most once;
            // the check scans the whole list on every add.
            if (!_equipmentInfo.Contains(equipmentInfo)) _equipmentInfo.Add(equipmentInfo);
        }
    }
}
