/*
 * Builds in code a DataSet of six tables for business processes. These are process heads, their
 * stations, ordered stages, stage functions, stage participants, and process instances per station
 * and day. Each table class adds its columns in its constructor and overrides the row-factory
 * members so rows come out as its typed row class, whose properties read and write columns by
 * name. Five tables get a negative auto-increment id from AddId. Rows are linked only by integer
 * columns such as idPH and idPS holding another table's id, since no relations or keys are
 * declared.
 */
using System;
using System.Data;

namespace Modes.DataAccess.DataSets
{
    /// <summary>
    /// Типизированный набор бизнес-процессов: описания процессов (ProcessHead), их станции (ProcessStation),
    /// этапы (ProcessStage), функции (ProcessStageFunction) и участники (ProcessStageUser) этапов,
    /// экземпляры процессов по станциям и суткам (Process)
    /// </summary>
    [Serializable]
    public partial class BusinessProcessesDataSet : DataSet
    {
        /// <summary>
        /// Each table class sets its own TableName; the accessors below look tables up by those
        /// names, so a renamed table would make its accessor return null.
        /// </summary>
        public BusinessProcessesDataSet()
        {
            DataSetName = "BusinessProcessesDataSet";
            Tables.Add(new ProcessHeadDataTable());
            Tables.Add(new ProcessStationDataTable());
            Tables.Add(new ProcessStageDataTable());
            Tables.Add(new ProcessStageFunctionDataTable());
            Tables.Add(new ProcessStageUserDataTable());
            Tables.Add(new ProcessDataTable());
        }

        public ProcessHeadDataTable ProcessHead
        {
            // The cast holds because the table stored under this name was created as
            // ProcessHeadDataTable in the constructor.
            get { return (ProcessHeadDataTable)Tables["ProcessHead"]; }
        }

        public ProcessStationDataTable ProcessStation
        {
            get { return (ProcessStationDataTable)Tables["ProcessStation"]; }
        }

        public ProcessStageDataTable ProcessStage
        {
            get { return (ProcessStageDataTable)Tables["ProcessStage"]; }
        }

        public ProcessStageFunctionDataTable ProcessStageFunction
        {
            get { return (ProcessStageFunctionDataTable)Tables["ProcessStageFunction"]; }
        }

        public ProcessStageUserDataTable ProcessStageUser
        {
            get { return (ProcessStageUserDataTable)Tables["ProcessStageUser"]; }
        }

        public ProcessDataTable Process
        {
            get { return (ProcessDataTable)Tables["Process"]; }
        }

        /// <summary>
        /// Locally assigned ids count down from seed -1 with step -1, giving -1, -2, -3 and so on,
        /// so they stay negative and apart from any non-negative ids placed in the column.
        /// </summary>
        private static DataColumn AddId(DataTable table)
        {
            DataColumn id = table.Columns.Add("id", typeof(int));
            id.AutoIncrement = true;
            id.AutoIncrementSeed = -1;
            id.AutoIncrementStep = -1;
            return id;
        }

        /// <summary>
        /// Описание бизнес-процесса: задача планирования (ModesTaskType 0..2), названия, включён ли он
        /// </summary>
        public class ProcessHeadDataTable : TypedTableBase<ProcessHeadRow>
        {
            public ProcessHeadDataTable()
            {
                TableName = "ProcessHead";
                AddId(this);
                Columns.Add("idTask", typeof(int));
                Columns.Add("description", typeof(string));
                Columns.Add("shortName", typeof(string));
                Columns.Add("enabled", typeof(bool));
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public ProcessHeadRow NewProcessHeadRow()
            {
                // NewRow goes through NewRowFromBuilder, overridden below, so the cast to
                // ProcessHeadRow holds for every row of this table.
                return (ProcessHeadRow)NewRow();
            }

            public void AddProcessHeadRow(ProcessHeadRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// Clone and Copy of the table or data set call CreateInstance, so copies stay
            /// ProcessHeadDataTable with the same columns.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new ProcessHeadDataTable();
            }

            /// <summary>
            /// This row factory serves both NewRow and loading, so every row of this table is a
            /// ProcessHeadRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProcessHeadRow(builder);
            }

