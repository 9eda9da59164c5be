using System.Collections.Generic;
using System.Linq;

namespace Modes.Common
{
    /// <summary>
    /// Функция этапа бизнес-процесса (код ProcessStageFunction.function)
    /// </summary>
    public enum FunctionType
    {
        Agreement = 0,
        Edit = 1,
        Send = 2
    }

    /// <summary>
    /// Список элементов модели бизнес-процесса (станций, этапов, участников) в заданном порядке
    /// </summary>
    public class BPItemCollection<T>
    {
        public BPItemCollection()
        {
            Items = new List<T>();
            State = State.Add;
        }

        public List<T> Items { get; private set; }
        public State State { get; set; }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        public void Add(T item)
        {
            Items.Add(item);
        }

        public void Remove(T item)
        {
            Items.Remove(item);
        }

        public IEnumerable<T> GetEnumerator()
        {
            return Items;
        }
    }

    /// <summary>
    /// Модель бизнес-процесса: задача планирования, станции и упорядоченные этапы.
    /// Процесс идёт по этапам по порядку; последний этап - отправка макета
    /// </summary>
    public class BusinessProcess
    {
        public BusinessProcess()
        {
            Stations = new BPItemCollection<StationDescriber>();
            Stages = new BPItemCollection<BusinessStage>();
            State = State.Add;
        }

        public int id { get; set; }
        public ModesTaskType Task { get; set; }
        public string Description { get; set; }
        public string ShortName { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Есть запущенные экземпляры процесса
        /// </summary>
        public bool Active { get; set; }
        public State State { get; set; }
        public BPItemCollection<StationDescriber> Stations { get; private set; }
        public BPItemCollection<BusinessStage> Stages { get; private set; }

        public string CorrectName
        {
            get { return string.IsNullOrWhiteSpace(Description) ? ShortName : Description; }
        }

        public bool IsChanged()
        {
            return State != State.Fine || Stations.Items.Any(n => n.IsChanged()) || Stages.Items.Any(n => n.IsChanged());
        }

        /// <summary>
        /// Процесс можно исполнять: у него есть хотя бы один этап
        /// </summary>
        public ResultOperation IsValid()
        {
            return Stages.Count > 0
                ? new ResultOperation { Completed = true }
                : new ResultOperation { Completed = false, CompletedMessage = string.Format("Бизнес-процесс '{0}' не содержит этапов", CorrectName) };
        }

        /// <summary>
        /// Копия процесса для пользователя - участника хотя бы одного этапа (null, если он не участвует)
        /// </summary>
        public BusinessProcess GetModelByUser(string login)
        {
            if (!Stages.Items.Any(n => n.HasUserRigth(login))) return null;

            BusinessProcess copy = new BusinessProcess
            {
                id = id, Task = Task, Description = Description, ShortName = ShortName, Enabled = Enabled, Active = Active, State = State
            };
            copy.Stations.State = Stations.State;
            copy.Stages.State = Stages.State;
            foreach (StationDescriber s in Stations.Items)
                copy.Stations.Add(new StationDescriber(s.IdInner, s.IdArea, s.Description) { id = s.id, Users = s.Users, State = s.State });
            foreach (BusinessStage s in Stages.Items)
            {
                BusinessStage stage = new BusinessStage
                {
                    id = s.id, Description = s.Description, ShortName = s.ShortName, TimeLimit = s.TimeLimit,
                    IsEdit = s.IsEdit, IsSend = s.IsSend, IsAgreement = s.IsAgreement, State = s.State
                };
                stage.Users.State = s.Users.State;
                foreach (UserDescriber u in s.Users.Items)
                    stage.Users.Add(new UserDescriber(u.Login) { id = u.id, UserDescription = u.UserDescription, State = u.State });
                copy.Stages.Add(stage);
            }
            return copy;
        }

        /// <summary>
        /// Этап по коду (null, если такого нет)
        /// </summary>
        public BusinessStage GetStage(int id)
        {
            return Stages.Items.FirstOrDefault(n => n.id == id);
        }

        /// <summary>
        /// Следующий этап: для -1 - первый, после последнего (или для неизвестного этапа) - null
        /// </summary>
        public BusinessStage GetNextStage(int id)
        {
            if (id == -1) return Stages.Items.FirstOrDefault();
            BusinessStage stage = GetStage(id);
            int next = stage == null ? Stages.Count : Stages.Items.IndexOf(stage) + 1;
            return next < Stages.Count ? Stages[next] : null;
        }

        /// <summary>
        /// Пользователь участвует во всех этапах
        /// </summary>
        public bool HasFullRigth(string login)
        {
            return Stages.Items.All(n => n.HasUserRigth(login));
        }

        public bool IsSendStage(int idStage)
        {
            BusinessStage stage = GetStage(idStage);
            return stage != null && stage.IsSend;
        }

        /// <summary>
        /// Этапы, на которые участник текущего этапа может вернуть процесс: все предыдущие
        /// </summary>
        public IEnumerable<BusinessStage> RollStageByUser(int idStage, string login)
        {
            BusinessStage stage = GetStage(idStage);
            if (stage == null || !stage.HasUserRigth(login)) return new BusinessStage[0];
            return Stages.Items.Take(Stages.Items.IndexOf(stage)).ToList();
        }

        /// <summary>
        /// Этапы, на которые участник текущего этапа может перевести процесс: следующий
        /// </summary>
        public IEnumerable<BusinessStage> GetNextStagesByUser(int idStage, string login)
        {
            BusinessStage stage = GetStage(idStage);
            BusinessStage next = GetNextStage(idStage);
            if (stage == null || next == null || !stage.HasUserRigth(login)) return new BusinessStage[0];
            return new[] { next };
        }
    }

