/*
 * Holds one day of object trees for an area, model type and value source. Root objects enter
 * through AddRootObject, which attaches them to the slice and indexes every descendant into one or
 * two lookup dictionaries. The Find methods read those dictionaries, and the search by type and
 * name works only for the So model type. Clone rebuilds the whole tree from per-object copies and
 * shares the attached check, calc and autofill modules. Date is a UTC day start, and when DtFrom
 * or DtTo are set it must lie inside them.
 */
using System;
using System.Collections.Generic;
using Modes.DataAccess;
using System.Linq;
using Modes.MdModules;
using System.Collections.ObjectModel;


namespace Modes.BusinessLogic
{



    internal class ModesTimeSlice : IModesTimeSlice
    {
        /// <summary>
        /// Case-insensitive key of type name and object name. Callers trim and upper-case both
        /// parts before building it. The hash XORs the two string hashes, and default struct
        /// equality compares both fields.
        /// </summary>
        private struct ObjKey
        {
            public string ObjType;
            public string ObjId;

            public ObjKey(string objType, string objId)
            {
                ObjType = objType;
                ObjId = objId;
            }

            public override int GetHashCode()
            {
                return ObjId.GetHashCode() ^ ObjType.GetHashCode();
            }
        }

        /// <summary>
        /// Filled only when SliceModelType is So. Maps a normalized type name and object name to
        /// the object.
        /// </summary>
        private Dictionary<ObjKey, IGenObject> _serchDictionary = null;
        /// <summary>
        /// Maps IdInner to an object for every node of every root tree, whatever the model type.
        /// </summary>
        private Dictionary<int, IGenObject> _serchTreeIdDictionary = null;

        private readonly List<IGenObject> _internalGenTree;
        private DateTime _date;



        /// <summary>
        /// Конструктор ModesTimeSlice
        /// </summary>
        /// <param name="date">дата в формате UTC</param>
        /// <param name="idArea">0 - концерн, 1 - зона деятельности</param>
        internal ModesTimeSlice(DateTime date, int idArea, ModelType modelType, ValueSource valueSource)
        {
            if (date.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentOutOfRangeException("date", "параметр date должен быть в формате UTC");
            }
            else
            {
                // The UTC date, converted to local HQ time, must fall exactly at midnight. A local
                // 00:00 passes; a local 00:30 throws.
                if (TimeConverter.SystemToLocalHqEx(date).Date != TimeConverter.SystemToLocalHqEx(date))
                {
                    throw new ArgumentOutOfRangeException("date", "Параметр date должен указывать на начало суток");
                }
                // Goes through the Date setter. DtFrom and DtTo are still null here, so only the
                // UTC check applies.
                Date = date;
            }

            SliceModelType = modelType;
            SliceValueSource = valueSource;
            IdArea = idArea;
            _internalGenTree = new List<IGenObject>();
            // GenTree is a read-only view over _internalGenTree, so roots added later show up in
            // it.
            GenTree = new ReadOnlyCollection<IGenObject>(_internalGenTree);



            _serchDictionary = new Dictionary<ObjKey, IGenObject>();
            _serchTreeIdDictionary = new Dictionary<int, IGenObject>();

        }


        public ModelType SliceModelType { get; private set; }

        public ValueSource SliceValueSource { get; private set; }



        /// <summary>
        /// Модуль проверки
        /// </summary>
        public ICheck Checker { get; set; }

        /// <summary>
        /// Модуль расчета
        /// </summary>
        public ICalc Calculator { get; set; }

        /// <summary>
        /// Модуль автозаполнения
        /// </summary>
        public IAutoFill AutoFill { get; set; }


        /// <summary>
        /// Модуль заполнения нередактируемыхItem-ов коллекций
        /// </summary>
        public IUneditableAutoFill UneditableAutoFill { get; set; }


        public ICheck LocalChecker { get; set; }

        public ICalc LocalCalculator { get; set; }

        public IAutoFill LocalAutoFill { get; set; }


        /// <summary>
        /// Optional bounds checked by the Date setter, set only inside the assembly. Clone copies
        /// them onto the new slice.
        /// </summary>
        public DateTime? DtFrom { get; internal set; }

        public DateTime? DtTo { get; internal set; }


        public int IdArea { get; private set; }


