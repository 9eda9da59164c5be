using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Класс, представляющий Макет оборудования (формат 53500). Состоит из дерева ГО и Id-макета
    /// Когда из БД загружается Макет, сначала загружается список ГО (дерево). 
    /// А потом каждый ГО загружается уже по Id списка.
    /// </summary>
    public class Maket53500Equipment : IMaketEquipment
    {

        /// <summary>
        /// поле, содержащее дерево ГО
        /// </summary>
        private readonly List<IGenObject> _internalGenTree;

        /// <summary>
        /// консотруктор класса
        /// </summary>
        /// <param name="genObjects">коллекция объектов</param>
        /// <param name="mrid">Id-макета</param>
        internal Maket53500Equipment(IList<IGenObject> genObjects, Guid mrid)
        {
            Mrid = mrid;
            // Copies the caller's items into a private list, so adding to or removing from
            // genObjects later does not change GenTree. genObjects must not be null, since Count
            // is read first.
            _internalGenTree = new List<IGenObject>(genObjects.Count);
            _internalGenTree.AddRange(genObjects);
            // GenTree is a read-only view over the private list, and nothing in this class changes
            // that list after construction.
            GenTree = new ReadOnlyCollection<IGenObject>(_internalGenTree);
        }

        private ReadOnlyCollection<IGenObject> _genTree;
        /// <summary>
        /// дерево ГО, предназначенное только для чтения
        /// </summary>
        public ReadOnlyCollection<IGenObject> GenTree
        {
            get { return _genTree; }
            private set { _genTree = value; }
        }

        private Guid _mrid;
        /// <summary>
        /// Id-макета
        /// </summary>
        public Guid Mrid
        {
            get { return _mrid; }
            private set { _mrid = value; }
        }
    }
}
