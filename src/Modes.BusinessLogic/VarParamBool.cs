/*
 * Boolean time-series parameter with nullable points. Its points live in a VarValues<bool?> store
 * that must be loaded before any read or write. Writes convert the input to bool?, respect manual
 * edits through WriteValue, set a modification bit and notify the owning GenObject. Reset and
 * clear calls go to the store and then clear the modification bits.
 */
using System;


namespace Modes.BusinessLogic
{
    internal class VarParamBool : VarParam, IVarParamBool
    {
        /// <summary>
        /// Without values the parameter stays unloaded and most members throw until NewVarValues or
        /// SetVarValues runs. Given values are bound to this parameter, finished, and checked for a
        /// matching PointCount.
        /// </summary>
        internal VarParamBool(IVarParamDefinition param, bool? defaultValue, VarValues<bool?> values = null) : base(param)
        {
            this.DefaultValue = defaultValue;
            if (values != null)
            {
                values.Owner = this;
                values.FinishInitialization();
                this.SetVarValues(values);
            }
        }

        internal override void NewVarValues()
        {
            // Creates an empty store of PointCount points. SetVarValues already creates fresh,
            // all-false bits.
            this.SetVarValues(new VarValues<bool?>(this.PointCount));
            this._modifications.SetAll(false);
        }

        public override void UnloadData()
        {
            // Drops the points but keeps the modification bits. Later reads and writes throw until
            // values are set again.
            _internalValues = null; 
        }

        

        VarValues<bool?> _internalValues;

        /// <summary>
        /// Hides the base object-typed DefaultValue. The constructor and GetDefaultValue use this
        /// bool? one.
        /// </summary>
        public new bool? DefaultValue { get; protected internal set; }
        




        /// <summary>
        /// isManual is passed straight to the store for both reading and writing. The setter goes
        /// through SetValue, so its conversions and manual-edit rule apply.
        /// </summary>
        public bool? this[int i, bool isManual = false]
        {
            get
            {
                if (_internalValues == null)
                {
                    throw new ModesCommonExeption("Значения не загружены");
                }
                return _internalValues[i, isManual];
                
            }

            set
            {
                SetValue(i, value, isManual);
            }
        }

        /// <summary>
        /// When WriteValue refuses an automatic write over a manual edit, the call returns without
        /// storing anything.
        /// </summary>
        public override void SetValue(int i, object value, bool isManual)
        {
            if (_internalValues == null)
            {
                throw new ModesCommonExeption("Значения не загружены");
            }
            if (WriteValue(i, isManual))
            {
                bool? val;
                if (value != null)
                {
                    if (value is bool)
                    {
                        val = (bool) value;
                    }
                    else if (value is bool?)
                    {
                        val = (bool?) value;
                        
                    }
                    else if (value is int)
                    {
                        int v = (int)value;
                        // Only 1 and 0 map to true and false; any other integer such as 2 throws.
                        if ( v == 1)
                        {
                            val = true;
                        }
                        else if (v == 0)
                        {
                            val = false;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("value", string.Format("Недопустимое значение {0}", v));
                        }
                    }
                    else if (value is int?)
                    {
                        int v = ((int?)value).Value;
                        if (v == 1)
                        {
                            val = true;
                        }
                        else if (v == 0)
                        {
                            val = false;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("value", string.Format("Недопустимое значение {0}", v));
                        }
                    }
                    else if (value is string)
                    {
                        string val2 = (string)value;
                        // The text "True" and "False" match ignoring case, so "true" gives true.
                        // Otherwise only "1" or "0" are accepted.
                        if (string.Compare(val2, "True", true) == 0)
                        {
                            val = true;
                        }
                        else if (string.Compare(val2, "False", true) == 0)
                        {
                            val = false;
                        }
                        else
                        {
                            if (val2 == "1")
                            {
                                val = true;
                            }
                            else if (val2 == "0")
                            {
                                val = false;
                            }
                            else
                            {
                                throw new ArgumentOutOfRangeException("value", string.Format("Недопустимое значение {0}", val2));
                            }
                        }
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("value", string.Format("Недопустимый тип значения {0}", value.GetType().ToString()));
                    }
                }
                else
                {
                    val = null;
                }
                _internalValues[i, isManual] = val;
                // The point is marked modified before the owner is notified, so handlers see the
                // change in IsModified. Owner must be a GenObject or the cast throws.
                _modifications[i] = true;
                ((GenObject)Owner).OnParamChanged(this);
            }
        }


