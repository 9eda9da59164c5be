/*
 * Holds two value types. InfoMaket is a snapshot of a maket's stored information: its two
 * constructors fill every property and differ only in whether a network object is attached, and
 * because all setters are private the values never change afterwards. Key pairs a layer with a
 * value source. Its CompareTo sorts higher layers first, then within a layer puts the Current
 * source after the others, then orders by the enum's integer value. Its equality and relational
 * operators are all built on Equals and CompareTo.
 */
using System;


namespace Modes.BusinessLogic
{
    /// <summary>
    /// Класс, представляющий информацию о макете, хранимую в БД.
    /// </summary> 
    public class InfoMaket : IInfoMaket
    {
        /// <summary>
        /// конструктор класса, без указания объекта.
        /// </summary>
        /// <param name="mrid">макетный Id-объект</param>
        /// <param name="dtReceived">время получения макета</param>
        /// <param name="dtTarget">целевое время</param>
        /// <param name="id_Task">Id-задачи</param>
        /// <param name="parentObject">Id-локального объекта</param>
        /// <param name="state">состояние макета</param>
        /// <param name="area">участок</param>
        /// <param name="stPosted">состояние макета</param>
        /// <param name="stProceed">состояние макета</param>
        public InfoMaket(Guid mrid, DateTime? dtReceived, DateTime dtTarget, int id_Task, String parentObject, Int32 state, Int32 area, StatePosted stPosted, StateProceed stProceed, Guid? mridSourceMaket, DateTime? dtSent, int? idInnerStation)
        {
            Mrid = mrid;
            DtReceived = dtReceived;
            DtTarget = dtTarget;
            Id_Task = id_Task;
            ParentObject = parentObject;
            // Set explicitly to null, so records built by this constructor carry only the
            // ParentObject identifier, not a loaded object.
            GenObject = null;
            State = state;
            Area = area;
            StPosted = stPosted;
            StProceed = stProceed;
            MridSourceMaket = mridSourceMaket;
            DtSent = dtSent;
            IdInnerStation = idInnerStation;
        }

        /// <summary>
        /// конструктор класса, с указанием объекта.
        /// </summary>
        /// <param name="mrid">макетный Id-объект</param>
        /// <param name="dtReceived">время получения макета</param>
        /// <param name="dtTarget">целевое время</param>
        /// <param name="id_Task">Id-задачи</param>
        /// <param name="parentObject">Id-локального объекта</param>
        /// <param name="state">состояние макета</param>
        /// <param name="area">участок</param>
        /// <param name="stPosted">состояние макета</param>
        /// <param name="stProceed">состояние макета</param>
        public InfoMaket(Guid mrid, DateTime? dtReceived, DateTime dtTarget, int id_Task, String parentObject, IGenObject genObject, Int32 state, Int32 area, StatePosted stPosted, StateProceed stProceed, Guid? mridSourceMaket, DateTime? dtSent, int? idInnerStation)
        {
            Mrid = mrid;
            DtReceived = dtReceived;
            DtTarget = dtTarget;
            Id_Task = id_Task;
            ParentObject = parentObject;
            // genObject is stored as given, null included, so a record from this constructor can
            // still have no GenObject.
            this.GenObject = genObject;
            State = state;
            Area = area;
            StPosted = stPosted;
            StProceed = stProceed;
            MridSourceMaket  = mridSourceMaket;
            DtSent = dtSent;
            IdInnerStation = idInnerStation;
        }

        #region Реализация интерфейса IInfoMaket
        
        private Guid _mrid;
        /// <summary>
        /// макетный Id-объект
        /// </summary>
        public Guid Mrid
        {
            get { return _mrid; }
            // The setters are private and are called only from the constructors, so each property
            // keeps its constructor value for the lifetime of the object.
            private set { _mrid = value; }
        }

        private DateTime? _dtReceived;
        /// <summary>
        /// время получения макета
        /// </summary>
        public System.Nullable<DateTime> DtReceived
        {
            get { return _dtReceived; }
            private set { _dtReceived = value; }
        }

        private System.DateTime _dtTarget;
        /// <summary>
        /// целевое время
        /// </summary>
        public System.DateTime DtTarget
        {
            get { return _dtTarget; }
            private set { _dtTarget = value; }
        }

        private Int32 _idTask;
        /// <summary>
        /// Id-задачи
        /// </summary>
        public Int32 Id_Task
        {
            get { return _idTask; }
            private set { _idTask = value; }
        }

        private string _parentObject;
        /// <summary>
        /// Id-локального объекта
        /// </summary>
        public String ParentObject
        {
            get { return _parentObject; }
            private set { _parentObject = value; }
        }

        private IGenObject _genObject;
        /// <summary>
        /// сетевой объект
        /// </summary>
        public IGenObject GenObject
        {
            get { return _genObject; }
            private set { _genObject = value; }
        }

        private Int32 _state;
        /// <summary>
        /// состояние макета
        /// </summary>
        public Int32 State
        {
            get { return _state; }
            private set { _state = value; }
        }

        private StatePosted _stPosted;
        /// <summary>
        /// состояние макета
        /// </summary>
        public StatePosted StPosted
        {
            get { return _stPosted; }
            private set { _stPosted = value; }
        }

