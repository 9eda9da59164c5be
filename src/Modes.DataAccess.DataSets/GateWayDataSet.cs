/*
 * Defines a typed DataSet of nine gateway tables, built with the standard System.Data types. Every
 * nested table class derives from GateTable, which creates its columns from alternating name and
 * type arguments and supplies typed rows through NewRowFromBuilder. Tables with an id key get
 * negative auto-increment values for new rows. The constructor adds all tables, sets the composite
 * key of the user certificate table and links certificates, connections and gateway addresses by
 * name-addressable relations. Row getters cast column values directly unless they test for DBNull
 * first, so callers must check the Is...Null methods before reading nullable columns that have no
 * such guard.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace Modes.DataAccess.DataSets
{
    /// <summary>
    /// Типизированный набор шлюзов СО: адреса шлюзов, подключения участников, сертификаты и сертификаты пользователей
    /// по задачам, абоненты макетов, объекты подключений на сутки (SubObjectList), подключения по задачам расписания
    /// (GateConnectByTask), полученные версии с квитанциями (GateTaskVersion) и станции шлюзов (MODES_GateInfrMember)
    /// </summary>
    [Serializable]
    public class GateWayDataSet : DataSet
    {
        /// <summary>
        /// Tables are added before anything else because the typed properties used below look
        /// tables up by name, and the key and relations need those columns to exist.
        /// </summary>
        public GateWayDataSet()
        {
            DataSetName = "GateWayDataSet";
            Tables.Add(new MODES_GateWayDataTable());
            Tables.Add(new MODES_GateWayConnectDataTable());
            Tables.Add(new MODES_CertificatesDataTable());
            Tables.Add(new MODES_GWObjectUserCertificateDataTable());
            Tables.Add(new MODES_MaketAbonentsDataTable());
            Tables.Add(new SubObjectListDataTable());
            Tables.Add(new GateConnectByTaskDataTable());
            Tables.Add(new GateTaskVersionDataTable());
            Tables.Add(new MODES_GateInfrMemberDataTable());
            // Composite key on connection, user and task: there is at most one certificate row per
            // connection, user and task, and adding a second row with the same three values throws
            // a ConstraintException. This is the only table here whose key is set by the set
            // rather than by the table itself.
            MODES_GWObjectUserCertificate.PrimaryKey = new[] { MODES_GWObjectUserCertificate.Columns["GateWayCP"],
                MODES_GWObjectUserCertificate.Columns["User"], MODES_GWObjectUserCertificate.Columns["Task"] };
            // Связи без ограничений (для id новых строк, которые задаёт база): сертификаты подключений и пользователей,
            // адреса шлюзов подключений, подключения сертификатов пользователей
            Relations.Add(new DataRelation("FK_Connect_Certificates", MODES_Certificates.Columns["id"], MODES_GateWayConnect.Columns["CertNSI"], false));
            // The relation's name makes it reachable through Relations by that name; parent and
            // child columns are both int, which a DataRelation requires.
            Relations.Add(new DataRelation("FK_UserCertificate_Certificates", MODES_Certificates.Columns["id"],
                MODES_GWObjectUserCertificate.Columns["Certificate"], false));
            // Gateway addresses are parents of connections through idGateURI, so a connection row
            // can reach its address row as its parent row in this relation.
            Relations.Add(new DataRelation("FK_Connect_GateWay", MODES_GateWay.Columns["id"], MODES_GateWayConnect.Columns["idGateURI"], false));
            // Connections are parents of user certificate rows through GateWayCP, the first column
            // of that table's composite key.
            Relations.Add(new DataRelation("FK_UserCertificate_Connect", MODES_GateWayConnect.Columns["id"],
                MODES_GWObjectUserCertificate.Columns["GateWayCP"], false));
        }

        /// <summary>
        /// Набор, восстановленный при десериализации (передача между процессами и доменами): таблицы и связи - как у нового
        /// </summary>
        protected GateWayDataSet(SerializationInfo info, StreamingContext context) : this()
        {
            // Because this() runs first, the typed tables, keys and relations already exist when
            // the serialized content is read, so the typed properties work on a deserialized set
            // just as on a new one.
            GetSerializationData(info, context);
        }

        /// <summary>
        /// Each property casts Tables[name], so the name must match the TableName passed to the
        /// table's constructor; if no table has that name, the lookup gives null and so does the
        /// property.
        /// </summary>
        public MODES_GateWayDataTable MODES_GateWay { get { return (MODES_GateWayDataTable)Tables["MODES_GateWay"]; } }
        public MODES_GateWayConnectDataTable MODES_GateWayConnect { get { return (MODES_GateWayConnectDataTable)Tables["MODES_GateWayConnect"]; } }
        public MODES_CertificatesDataTable MODES_Certificates { get { return (MODES_CertificatesDataTable)Tables["MODES_Certificates"]; } }
        public MODES_GWObjectUserCertificateDataTable MODES_GWObjectUserCertificate { get { return (MODES_GWObjectUserCertificateDataTable)Tables["MODES_GWObjectUserCertificate"]; } }
        public MODES_MaketAbonentsDataTable MODES_MaketAbonents { get { return (MODES_MaketAbonentsDataTable)Tables["MODES_MaketAbonents"]; } }
        public SubObjectListDataTable SubObjectList { get { return (SubObjectListDataTable)Tables["SubObjectList"]; } }
        public GateConnectByTaskDataTable GateConnectByTask { get { return (GateConnectByTaskDataTable)Tables["GateConnectByTask"]; } }
        public GateTaskVersionDataTable GateTaskVersion { get { return (GateTaskVersionDataTable)Tables["GateTaskVersion"]; } }
        public MODES_GateInfrMemberDataTable MODES_GateInfrMember { get { return (MODES_GateInfrMemberDataTable)Tables["MODES_GateInfrMember"]; } }

        /// <summary>
        /// Общая часть типизированных таблиц набора: имя, столбцы (имя, тип - попарно), строки типа TRow
        /// </summary>
        public abstract class GateTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// The columns arguments come in pairs, name then type. For ("name", typeof(string),
            /// "gate", typeof(int)) the loop runs with i = 0 and i = 2 and adds two columns. An odd
            /// count throws IndexOutOfRangeException when columns[i + 1] is read, and an argument
            /// of the wrong kind throws InvalidCastException.
            /// </summary>
            protected GateTable(string name, params object[] columns)
            {
                TableName = name;
                for (int i = 0; i < columns.Length; i += 2)
                    Columns.Add((string)columns[i], (Type)columns[i + 1]);
            }

            /// <summary>
            /// Столбец id - первичный ключ; новые строки получают временные отрицательные id (базу задаёт менеджер)
            /// </summary>
            protected void NewIds(string name)
            {
                // The column must already exist: Columns[name] gives null for an unknown name, and
                // the next line would then throw.
                DataColumn id = Columns[name];
                id.AutoIncrement = true;
                // With seed -1 and step -1, rows created with NewRow get -1, -2, -3 and so on, in
                // creation order.
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                // Making id the primary key keeps the values unique and allows lookup with
                // Rows.Find.
                PrimaryKey = new[] { id };
            }

            /// <summary>
            /// DataTable calls CreateInstance when it clones or copies a table; creating GetType()
            /// keeps the derived table class, and it works because each derived table has a public
            /// parameterless constructor.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return (DataTable)Activator.CreateInstance(GetType());
            }

            /// <summary>
            /// Reporting TRow as the row type makes arrays of rows that the table creates typed as
            /// TRow instead of DataRow.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }
        }

        public class MODES_GateWayDataTable : GateTable<MODES_GateWayRow>
        {
            /// <summary>
            /// Seven columns; only id gets auto-increment values, and the other columns accept
            /// DBNull.
            /// </summary>
            public MODES_GateWayDataTable() : base("MODES_GateWay", "id", typeof(int), "idGate", typeof(int), "gateURL", typeof(string),
                "gateReverseURL", typeof(string), "description", typeof(string), "idArea", typeof(int), "MailAbonents", typeof(string))
            {
                NewIds("id");
            }

            public DataColumn idColumn { get { return Columns["id"]; } }

            /// <summary>
            /// The cast succeeds only because NewRowFromBuilder below returns MODES_GateWayRow; the
            /// same pairing holds in each table.
            /// </summary>
            public MODES_GateWayRow NewMODES_GateWayRow() { return (MODES_GateWayRow)NewRow(); }

            public void AddMODES_GateWayRow(MODES_GateWayRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new MODES_GateWayRow(builder); }
        }

        public class MODES_GateWayRow : DataRow
        {
            internal MODES_GateWayRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// id has no setter because its value comes from auto-increment. The other getters cast
            /// directly, so reading gateReverseURL, idArea or MailAbonents when the value is DBNull
            /// throws InvalidCastException; check the Is...Null method first.
            /// </summary>
            public int id { get { return (int)this["id"]; } }
            public int idGate { get { return (int)this["idGate"]; } set { this["idGate"] = value; } }
            public string gateURL { get { return (string)this["gateURL"]; } set { this["gateURL"] = value; } }
            public string gateReverseURL { get { return (string)this["gateReverseURL"]; } set { this["gateReverseURL"] = value; } }
            public string description { get { return (string)this["description"]; } set { this["description"] = value; } }
            public int idArea { get { return (int)this["idArea"]; } set { this["idArea"] = value; } }
            public string MailAbonents { get { return (string)this["MailAbonents"]; } set { this["MailAbonents"] = value; } }
            public bool IsgateReverseURLNull() { return IsNull("gateReverseURL"); }
            public bool IsidAreaNull() { return IsNull("idArea"); }
            /// <summary>
            /// Sets DBNull on the row; after this, reading idArea throws until a value is set
            /// again.
            /// </summary>
            public void SetidAreaNull() { this["idArea"] = DBNull.Value; }
            public bool IsMailAbonentsNull() { return IsNull("MailAbonents"); }
        }

        public class MODES_GateWayConnectDataTable : GateTable<MODES_GateWayConnectRow>
        {
            /// <summary>
            /// Ten columns. idGateURI is the child column of FK_Connect_GateWay, and CertNSI is the
            /// child column of FK_Connect_Certificates.
            /// </summary>
            public MODES_GateWayConnectDataTable() : base("MODES_GateWayConnect", "id", typeof(int), "clientId", typeof(string),
                "idGate", typeof(int), "idGateURI", typeof(int), "abonentTo", typeof(string), "abonentFrom", typeof(string),
                "abonentAck", typeof(string), "gateUserName", typeof(string), "gatePassword", typeof(string), "CertNSI", typeof(int))
            {
                NewIds("id");
            }

            public DataColumn idColumn { get { return Columns["id"]; } }

            public MODES_GateWayConnectRow NewMODES_GateWayConnectRow() { return (MODES_GateWayConnectRow)NewRow(); }

            public void AddMODES_GateWayConnectRow(MODES_GateWayConnectRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new MODES_GateWayConnectRow(builder); }
        }

        public class MODES_GateWayConnectRow : DataRow
        {
            internal MODES_GateWayConnectRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// clientId, idGate, idGateURI, abonentTo, abonentFrom and abonentAck cast directly and
            /// throw on DBNull; abonentAck is the only one of them with a null test.
            /// </summary>
            public int id { get { return (int)this["id"]; } }
            public string clientId { get { return (string)this["clientId"]; } set { this["clientId"] = value; } }
            public int idGate { get { return (int)this["idGate"]; } set { this["idGate"] = value; } }
            public int idGateURI { get { return (int)this["idGateURI"]; } set { this["idGateURI"] = value; } }
            public string abonentTo { get { return (string)this["abonentTo"]; } set { this["abonentTo"] = value; } }
            public string abonentFrom { get { return (string)this["abonentFrom"]; } set { this["abonentFrom"] = value; } }
            public string abonentAck { get { return (string)this["abonentAck"]; } set { this["abonentAck"] = value; } }
            /// <summary>
            /// gateUserName and gatePassword return null for DBNull instead of throwing.
            /// </summary>
            public string gateUserName { get { return IsNull("gateUserName") ? null : (string)this["gateUserName"]; } set { this["gateUserName"] = value; } }
            public string gatePassword { get { return IsNull("gatePassword") ? null : (string)this["gatePassword"]; } set { this["gatePassword"] = value; } }
            /// <summary>
            /// CertNSI returns 0 for DBNull, so a missing certificate and a stored 0 give the same
            /// value; use IsNull("CertNSI") to tell them apart.
            /// </summary>
            public int CertNSI { get { return IsNull("CertNSI") ? 0 : (int)this["CertNSI"]; } set { this["CertNSI"] = value; } }
            public bool IsabonentAckNull() { return IsNull("abonentAck"); }
            public void SetabonentAckNull() { this["abonentAck"] = DBNull.Value; }
        }

        public class MODES_CertificatesDataTable : GateTable<MODES_CertificatesRow>
        {
            /// <summary>
            /// Certificate ids are the parent column for both the connection relation and the user
            /// certificate relation.
            /// </summary>
            public MODES_CertificatesDataTable() : base("MODES_Certificates", "id", typeof(int), "name", typeof(string),
                "serial", typeof(string), "description", typeof(string))
            {
                NewIds("id");
            }

            public DataColumn idColumn { get { return Columns["id"]; } }

            public MODES_CertificatesRow NewMODES_CertificatesRow() { return (MODES_CertificatesRow)NewRow(); }

            public void AddMODES_CertificatesRow(MODES_CertificatesRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new MODES_CertificatesRow(builder); }
        }

        public class MODES_CertificatesRow : DataRow
        {
            internal MODES_CertificatesRow(DataRowBuilder builder) : base(builder) { }

            public int id { get { return (int)this["id"]; } }
            /// <summary>
            /// name and serial return null for DBNull; description casts directly, so check
            /// IsdescriptionNull before reading it.
            /// </summary>
            public string name { get { return IsNull("name") ? null : (string)this["name"]; } set { this["name"] = value; } }
            public string serial { get { return IsNull("serial") ? null : (string)this["serial"]; } set { this["serial"] = value; } }
            public string description { get { return (string)this["description"]; } set { this["description"] = value; } }
            public bool IsdescriptionNull() { return IsNull("description"); }
        }

        public class MODES_GWObjectUserCertificateDataTable : GateTable<MODES_GWObjectUserCertificateRow>
        {
            /// <summary>
            /// No auto-increment id: rows are identified by the composite key that the set's
            /// constructor puts on GateWayCP, User and Task.
            /// </summary>
            public MODES_GWObjectUserCertificateDataTable() : base("MODES_GWObjectUserCertificate", "GateWayCP", typeof(int),
                "User", typeof(string), "Task", typeof(int), "Certificate", typeof(int))
            {
            }

            public MODES_GWObjectUserCertificateRow NewMODES_GWObjectUserCertificateRow() { return (MODES_GWObjectUserCertificateRow)NewRow(); }

            public void AddMODES_GWObjectUserCertificateRow(MODES_GWObjectUserCertificateRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new MODES_GWObjectUserCertificateRow(builder); }
        }

        public class MODES_GWObjectUserCertificateRow : DataRow
        {
            internal MODES_GWObjectUserCertificateRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// All four getters cast directly; Certificate may hold DBNull, so call
            /// IsCertificateNull before reading it.
            /// </summary>
            public int GateWayCP { get { return (int)this["GateWayCP"]; } set { this["GateWayCP"] = value; } }
            public string User { get { return (string)this["User"]; } set { this["User"] = value; } }
            public int Task { get { return (int)this["Task"]; } set { this["Task"] = value; } }
            public int Certificate { get { return (int)this["Certificate"]; } set { this["Certificate"] = value; } }
            public bool IsCertificateNull() { return IsNull("Certificate"); }
            public void SetCertificateNull() { this["Certificate"] = DBNull.Value; }
        }

        public class MODES_MaketAbonentsDataTable : GateTable<MODES_MaketAbonentsRow>
        {
            /// <summary>
            /// This table offers only getters on its rows and no typed NewRow or Add methods.
            /// </summary>
            public MODES_MaketAbonentsDataTable() : base("MODES_MaketAbonents", "idGate", typeof(int), "date", typeof(DateTime), "name", typeof(string))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new MODES_MaketAbonentsRow(builder); }
        }

        public class MODES_MaketAbonentsRow : DataRow
        {
            internal MODES_MaketAbonentsRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// All three getters are read-only and throw InvalidCastException if the column holds
            /// DBNull.
            /// </summary>
            public int idGate { get { return (int)this["idGate"]; } }
            public DateTime date { get { return (DateTime)this["date"]; } }
            public string name { get { return (string)this["name"]; } }
        }

        /// <summary>
        /// Станция name, закреплённая за шлюзом gate
        /// </summary>
        public class MODES_GateInfrMemberDataTable : GateTable<MODES_GateInfrMemberRow>
        {
            public MODES_GateInfrMemberDataTable() : base("MODES_GateInfrMember", "name", typeof(string), "gate", typeof(int))
            {
                // Keying on name alone means one gate per station name; adding a second row with
                // the same name throws a ConstraintException.
                PrimaryKey = new[] { Columns["name"] };
            }

            public MODES_GateInfrMemberRow NewMODES_GateInfrMemberRow() { return (MODES_GateInfrMemberRow)NewRow(); }

            public void AddMODES_GateInfrMemberRow(MODES_GateInfrMemberRow row) { Rows.Add(row); }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new MODES_GateInfrMemberRow(builder); }
        }

        public class MODES_GateInfrMemberRow : DataRow
        {
            internal MODES_GateInfrMemberRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// name is the key column, so giving it a value already used by another row in the
            /// table throws a ConstraintException.
            /// </summary>
            public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
            public int gate { get { return (int)this["gate"]; } set { this["gate"] = value; } }
        }

        public class SubObjectListDataTable : GateTable<SubObjectListRow>
        {
            /// <summary>
            /// Ten columns, with no key and no auto-increment; the Count property below reports the
            /// number of rows.
            /// </summary>
            public SubObjectListDataTable() : base("SubObjectList", "inner", typeof(int), "name", typeof(string), "description", typeof(string),
                "higher", typeof(int), "gate", typeof(int), "idArea", typeof(int), "IsAlive", typeof(bool), "IsUseAble", typeof(bool),
                "IsInfrangible", typeof(bool), "SyntId", typeof(string))
            {
            }

            public int Count { get { return Rows.Count; } }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new SubObjectListRow(builder); }
        }

        public class SubObjectListRow : DataRow
        {
            internal SubObjectListRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Every getter casts directly; description, higher, gate and idArea have Is...Null
            /// checks and must be tested before they are read.
            /// </summary>
            public int inner { get { return (int)this["inner"]; } }
            public string name { get { return (string)this["name"]; } }
            public string description { get { return (string)this["description"]; } }
            public int higher { get { return (int)this["higher"]; } }
            public int gate { get { return (int)this["gate"]; } }
            public int idArea { get { return (int)this["idArea"]; } }
            public bool IsAlive { get { return (bool)this["IsAlive"]; } }
            public bool IsUseAble { get { return (bool)this["IsUseAble"]; } }
            public bool IsInfrangible { get { return (bool)this["IsInfrangible"]; } }
            public string SyntId { get { return (string)this["SyntId"]; } }
            public bool IsdescriptionNull() { return IsNull("description"); }
            public bool IshigherNull() { return IsNull("higher"); }
            public bool IsgateNull() { return IsNull("gate"); }
            public bool IsidAreaNull() { return IsNull("idArea"); }
        }

        public class GateConnectByTaskDataTable : GateTable<GateConnectByTaskRow>
        {
            /// <summary>
            /// Eight columns, with no key, so the same inner, gate and Task combination can appear
            /// in several rows.
            /// </summary>
            public GateConnectByTaskDataTable() : base("GateConnectByTask", "inner", typeof(int), "gate", typeof(int), "Task", typeof(int),
                "IdCP", typeof(int), "idArea", typeof(int), "clientId", typeof(string), "idObjectType", typeof(int), "higher", typeof(int))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new GateConnectByTaskRow(builder); }
        }

        /// <summary>
        /// Объект подключения на шлюзе gate: задача, по которой у подключения IdCP есть сертификат; idObjectType 1 - неразрушимый
        /// </summary>
        public class GateConnectByTaskRow : DataRow
        {
            internal GateConnectByTaskRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// The getters cast directly; Task, IdCP and higher have null checks and throw on
            /// DBNull if they are read without them.
            /// </summary>
            public int inner { get { return (int)this["inner"]; } }
            public int gate { get { return (int)this["gate"]; } }
            public int Task { get { return (int)this["Task"]; } }
            public int IdCP { get { return (int)this["IdCP"]; } }
            public int idArea { get { return (int)this["idArea"]; } }
            public string clientId { get { return (string)this["clientId"]; } }
            public int idObjectType { get { return (int)this["idObjectType"]; } }
            public int higher { get { return (int)this["higher"]; } }
            public bool IsTaskNull() { return IsNull("Task"); }
            public bool IsIdCPNull() { return IsNull("IdCP"); }
            public bool IshigherNull() { return IsNull("higher"); }
        }

        public class GateTaskVersionDataTable : GateTable<GateTaskVersionRow>
        {
            /// <summary>
            /// Five columns, with no key; each row pairs station inner and gate IdGate with a
            /// target date and the Type and SubType codes.
            /// </summary>
            public GateTaskVersionDataTable() : base("GateTaskVersion", "inner", typeof(int), "IdGate", typeof(int),
                "DtTarget", typeof(DateTime), "Type", typeof(int), "SubType", typeof(int))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new GateTaskVersionRow(builder); }
        }

        /// <summary>
        /// Квитированная версия данных станции: Type - ScheduleType (0 - ПГ, 1 - обратный ход), SubType - тип графика (задача)
        /// </summary>
        public class GateTaskVersionRow : DataRow
        {
            internal GateTaskVersionRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// All getters cast directly and throw InvalidCastException on DBNull, so every column
            /// is read as always filled.
            /// </summary>
            public int inner { get { return (int)this["inner"]; } }
            public int IdGate { get { return (int)this["IdGate"]; } }
            public DateTime DtTarget { get { return (DateTime)this["DtTarget"]; } }
            public int Type { get { return (int)this["Type"]; } }
            public int SubType { get { return (int)this["SubType"]; } }
        }
    }
}
