/*
 * Holds a plan, its objects and their points in memory, and tracks whether the plan has to be
 * written back. Plan setters, AddObject, RemoveObject and point edits all lead into
 * PowerPlanMod.Change, which turns a Fine plan into Add. Objects reach their plan, and points
 * their object, through back-references set by AddObject and AddParam. Points are not removed from
 * their list; they are flagged Deleted and hidden from Params. ManagerGI sets State to Fine after
 * loading or saving, which the internal setter allows.
 */
using System.Collections.Generic;
using System.Linq;
using Modes.Common;

namespace Modes.DataAccess.GraphInitialization
{
    /// <summary>
    /// График разворота главного объекта MainObj ("inner"): тип, порядок, контроль состояния, анализируемая характеристика
    /// и её значения, объекты с точками характеристик. State - как в базе (INDB), изменён или новый (Add), удалён (Delete)
    /// </summary>
    public class PowerPlanMod
    {
        /// <summary>
        /// The list is owned by the plan and exposed read-only through Objects; only AddObject and
        /// RemoveObject change it.
        /// </summary>
        private readonly List<PowerPlanObjMod> objects = new List<PowerPlanObjMod>();
        private int order;
        private int type;
        private string comment;
        private int stateControlFrom;
        private int? stateControlTo;
        private string stateDescription;
        private int analyzeParam;
        private string analyzeParamValues;

        public PowerPlanMod(int mainObj, int order, int type, string comment, int stateControlFrom, int? stateControlTo, string stateDescription,
            int analyzeParam, string analyzeParamValues)
        {
            MainObj = mainObj;
            this.order = order;
            this.type = type;
            this.comment = comment;
            this.stateControlFrom = stateControlFrom;
            this.stateControlTo = stateControlTo;
            this.stateDescription = stateDescription;
            this.analyzeParam = analyzeParam;
            this.analyzeParamValues = analyzeParamValues;
            // A new plan starts in Add so that ManagerGI.SetData inserts it; ManagerGI.GetData
            // resets loaded plans to Fine afterwards.
            State = State.Add;
        }

        /// <summary>
        /// 0 means the plan is not stored yet, and SetData then inserts it and assigns the database
        /// id after commit.
        /// </summary>
        public int id { get; set; }
        public int MainObj { get; private set; }
        public State State { get; internal set; }
        /// <summary>
        /// The old value is compared before the assignment, so writing the same value keeps the
        /// state. Example: with Order 3 on a Fine plan, setting 3 leaves it Fine, while setting 4
        /// turns it into Add. The string and int? setters compare by value, and null against a
        /// number counts as a change.
        /// </summary>
        public int Order { get { return order; } set { Change(order != value); order = value; } }
        public int Type { get { return type; } set { Change(type != value); type = value; } }
        public string Comment { get { return comment; } set { Change(comment != value); comment = value; } }
        public int StateControlFrom { get { return stateControlFrom; } set { Change(stateControlFrom != value); stateControlFrom = value; } }
        public int? StateControlTo { get { return stateControlTo; } set { Change(stateControlTo != value); stateControlTo = value; } }
        public string StateDescription { get { return stateDescription; } set { Change(stateDescription != value); stateDescription = value; } }
        public int AnalyzeParam { get { return analyzeParam; } set { Change(analyzeParam != value); analyzeParam = value; } }
        public string AnalyzeParamValues { get { return analyzeParamValues; } set { Change(analyzeParamValues != value); analyzeParamValues = value; } }
        public IEnumerable<PowerPlanObjMod> Objects { get { return objects; } }

        /// <summary>
        /// Setting obj.Plan first lets later point edits on this object mark the plan changed.
        /// </summary>
        public void AddObject(PowerPlanObjMod obj)
        {
            obj.Plan = this;
            objects.Add(obj);
            Change(true);
        }

        /// <summary>
        /// Marks the plan changed even when obj was not in the list.
        /// </summary>
        public void RemoveObject(PowerPlanObjMod obj)
        {
            objects.Remove(obj);
            Change(true);
        }

        /// <summary>
        /// Delete survives later edits, because Change only moves Fine to Add.
        /// </summary>
        public void Delete()
        {
            State = State.Delete;
        }

        /// <summary>
        /// Change only moves Fine to Add, so a changed stored plan is also saved as Add, and its id
        /// &gt; 0 makes SetData update it rather than insert it.
        /// </summary>
        internal void Change(bool changed)
        {
            if (changed && State == State.Fine)
            {
                State = State.Add;
            }
        }
    }

    /// <summary>
    /// Объект графика разворота ("inner") и точки его характеристик
    /// </summary>
    public class PowerPlanObjMod
    {
        private readonly List<PowerPlanObjParamValueMod> values = new List<PowerPlanObjParamValueMod>();

        public PowerPlanObjMod(int idInner)
        {
            IdInner = idInner;
        }

        public int IdInner { get; private set; }
        internal PowerPlanMod Plan { get; set; }

        /// <summary>
        /// Точки характеристик, кроме удалённых
        /// </summary>
        public IEnumerable<PowerPlanObjParamValueMod> Params { get { return values.Where(n => !n.Deleted).ToList(); } }

        public void AddParam(PowerPlanObjParamValueMod value)
        {
            value.Obj = this;
            values.Add(value);
            Changed();
        }

        internal void Changed()
        {
            // An object not yet added to a plan has no Plan, so its changes are recorded nowhere.
            if (Plan != null)
            {
                Plan.Change(true);
            }
        }
    }

    /// <summary>
    /// Точка характеристики IdParam объекта графика разворота: время Time от начала разворота и значение
    /// </summary>
    public class PowerPlanObjParamValueMod
    {
        private double value;

        public PowerPlanObjParamValueMod(int time, double value, int idParam)
        {
            Time = time;
            this.value = value;
            IdParam = idParam;
        }

        public int IdParam { get; private set; }
        public int Time { get; private set; }
        internal PowerPlanObjMod Obj { get; set; }
        internal bool Deleted { get; private set; }

        public double Value
        {
            get { return value; }
            set
            {
                // The value is compared before the assignment, so the object and plan are notified
                // only on a real change and only when the point belongs to an object.
                if (this.value != value && Obj != null)
                {
                    Obj.Changed();
                }
                this.value = value;
            }
        }

        public void Delete()
        {
            // The point stays in the object's list but disappears from Params, so the next SetData
            // of the plan does not write it back.
            Deleted = true;
            if (Obj != null)
            {
                Obj.Changed();
            }
        }
    }
}
