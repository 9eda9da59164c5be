using System;
using System.Collections.Generic;
using System.Linq;

namespace Modes.DataAccess
{
    /// <summary>
    /// Адрес шлюза СО (MODES_GateWay): основной и резервный URL, синхронная зона, почтовые адресаты макетов.
    /// Несколько адресов одного шлюза (idGate) - SubUri первого
    /// </summary>
    public class GateWay
    {
        public GateWay(string gateURL, int? idArea, string description, int idURI, int idGate, string mailAbonents, string gateReverseURL)
        {
            this.gateURL = gateURL;
            this.idArea = idArea;
            gateName = description;
            this.idURI = idURI;
            this.idGate = idGate;
            MailAbonents = mailAbonents;
            GateReverseURL = gateReverseURL;
            SubUri = new List<GateWay>();
        }

        public int idURI { get; set; }
        public int idGate { get; set; }
        public int? idArea { get; set; }
        public string gateName { get; set; }
        public string gateURL { get; set; }
        public string GateReverseURL { get; set; }
        public string MailAbonents { get; set; }
        public List<GateWay> SubUri { get; private set; }

        /// <summary>
        /// Что сделать с шлюзом при сохранении (AGW_Model.SetAllGates)
        /// </summary>
        public DBObjectState State { get; set; }
    }

    /// <summary>
    /// Подключения участника clientId ко всем шлюзам
    /// </summary>
    public class GateConnection
    {
        public GateConnection(string clientId)
        {
            this.clientId = clientId;
            Gates = new List<GateConnectionParam>();
        }

        public string clientId { get; private set; }
        public List<GateConnectionParam> Gates { get; private set; }
    }

    /// <summary>
    /// Неразрушимый объект (станция), данные которого идут через подключение
    /// </summary>
    public class SubStations
    {
        public string name { get; set; }
        public string description { get; set; }
        public int inner { get; set; }

        /// <summary>
        /// Станция для сообщений: описание или имя
        /// </summary>
        public string GetStr()
        {
            // A blank or whitespace-only description falls back to name.
            return string.IsNullOrWhiteSpace(description) ? name : description;
        }
    }

    /// <summary>
    /// Абонент-получатель макетов шлюза, действующий с даты date
    /// </summary>
    public class Abonent
    {
        public Abonent(DateTime date, string name)
        {
            Date = date;
            Name = name;
        }

