using System;
using System.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Типизированный набор настроек: слои планирования (MODES_Layers), абоненты макетов (MODES_MaketAbonents)
    /// </summary>
    [Serializable]
    public partial class OptionsDataSet : DataSet
    {
        public OptionsDataSet()
        {
            DataSetName = "OptionsDataSet";
            Tables.Add(new MODES_LayersDataTable());
            Tables.Add(new MODES_MaketAbonentsDataTable());
        }

        public MODES_LayersDataTable MODES_Layers
        {
            get { return (MODES_LayersDataTable)Tables["MODES_Layers"]; }
        }

        public MODES_MaketAbonentsDataTable MODES_MaketAbonents
        {
            get { return (MODES_MaketAbonentsDataTable)Tables["MODES_MaketAbonents"]; }
        }

        public class MODES_LayersDataTable : TypedTableBase<MODES_LayersRow>
        {
            public MODES_LayersDataTable()
            {
                TableName = "MODES_Layers";
                DataColumn id = Columns.Add("id", typeof(int));
                Columns.Add("idTask", typeof(int));
                Columns.Add("name", typeof(string));
                Columns.Add("localOffSet", typeof(int));
                Columns.Add("offset", typeof(int));
                Columns.Add("idArea", typeof(int));
                Columns.Add("idTreeKind", typeof(int));
                Columns.Add("day", typeof(int));
                Columns.Add("period", typeof(int));
                PrimaryKey = new[] { id };
            }

            public MODES_LayersRow this[int index]
            {
                get { return (MODES_LayersRow)Rows[index]; }
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_LayersDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_LayersRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_LayersRow);
            }
        }

        public class MODES_LayersRow : DataRow
        {
            internal MODES_LayersRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idTask { get { return (int)this["idTask"]; } set { this["idTask"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public int localOffSet { get { return (int)this["localOffSet"]; } set { this["localOffSet"] = value; } }
            public int offset { get { return (int)this["offset"]; } set { this["offset"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public int idTreeKind { get { return (int)this["idTreeKind"]; } set { this["idTreeKind"] = value; } }
            public int day { get { return (int)this["day"]; } set { this["day"] = value; } }
            public int period { get { return (int)this["period"]; } set { this["period"] = value; } }

            public bool IsdayNull() { return IsNull("day"); }
            public bool IsperiodNull() { return IsNull("period"); }
        }

        public class MODES_MaketAbonentsDataTable : TypedTableBase<MODES_MaketAbonentsRow>
        {
            public MODES_MaketAbonentsDataTable()
            {
                TableName = "MODES_MaketAbonents";
                Columns.Add("idGate", typeof(int));
                Columns.Add("date", typeof(DateTime));
                Columns.Add("name", typeof(string));
            }

            protected override DataTable CreateInstance()
            {
                return new MODES_MaketAbonentsDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MODES_MaketAbonentsRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MODES_MaketAbonentsRow);
            }
        }

        public class MODES_MaketAbonentsRow : DataRow
        {
            internal MODES_MaketAbonentsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int idGate { get { return (int)this["idGate"]; } set { this["idGate"] = value; } }
            public DateTime date { get { return (DateTime)this["date"]; } set { this["date"] = value; } }
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
        }
    }
}