        internal void SetVarValues(VarValues<bool?> varValues)
        {
            // The store must hold exactly PointCount points. Replacing it also replaces the
            // modification bits with all false.
            if (!(varValues.PointCount == this.PointCount))
            {
                
                throw new ArgumentException("Свойства PointCount объектов должны совпадать");
            }
            this._internalValues = varValues;
            this._internalValues.Owner = this;
            this._modifications = new System.Collections.BitArray(_internalValues.PointCount);
        }


        public override object GetValue(int i)
        {
            // Reads the non-manual view, since the indexer defaults isManual to false.
            return this[i];
        }

        public override Type ClrType
        {
            get
            {
                return typeof(bool?);
            }
        }







        public override void ResetEditValuesToLayer(int offset, ValueSource valueSource)
        {
            if (_internalValues == null)
            {
                throw new ModesCommonExeption("Значения не загружены");
            }
            // Builds the layer key that identifies which layer and source the store resets to.
            Key key = new Key();
            key.Layer = offset;
            key.ValSource = valueSource;
            this._internalValues.ResetEditValuesToLayer(key);
            this.ResetModifications();
        }

        
public override void ResetEditValues()
        {
            if (_internalValues == null)
            {
                
                throw new ModesCommonExeption("Значения не загружены");
            }
            this._internalValues.ResetEditValues();
            this.ResetModifications();
        }

        public override PointInfo GetPointInfo(int i, ValueSource? sourceFilter, int? layerFilter)
        {
            if (_internalValues == null)
            {
                
                throw new ModesCommonExeption("Значения не загружены");
            }
            return this._internalValues.GetPointInfo(i, sourceFilter, layerFilter);
        }


        public override PointInfo GetPointInfo(int i)
        {
            if (_internalValues == null)
            {
                
                throw new ModesCommonExeption("Значения не загружены");
            }
            return this._internalValues.GetPointInfo(i, null, null);
        }


        /// <summary>
        /// Метод определяет, было ли менялось i-тое значение с момента последней выгрузки
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public override bool IsModified(int i)
        {
            return _modifications[i];
        }

        /// <summary>
        /// Scans the points in order and stops at the first modified one.
        /// </summary>
        public override bool HasChanges
        {
            get
            {
                for (int i = 0; i < this.PointCount; i++)
                {
                    if (this.IsModified(i))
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
            // Unlike the other members, this does nothing when values are unloaded instead of
            // throwing.
            if (_internalValues != null)
            {
                this._internalValues.ClearVarValues();
                this.ResetModifications();
            }
        }

        internal override void SetVarValue(object value, int valueIndex, int layer, ValueSource source, bool isManual, string comment)
        {
            if (_internalValues == null)
            {
                
                throw new ModesCommonExeption("Значения не загружены");
            }
            // The cast accepts only bool or null, so none of SetValue's conversions happen here.
            // The store is written directly, without modification bits or owner notification.
            this._internalValues.SetVarValue((bool?)value, valueIndex, layer, source, isManual, comment);
        }

        public override bool IsManualyEdited(int i)
        {
            if (_internalValues == null)
            {
                
                throw new ModesCommonExeption("Значения не загружены");
            }

            return this._internalValues.IsManualyEdited(i);
        }

        public override string GetComment(int i)
        {
            if (_internalValues == null)
            {
                
                throw new ModesCommonExeption("Значения не загружены");
            }
            return this._internalValues.GetComment(i);
        }

        public override void ResetManualFlag(int i)
        {
            if (_internalValues == null)
            {
                
                throw new ModesCommonExeption("Значения не загружены");
            }
            this._internalValues.ResetManualFlag(i);
        }



        public override bool HasData(int layerOffset, ValueSource source)
        {
            // Parameters hidden from UI editing report no data before the loaded state is even
            // checked.
            if (DontEditInUI)
            {
                return false;
            }
            else
            {
                if (_internalValues == null)
                    throw new ModesCommonExeption("Значения не загружены");
                return _internalValues.HasData(layerOffset, source);
            }
        }

        /// <summary>
        /// Deep-copies the store when it is loaded, and leaves the copy unloaded otherwise. The
        /// copy starts with fresh modification bits and no owner.
        /// </summary>
        public override VarParam Clone()
        {
            VarValues<bool?> cloneValues = null;
            if (_internalValues != null)
            {
                cloneValues = this._internalValues.Clone();
            }
            VarParamBool varCopy = new VarParamBool((IVarParamDefinition)this.ParamDef, this.DefaultValue, cloneValues);
            return varCopy;
        }
    }
}
