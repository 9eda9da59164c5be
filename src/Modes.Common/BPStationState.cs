using System;

namespace Modes.Common
{
    /// <summary>
    /// Блокировка бизнес-процесса станции на сутки
    /// </summary>
    public enum BPBlockType
    {
        NoLock,
        /// <summary>
        /// Заблокирован сессией пользователя
        /// </summary>
        LockUser,
        /// <summary>
        /// Заблокирован отправляемым макетом
        /// </summary>
        LockByMaket,
        /// <summary>
        /// Нет прав на задачу планирования
        /// </summary>
        LockTask
    }

    /// <summary>
    /// Состояние бизнес-процесса станции на сутки: текущий и предыдущий этапы, связанный макет, блокировка
    /// </summary>
    public class BPStationState
    {
        public BPStationState(int idInner, int idBP, DateTime dt)
        {
            IdInner = idInner;
            IdBP = idBP;
            Dt = dt;
        }

        public int IdInner { get; private set; }
        public int IdBP { get; private set; }
        public DateTime Dt { get; private set; }
        public int? IdStageCurrent { get; set; }
        public int? IdStageLast { get; set; }
        public Guid? Mrid { get; set; }
        public string User { get; set; }
        public bool IsOutOfDate { get; set; }
        public BPBlockType BlockType { get; set; }
        public string Description { get; set; }
        public SendedMaket[] SendedMakets { get; set; }
    }

    /// <summary>
    /// Отправленный макет завершённого бизнес-процесса
    /// </summary>
    public class SendedMaket
    {
        public DateTime dtSend { get; set; }
        public Guid Mrid { get; set; }
        public int Task { get; set; }
    }

    /// <summary>
    /// Уточнение бизнес-процесса администратором станций: станции и участники этапов
    /// </summary>
    public class BPRefine
    {
        public int Id { get; set; }
        public int[] Stations { get; set; }
        public BPStageRefine[] StagesUser { get; set; }
    }

    /// <summary>
    /// Участники (логины) этапа бизнес-процесса
    /// </summary>
    public class BPStageRefine
    {
        public int Id { get; set; }
        public string[] Users { get; set; }
    }
}
