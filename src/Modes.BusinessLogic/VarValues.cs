/*
 * Keeps a string-or-other typed value for each of a fixed number of points in two forms: a value
 * history per point, keyed by Key (layer and source), and an editable layer holding the current
 * value, manual flag and comment of each point. SetVarValue fills the history. ResetEditValues and
 * ResetEditValuesToLayer pick one key and copy the matching history entries into the edit layer,
 * and the indexer reads and writes that layer. GetPointInfo reads the history directly. The point
 * count is fixed at construction and taken from the edit array length.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace Modes.BusinessLogic
{
    internal class VarValues<T>
    {
        /// <summary>
        /// The edit layer: the current value of each point, as read and written by the indexer.
        /// </summary>
        internal T[] _layerForEdit;
        /// <summary>
        /// The manual flag for each point of the edit layer.
        /// </summary>
        internal BitArray _layerForEditIsManual;
        internal string[] _layerForEditComments;
        /// <summary>
        /// One SortedList per point. Entries are ordered by Key's own ordering, and each key
        /// appears at most once per point.
        /// </summary>
        internal List<SortedList<Key, InnerValue>> _values;

        /// <summary>
        /// A history entry: the value together with its manual flag and comment.
        /// </summary>
        internal struct InnerValue
        {
            public T Value { get; set; }
            public bool IsManual { get; set; }

            public string Comment { get; set; }

            public override string ToString()
            {
                string strManual = null;
                if( IsManual )
                    strManual = " : manual";
                return string.Format( "{0}{1}", Value, strManual );
            }

            /// <summary>
            /// Copies the fields into a new struct. Reference-typed values are shared, not
            /// duplicated.
            /// </summary>
            public InnerValue Clone()
            {
                return new InnerValue { Comment = this.Comment, IsManual = this.IsManual, 
                Value = this.Value};
            }
        }


        /// <summary>
        /// Empties both the edit layer and the whole history of every point; the store stays the
        /// same size.
        /// </summary>
        public void ClearVarValues()
        {
            for ( int i = 0; i < PointCount; i++ )
            {
                _layerForEdit[i] = default( T );
                _layerForEditComments[i] = null;
                _values[i].Clear();
            }

            _layerForEditIsManual.SetAll( false );
        }

        /// <summary>
        /// Builds an empty history list for each point; the edit arrays are sized to match, so
        /// PointCount equals pointCount.
        /// </summary>
        internal VarValues( int pointCount )
        {
            List<SortedList<Key, InnerValue>> lst = new List<SortedList<Key, InnerValue>>( pointCount );
            for ( int i = 0; i < pointCount; i++ )
            {
                lst.Add( new SortedList<Key, InnerValue>() );
            }

            _values = lst;

            //redactor
            _layerForEditIsManual = new BitArray( pointCount );
            _layerForEditComments = new string[ pointCount ];

            _layerForEdit = new T[ _values.Count ];
            _layerForEditComments = new string[ _values.Count ];
            for (int i = 0; i < _values.Count; i++)
                _layerForEdit[ i ] = default( T );
        }

        internal VarValues(VarValues<T> varValues)
        {
            List<SortedList<Key, InnerValue>> lst = new List<SortedList<Key, InnerValue>>( varValues.PointCount );

            for ( int i = 0; i < varValues.PointCount; i++ )
            {
                SortedList<Key, InnerValue> v = new SortedList<Key, InnerValue>();
                // Each history entry is re-added to a new list, so later changes to either copy do
                // not affect the other list.
                foreach ( KeyValuePair<Key, InnerValue> pair in varValues._values[i] )
                    v.Add( pair.Key, pair.Value.Clone() );
                lst.Add( v );
            }
            _values = lst;

            //redactor
            _layerForEditComments = new string[ varValues._layerForEditComments.Length ];
            _layerForEdit = new T[ varValues._layerForEdit.Length ];

            // The BitArray copy constructor duplicates the flags, and Array.Copy duplicates the
            // edit values and comments.
            _layerForEditIsManual = new BitArray( varValues._layerForEditIsManual );
            Array.Copy( varValues._layerForEditComments, _layerForEditComments, varValues._layerForEditComments.Length );
            Array.Copy( varValues._layerForEdit, _layerForEdit, varValues._layerForEdit.Length );
        }

        public void FinishInitialization()
        {
            if ( _values != null )
            {
                _values.TrimExcess();
                foreach ( var v in _values )
                    v.TrimExcess();
            }
        }

        /// <summary>
        /// Taken from the edit array length, which the constructors size to match the history list
        /// count.
        /// </summary>
        public int PointCount
        {
            get
            {
                return _layerForEdit.Length;
            }
        }

        public void ResetManualFlag( int i )
        {
            _layerForEditIsManual.Set( i, false );
            _layerForEdit[ i ] = _layerForEdit[ i ];
        }

        /// <summary>
        /// The getter ignores isManual. The setter records isManual as that point's manual flag, so
        /// a plain write clears an earlier manual mark.
        /// </summary>
        public T this[ int i, bool isManual = false ]
        {
            get
            {
                return _layerForEdit[ i ];
            }
            set
            {
                _layerForEditIsManual[ i ] = isManual;
                _layerForEdit[i] = value;
            }
        }

        /// <summary>
        /// Владелец этого параметра.
        /// </summary>
        public IVarParam Owner
        {
            get;
            protected internal set;
        }

        /// <summary>
        /// Метод предновначени длся редактирования переменных внутреннего состояния, не
        /// для использования пользователем. Перед использованием необоходимо вызывать FinishInitialization
        /// </summary>
        /// <param name="value"></param>
        /// <param name="valueIndex"></param>
        /// <param name="layer"></param>
        /// <param name="source"></param>
        public void SetVarValue( T value, int valueIndex, int layer, ValueSource source, bool isManual, string comment )
        {
            // Only the history changes here; the edit layer stays as it is until a reset copies
            // history into it.
            Key key = new Key();
            key.ValSource = source;
            key.Layer = layer;

            InnerValue oldValue;
            InnerValue newValue = new InnerValue()
            { IsManual = isManual, Value = value, Comment = comment };
            // Overwrites an existing entry with the same key, or adds a new one, so one key never
            // has two entries for a point.
            if ( _values[valueIndex].TryGetValue( key, out oldValue ) )
            {
                _values[ valueIndex ][ key ] = newValue;
            }
            else
                _values[ valueIndex ].Add( key, newValue );
        }

        /// <summary>
        /// Picks a key from point 0's history for the requested one and rebuilds the edit layer
        /// from it; when no key is picked, the edit layer is cleared.
        /// </summary>
        public void ResetEditValuesToLayer( Key key )
        {
            Key? foundkey = null;
            FindKey( ref key, ref foundkey );
            ResetValues( foundkey );
        }

        private void FindKey( ref Key key, ref Key? foundkey )
        {
            // For parameters hidden from UI editing, the requested key is ignored and point 0's
            // first stored key is used.
            if ( Owner.DontEditInUI )
            {
                if ( ( _values[0].Keys.Count ) > 0 )
                {
                    foundkey = _values[ 0 ].Keys[ 0 ];
                }
            }
            else
            {                          
                if ( _values.Count > 0 )
                {
                    if ( _values[ 0 ].Keys.Count > 0 )
                    {
                        Key valueKey = key;
                        int tempIndex = _values[ 0 ].Keys.Count - 1;

                        List<Key> keys = _values[ 0 ].Keys.ToList();

                        int? foundIndex = null;                       
                        // Walks point 0's keys from last to first and stops at the first key
                        // greater than the requested one. For keys k0 > key, k1 ≤ key, k2 ≤ key
                        // the walk keeps index 2, then 1, stops at k0 and picks k1; if the last
                        // key is already greater, nothing is picked.
                        for ( int i = tempIndex; i >= 0; i-- )
                        {
                            if ( keys[ i ] > valueKey )
                                break;
                            else
                                foundIndex = i;
                        }
                        if ( foundIndex != null )
                        {
                            foundkey = keys[ foundIndex.Value ];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at point 0 and needs an exact key match on both layer and source.
        /// </summary>
        public bool HasData( int layerOffset, ValueSource source )
        {
            if ( this.GetPointInfo( 0, source, layerOffset ).IsRealPoint )
                return true;
            else
                return false;
        }

        /// <summary>
        /// Находит последнюю запись из истории, которая соответствует Key.
        /// найдем по ключам индекс. в некоторых ключах есть значения, но ниже предполагаемой даты. 
        /// далее берем наибольшую из подходящих дат 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="foundkey"></param>
        private void FindKeyKISU( Key key, ref Key? foundkey )
        {
            if ( _values.Count > 0 )
            {
                Key?[] keys = new Key?[ _values.Count ];
                for ( int i = 0; i < _values.Count; i++ )
                {
                    if ( _values[ i ].Keys.Count > 0 )
                    {
                        Key valueKey = key;
                        int tempIndex = _values[ i ].Keys.Count - 1;

                        List<Key> list = _values[ i ].Keys.ToList();

                        int? foundIndex = null;
                        for ( int j = tempIndex; j >= 0; j-- )
                        {
                            if ( list[ j ] > valueKey )
                                continue;
                            else
                                foundIndex = j;
                        }
                        if ( foundIndex != null )
                        {
                            keys[ i ] = list[ foundIndex.Value ];
                        }
                    }
                }
                // если key нашли значит он первый в списке keys
                var temp = keys.FirstOrDefault( n => n != null && n.Value.Layer == key.Layer && n.Value.ValSource == key.ValSource );
                if ( temp != null )
                {
                    foundkey = temp;
                }
                else
                {
                    {
                        // если нет значит берем max тк даты отличаются
                        Key?[] array = keys.Where( n => n != null ).ToArray();

                        if ( array.Length > 0 )
                            foundkey = array.Max();
                    }
                }
            }
        }

        /// <summary>
        /// With a key, each point takes its history entry under that key. A point without one
        /// copies the previous point's value and manual flag, with a null comment, so a key stored
        /// only at point 0 fills every point.
        /// </summary>
        private void ResetValues( Key? foundkey )
        {
            if ( foundkey != null )
            {
                for ( int i = 0; i < PointCount; i++ )
                {
                    InnerValue tmpValue;
                    if ( _values[ i ].TryGetValue( foundkey.Value, out tmpValue ) )
                    {
                        _layerForEditIsManual[ i ] = tmpValue.IsManual;
                        _layerForEdit[ i ] = tmpValue.Value;
                        _layerForEditComments[ i ] = tmpValue.Comment;
                    }
                    else
                    {
                        // Point 0 has no previous point, so a missing entry there falls back to
                        // default(T), not manual.
                        if ( i > 0 )
                        {
                            _layerForEditIsManual[ i ] = _layerForEditIsManual[ i - 1 ];
                            _layerForEdit[ i ] = _layerForEdit[ i - 1 ];
                            _layerForEditComments[ i ] = null;
                        }
                        else
                        {
                            _layerForEditIsManual.Set( i, false );
                            _layerForEdit[ i ] = default( T );
                            _layerForEditComments[ i ] = null;
                        }
                    }
                }
            }
            else
            {
                // No key found: every point is reset to default(T), not manual and without a
                // comment.
                _layerForEditIsManual.SetAll( false );
                for ( int i = 0; i < PointCount; i++ )
                {
                    _layerForEdit[ i ] = default( T );
                    _layerForEditComments[ i ] = null;
                }
            }
        }

        public void ResetEditValues()
        {
            // Uses the first key in point 0's sorted history; when point 0 has no history the edit
            // layer is left unchanged.
            if ( _values[ 0 ].Count > 0 )
            {
                Key? foundkey = _values[ 0 ].ElementAt( 0 ).Key;
                ResetValues( foundkey );
            }
        }

        /// <summary>
        /// With no filters the first entry of point i's sorted history is returned; with both
        /// filters an exact key lookup is done. Supplying only one filter throws
        /// NotSupportedException.
        /// </summary>
        public PointInfo GetPointInfo( int i, ValueSource? sourceFilter, int? layerFilter )
        {
            // When nothing matches, this freshly created PointInfo is returned without any of its
            // fields set here.
            PointInfo pnt = new PointInfo();

            if ( layerFilter == null && sourceFilter == null )
            {
                if ( _values[ i ].Count > 0 )
                {
                    KeyValuePair<Key, InnerValue> pair =
                        _values[ i ].ElementAt( 0 );
                    pnt.IsRealPoint = true;
                    pnt.LayerOffset = pair.Key.Layer;
                    pnt.PointSource = pair.Key.ValSource;
                    pnt.Value = pair.Value.Value;
                    pnt.IsManual = pair.Value.IsManual;
                }
            }
            else if ( layerFilter != null && sourceFilter != null )
            {
                if ( _values[ i ].Count > 0 )
                {
                    Key key = new Key() { Layer = layerFilter.Value, ValSource = sourceFilter.Value };
                    InnerValue value;

                    if ( _values[ i ].TryGetValue( key, out value ) )
                    {
                        pnt.IsRealPoint = true;
                        pnt.LayerOffset = key.Layer;
                        pnt.PointSource = key.ValSource;
                        pnt.Value = value.Value;
                        pnt.IsManual = value.IsManual;
                    }
                }
            }
            else
                throw new NotSupportedException( "Значение фильтры должны быть установлены одновременно" );
            return pnt;

        }

        public bool IsManualyEdited( int i )
        {
            // Reads the edit layer's flag, not the manual flag of any history entry.
            return _layerForEditIsManual[ i ];
        }

        public string GetComment( int i )
        {
            return _layerForEditComments[ i ];
        }

        public VarValues<T> Clone()
        {
            return new VarValues<T>( this );
        }
    }
}
