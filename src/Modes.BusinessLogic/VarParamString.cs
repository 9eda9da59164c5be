/*
 * Wraps a VarValues<string> store as a string-typed parameter. It tracks which points the user
 * changed, in a BitArray kept alongside the store, and tells the owning object about every
 * accepted write. Most members pass straight through to the store, and they throw
 * ModesCommonExeption while no store is loaded. SetVarValues, or the constructor given values,
 * attaches a store and resets the change flags. UnloadData detaches it again.
 */
using System;
using System.Collections;

namespace Modes.BusinessLogic
{
    internal class VarParamString : VarParam, IVarParamString
    {
        /// <summary>
        /// The loaded store holds the per-point edit layer and value history; null means no data is
        /// loaded.
        /// </summary>
        VarValues<string> _internalValues;

        /// <summary>
        /// When values are given, the store is re-owned, trimmed and attached, so its PointCount
        /// must equal this parameter's PointCount or SetVarValues throws ArgumentException.
        /// </summary>
        internal VarParamString( IVarParamDefinition param, string defaultValue, VarValues<string> values = null )
            :base( param )
        {
            DefaultValue = defaultValue;

            // Without values the parameter starts unloaded; only ClearEditValues, HasData under
            // DontEditInUI, IsModified and HasChanges can then run without throwing.
            if ( values != null )
            {
                values.Owner = this;
                values.FinishInitialization();
                SetVarValues( values );
            }
        }


        /// <summary>
        /// Replaces any loaded data with an empty store of PointCount points, so every point starts
        /// at null with no history.
        /// </summary>
        internal override void NewVarValues()
        {
            SetVarValues( new VarValues<string>( PointCount ) );
            _modifications.SetAll( false );
        }


        /// <summary>
        /// Only the store is dropped; the modification flags are kept, so IsModified and HasChanges
        /// keep answering from the last loaded data.
        /// </summary>
        public override void UnloadData()
        {
            _internalValues = null;
        }


        /// <summary>
        /// Значение по умолчанию, присвоенное параметру в момент конфигурирования 
        /// </summary>
        public string DefaultValue { get; protected internal set; }


        /// <summary>
        /// The getter reads the edit layer; isManual has no effect on a read and matters only to
        /// the setter, which routes through SetValue.
        /// </summary>
        public string this[int i, bool isManual = false]
        {
            get
            {
                if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );

                string value = _internalValues[i, isManual];

                return value;
            }
            set
            {
                SetValue( i,value, isManual );
            }
        }

        public override void SetValue( int i, object value, bool isManual = false )
        {
            if ( _internalValues == null )
                throw new Modes.ModesCommonExeption( "Значения не загружены" );

            // A write is applied only when WriteValue allows it; otherwise the value, the
            // modification flag and the owner notification are all skipped without error.
            if ( WriteValue( i, isManual ) )
            {
                _modifications[i] = true;
                // Any object is stored by its ToString text, so an int 5 becomes "5"; null stays
                // null.
                _internalValues[i, isManual] = value == null ? null : value.ToString();
                ( ( GenObject )( object )Owner ).OnParamChanged( this );
            }
        }

        /// <summary>
        /// Attaching a store always creates a fresh all-false modification BitArray of the store's
        /// size, which discards earlier change tracking.
        /// </summary>
        internal void SetVarValues( VarValues<string> varValues )
        {
            if ( varValues.PointCount != this.PointCount )
                throw new ArgumentException( "Свойства PointCount объектов должны совпадать" );

            _internalValues = varValues;
            _internalValues.Owner = this;
            _modifications = new BitArray( _internalValues.PointCount );
        }

        /// <summary>
        /// Получить значение параметра с учетом пользовательских изменений (не записанных на сервер).
        /// </summary>
        /// <param name="i">Индекс</param>
        /// <returns></returns>
        public override object GetValue( int i )
        {
            // Reads the unsaved edit layer rather than the history, so a pending user edit is
            // returned before anything stored under a key.
            object value = this[i, false];
            return value;
        }

        public override Type ClrType
        {
            get { return typeof( string ); }
        }

        public override void ResetEditValuesToLayer( int offset, ValueSource valueSource )
        {
            if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );
            // The offset and source form the history key that the store searches for when it
            // rebuilds its edit layer.
            Key key = new Key();
            key.Layer = offset;
            key.ValSource = valueSource;
            _internalValues.ResetEditValuesToLayer( key );
            // Clearing the flags after the rebuild marks the reloaded values as unmodified.
            ResetModifications();
        }

        public override void ResetEditValues()
        {
            if ( _internalValues == null )
                throw new Modes.ModesCommonExeption( "Значения не загружены" );
            _internalValues.ResetEditValues();
            ResetModifications();
        }

        public override PointInfo GetPointInfo( int i, ValueSource? sourceFilter, int? layerFilter )
        {
            if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );
            return _internalValues.GetPointInfo( i, sourceFilter, layerFilter );
        }

        public override PointInfo GetPointInfo( int i )
        {
            if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );
            return _internalValues.GetPointInfo( i, null, null );
        }

        public override bool IsModified( int i )
        {
            // Indexes the BitArray directly, so an index outside 0..PointCount-1 throws
            // ArgumentOutOfRangeException.
            return _modifications[i];
        }

        public override bool HasChanges
        {
            get
            {
                // Scans the points in order and stops at the first modified one; zero points gives
                // false.
                for ( int i = 0; i < this.PointCount; i++ )
                    if ( IsModified( i ) )
                        return true;
                return false;
            }
        }

        public override object GetDefaultValue()
        {
            return DefaultValue;
        }

        public override void ClearEditValues()
        {
            // Unlike the other members, this one is a quiet no-op when nothing is loaded.
            if ( _internalValues != null )
            {
                _internalValues.ClearVarValues();
                ResetModifications();
            }
        }

        internal override void SetVarValue( object value, int valueIndex, int layer, ValueSource source, bool isManual, string comment )
        {
            if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );
            // The explicit cast accepts null but throws InvalidCastException for a non-string
            // value, and this path sets no modification flag and sends no notification.
            _internalValues.SetVarValue( ( string )value, valueIndex, layer, source, isManual, comment );
        }

        public override bool IsManualyEdited( int i )
        {
            if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );
            return _internalValues.IsManualyEdited( i );
        }

        public override string GetComment( int i )
        {
            if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );
            return _internalValues.GetComment( i );
        }


        public override void ResetManualFlag( int i )
        {
            if ( _internalValues == null )
                    throw new Modes.ModesCommonExeption( "Значения не загружены" );
            _internalValues.ResetManualFlag( i );
        }

        public override bool HasData( int layerOffset, ValueSource source )
        {
            // DontEditInUI is checked before the load check, so such parameters report false even
            // when unloaded.
            if ( DontEditInUI )
                return false;
            else if ( _internalValues == null )
                throw new Modes.ModesCommonExeption( "Значения не загружены" );
            else
                return _internalValues.HasData( layerOffset, source );
        }

        public override VarParam Clone()
        {
            VarValues<string> vv = null;
            if ( _internalValues != null )
                vv = _internalValues.Clone();
            // The history is deep-copied through VarValues.Clone. The constructor gives the copy a
            // new modification BitArray, so it starts with no changes and an unloaded source gives
            // an unloaded copy.
            VarParamString vp = new VarParamString( ( IVarParamDefinition )( object )this.ParamDef, this.DefaultValue, vv );
            return vp;
        }
    }
}
