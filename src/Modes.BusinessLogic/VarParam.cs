/*
 * Base class for time-series parameters of an object. It forwards definition flags such as Step,
 * PointCount and IsInput, and maps a UTC time to a point index. Subclasses store the values and
 * set up the per-point modification bits. It decides whether an automatic write may overwrite a
 * point that was edited by hand.
 */
using System.Collections;
using System;

namespace Modes.BusinessLogic
{
    public abstract class VarParam : ParamBase, IVarParam
    {
        /// <summary>
        /// One bit per point, set when that point is written. Subclasses create it; it stays null
        /// until they do.
        /// </summary>
        protected BitArray _modifications;

        internal VarParam(IVarParamDefinition paramDefinition)
            : base(paramDefinition)
        {
        }

        internal abstract void NewVarValues();


        /// <summary>
        /// Clears all modification bits, and does nothing if they have not been created yet.
        /// </summary>
        protected void ResetModifications()
        {
            if (_modifications != null)
            {
                _modifications.SetAll(false);
            }
        }



        public bool IsLocal
        {
            get
            {
               return ((IVarParamDefinition)ParamDef).IsLocal;
            }
        }

        /// <summary>
        /// A manual write is always allowed. An automatic write is allowed only if point i was not
        /// edited by hand, so manual edits survive automatic filling.
        /// </summary>
        protected internal bool WriteValue(int i, bool isManual)
        {
            bool res;
            if (!isManual)
            {
                if (!this.IsManualyEdited(i))
                {
                    res = true;
                    
                }
                else
                {
                    res = false;
                }
            }
            else
            {
                res = true;
            }
            return res;
        }


        /// <summary>
        /// Hides the base Step with the definition's step, in seconds per point.
        /// </summary>
        public new int Step
        {
            get
            {
                return ((VarParamDefinition)ParamDef).Step;
            }
        }


        public bool IsInput
        {
            get
            {
                return ((VarParamDefinition)ParamDef).IsInput;
            }
        }

        public bool IsRequired
        {
            get
            {
                return ((VarParamDefinition)ParamDef).IsRequired;
            }
        }

        public object DefaultValue { get; protected internal set; }

        public int PointCount
        {
            get
            {
                return ((VarParamDefinition)ParamDef).PointCount;
            }
        }

        /// <summary>
        /// Produces "Owner.Name, (ClrType)". Without an owner the text starts with a bare dot.
        /// </summary>
        public override string ToString()
        {
            string owner = "";
            if (Owner != null)
            {
                owner = Owner.Name;
            }
            return string.Format("{2}.{0}, ({1})", Name, this.ClrType, owner);
        }


        public void SetValue(DateTime time, object value, bool isManual = false)
        {
            int id = GetTimeIndex(time);
            this.SetValue(id, value, isManual);
        }


        /// <summary>
        /// The offset from the slice's day start, in local HQ time, is divided by Step and
        /// truncated. With Step 1800, 01:30 gives 5400/1800 = 3 and 01:45 also gives 3. Owner and
        /// its TimeSlice must be set.
        /// </summary>
        private int GetTimeIndex(DateTime time)
        {
            if (time.Kind != DateTimeKind.Utc)
            {
                throw new ModesCommonExeption("Время должно быть в формате UTC");
            }
            int id = (int) ((TimeConverter.SystemToLocalHqEx(time) - TimeConverter.SystemToLocalHqEx(Owner.TimeSlice.Date)).TotalSeconds/Step);
            // An index outside 0 to PointCount-1 throws, which keeps calls inside the slice's day.
            if (id < 0 || id >= this.PointCount)
            {
                
                throw new ModesCommonExeption("Время значения выходит за интервал запрошенного временного среза");
            }
            return id;
        }

        public object GetValue(DateTime time)
        {
            int id = this.GetTimeIndex(time);
            return this.GetValue(id);
        }


        public bool OnlySo
        {
            get
            {
                return ((VarParamDefinition)ParamDef).OnlySO;
            }
        }


        public bool IsOuParam
        {
            get
            {
                return ((IVarParamDefinition)ParamDef).IsOuParam;
            }
        }


        public bool IsRsvParam
        {
            get
            {
                return ((IVarParamDefinition)ParamDef).IsRsvParam;
            }
        }

        public bool IsVsvgoParam
        {
            get
            {
                return ((IVarParamDefinition)ParamDef).IsVsvgoParam;
            }
        }

        public bool DontEditInUI
        {
            get
            {
                return ((VarParamDefinition)ParamDef).DontEditInUI;
            }
        }

        /// <summary>
        /// Index-based accessors that subclasses implement over their own value store. The DateTime
        /// overloads above route through these.
        /// </summary>
        public abstract void SetValue(int i, object value, bool isManual = false);
        public abstract object GetValue(int i);
        public abstract Type ClrType { get; }
        public abstract void ResetEditValuesToLayer(int offset, ValueSource valueSource);
        public abstract void ResetEditValues();
        public abstract void ResetManualFlag(int i);

        public abstract PointInfo GetPointInfo(int i, ValueSource? sourceFilter, int? layerFilter);

        public abstract PointInfo GetPointInfo(int i);

        public abstract bool IsManualyEdited(int i);
        public abstract string GetComment(int i);


        


        /// <summary>
        /// Метод определяет, было ли менялось i-тое значение с момента последней выгрузки
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public abstract bool IsModified(int i);


        public abstract object GetDefaultValue();

        public abstract void ClearEditValues();

        internal abstract void SetVarValue(object value, int valueIndex, int layer, ValueSource source, bool isManual, string comment);

        public abstract void UnloadData();

        public abstract bool HasChanges { get; }


        public abstract bool HasData(int layerOffset, ValueSource source);


        public abstract VarParam Clone();
    }
}