    /// <summary>
    /// Этап бизнес-процесса: функции (согласование, редактирование данных, отправка макета), участники,
    /// ограничение времени (минуты, -1 - без ограничения), по истечении которого процесс переходит на следующий этап
    /// </summary>
    public class BusinessStage
    {
        public BusinessStage()
        {
            Users = new BPItemCollection<UserDescriber>();
            TimeLimit = -1;
            State = State.Add;
        }

        public int id { get; set; }
        public string Description { get; set; }
        public string ShortName { get; set; }
        public int TimeLimit { get; set; }
        public bool IsEdit { get; set; }
        public bool IsSend { get; set; }
        public bool IsAgreement { get; set; }
        public State State { get; set; }
        public BPItemCollection<UserDescriber> Users { get; private set; }

        public string CorrectName
        {
            get { return string.IsNullOrWhiteSpace(Description) ? ShortName : Description; }
        }

        public bool HasUserRigth(string login)
        {
            return Users.Items.Any(n => n.Login == login);
        }

        public bool IsChanged()
        {
            return State != State.Fine || Users.Items.Any(n => n.IsChanged());
        }
    }

    /// <summary>
    /// Станция бизнес-процесса: код станции, область (0, 1 - индекс слоёв), описание и участники ("loginW" - планирует,
    /// "loginI" - просматривает; через ";")
    /// </summary>
    public class StationDescriber
    {
        public StationDescriber(int idInner, int idArea, string description)
        {
            IdInner = idInner;
            IdArea = idArea;
            Description = description;
            State = State.Add;
        }

        public int id { get; set; }
        public int IdInner { get; private set; }
        public int IdArea { get; private set; }
        public string Description { get; private set; }
        public string Users { get; set; }
        public State State { get; set; }

        public bool IsChanged()
        {
            return State != State.Fine;
        }
    }

    /// <summary>
    /// Участник этапа бизнес-процесса
    /// </summary>
    public class UserDescriber
    {
        public UserDescriber(string login)
        {
            Login = login;
            State = State.Add;
        }

        public int id { get; set; }
        public string Login { get; private set; }
        public string UserDescription { get; set; }
        public State State { get; set; }

        public bool IsChanged()
        {
            return State != State.Fine;
        }
    }
}