            /// <summary>
            /// DataTable uses the row type reported here when it builds row arrays, for example
            /// those returned by Select.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(ProcessHeadRow);
            }
        }

        public class ProcessHeadRow : DataRow
        {
            internal ProcessHeadRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Getters for non-nullable columns cast the stored value directly, so reading a column
            /// that holds DBNull throws InvalidCastException; a new row holds DBNull in every
            /// column without a default until it is set.
            /// </summary>
            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idTask { get { return (int)this["idTask"]; } set { this["idTask"] = value; } }
            /// <summary>
            /// The getter turns DBNull into null and the setter stores DBNull for null, so null
            /// round-trips; IsdescriptionNull tests the same condition.
            /// </summary>
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = (object)value ?? DBNull.Value; } }
            /// <summary>
            /// Unlike description, shortName has no null mapping: a shortName left as DBNull cannot
            /// be read through this property.
            /// </summary>
            public string shortName { get { return (string)this["shortName"]; } set { this["shortName"] = value; } }
            public bool enabled { get { return (bool)this["enabled"]; } set { this["enabled"] = value; } }

            public bool IsdescriptionNull() { return IsNull("description"); }
        }

        /// <summary>
        /// Станция бизнес-процесса: код станции, область (0, 1), описание станции
        /// </summary>
        public class ProcessStationDataTable : TypedTableBase<ProcessStationRow>
        {
            /// <summary>
            /// idPH holds the id of the owning ProcessHead row; innerStation is the station code
            /// and idArea its area.
            /// </summary>
            public ProcessStationDataTable()
            {
                TableName = "ProcessStation";
                AddId(this);
                Columns.Add("innerStation", typeof(int));
                Columns.Add("idPH", typeof(int));
                Columns.Add("idArea", typeof(int));
                Columns.Add("stationDescriber", typeof(string));
            }

            public DataColumn innerStationColumn
            {
                get { return Columns["innerStation"]; }
            }

            public DataColumn idPHColumn
            {
                get { return Columns["idPH"]; }
            }

            public ProcessStationRow NewProcessStationRow()
            {
                return (ProcessStationRow)NewRow();
            }

            public void AddProcessStationRow(ProcessStationRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new ProcessStationDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProcessStationRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ProcessStationRow);
            }
        }

        public class ProcessStationRow : DataRow
        {
            internal ProcessStationRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int innerStation { get { return (int)this["innerStation"]; } set { this["innerStation"] = value; } }
            public int idPH { get { return (int)this["idPH"]; } set { this["idPH"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            /// <summary>
            /// stationDescriber maps null to DBNull and back in the same way as the description
            /// properties.
            /// </summary>
            public string stationDescriber { get { return IsNull("stationDescriber") ? null : (string)this["stationDescriber"]; } set { this["stationDescriber"] = (object)value ?? DBNull.Value; } }
        }

        /// <summary>
        /// Этап бизнес-процесса: порядок, названия, ограничение времени (минуты)
        /// </summary>
        public class ProcessStageDataTable : TypedTableBase<ProcessStageRow>
        {
            /// <summary>
            /// Stages belong to a ProcessHead through idPH, and the order column gives their
            /// sequence within that process.
            /// </summary>
            public ProcessStageDataTable()
            {
                TableName = "ProcessStage";
                AddId(this);
                Columns.Add("idPH", typeof(int));
                Columns.Add("description", typeof(string));
                Columns.Add("shortName", typeof(string));
                Columns.Add("timeLimit", typeof(int));
                Columns.Add("order", typeof(int));
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public ProcessStageRow NewProcessStageRow()
            {
                return (ProcessStageRow)NewRow();
            }

            public void AddProcessStageRow(ProcessStageRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new ProcessStageDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProcessStageRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ProcessStageRow);
            }
        }

        public class ProcessStageRow : DataRow
        {
            internal ProcessStageRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idPH { get { return (int)this["idPH"]; } set { this["idPH"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = (object)value ?? DBNull.Value; } }
            public string shortName { get { return (string)this["shortName"]; } set { this["shortName"] = value; } }
            /// <summary>
            /// timeLimit has no default, so reading it on a new row throws until a value is set;
            /// BusinessStage uses -1 for no limit.
            /// </summary>
            public int timeLimit { get { return (int)this["timeLimit"]; } set { this["timeLimit"] = value; } }
            public int order { get { return (int)this["order"]; } set { this["order"] = value; } }

            public bool IsdescriptionNull() { return IsNull("description"); }
        }

        /// <summary>
        /// Функция этапа (FunctionType: согласование, редактирование, отправка)
        /// </summary>
        public class ProcessStageFunctionDataTable : TypedTableBase<ProcessStageFunctionRow>
        {
            /// <summary>
            /// There is no id column: a row only pairs a stage (idPS, a ProcessStage id) with a
            /// function code. A stage with several functions therefore has several rows, and
            /// nothing here stops the same pair from appearing twice.
            /// </summary>
            public ProcessStageFunctionDataTable()
            {
                TableName = "ProcessStageFunction";
                Columns.Add("idPS", typeof(int));
                // function holds a FunctionType value: 0 for agreement, 1 for edit, 2 for send.
                Columns.Add("function", typeof(int));
            }

            public DataColumn idPSColumn
            {
                get { return Columns["idPS"]; }
            }

            public DataColumn functionColumn
            {
                get { return Columns["function"]; }
            }

            public ProcessStageFunctionRow NewProcessStageFunctionRow()
            {
                return (ProcessStageFunctionRow)NewRow();
            }

            public void AddProcessStageFunctionRow(ProcessStageFunctionRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new ProcessStageFunctionDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProcessStageFunctionRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ProcessStageFunctionRow);
            }
        }

        public class ProcessStageFunctionRow : DataRow
        {
            internal ProcessStageFunctionRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int idPS { get { return (int)this["idPS"]; } set { this["idPS"] = value; } }
            public int function { get { return (int)this["function"]; } set { this["function"] = value; } }
        }

        /// <summary>
        /// Участник этапа (логин пользователя)
        /// </summary>
        public class ProcessStageUserDataTable : TypedTableBase<ProcessStageUserRow>
        {
            /// <summary>
            /// Each row names one participant login of one stage, linked by idPS; a stage with
            /// several participants has several rows.
            /// </summary>
            public ProcessStageUserDataTable()
            {
                TableName = "ProcessStageUser";
                AddId(this);
                Columns.Add("login", typeof(string));
                Columns.Add("idPS", typeof(int));
            }

            public DataColumn loginColumn
            {
                get { return Columns["login"]; }
            }

            public DataColumn idPSColumn
            {
                get { return Columns["idPS"]; }
            }

            public ProcessStageUserRow NewProcessStageUserRow()
            {
                return (ProcessStageUserRow)NewRow();
            }

            public void AddProcessStageUserRow(ProcessStageUserRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new ProcessStageUserDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProcessStageUserRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ProcessStageUserRow);
            }
        }

        public class ProcessStageUserRow : DataRow
        {
            internal ProcessStageUserRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            /// <summary>
            /// login has no null mapping, so a row must have a login set before this getter reads
            /// it.
            /// </summary>
            public string login { get { return (string)this["login"]; } set { this["login"] = value; } }
            public int idPS { get { return (int)this["idPS"]; } set { this["idPS"] = value; } }
        }

        /// <summary>
        /// Экземпляр бизнес-процесса станции на сутки (dt - начало московских суток, UTC): текущий (idPS) и предыдущий
        /// (idPSPreview) этапы, связанный макет, кто и когда менял; у завершённого idPS пуст, макет отправлен (DtSent, SendTask)
        /// </summary>
        public class ProcessDataTable : TypedTableBase<ProcessRow>
        {
            /// <summary>
            /// There is one row per process instance for a station and day. The nullable columns
            /// are idPH, idPS, idPSPreview, mrid, description, SendTask, DtSent and dtChange, each
            /// with an IsNull check below. Of these, all getters except description throw while the
            /// column holds DBNull.
            /// </summary>
            public ProcessDataTable()
            {
                TableName = "Process";
                AddId(this);
                Columns.Add("idPH", typeof(int));
                Columns.Add("idPS", typeof(int));
                Columns.Add("idPSPreview", typeof(int));
                Columns.Add("mrid", typeof(Guid));
                Columns.Add("login", typeof(string));
                Columns.Add("description", typeof(string));
                Columns.Add("innerStation", typeof(int));
                Columns.Add("dt", typeof(DateTime));
                Columns.Add("SendTask", typeof(int));
                // MaketSending is the only column with a default, so a new row reads 0 there
                // instead of throwing.
                Columns.Add("MaketSending", typeof(int)).DefaultValue = 0;
                Columns.Add("DtSent", typeof(DateTime));
                Columns.Add("dtChange", typeof(DateTime));
            }

            public DataColumn idColumn
            {
                get { return Columns["id"]; }
            }

            public ProcessRow NewProcessRow()
            {
                return (ProcessRow)NewRow();
            }

            public void AddProcessRow(ProcessRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new ProcessDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProcessRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ProcessRow);
            }
        }

        public class ProcessRow : DataRow
        {
            internal ProcessRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int id { get { return (int)this["id"]; } set { this["id"] = value; } }
            public int idPH { get { return (int)this["idPH"]; } set { this["idPH"] = value; } }
            /// <summary>
            /// idPS is empty for a finished process, so test IsidPSNull before reading this
            /// property.
            /// </summary>
            public int idPS { get { return (int)this["idPS"]; } set { this["idPS"] = value; } }
            public int idPSPreview { get { return (int)this["idPSPreview"]; } set { this["idPSPreview"] = value; } }
            /// <summary>
            /// mrid holds the linked maket id; read it only when IsmridNull returns false.
            /// </summary>
            public Guid mrid { get { return (Guid)this["mrid"]; } set { this["mrid"] = value; } }
            public string login { get { return (string)this["login"]; } set { this["login"] = value; } }
            public string description { get { return IsNull("description") ? null : (string)this["description"]; } set { this["description"] = (object)value ?? DBNull.Value; } }
            public int innerStation { get { return (int)this["innerStation"]; } set { this["innerStation"] = value; } }
            public DateTime dt { get { return (DateTime)this["dt"]; } set { this["dt"] = value; } }
            public int SendTask { get { return (int)this["SendTask"]; } set { this["SendTask"] = value; } }
            public int MaketSending { get { return (int)this["MaketSending"]; } set { this["MaketSending"] = value; } }
            public DateTime DtSent { get { return (DateTime)this["DtSent"]; } set { this["DtSent"] = value; } }
            public DateTime dtChange { get { return (DateTime)this["dtChange"]; } set { this["dtChange"] = value; } }

            /// <summary>
            /// Only idPH, idPS, idPSPreview and mrid have clearing methods. description is cleared
            /// by assigning null, while SendTask, DtSent and dtChange have tests but no clearing
            /// method.
            /// </summary>
            public bool IsidPHNull() { return IsNull("idPH"); }
            public void SetidPHNull() { this["idPH"] = DBNull.Value; }
            public bool IsidPSNull() { return IsNull("idPS"); }
            public void SetidPSNull() { this["idPS"] = DBNull.Value; }
            public bool IsidPSPreviewNull() { return IsNull("idPSPreview"); }
            public void SetidPSPreviewNull() { this["idPSPreview"] = DBNull.Value; }
            public bool IsmridNull() { return IsNull("mrid"); }
            public void SetmridNull() { this["mrid"] = DBNull.Value; }
            public bool IsdescriptionNull() { return IsNull("description"); }
            public bool IsSendTaskNull() { return IsNull("SendTask"); }
            public bool IsDtSentNull() { return IsNull("DtSent"); }
            public bool IsdtChangeNull() { return IsNull("dtChange"); }
        }
    }
}