        /// <summary>
        /// Дата в формате UTC
        /// </summary>
        public DateTime Date
        {
            get { return _date; }
            set
            {
                // A value equal to the current date skips every check.
                if (value != _date)
                {
                    if (value.Kind != DateTimeKind.Utc)
                    {
                        throw new ArgumentOutOfRangeException("Date", "Значение длжно быть в формате UTC");
                    }
                    // Allowed range is DtFrom inclusive to DtTo exclusive.
                    if (DtFrom.HasValue)
                    {
                        if (value < DtFrom.Value)
                        {
                            throw new ArgumentOutOfRangeException("Date", "Значение длжно быть >= DtFrom");
                        }
                    }
                    if (DtTo.HasValue)
                    {
                        if (value >= DtTo.Value)
                        {
                            throw new ArgumentOutOfRangeException("Date", "Значение длжно быть < DtTo");
                        }
                    }

                    _date = value;
                }
            }
        }


        /// <summary>
        /// Дерево объектов данного временного среза
        /// </summary>
        public ReadOnlyCollection<IGenObject> GenTree { get; private set; }

        /// <summary>
        /// Признак того, что объекты, входящие в данный временной срез, доступны только для чтения
        /// </summary>
        public bool IsReadOnly { get; private set; }



        


        /// <summary>
        /// Recursive depth-first walk over the given objects and all their children. Dictionary.Add
        /// throws on a repeated IdInner, or on a repeated type and name pair in So mode, so every
        /// object in the slice needs distinct keys.
        /// </summary>
        private void SetSearchDic(IEnumerable<IGenObject> genObjList)
        {
            foreach (IGenObject obj in genObjList)
            {
                if (SliceModelType == ModelType.So)
                {
                    _serchDictionary.Add(new ObjKey(obj.GenObjType.Name.Trim().ToUpperInvariant(), obj.Name.Trim().ToUpperInvariant()), obj);
                }
                _serchTreeIdDictionary.Add(obj.IdInner, obj);
                this.SetSearchDic(obj.Children.Cast<IGenObject>());
            }
        }


        /// <summary>
        /// Indexes one object and then, through SetSearchDic, all of its descendants.
        /// </summary>
        private void AddSearchObj(IGenObject obj)
        {
            if (SliceModelType == ModelType.So)
            {
                _serchDictionary.Add(new ObjKey(obj.GenObjType.Name.Trim().ToUpperInvariant(), obj.Name.Trim().ToUpperInvariant()), obj);
            }
            _serchTreeIdDictionary.Add(obj.IdInner, obj);
            this.SetSearchDic(obj.Children.Cast<IGenObject>());
        }

        /// <summary>
        /// The object must not belong to any slice and must have no Owner. It is bound to this
        /// slice and appended to the tree before its subtree is indexed.
        /// </summary>
        internal void AddRootObject(GenObject rootObj)
        {
            if (rootObj.TimeSlice == null)
            {
                if (rootObj.Owner == null)
                {
                    rootObj.SetTimeSlice(this);
                    _internalGenTree.Add(rootObj);
                }
                else
                {
                    throw new ArgumentException("Добавляемый объект не является корневым");
                }
            }
            else
            {
                throw new ArgumentException("Добавляемый корневой объект уже принадлежид другому временному срезу");
            }
            AddSearchObj(rootObj);
        }







        /// <summary>
        /// Lookup ignores case and surrounding spaces. It returns null when nothing matches and
        /// throws NotSupportedException for any model type other than So.
        /// </summary>
        public IGenObject FindGenObject(string typeName, string objName)
        {
            if (SliceModelType == ModelType.So)
            {
                IGenObject obj;
                _serchDictionary.TryGetValue(new ObjKey(typeName.Trim().ToUpperInvariant(), objName.Trim().ToUpperInvariant()), out obj);
                return obj;
            }
            else
            {
                throw new NotSupportedException();
            }

        }


        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public IGenObject FindGenObjectByIdInner(int id)
        {
            IGenObject obj;
            _serchTreeIdDictionary.TryGetValue(id, out obj);
            return obj;
        }


        /// <summary>
        /// Unknown ids are skipped, so the result can be shorter than ids. It follows the order of
        /// ids and repeats an object for a repeated id.
        /// </summary>
        public IList<IGenObject> FindGenObjectsByIdInner(IList<int> ids)
        {
            List<IGenObject> objs = new List<IGenObject>();
            foreach (int itm in ids)
            {
                IGenObject obj;
                if (_serchTreeIdDictionary.TryGetValue(itm, out obj))
                {
                    objs.Add(obj);
                }
            }
            return objs;
        }