        private StateProceed _stProceed;
        /// <summary>
        /// состояние макета
        /// </summary>
        public StateProceed StProceed
        {
            get { return _stProceed; }
            private set { _stProceed = value; }
        }

        private Int32 _area;
        /// <summary>
        /// Участок
        /// </summary>
        public Int32 Area
        {
            get { return _area; }
            private set { _area = value; }
        }

        private Guid? _mridSourceMaket;
        /// <summary>
        /// Макет-источник
        /// </summary>
        public Guid? MridSourceMaket
        {
            get { return _mridSourceMaket; }
            private set { _mridSourceMaket = value; }
        }

        private DateTime? _dtSent;
        /// <summary>
        /// Дата отправления
        /// </summary>
        public System.Nullable<DateTime> DtSent
        {
            get { return _dtSent; }
            private set { _dtSent = value; }
        }

        private int? _idInnerStation;
        /// <summary>
        /// Id-внутренней-станции
        /// </summary>
        public int? IdInnerStation
        {
            get { return _idInnerStation; }
            private set { _idInnerStation = value; }
        }
        #endregion
    }
	#region "  enum Key  "
    /// <summary>
    /// Key - совокупность значений ключей кэша параметров (уровень, источник)
    /// </summary>
    public struct Key : IComparable<Key>
    {
        /// <summary>
        /// Both fields have public setters, but Key is a struct, so setting them on a copy leaves
        /// the original, and any copy already stored elsewhere, unchanged.
        /// </summary>
        private int _layer;
        /// <summary>
        /// Layer - это уровень параметра
        /// </summary>
		public int Layer
		{
            get { return _layer; }
            set { _layer = value; }
		}

        private ValueSource _valSource;
        /// <summary>
        /// ValueSource - это источник (от телемеханики - подтвержденный или неподтвержденный, балансовый, макетный, плановый, накопительный)
        /// </summary>
		public ValueSource ValSource
		{
            get { return _valSource; }
            set { _valSource = value; }
		}

        /// <summary>
        /// Returns 1 when this key has the lower layer, so an ascending sort places higher layers
        /// first. For example, layer 3 compared with layer 5 gives 1, which puts the layer-5 key
        /// earlier.
        /// </summary>
        public int CompareTo(Key other)
        {
            if (Layer < other.Layer) {
                return 1;
            }
            else if (Layer > other.Layer) {
                return -1;
            }
            else {
                // When the layers are equal and the sources differ, Current is ordered after every
                // other source, and two non-Current sources compare by their integer enum values
                // in ascending order.
                if (!(ValSource == other.ValSource)) {
                    if (ValSource == ValueSource.Current) {
                        return 1;
                    }
                    else if (other.ValSource == ValueSource.Current) {
                        return -1;
                    }
                    else {
                        return ((int)ValSource).CompareTo((int)other.ValSource);
                    }
                }
                else {
                    // Returns 0 only when both layer and source match. These are the only two
                    // fields, so this agrees with Equals.
                    return 0;
                }
            }
        }

        /// <summary>
        /// The hash comes from the concatenated decimal text of the layer and the source's integer
        /// value. Equal keys always give equal text, but different pairs can collide: layer 1 with
        /// a source value of 23 and layer 12 with a source value of 3 both produce "123".
        /// </summary>
        public override int GetHashCode()
        {
            string s = String.Format("{0}{1}", Layer, (int)ValSource);
            return s.GetHashCode();
        }

        /// <summary>
        /// Boxes b and relies on Equals, which compares layer and source field by field.
        /// </summary>
        public static bool operator ==(Key a, Key b)
        {
            if (a.Equals(b))
            {
                return true;
            }
            else {
                return false;
            }
        }

        public static bool operator !=(Key a, Key b)
        {
            if (!(a.Equals(b)))
            {
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// a &gt; b holds exactly when CompareTo is negative. That happens when a has the higher
        /// layer, or the same layer and a source that CompareTo orders first. The relational
        /// operators therefore treat higher layers as greater, while CompareTo sorts them first.
        /// </summary>
        public static bool operator >(Key a, Key b)
        {
            int k = a.CompareTo(b);
            if (!(k < 0)) {
                return false;
            }
            else {
                return true;
            }
        }

        /// <summary>
        /// &gt;= is the negation of &lt;, so it is true when CompareTo is zero or negative.
        /// </summary>
        public static bool operator >=(Key a, Key b)
        {
            int k = a.CompareTo(b);
            if (k > 0) {
                return false;
            }
            else {
                return true;
            }
        }

        /// <summary>
        /// a &lt; b holds exactly when CompareTo is positive. For layers 3 and 5, 3 &lt; 5 is true
        /// because CompareTo returns 1.
        /// </summary>
        public static bool operator <(Key a, Key b)
        {
            int k = a.CompareTo(b);
            if (!(k > 0)) {
                return false;
            }
            else {
                return true;
            }
        }

        /// <summary>
        /// &lt;= is the negation of &gt;, so it is true when CompareTo is zero or positive.
        /// </summary>
        public static bool operator <=(Key a, Key b)
        {
            int k = a.CompareTo(b);
            if (k < 0) {
                return false;
            }
            else {
                return true;
            }
        }

        /// <summary>
        /// Defers to ValueType.Equals, which compares the two private fields when obj is a boxed
        /// Key and returns false for any other object, including null.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }
    }
	#endregion
}
