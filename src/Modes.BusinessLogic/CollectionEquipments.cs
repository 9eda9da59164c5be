/*
 * Keeps object rows and constant-value rows copied from an EquipmentsDataSet and exposes them as
 * read-only lists. FillCollection must run before Objs or ObjConstval is read, because until then
 * the lists are null and building a ReadOnlyCollection over null throws ArgumentNullException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
    public class CollectionEquipments
    {
        DateTime _withDate;
        public DateTime WithDate 
        {
            get { return _withDate; }
            internal set { _withDate = value; }
        }

        List<EquipmentsDataSet.MODES_ObjectsRow> objs;
        List<EquipmentsDataSet.MODES_ConstValRow> objConstval;

        internal void FillCollection(EquipmentsDataSet dataSet)
        {
            // ToList copies the rows present at this moment, so rows added to the data set
            // afterwards are not seen until FillCollection runs again.
            objs = dataSet.MODES_Objects.ToList<EquipmentsDataSet.MODES_ObjectsRow>();
            objConstval = dataSet.MODES_ConstVal.ToList<EquipmentsDataSet.MODES_ConstValRow>();
        }

        public ReadOnlyCollection<EquipmentsDataSet.MODES_ObjectsRow> Objs 
        { 
            get 
                { 
                    // A new wrapper is built on each call; a wrapper taken earlier keeps pointing
                    // at the old list after FillCollection replaces it.
                    return new ReadOnlyCollection<EquipmentsDataSet.MODES_ObjectsRow>(objs); 
                } 
        }

        public ReadOnlyCollection<EquipmentsDataSet.MODES_ConstValRow> ObjConstval 
        { 
            get 
                { 
                    return new ReadOnlyCollection<EquipmentsDataSet.MODES_ConstValRow>(objConstval); 
                } 
        }
    }
}
