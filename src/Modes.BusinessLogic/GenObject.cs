/*
 * Models one object in a tree of generic objects: it holds constant parameters and time-varying
 * parameters built from its object type, links to a parent and children, and flags that mark
 * whether it must be recalculated or rechecked. All var params sit in one list.
 * SetVarParametersToTask copies a filtered, ordered subset of them into the task list and a
 * by-name dictionary, and VarParams, the indexer and GetVarParam read only that subset. An object
 * is built in order: constructor, then const params (NewConstParams or CloneConstParams), then var
 * params, because var defaults may read const params by id. Marking the object modified, or
 * setting NeedsCalc or NeedsCheck to true, spreads the flag up the Owner chain and to objects
 * reachable through link const params. Check results collect in separate error and warning lists
 * until they are cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Modes;
using Modes.BusinessLogic;
using System.Globalization;
using System.Runtime.CompilerServices;
namespace Modes.BusinessLogic
{
    class GenObject : IGenObject
    {
        /// <summary>
        /// Seconds in one day; dividing it by the smallest quantization step gives the number of
        /// points per day.
        /// </summary>
        private const int SECONDS_IN_DAY = 86400;

        /// <summary>
        /// Active-task subset of _internalAllVarParams, sorted by each param's Order and rebuilt by
        /// SetVarParametersToTask; exposed read-only as VarParams.
        /// </summary>
        private readonly List<IVarParam> _internalTaskVarParams;
        /// <summary>
        /// Every var param owned by this object, whatever the task. The ReadOnlyCollection wrappers
        /// view these lists live, so the lists are cleared and refilled in place and never
        /// replaced.
        /// </summary>
        private readonly List<IVarParam> _internalAllVarParams;
        /// <summary>
        /// Direct children only; entries arrive through AddChild, which also sets their Owner.
        /// </summary>
        private readonly List<IGenObject> _internalChildren;

        /// <summary>
        /// The read-only wrappers are created once over the internal lists so that later Clear and
        /// Add calls show through them. Id and IdInner stay 0 when not supplied. No const or var
        /// params are created here; callers fill them afterwards.
        /// </summary>
        public GenObject(string name, string description, IGenObjectType objectType, int order, int? id = null, int? treeId = null)
        {
            Order = order;
            ConstParams = new ConstParamCollection();
            _internalAllVarParams = new List<IVarParam>();
            _internalTaskVarParams = new List<IVarParam>();
            _parametersVar = new Dictionary<string, IVarParam>();
            AllVarParams = new ReadOnlyCollection<IVarParam>(_internalAllVarParams);
            VarParams = new ReadOnlyCollection<IVarParam>(_internalTaskVarParams);
            _internalChildren = new List<IGenObject>();
            Children = new ReadOnlyCollection<IGenObject>(_internalChildren);
            Name = name;
            // The null check has to come before SetMaxPointCount, which reads
            // GenObjType.VarParams.
            if (objectType == null)
                throw new ArgumentNullException("objectType");
            GenObjType = objectType;
            Description = description;
            if (id.HasValue)
                Id = id.Value;
            if (treeId.HasValue)
                IdInner = treeId.Value;
            // New objects start included and flagged for checking. The field is written directly,
            // so no propagation runs, and Owner is still null at this point anyway.
            _includeInMaket = true;
            _internalCheckResultsWarnings = new List<Modes.MdModules.CheckResult>();
            _internalCheckResultsErrors = new List<Modes.MdModules.CheckResult>();
            _needsCheck = true;
            // MaxPointCount is computed once here from the type's definitions and is not
            // recomputed anywhere else in this class.
            SetMaxPointCount();
        }

        #region IGenObject Members

        /// <summary>
        /// Все переменные характеристики объекта, включая локальные и характеристики сети
        /// </summary>
        public ReadOnlyCollection<IVarParam> AllVarParams { get; private set; }


        /// <summary>
        /// Отображать в режимах ("Нетрассируемый" моделинга 
        /// </summary>
        private bool? _includeInMaket;


        /// <summary>
        /// Looks only at VarParams, the active task's subset, so data held by params outside the
        /// current task is ignored. It returns false when the task has no params and stops at the
        /// first param that reports data.
        /// </summary>
        public bool HasData(int layerOffset, ValueSource source)
        {
            bool hasData = false;
            foreach (IVarParam varpar in VarParams)
            {
                if (varpar.HasData(layerOffset, source))
                {
                    hasData = true;
                    break;
                }
            }

            return hasData;
        }

        /// <summary>
        /// Example: the type defines steps 3600 and 1800, so minStep is 1800 and 86400 / 1800 = 48
        /// points. A step that does not divide the day truncates, for instance 7000 gives 12. A
        /// minimum step of 0 throws DivideByZeroException, and a type with no var param definitions
        /// gets 0.
        /// </summary>
        private void SetMaxPointCount()
        {
            //Если объект имеет переменные характеристики
            if (GenObjType.VarParams.Count > 0)
            {
                //ищем их время квантования (шаг)
                int minStep = GenObjType.VarParams.Min(n => n.Step);
                //Ищем длину массива квантования (точек квантования) по мин шагу и продолжительности суток (в секундах)
                MaxPointCount = SECONDS_IN_DAY / minStep;
            }
            else
            {
                MaxPointCount = 0;
            }
        }


        /// <summary>
        /// UnloadData sets this to false; the internal setter lets other code in the assembly mark
        /// the object as loaded.
        /// </summary>
        public bool DataLoaded
        {
            get;
            internal set;
        }


        /// <summary>
        /// Заполнение отсутствующих переменных характеристик значениями. Используется при создании нового режима
        /// </summary>
        internal void SetDataHolderForVarParams()
        {
            //на данный момент создаем заново все переменные значения,
            //чтобы потом было проще внедрить значения по умолчанию
            foreach (IVarParam item in _internalAllVarParams) {
                // Every entry must be a VarParam or the cast throws InvalidCastException. The loop
                // covers all params, not only the active task's.
                VarParam varPar = (VarParam)item;
                varPar.NewVarValues();
            }
        }



        /// <summary>
        /// Создание новых переменных характеристик на основе типа объекта
        /// </summary>
        /// <param name="varParams">Типы переменных характеристик</param>
        internal void CloneVarParams(IList<IVarParam> varParams)
        {
            // Both lists are emptied first so a repeated call replaces the params instead of
            // appending. _parametersVar keeps its old entries until SetVarParametersToTask
            // rebuilds it at the end.
            _internalAllVarParams.Clear();
            _internalTaskVarParams.Clear();

            //перебираем определения переменных характеристик, создаем на их основе переменные характеристики
            foreach (IVarParam item in varParams)
            {
                // Each source item must be a VarParam. The clone then goes through AddVarParam,
                // which throws ArgumentException if the clone already has an Owner.
                VarParam clone = ((VarParam)item).Clone();
                AddVarParam(clone);
            }
            // Vsvgo becomes the active task, so VarParams and lookups by name see only Vsvgo
            // params until another task is set.
            SetVarParametersToTask(ModesTaskType.Vsvgo);
        }

        /// <summary>
        /// Builds one var param for each definition on the object type and picks the concrete class
        /// by ValueType. When setData is true, each param gets a VarValues buffer sized by the
        /// definition's PointCount; when false the buffer stays null, which is how Clone creates
        /// params without data.
        /// </summary>
        internal void NewVarParams(bool setData)
        {
            _internalAllVarParams.Clear();
            _internalTaskVarParams.Clear();

            //перебираем определения переменных характеристик, создаем на их основе переменные характеристики
            foreach (IVarParamDefinition varParamDefinition in GenObjType.VarParams)
            {


                VarParam varPar;
                if (varParamDefinition.ValueType == ModesValueType.Bool)
                {
                    VarValues<bool?> varValues = null;
                    if (setData)
                        varValues = new VarValues<bool?>(varParamDefinition.PointCount);

                    // GetDefaultValue returns object, so this cast unboxes it. A default taken
                    // from a const param must be a boxed bool or null, otherwise
                    // InvalidCastException is thrown.
                    bool? defaultValue = (bool?)GetDefaultValue(varParamDefinition);
                    varPar = new VarParamBool(varParamDefinition, defaultValue, varValues);
                }
                else if (varParamDefinition.ValueType == ModesValueType.Double)
                {
                    VarValues<double?> varValues = null;
                    if (setData)
                        varValues = new VarValues<double?>(varParamDefinition.PointCount);

                    // The same unboxing rule applies here: a const param holding a boxed int, for
                    // example, would throw at this cast.
                    double? defaultValue = (double?)GetDefaultValue(varParamDefinition);
                    varPar = new VarParamDouble(varParamDefinition, defaultValue, varValues);
                }
                else if (varParamDefinition.ValueType == ModesValueType.Enum)
                {
                    VarValues<int?> varValues = null;
                    if (setData)
                        varValues = new VarValues<int?>(varParamDefinition.PointCount);

                    int? defaultValue = (int?)GetDefaultValue(varParamDefinition);
                    // Enum params also take their allowed values from the definition.
                    varPar = new VarParamEnum(varParamDefinition, defaultValue, varParamDefinition.EnumValues, varValues);
                }
                else if (varParamDefinition.ValueType == ModesValueType.Int)
                {
                    VarValues<int?> varValues = null;
                    if (setData)
                        varValues = new VarValues<int?>(varParamDefinition.PointCount);

                    int? defaultValue = (int?)GetDefaultValue(varParamDefinition);
                    varPar = new VarParamInt(varParamDefinition, defaultValue, varValues);
                }
                else         //ModesType.String
                {
                    // Definitions of any other ValueType, including Link, end up in this branch as
                    // string params.
                    VarValues<string> varValues = null;
                    if (setData)
                        varValues = new VarValues<string>(varParamDefinition.PointCount);

                    string defaultValue = (string)GetDefaultValue(varParamDefinition);
                    varPar = new VarParamString(varParamDefinition, defaultValue, varValues);
                }
                // The param enters only the all-params list here; the task subset is filled once
                // at the end.
                AddVarParam(varPar);
            }
            SetVarParametersToTask(ModesTaskType.Vsvgo);
        }

        /// <summary>
        /// For every type except Link, the definition's DefaultValueSource decides the result. A
        /// null source gives null. ConstParam means DefaultValue holds a const param id, resolved
        /// on this object, so const params must exist before var params are built. Value means
        /// DefaultValue itself is parsed. A failed parse or a missing const param gives null, not
        /// an exception.
        /// </summary>
        private object GetDefaultValue(IVarParamDefinition varPar)
        {
            object result = null;

            switch (varPar.ValueType)
            {
                case ModesValueType.Double:
                    if (varPar.DefaultValueSource != null)
                    {
                        if (varPar.DefaultValueSource == DefaultValueSource.ConstParam)
                        {
                            int id = -1;
                            // The id is parsed with NumberStyles.Integer and the current culture,
                            // unlike the value parsing further down.
                            if (int.TryParse(varPar.DefaultValue, out id))
                            {
                                IConstParam cp = GetConstParam(id);
                                if (cp != null)
                                    result = cp.GetValue();
                            }
                        }
                        else if (varPar.DefaultValueSource == DefaultValueSource.Value)
                        {
                            double val;
                            // Invariant culture is tried first and Russian culture second. "1.5"
                            // parses in the first step. "1,5" fails there, because
                            // NumberStyles.Float has no thousands separator, and then parses as
                            // 1.5 in the second step.
                            if (double.TryParse(varPar.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                                result = val;
                            else
                            {
                                if (double.TryParse(varPar.DefaultValue, NumberStyles.Float, CultureInfo.GetCultureInfo("RU-ru"), out val))
                                    result = val;
                            }
                        }
                    }

                    break;
                case ModesValueType.Int:
                    if (varPar.DefaultValueSource != null)
                    {
                        if (varPar.DefaultValueSource == DefaultValueSource.ConstParam)
                        {
                            int id = -1;
                            if (int.TryParse(varPar.DefaultValue, out id))
                            {
                                IConstParam cp = GetConstParam(id);
                                if (cp != null)
                                    result = cp.GetValue();
                            }
                        }
                        else if (varPar.DefaultValueSource == DefaultValueSource.Value)
                        {
                            int val;
                            // NumberStyles.Any with invariant culture also accepts surrounding
                            // spaces, a sign, parentheses or group separators, for example "1,000"
                            // gives 1000 and "(5)" gives -5.
                            if (int.TryParse(varPar.DefaultValue, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                                result = val;
                        }
                    }

                    break;
                case ModesValueType.Bool:
                    if (varPar.DefaultValueSource != null)
                    {
                        if (varPar.DefaultValueSource == DefaultValueSource.ConstParam)
                        {
                            int id = -1;
                            if (int.TryParse(varPar.DefaultValue, out id))
                            {
                                IConstParam cp = GetConstParam(id);
                                if (cp != null)
                                    result = cp.GetValue();
                            }
                        }
                        else if (varPar.DefaultValueSource == DefaultValueSource.Value)
                        {
                            int val;
                            // Numeric text is tried first: "0" gives false and any other integer,
                            // such as "2" or "-1", gives true. Only when that fails is "True" or
                            // "false" tried, ignoring case.
                            if (int.TryParse(varPar.DefaultValue, out val))
                            {
                                if (val == 0) result = false;
                                else result = true;
                            }
                            else
                            {
                                bool val1;
                                if (bool.TryParse(varPar.DefaultValue, out val1))
                                    result = val1;
                            }
                        }
                    }

                    break;
                case ModesValueType.String:
                    if (varPar.DefaultValueSource != null)
                    {
                        if (varPar.DefaultValueSource == DefaultValueSource.ConstParam)
                        {
                            int id = -1;
                            if (int.TryParse(varPar.DefaultValue, out id))
                            {
                                IConstParam cp = GetConstParam(id);
                                if (cp != null)
                                    result = cp.GetValue();
                            }
                        }
                        else if (varPar.DefaultValueSource == DefaultValueSource.Value)
                        {
                            // String defaults are used verbatim, with no parsing.
                            result = varPar.DefaultValue;
                        }
                    }

                    break;
                case ModesValueType.Link:
                    // Link params always get a null default.
                    break;
                default:
                    // Enum and any other remaining type are parsed like Int and give an int.
                    if (varPar.DefaultValueSource != null)
                    {
                        if (varPar.DefaultValueSource == DefaultValueSource.ConstParam)
                        {
                            int id = -1;
                            if (int.TryParse(varPar.DefaultValue, out id))
                            {
                                IConstParam cp = GetConstParam(id);
                                if (cp != null)
                                    result = cp.GetValue();
                            }
                        }
                        else if (varPar.DefaultValueSource == DefaultValueSource.Value)
                        {
                            int val;
                            if (int.TryParse(varPar.DefaultValue, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                                result = val;
                        }
                    }

                    break;
            }
            return result;
        }

        /// <summary>
        /// Replaces all const params with fresh ones, one for each definition on the object type,
        /// each with a null value. Link definitions get ConstParamLink, and any type not matched
        /// becomes a string param. ToArray takes a snapshot of the definitions before iterating.
        /// </summary>
        internal void NewConstParams()
        {
            ((ConstParamCollection)ConstParams).Clear();
            foreach (IConstParamDefinition constParamDefinition in GenObjType.ConstParams.ToArray())
            {
                ConstParam constPar;
                if (constParamDefinition.ValueType == ModesValueType.Bool)
                {
                    constPar = new ConstParamBool(constParamDefinition, null);
                }
                else if (constParamDefinition.ValueType == ModesValueType.Double)
                {
                    constPar = new ConstParamDouble(constParamDefinition, null);
                }
                else if (constParamDefinition.ValueType == ModesValueType.Enum)
                {
                    constPar = new ConstParamEnum(constParamDefinition, null, constParamDefinition.EnumValues);
                }
                else if (constParamDefinition.ValueType == ModesValueType.Int)
                {
                    constPar = new ConstParamInt(constParamDefinition, null);
                }
                else if (constParamDefinition.ValueType == ModesValueType.Link)
                {
                    constPar = new ConstParamLink(constParamDefinition, null);
                }
                else         //ModesType.String
                {
                    constPar = new ConstParamString(constParamDefinition, null);
                }
                // AddConstParam assigns this object as Owner.
                AddConstParam(constPar);
            }
        }

        /// <summary>
        /// Создание новых постоянных характеристик на основе типа объекта
        /// </summary>
        /// <param name="constParams">Типы постоянных характеристик</param>
        internal void CloneConstParams(IEnumerable<IConstParam> constParams)
        {
            ((ConstParamCollection)ConstParams).Clear();
            //перебираем определения постоянных характеристик, создаем на их основе постоянные характеристики
            foreach (IConstParam item in constParams)
            {
                // Each item must be a ConstParam. The clone must have no Owner yet, or
                // AddConstParam throws ArgumentException.
                ConstParam clone = ((ConstParam)item).Clone();
                AddConstParam(clone);
            }
        }

        /// <summary>
        /// Copies name, description, type, order and both ids, clones the const params, and builds
        /// fresh var params without data from the type definitions. It then drops each fresh param
        /// whose Id is not among this object's var params, so the copy's param set matches this one
        /// by Id. Owner, children, time slice, check results and flags are not copied and start as
        /// the constructor sets them.
        /// </summary>
        public IGenObject Clone()
        {
            GenObject genObject = new GenObject(Name, Description, GenObjType, Order, Id, IdInner);
            genObject.CloneConstParams(ConstParams);
            // This runs after the const params are copied, so defaults sourced from const params
            // resolve against the copied values.
            genObject.NewVarParams(false);

            // Only the keys are used, as a set of Ids. Duplicate Ids among this object's var
            // params make ToDictionary throw ArgumentException.
            Dictionary<int, int> existIds = AllVarParams.Select(n => n.Id).ToDictionary(n => n);
            // Removals are collected first because removing from genObject's list while
            // enumerating AllVarParams would invalidate the enumerator.
            List<IVarParam> toRemove = new List<IVarParam>();
            foreach (IVarParam clonedVarParam in genObject.AllVarParams)
            {
                if (!existIds.ContainsKey(clonedVarParam.Id))
                    toRemove.Add(clonedVarParam);
            }

            foreach (IVarParam item in toRemove)
            {
                // RemoveVarParam also takes the param out of the Vsvgo task list and name
                // dictionary that NewVarParams built.
                genObject.RemoveVarParam(item);
            }
            return genObject;
        }

        /// <summary>
        /// Unlike Clone, copies each existing var param with VarParam.Clone instead of building
        /// empty ones from the definitions, and keeps all of them. The active task is reset to
        /// Vsvgo.
        /// </summary>
        public IGenObject CloneWithData()
        {
            GenObject clonedGenObj = new GenObject(Name, Description, GenObjType, Order, Id, IdInner);
            clonedGenObj.CloneConstParams(ConstParams);
            clonedGenObj.CloneVarParams(AllVarParams);
            return clonedGenObj;
        }

        /// <summary>
        /// Assigning false to IsModified does not clear NeedsCalc or NeedsCheck. Data is unloaded
        /// for all var params, not only the active task's.
        /// </summary>
        public void UnloadData()
        {
            IsModified = false;
            foreach (IVarParam varPar in _internalAllVarParams)
            {
                ((VarParam)varPar).UnloadData();
            }
            DataLoaded = false;
        }

        /// <summary>
        /// Uses the same minimum-step rule as SetMaxPointCount but recomputes it on every read. For
        /// example, steps 3600 and 900 give 900; a type with no definitions gives 0.
        /// </summary>
        public int GridStep
        {
            get
            {
                //если объект имеет переменные характеристики
                if (GenObjType.VarParams.Count > 0)
                {
                    //ищем их время квантования (шаг)
                    int minStep = GenObjType.VarParams.Min(n => n.Step);
                    return minStep;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int Order { get; private set; }
        #endregion

        #region Implementation of IHierarchicalGenObj
        /// <summary>
        /// Only shrinks list capacities to their current counts after loading; contents stay the
        /// same and the lists can still grow later.
        /// </summary>
        public void FinishInitialization()
        {
            _internalChildren.TrimExcess();
            _internalTaskVarParams.TrimExcess();
            _internalAllVarParams.TrimExcess();
        }
        /// <summary>
        /// Backing field. SetNeedsCalc writes it directly, without propagation.
        /// </summary>
        private bool _needsCalc;
        /// <summary>
        /// Каждый объект может хранить информацию о том нужно ли по нему считать или нет
        /// Это делается для того чтобы иерархия сама умела говорить кому перерахсовывать расчет а кому и нет
        /// </summary>
        public bool NeedsCalc
        {
            get
            {
                return _needsCalc;
            }
            // Setting true walks the Owner chain. Each ancestor is marked directly, and so is
            // every object reachable from that ancestor through link const params; last come the
            // objects reachable from this one. Setting false clears only this object. Example: C's
            // parent is P, P's parent is G, and P links to X; setting C.NeedsCalc true marks P, G
            // and X.
            set
            {
                _needsCalc = value;
                if (_needsCalc)
                {
                    List<IGenObject> parents = new List<IGenObject>();
                    GetParentList(this, parents);
                    foreach (IGenObject parent in parents)
                    {
                        ((GenObject)parent).SetNeedsCalc(true);
                        this.SetNeedsCalcLnk(true,(GenObject)parent);
                    }
                    this.SetNeedsCalcLnk(true,this);
                }
            }
        }

        /// <summary>
        /// Задает необходимость пересчета объектам, которые линкуются с данным объектом
        /// </summary>
        /// <param name="val"></param>
        /// <param name="genObj"></param>
        private void SetNeedsCalcLnk(bool val, GenObject genObj)
        {
            IList<IGenObject> linkedObjs = GenObject.GetLinkedObjects(genObj);
            // Each linked object must be a GenObject, since the foreach casts it.
            foreach (GenObject linkedObj in linkedObjs)
            {
                linkedObj.SetNeedsCalc(true);
            }
        }

        /// <summary>
        /// Sets only this object's flag. Propagation uses it so that marking a parent does not run
        /// the parent's own setter and walk the tree again.
        /// </summary>
        internal void SetNeedsCalc(bool val)
        {
            _needsCalc = val;
        }

        /// <summary>
        /// Depth-first search over the values of IConstParamLink params, starting from targetObj's
        /// links. targetObj goes into the visited dictionary first, so it never appears in the
        /// result even when a link leads back to it. The dictionary also stops recursion on cycles,
        /// so each object is listed once, in discovery order.
        /// </summary>
        private static IList<IGenObject> GetLinkedObjects(IGenObject targetObj)
        {
            List<IGenObject> foundObjects = new List<IGenObject>();
            Dictionary<IGenObject, IGenObject> objDic = new Dictionary<IGenObject, IGenObject>();
            objDic.Add(targetObj, targetObj);
            IConstParamLink link;
            foreach (IConstParam cPar in targetObj.ConstParams)
            {
                link = cPar as IConstParamLink;
                if (link != null)
                {
                    foreach (IGenObject linkedObj in link.Values)
                    {
                        GetLinkedObjsHelper(linkedObj, foundObjects, objDic);
                    }
                }
            }
            return foundObjects;
        }

        /// <summary>
        /// Рекурсивный метод котрый ищет все линкованные объекты
        /// </summary>
        /// <param name="targetObj"></param>
        /// <param name="foundObjs"></param>
        /// <param name="objDic"></param>
        private static void GetLinkedObjsHelper(IGenObject targetObj, List<IGenObject> foundObjs, Dictionary<IGenObject, IGenObject> objDic)
        {
            // Already-visited objects are skipped, which ends the recursion on cyclic or shared
            // links.
            if(!objDic.ContainsKey(targetObj))
            {
                foundObjs.Add(targetObj);
                objDic.Add(targetObj,targetObj);
                IConstParamLink link;
                foreach (IConstParam cPar in targetObj.ConstParams)
                {
                    link = cPar as IConstParamLink;
                    if (link != null)
                    {
                        foreach (IGenObject linkedObj in link.Values)
                        {
                            GetLinkedObjsHelper(linkedObj, foundObjs, objDic);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends Owner, then Owner's Owner, nearest first, until it reaches a root; a root object
        /// yields an empty list. Recursion depth equals the depth of the hierarchy.
        /// </summary>
        private static void GetParentList(IGenObject genObj, List<IGenObject> parents)
        {
            if (genObj.Owner != null)
            {
                parents.Add(genObj.Owner);
                GetParentList(genObj.Owner, parents);
            }
        }

        #region Состояние изменения характеристик
        /// <summary>
        /// Resets only the active task's params, each of which must be a VarParam. IsModified then
        /// becomes false, which leaves NeedsCalc and NeedsCheck as they were.
        /// </summary>
        public void ResetValuesToLayer(int layerOffset, ValueSource source)
        {
            foreach (VarParam varParam in VarParams)
            {
                varParam.ResetEditValuesToLayer(layerOffset, source);
            }
            IsModified = false;
        }

        /// <summary>
        /// Same as ResetValuesToLayer, but resets edits with no layer or source.
        /// </summary>
        public void ResetValues()
        {
            foreach (VarParam varParam in VarParams)
            {
                varParam.ResetEditValues();
            }
            IsModified = false;
        }


        /// <summary>
        /// Nullable, so null is a third state besides true and false; the constructor sets true.
        /// </summary>
        public bool? IncludeInMaket
        {
            get
            {
                return _includeInMaket;
            }
            set
            {
                _includeInMaket = value;
            }
        }


        private bool _isModified;
        /// <summary>
        /// Является истинным, если объект имеет несохраненные изменения
        /// </summary>
        public bool IsModified
        {
            get
            {
                return _isModified;
            }
            // Whenever true is assigned, even if the flag was already true, NeedsCalc and
            // NeedsCheck are raised again and propagate. Assigning false changes only this flag.
            private set
            {
                if(_isModified != value)
                {
                    _isModified = value;
                }
                if(_isModified)
                {
                    NeedsCalc = true;
                    NeedsCheck = true;
                }
            }
        }
        #endregion

        #region Работа с коллекцией переменных характеристик
        public ReadOnlyCollection<IVarParam> VarParams { get; private set; }

        /// <summary>
        /// Maps name to param for the active task only and is rebuilt together with the task list;
        /// names must be unique within one task.
        /// </summary>
        private Dictionary<string, IVarParam> _parametersVar;
        #endregion

        #endregion

        #region Implementation of IGenObject

        public IConstParamCollection ConstParams { get; private set; }

        /// <summary>
        /// A param can be added only while its Owner is null, so one param never belongs to two
        /// objects. Adding one that is already owned, even by this object, throws
        /// ArgumentException.
        /// </summary>
        internal void AddConstParam(ConstParam constParam)
        {
            if(constParam.Owner == null)
            {
                constParam.Owner = this;
                ((ConstParamCollection)ConstParams).AddConstParam(constParam);
            }
            else
            {
                throw new ArgumentException("Постоянная характеристика уже принадлежит другому объекту");
            }
        }

        /// <summary>
        /// The same ownership rule applies. The param enters only the all-params list; it becomes
        /// visible through VarParams and by name only after SetVarParametersToTask.
        /// </summary>
        internal void AddVarParam(VarParam varParam)
        {
            if(varParam.Owner == null)
            {
                varParam.Owner = this;
                _internalAllVarParams.Add(varParam);
            }
            else
            {
                throw new ArgumentException("Постоянная характеристика уже принадлежит другому объекту");
            }
        }

        /// <summary>
        /// Removes the param from all three collections; entries not present are ignored by
        /// List.Remove and Dictionary.Remove.
        /// </summary>
        internal void RemoveVarParam(IVarParam varPar)
        {
            _internalAllVarParams.Remove(varPar);
            _internalTaskVarParams.Remove(varPar);
            _parametersVar.Remove(varPar.Name);
        }



        internal void RemoveConstParam(IConstParam constPar)
        {
            ConstParams.RemoveItem(constPar);
        }

        /// <summary>
        /// Raises IsModified only when the param reports changes; the setter then spreads NeedsCalc
        /// and NeedsCheck.
        /// </summary>
        internal void OnParamChanged(VarParam varParam)
        {
            if(varParam.HasChanges)
                IsModified = true;
        }

        /// <summary>
        /// Имя объекта
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Описание объекта
        /// </summary>
        public string Description { get; private set; }

        private bool _needsCheck;

        /// <summary>
        /// Works like NeedsCalc: setting true marks ancestors, objects linked from them and objects
        /// linked from this one, while setting false clears only this object.
        /// </summary>
        public bool NeedsCheck
        {
            get
            {
                return _needsCheck;
            }
            set
            {
                _needsCheck = value;
                if (_needsCheck)
                {
                    List<IGenObject> parents = new List<IGenObject>();
                    GetParentList(this, parents);
                    foreach (IGenObject parent in parents)
                    {
                        ((GenObject)parent).SetNeedsCheck(true);
                        this.SetNeedsCheckLnk(true, (GenObject)parent);
                    }
                    this.SetNeedsCheckLnk(true, this);
                }
            }
        }

        /// <summary>
        /// Задает необходимость проверки лобъектам, которые линкуются с данным объектом
        /// </summary>
        /// <param name="val"></param>
        /// <param name="genObj"></param>
        private void SetNeedsCheckLnk(bool val, GenObject genObj)
        {
            IList<IGenObject> linkedObjs = GenObject.GetLinkedObjects(genObj);
            foreach (GenObject linkedObj in linkedObjs)
            {
                linkedObj.SetNeedsCheck(true);
            }
        }
        /// <summary>
        /// Sets only this object's flag, so propagation does not recurse through the NeedsCheck
        /// setter.
        /// </summary>
        internal void SetNeedsCheck(bool val)
        {
            _needsCheck = val;
        }

        /// <summary>
        /// Возвращает максимальное число точек вычислений для объекта
        /// </summary>
        public int MaxPointCount { get; private set; }

        #region Реализация иерархии
        /// <summary>
        /// Assigned through SetTimeSlice, which passes the same slice to every descendant.
        /// </summary>
        public IModesTimeSlice TimeSlice { get; private set; }

        #region Implementation fo IHierachicalGenObj
        /// <summary>
        /// Возвращает ссылку на родительский генерический объект
        /// </summary>
        public IGenObject Owner { get; private set; }
        public ReadOnlyCollection<IGenObject> Children { get; private set; }
        #endregion

        #region Реализация интерфейса IHierarchicalObject
        /// <summary>
        /// Возвращает тип объекта
        /// </summary>
        public IGenObjectType GenObjType { get; private set; }


        /// <summary>
        /// Возвращает или задает id объекта
        /// </summary>
        public int Id { get; private set; }


        public int IdInner { get; private set; }

        /// <summary>
        /// A child can be attached only while it has no Owner; otherwise ArgumentException is
        /// thrown and the children list is left unchanged.
        /// </summary>
        internal void AddChild(GenObject child)
        {
            if(child.Owner == null)
            {
                child.Owner = this;
                _internalChildren.Add(child);
            }
            else
            {
                throw new ArgumentException("Добавляемый объект уже принадлежит другому объекту");
            }
        }

        /// <summary>
        /// Clearing Owner allows the child to be added to another object afterwards.
        /// </summary>
        internal void RemoveChild(GenObject child)
        {
            child.Owner = null;
            _internalChildren.Remove(child);
        }

        /// <summary>
        /// Each child is detached before the list is emptied, so all of them can be re-parented.
        /// </summary>
        internal void ClearChildren()
        {
            foreach (GenObject child in _internalChildren)
            {
                child.Owner = null;
            }
            _internalChildren.Clear();
        }

        #endregion

        /// <summary>
        /// SetSubNodesTimeSlice calls SetTimeSlice on each child, so the whole subtree shares one
        /// slice. Every child must be a GenObject or Cast throws when enumerated.
        /// </summary>
        internal void SetTimeSlice(ModesTimeSlice timeSlice)
        {
            TimeSlice = timeSlice;
            SetSubNodesTimeSlice(Children.Cast<GenObject>(), timeSlice);
        }

        private void SetSubNodesTimeSlice(IEnumerable<GenObject> objList, ModesTimeSlice timeSlice)
        {
            foreach (GenObject child in objList)
            {
                child.SetTimeSlice(timeSlice);
            }
        }

        #endregion





        /// <summary>
        /// Возвращает либо параметр по имени, либо константный параметр
        /// </summary>
        /// <param name="parameterName"></param>
        /// <param name="constParam"></param>
        /// <returns></returns>
        public IParamBase this[string parameterName, bool constParam = false]
        {
            // Var lookups use _parametersVar, so an unknown name or a var param outside the active
            // task both give null. Const lookups search all const params by name.
            get
            {
                IParamBase result;
                if (!constParam)
                {
                    IVarParam parameterValue;
                    this._parametersVar.TryGetValue(parameterName, out parameterValue);
                    result = parameterValue;
                }
                else
                {
                    IConstParam constParameterValue;
                    ConstParams.TryGetValue(parameterName, out constParameterValue);
                    result = constParameterValue;
                }
                return result;
            }
        }

        /// <summary>
        /// Returns null when no const param has that name.
        /// </summary>
        public IConstParam GetConstParam(string paramName)
        {
            IConstParam constPar;
            ConstParams.TryGetValue(paramName, out constPar);
            return constPar;
        }

        /// <summary>
        /// GetDefaultValue resolves ConstParam-sourced defaults through this overload; it returns
        /// null for an unknown id.
        /// </summary>
        public IConstParam GetConstParam(int id)
        {
            IConstParam constPar;
            ConstParams.TryGetValue(id, out constPar);
            return constPar;
        }

        /// <summary>
        /// Finds only params of the active task.
        /// </summary>
        public IVarParam GetVarParam(string paramName)
        {
            IVarParam varPar;
            _parametersVar.TryGetValue(paramName, out varPar);
            return varPar;
        }


        /// <summary>
        /// Прописывает в словарь параметров параметры, соответствующие задаче, выводит задачу вначало
        /// </summary>
        /// <param name="task">Задача</param>
        /// <param name="source">источник задачи</param>
        public void SetVarParametersToTask(ModesTaskType task, ValueSource? source = null)
        {
            // Picks the task's params and sorts them by Order. An unsupported task throws
            // ArgumentOutOfRangeException before any collection is changed.
            IEnumerable<IVarParam> orderedParams;
            if (task == ModesTaskType.Vsvgo)
            {
                orderedParams = from n in _internalAllVarParams
                                where n.IsVsvgoParam
                                orderby n.Order
                                select n;
            }
            else if (task == ModesTaskType.Rsv)
            {
                orderedParams = from n in _internalAllVarParams
                                where n.IsRsvParam
                                orderby n.Order
                                select n;
            }
            else if (task == ModesTaskType.Ou)
            {
                orderedParams = from n in _internalAllVarParams
                                where n.IsOuParam
                                orderby n.Order
                                select n;
            }
            else
            {
                throw new ArgumentOutOfRangeException(string.Format("task: {0}",task.ToString()));
            }

            // Source Local drops params marked IsLocal, any other source drops OnlySo params, and
            // null keeps the full task subset.
            if (source != null)
            {
                if (source.Value == ValueSource.Local)
                {
                    orderedParams = from n in orderedParams
                                    where !n.IsLocal
                                    orderby n.Order
                                    select n;
                }
                else
                {
                    orderedParams = from n in orderedParams
                                    where !n.OnlySo
                                    orderby n.Order
                                    select n;
                }
            }

            // The queries are deferred but read only _internalAllVarParams, so clearing these two
            // collections before enumerating does not change what they return.
            _parametersVar.Clear();
            _internalTaskVarParams.Clear();

            foreach (IVarParam varParam in orderedParams)
            {
                // Dictionary.Add throws ArgumentException if two selected params share a Name; at
                // that point the dictionary and task list hold only the params added before it.
                _parametersVar.Add(varParam.Name, varParam);
                _internalTaskVarParams.Add(varParam);
            }
        }


        /// <summary>
        /// Format is name, two spaces, then description and type description in parentheses.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}  ({1}, {2})", this.Name, this.Description, this.GenObjType.Description);
        }
        #endregion

        #region CHECKER
        /// <summary>
        /// Результаты проверки 2. Не отсортированная коллекция, используется как ВРЕМЕННОЕ хранилище чтобы потом вывести 
        /// их в на экран в красивом виде в рамках всего объекта
        /// Чтобы окончательно записать результат в БД - надо записать каждый обнаруженный случай как отдельный элемент
        /// </summary>
        List<Modes.MdModules.CheckResult> _internalCheckResultsWarnings;
        /// <summary>
        /// Результат прверки для критических ошибок
        /// </summary>
        List<Modes.MdModules.CheckResult> _internalCheckResultsErrors;
        /// <summary>
        /// Установить результат проверки
        /// </summary>
        /// <param name="property"></param>
        public void SetCheckResult(IVarParam property, int i, string message, Modes.MdModules.CheckResultType checkResultType, int checkCode, bool onlySoCheck = false)
        {
            bool hasError = HasError;
            bool hasWarning = HasWarning;

            // Warnings go to the warnings list, and every other result type goes to the errors
            // list. Entries accumulate, duplicates included, until ClearCheckResults.
            if (checkResultType == Modes.MdModules.CheckResultType.Warning)
            {
                _internalCheckResultsWarnings.Add(new Modes.MdModules.CheckResult(message, checkCode, i, this, property, checkResultType, onlySoCheck));
            }
            else
            {
                _internalCheckResultsErrors.Add(new Modes.MdModules.CheckResult(message, checkCode, i, this, property, checkResultType, onlySoCheck));
            }
        }

        /// <summary>
        /// Возвращает коллекцию всех результатов проверки: сначала ошибки, затем предупреждения
        /// </summary>
        public ReadOnlyCollection<Modes.MdModules.CheckResult> CheckResults
        {
            // Builds a new snapshot on each read, with errors first and warnings after; later
            // additions do not show in a snapshot already returned.
            get 
            {
                List<Modes.MdModules.CheckResult> allResults= new List<Modes.MdModules.CheckResult>();
                allResults.AddRange(_internalCheckResultsErrors);
                allResults.AddRange(_internalCheckResultsWarnings);
                return new ReadOnlyCollection<Modes.MdModules.CheckResult>(allResults);
            }
        }
        /// <summary>
        /// Возвращает истину если текущий объект имеет какие либо критические ошибки
        /// </summary>
        public bool HasError
        {
            get
            {
                if (_internalCheckResultsErrors.Count > 0)
                { return true; }
                else { return false; }
            }
        }
        /// <summary>
        /// Возвращает истину если текущий объект имеет какие либо предупреждения
        /// </summary>
        public bool HasWarning
        {
            get
            {
                if (_internalCheckResultsWarnings.Count > 0)
                { return true; }
                else { return false; }
            }
        }
        /// <summary>
        /// Очищает коллекцию временного регистратора результатов
        /// </summary>
        public void ClearCheckResults()
        {
            // Leaves NeedsCheck unchanged; only the stored results are discarded.
            _internalCheckResultsWarnings.Clear();
            _internalCheckResultsErrors.Clear();
        }

        #endregion
    }
}