        /// <summary>
        /// Метод возвращает плоский список всех объектов данного срезао
        /// </summary>
        /// <returns></returns>
        public IList<IGenObject> GetGenObjectFlatList()
        {
            List<IGenObject> objs;
            // In So mode the list comes from the name dictionary's values, in no defined order.
            // Otherwise it is every tree flattened through GetFlatList.
            if (SliceModelType == ModelType.So)
            {
                objs = _serchDictionary.Values.ToList();

            }
            else
            {
                objs = GenTree.SelectMany(n => n.GetFlatList()).ToList();
            }
            return objs;
        }




        public void SetVarParametersToTask(ModesTaskType taskType)
        {
            if (GenTree != null)
            {
                IEnumerable<IGenObject> objs = GenTree.SelectMany(n => n.GetFlatList());
                foreach (IGenObject obj in objs)
                {
                    ((GenObject)obj).SetVarParametersToTask(taskType, null); //В ModesTimeSlice поэтому для системы в целом SystemSource не нужно
                }
            }
        }


        /// <summary>
        /// The constructor runs its date checks again on the copy. Module references are shared
        /// with this slice, not copied. DtFrom and DtTo are set before CloneTree, which then adds
        /// the copied roots.
        /// </summary>
        public IModesTimeSlice Clone()
        {
            ModesTimeSlice tmp = new ModesTimeSlice(Date, IdArea,this.SliceModelType,this.SliceValueSource);
            tmp.DtFrom = DtFrom;
            tmp.DtTo = DtTo;
            tmp.AutoFill = AutoFill;
            tmp.Calculator = Calculator;
            tmp.Checker = Checker;
            tmp.UneditableAutoFill = UneditableAutoFill;
            tmp.LocalAutoFill = LocalAutoFill;
            tmp.LocalCalculator = LocalCalculator;
            tmp.LocalChecker = LocalChecker;
            tmp.IsReadOnly = this.IsReadOnly;
            this.CloneTree(tmp);
            return tmp;
        }

        /// <summary>
        /// Copies the tree in three passes. First every object is cloned with CloneWithData and
        /// keyed by IdInner, which the copy must keep. Then child lists and link parameters are
        /// rebuilt to point at copies, so every referenced object must already be copied. Finally
        /// the copied roots are attached, which indexes the whole new tree.
        /// </summary>
        private void CloneTree(ModesTimeSlice clone)
        {
            IList<IGenObject> flatList = this.GetGenObjectFlatList();

            Dictionary<int, IGenObject> tempDic = new Dictionary<int, IGenObject>();

            foreach (IGenObject obj in flatList)
            {
                GenObject gen = (GenObject)obj;
                GenObject copy = (GenObject)gen.CloneWithData();

                tempDic.Add(copy.IdInner, copy);
            }

            foreach (IGenObject obj in flatList)
            {
                GenObject gen = (GenObject)obj;
                GenObject copy = (GenObject)tempDic[gen.IdInner];
                foreach (IGenObject child in gen.Children)
                {
                    // A child or link target whose IdInner is not in the flat list makes the
                    // dictionary lookup throw KeyNotFoundException.
                    copy.AddChild((GenObject)tempDic[child.IdInner]);
                }
                IConstParam[] linkConstParam = gen.ConstParams.Where(n => (n is IConstParamLink)).ToArray();
                foreach (IConstParam constPar in linkConstParam)
                {
                    IConstParamLink linkItem = (IConstParamLink)constPar;
                    foreach (IGenObject obj2 in linkItem.Values)
                    {
                        // The matching link parameter on the copy is found by the same parameter
                        // Id.
                        ConstParamLink target = (ConstParamLink)(copy.ConstParams[linkItem.Id]);
                        target.AddLinkObject((GenObject)tempDic[obj2.IdInner]);
                    }
                }
            }

            foreach (IGenObject genOb in GenTree)
            {
                GenObject rootCopy = (GenObject)tempDic[genOb.IdInner];
                clone.AddRootObject(rootCopy);
            }
        }


        /// <summary>
        /// Point spacing in seconds: 3600 for area 0, 1800 for area 1. Any other area throws.
        /// </summary>
        public int GridStep
        {
            get
            {
                if (IdArea == 0)
                {
                    return 3600;
                }
                else if (IdArea == 1)
                {
                    return 1800;
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }
    }


}