        public DateTime Date { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Сертификат задачи подключения: субъект, серийный номер и описание; сам сертификат с закрытым ключом - в хранилище My пользователя
    /// </summary>
    public class TC
    {
        public TC(string subject, string serial, string description)
        {
            Subject = subject;
            Serial = serial;
            Description = description;
        }

        public string Subject { get; private set; }
        public string Serial { get; private set; }
        public string Description { get; private set; }
        public GateTasks Task { get; set; }

        public static TC Empty(GateTasks task)
        {
            // Empty strings rather than null, so Subject and Serial can be tested without null
            // checks.
            return new TC(string.Empty, string.Empty, string.Empty) { Task = task };
        }
    }

    /// <summary>
    /// Сертификаты пользователя по видам задач подключения (GateTasks 0..5)
    /// </summary>
    public class User_Task_Certificates
    {
        private readonly TC[] certs = new TC[6];

        public User_Task_Certificates(string user)
        {
            User = user;
        }

        public string User { get; private set; }

        /// <summary>
        /// Сертификат, которым подписывается задача; сообщения квитанций и применения ПГ - сертификатом своей задачи
        /// </summary>
        public TC GetCertificate(GateTasks task)
        {
            // setMIConfirm shares the Backup slot, and any task past the array shares the PG slot.
            // A stored certificate keeps its own Task, not the one asked for.
            int kind = task == GateTasks.setMIConfirm ? (int)GateTasks.Backup : (int)task >= certs.Length ? (int)GateTasks.PG : (int)task;
            // Never null: a missing certificate comes back empty with the requested task, so
            // callers only need to test Subject for blanks.
            return certs[kind] ?? TC.Empty(task);
        }

        internal void SetCertificate(TC cert)
        {
            // (int)cert.Task must be within 0..5, else IndexOutOfRangeException is thrown. A later
            // certificate of the same task replaces the earlier one.
            certs[(int)cert.Task] = cert;
        }

        /// <summary>
        /// Заданные сертификаты пользователя
        /// </summary>
        public IEnumerable<TC> GetAllCerts()
        {
            // The filter is lazy and runs when enumerated, so it also shows certificates set after
            // the call.
            return certs.Where(n => n != null);
        }
    }

    /// <summary>
    /// Подключение участника к шлюзу: абоненты, учётные данные, сертификаты пользователей, станции, proxy и почта макетов
    /// </summary>
    public class GateConnectionParam
    {
        private readonly Abonent[] abonents;

        public GateConnectionParam(string abonentTo, string abonentFrom, string abonentAck, Abonent[] abonents, GateWay gate,
            string gateUserName, string gatePassword, TC certNSI, string clientId, int id)
        {
            this.abonentTo = abonentTo;
            this.abonentFrom = abonentFrom;
            this.abonentAck = abonentAck;
            // Null becomes an empty array, so SetMaketAbonetByDate returns false instead of
            // throwing.
            this.abonents = abonents ?? new Abonent[0];
            Gate = gate;
            this.gateUserName = gateUserName;
            this.gatePassword = gatePassword;
            CertNSI = certNSI;
            this.clientId = clientId;
            this.id = id;
            TCerts = new List<User_Task_Certificates>();
            SubInfr = new List<SubStations>();
            SubObjectSyntId = new Dictionary<string, int>();
            FutureLink = new List<string>();
        }

        public int id { get; set; }
        public string clientId { get; private set; }
        public GateWay Gate { get; private set; }

        /// <summary>
        /// Что сделать с подключением при сохранении (AGW_Model.UpdateGateWayConnect)
        /// </summary>
        public DBObjectState State { get; set; }
        public string abonentTo { get; set; }
        public string abonentFrom { get; set; }
        public string abonentAck { get; set; }
        public string abonentMaket { get; set; }
        public string gateUserName { get; set; }
        public string gatePassword { get; set; }
        public TC CertNSI { get; private set; }

        /// <summary>
        /// Сертификаты пользователей; у копии для пользователя (GetCopy) - один элемент, его сертификаты
        /// </summary>
        public IList<User_Task_Certificates> TCerts { get; private set; }

        /// <summary>
        /// Задача текущего сообщения: по ней выбираются адресат и сертификат подписи
        /// </summary>
        public GateTasks CurrrentTask { get; set; }

        public bool IsInfr { get; set; }
        public bool? IsUseable { get; set; }
        public bool? CanGroupOperate { get; set; }
        public int? AutoChoseGate { get; set; }
        public string ParentClientId { get; set; }
        public List<SubStations> SubInfr { get; private set; }
        public Dictionary<string, int> SubObjectSyntId { get; private set; }
        public List<string> FutureLink { get; private set; }

        public string proxyAddress { get; set; }
        public string proxyUserName { get; set; }
        public string proxyPassword { get; set; }
        public bool proxyUseNTLM { get; set; }

        /// <summary>
        /// Gate is required here: a connection built with a null gate throws NullReferenceException
        /// here and in ToString.
        /// </summary>
        public string MailAbonents { get { return Gate.MailAbonents; } }
        public string MaketMailFrom { get; set; }
        public string MaketMailSMTPServer { get; set; }
        public int MaketMailSMTPPort { get; set; }
        public bool MaketMailSMTPAuth { get; set; }
        public string MaketMailSMTPUser { get; set; }
        public string MaketMailSMTPPass { get; set; }

        public void SetCertificateByUser(string user, TC cert)
        {
            // Users are matched by exact, case-sensitive comparison, and the first certificate of
            // a user creates the entry.
            User_Task_Certificates certs = TCerts.FirstOrDefault(n => n.User == user);
            if (certs == null)
                TCerts.Add(certs = new User_Task_Certificates(user));
            certs.SetCertificate(cert);
        }

        /// <summary>
        /// Копия подключения для пользователя: его сертификаты (сертификат НСИ - подключения, если своего нет);
        /// станции копируются списком, если copySubObjects
        /// </summary>
        public GateConnectionParam GetCopy(string userLogin, bool copySubObjects)
        {
            // This is a shallow copy: Gate, CertNSI, the abonents, SubObjectSyntId and FutureLink
            // stay shared with this object, and so does SubInfr unless copySubObjects is set.
            GateConnectionParam copy = (GateConnectionParam)MemberwiseClone();
            User_Task_Certificates certs = TCerts.FirstOrDefault(n => n.User == userLogin) ?? new User_Task_Certificates(userLogin);
            // When the user has an entry, certs is the original's own object, so setting CertNSI
            // here changes the original too. The certificate goes into the slot of CertNSI.Task.
            if (CertNSI != null && string.IsNullOrWhiteSpace(certs.GetCertificate(GateTasks.None).Subject))
                certs.SetCertificate(CertNSI);
            copy.TCerts = new List<User_Task_Certificates> { certs };
            if (copySubObjects)
                copy.SubInfr = new List<SubStations>(SubInfr);
            return copy;
        }

        /// <summary>
        /// Есть ли у пользователя сертификат отправки макетов задачи task
        /// </summary>
        public bool HasRight(ModesTaskType? task, string userLogin)
        {
            User_Task_Certificates certs = TCerts.FirstOrDefault(n => n.User == userLogin);
            // An unknown user or a null task means no right.
            if (certs == null || task == null)
                return false;
            TC cert = certs.GetCertificate(task == ModesTaskType.Ou ? GateTasks.OU : task == ModesTaskType.Rsv ? GateTasks.RSV : GateTasks.VSVGO);
            // Tasks ordered after Ou give false even with a certificate. A certificate counts if
            // its subject or serial is not blank.
            return task <= ModesTaskType.Ou && !(string.IsNullOrWhiteSpace(cert.Subject) && string.IsNullOrWhiteSpace(cert.Serial));
        }

        /// <summary>
        /// Адресат макетов на сутки dtTarget: абонент макетов шлюза, действующий на эту дату
        /// </summary>
        public bool SetMaketAbonetByDate(DateTime dtTarget)
        {
            // Picks the latest entry dated on or before dtTarget, time of day included. With
            // entries D1 < D2 and dtTarget between them, D1's abonent is used, and among equal
            // dates the last in the array wins.
            Abonent abonent = abonents.Where(n => n.Date <= dtTarget).OrderBy(n => n.Date).LastOrDefault();
            if (abonent == null)
                return false;
            abonentTo = abonent.Name;
            return true;
        }

        /// <summary>
        /// null, если отправка макетов по почте настроена; иначе - что не так
        /// </summary>
        public string IsUseAndCorrectMaketMailSending()
        {
            // Port and authentication settings are not checked, and server and sender are reported
            // before recipients.
            if (string.IsNullOrWhiteSpace(MaketMailSMTPServer) || string.IsNullOrWhiteSpace(MaketMailFrom))
                return "Не настроена отправка макетов по почте (сервер SMTP, отправитель)";
            return string.IsNullOrWhiteSpace(MailAbonents) ? "Не указан почтовый адрес получателя макетов" : null;
        }

        public override string ToString()
        {
            return string.Format("{0} (шлюз {1})", clientId, Gate.gateName);
        }
    }
}
