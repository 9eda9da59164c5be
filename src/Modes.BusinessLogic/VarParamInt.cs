/*
 * Holds per-point nullable int values of one parameter, wrapping a layered value store that has to
 * be loaded before most reads and writes. SetValue converts ints, nullable ints and strings, marks
 * the point in a modification bit set, stores the value and notifies the owning generic object.
 * The reset and clear methods drop those marks again. Stores come from the constructor, from
 * NewVarValues as an empty store, or through SetVarValue, and UnloadData releases them.
 */
using System;
using System.Collections;
using System.Globalization;
using DA = Modes.DataAccess;

namespace Modes.BusinessLogic
{
#pragma warning disable 660,661
    internal class VarParamInt : VarParam, IVarParamInt
#pragma warning restore 660,661
    {

        #region Конструкторы
        /// <summary>
        /// Null until values arrive. Most members throw ModesCommonExeption while it is null;
        /// ClearEditValues and Clone do not.
        /// </summary>
        private VarValues<Int32?> _internalValues;
        internal VarParamInt(IVarParamDefinition param, Int32? defaultValue, VarValues<Int32?> values = null)
            : base(param)
        {
            this.DefaultValue = defaultValue;
            // Ownership and FinishInitialization are applied to the supplied store before
            // SetVarValues checks its point count.
            if (values != null)
            {
                values.Owner = this;
                values.FinishInitialization();
                SetVarValues(values);
            }
        }
        #endregion

        internal override void NewVarValues()
        {
            SetVarValues(new VarValues<Int32?>(PointCount));
            // Leaves an empty store with every modification mark cleared.
            _modifications.SetAll(false);
        }

        public override void UnloadData()
        {
            // Only the store is dropped; the modification bit set is left as it was.
            _internalValues = null;
        }

        public Int32? DefaultValue { get; protected internal set; }
        public Int32? this[Int32 i, bool isManual = false]
        {
            get
            {
                if (_internalValues == null)
                    throw new ModesCommonExeption("Значения не загружены");
                // isManual is forwarded to the store on reads as well as writes.
                return _internalValues[i, isManual];
            }
            set
            {
                SetValue(i, value, isManual);
            }
        }

        public override void SetValue(int i, object value, bool isManual)
        {
            if (_internalValues == null) throw new ModesCommonExeption("Значения не загружены");
            // If WriteValue refuses, nothing is converted, marked or announced.
            if (!WriteValue(i, isManual))
                return;

            Int32? v;
            if (value != null)
            {
                if (value is Int32)
                {
                    v = (int) value;
                }
                else if (value is Int32?)
                {
                    v = (Int32?) value;
                }
                else if (value is string)
                {
                    var s = (string) value;
                    // Invariant culture integer parse: '42' and '-7' work. '4.2' throws
                    // FormatException and '3000000000' throws OverflowException, both before the
                    // point is marked.
                    v = Int32.Parse(s, CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new ArgumentOutOfRangeException("value",
                        $"Недопустимый тип значения {value.GetType().ToString()}");
                }
            } else v = null;

            // Mark, store, then notify, so OnParamChanged runs with the new value and its mark in
            // place. A null input is stored as null.
            _modifications[i] = true;
            _internalValues[i, isManual] = v;

            ((GenObject)Owner).OnParamChanged(this);

        }

        internal void SetVarValues(VarValues<Int32?> varValues)
        {
            // A store of another size is rejected, for example 1440 points where this parameter
            // has 24. The new bit set starts all false.
            if (varValues.PointCount != PointCount)
                throw new ArgumentException("Свойства PointCount объектов должны совпадать");

            _internalValues = varValues;
            _internalValues.Owner = this;
            _modifications = new BitArray(_internalValues.PointCount);
        }

        public override object GetValue(int i)
        {
            return this[i, false];
        }

        public override Type ClrType
        {
            get { return typeof (Int32?); }
        }


        public override void ResetEditValuesToLayer(int offset, ValueSource valueSource)
        {
            if (_internalValues == null)
                throw new ModesCommonExeption("Значения не загружены");
            var key = new Key { Layer = offset, ValSource = valueSource };
            _internalValues.ResetEditValuesToLayer(key);
            ResetModifications();
        }

        public override void ResetEditValues()
        {
            if (_internalValues == null)
                throw new ModesCommonExeption("Значения не загружены");
            _internalValues.ResetEditValues();
            ResetModifications();
        }


        public override PointInfo GetPointInfo(int i, ValueSource? sourceFilter, int? layerFilter)
        {
            if (_internalValues == null) throw new ModesCommonExeption("Значения не загружены");
            return _internalValues.GetPointInfo(i, sourceFilter, layerFilter);
        }

        public override PointInfo GetPointInfo(int i)
        {
            if (_internalValues == null) throw new ModesCommonExeption("Значения не загружены");
            return _internalValues.GetPointInfo(i, null, null);
        }

        public override bool IsModified(int i)
        {
            return _modifications[i];
        }

        public override bool HasChanges
        {
            get
            {
                // Returns at the first modified point; otherwise it walks all PointCount bits.
                for (int i = 0; i < PointCount; i++)
                {
                    if (IsModified(i))
                        return true;
                }
                return false;
            }
        }

        public override object GetDefaultValue()
        {
            return DefaultValue;
        }

        public override void ClearEditValues()
        {
            // Does nothing when no values are loaded instead of throwing.
            if (_internalValues != null)
            {
                _internalValues.ClearVarValues();
                ResetModifications();
            }
        }

        internal override void SetVarValue(object value, int valueIndex, int layer, ValueSource source, bool isManual,
            String comment)
        {
            if (_internalValues == null) throw new ModesCommonExeption("Значения не загружены");
            // Direct unboxing: only a boxed int or null works. A boxed double or a string throws
            // InvalidCastException, whereas SetValue would accept a string.
            _internalValues.SetVarValue((Int32?) value, valueIndex, layer, source, isManual, comment);
        }

        public override bool IsManualyEdited(int i)
        {
            if (_internalValues == null) throw new ModesCommonExeption("Значения не загружены");
            return _internalValues.IsManualyEdited(i);
        }

        public override string GetComment(int i)
        {
            if (_internalValues == null) throw new ModesCommonExeption("Значения не загружены");
            return _internalValues.GetComment(i);
        }

        public override void ResetManualFlag(int i)
        {
            if (_internalValues == null)
                throw new ModesCommonExeption("Значения не загружены");
            _internalValues.ResetManualFlag(i);
        }

        public override bool HasData(int layerOffset, ValueSource source)
        {
            // Checked ahead of the loaded test, so these parameters answer false without throwing
            // even when unloaded.
            if (DontEditInUI)
                return false;
            if (_internalValues == null) throw new ModesCommonExeption("Значения не загружены");
            return _internalValues.HasData(layerOffset, source);
        }

        public override VarParam Clone()
        {
            VarValues<Int32?> newValues = null;
            // The store is cloned only if loaded, and the new parameter takes ownership of the
            // copy; otherwise the clone starts unloaded.
            if (_internalValues != null) {
                newValues = _internalValues.Clone();
            }

            return new VarParamInt((IVarParamDefinition)ParamDef, DefaultValue, newValues);
        }
    }
}
