/*
 * Typed DataSet with one table, ViewRules, keyed by object type, parameter id and const flag, plus
 * an untyped values column. The constructor adds the table and the ViewRules property finds it
 * again by the name "ViewRules", so both names must stay equal. The nested table overrides
 * CreateInstance, NewRowFromBuilder and GetRowType so that copied tables and new rows come back as
 * the typed classes the casts expect.
 */
using System;
using System.Data;

namespace Renteza.Modes.Component.NSI.Private
{
    /// <summary>
    /// Правила отображения характеристик НСИ: для типа объекта, характеристики и признака
    /// постоянной характеристики - список правил (IList&lt;ViewParamRule&gt;) в столбце values
    /// </summary>
    [Serializable]
    public partial class ViewParamRules : DataSet
    {
        public ViewParamRules()
        {
            DataSetName = "ViewParamRules";
            Tables.Add(new ViewRulesDataTable());
        }

        public ViewRulesDataTable ViewRules
        {
            get { return (ViewRulesDataTable)Tables["ViewRules"]; }
        }

        public class ViewRulesDataTable : TypedTableBase<ViewRulesRow>
        {
            public ViewRulesDataTable()
            {
                TableName = "ViewRules";
                DataColumn idObjType = Columns.Add("idObjType", typeof(int));
                DataColumn idParam = Columns.Add("idParam", typeof(int));
                DataColumn isConst = Columns.Add("isConst", typeof(bool));
                Columns.Add("values", typeof(object));
                // The composite key makes Rows.Find work, and adding a second row with the same
                // three values throws a ConstraintException.
                PrimaryKey = new[] { idObjType, idParam, isConst };
            }

            public ViewRulesRow this[int index]
            {
                get { return (ViewRulesRow)Rows[index]; }
            }

            public ViewRulesRow NewViewRulesRow()
            {
                // NewRow goes through NewRowFromBuilder below, which is why this cast succeeds;
                // the row stays detached until AddViewRulesRow.
                return (ViewRulesRow)NewRow();
            }

            public void AddViewRulesRow(ViewRulesRow row)
            {
                Rows.Add(row);
            }

            public ViewRulesRow FindByidObjTypeidParamisConst(int idObjType, int idParam, bool isConst)
            {
                // Key values go in primary key column order: object type, parameter, const flag.
                // Returns null when no row matches.
                return (ViewRulesRow)Rows.Find(new object[] { idObjType, idParam, isConst });
            }

            protected override DataTable CreateInstance()
            {
                return new ViewRulesDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ViewRulesRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ViewRulesRow);
            }
        }

        public class ViewRulesRow : DataRow
        {
            internal ViewRulesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int idObjType { get { return (int)this["idObjType"]; } set { this["idObjType"] = value; } }
            public int idParam { get { return (int)this["idParam"]; } set { this["idParam"] = value; } }
            public bool isConst { get { return (bool)this["isConst"]; } set { this["isConst"] = value; } }
            /// <summary>
            /// Only values may hold DBNull, which reads here as null; the key columns are non-null
            /// because of the primary key, so their casts have no such check.
            /// </summary>
            public object values { get { return IsNull("values") ? null : this["values"]; } set { this["values"] = value; } }
        }
    }
}
