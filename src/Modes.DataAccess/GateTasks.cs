namespace Modes.DataAccess
{
    /// <summary>
    /// Задача подключения к шлюзу СО. Значения 0..5 - виды сертификатов подключения (MODES_GWObjectUserCertificate.Task):
    /// НСИ и новости (None; при подборе подключений - без отбора по сертификату), плановые графики (ПГ), обратный ход (ОХ)
    /// и отправка макетов ОУ, РСВ, ВСВГО.
    /// Значения от 6 - виды сообщений, которые шлюз адресует иначе (квитанции - абоненту квитанций, применение ПГ -
    /// абоненту макетов); они подписываются сертификатом своей задачи (User_Task_Certificates.GetCertificate)
    /// </summary>
    public enum GateTasks
    {
        /// <summary>
        /// Values are stored as numbers in the task column of MODES_GWObjectUserCertificate, so
        /// renumbering a member changes the meaning of existing rows.
        /// </summary>
        None = 0,
        /// <summary>
        /// GetGateScheduleData uses 1 and 2 as SQL literals on gateTask (1 becomes Type 0, 2
        /// becomes Type 1), so PG and Backup must keep these values.
        /// </summary>
        PG = 1,
        Backup = 2,
        OU = 3,
        RSV = 4,
        VSVGO = 5,
        setPGConfirm = 6,
        setMIConfirm = 7,
        applyPGDataToSD = 8,
        getLastModelPGVersion = 9,
        applyPGDataToAF = 10
    }

    /// <summary>
    /// Вид оригинала обмена со шлюзом в архиве оригиналов (MODES_Originals.type). К PGACC прибавляется тип графика
    /// (PlanType), к MIACC - задача (ModesTaskType)
    /// </summary>
    public enum OriginalStorageType
    {
        PG = 1,
        emFactAcc = 2,
        emFactAccSalo = 3,
        emFactAccTotal = 4,
        SO_RefusedSent = 5,
        SO_SendDiszpetcerMaket = 6,
        SO_SendRezerv = 7,
        SO_SendVsvgo = 8,
        SendOutMail = 9,
        SendReserveMail = 10,
        SendVsvgoMail = 11,
        /// <summary>
        /// Макеты участника, полученные обратным ходом (разбираются в макет станции без расчёта): новый, принятый, просроченный
        /// </summary>
        MAKET_TOCELL = 12,
        MAKET_TOCELL_ACCEPTED = 13,
        MAKET_TOCELL_OVERDUE = 14,
        /// <summary>
        /// PGACC and MIACC are bases with a plan type or task added, so PGACC with plan type 3 is
        /// stored as 103. Added values must stay below 100, or a PGACC value would reach the MIACC
        /// range.
        /// </summary>
        PGACC = 100,
        MIACC = 200
    }
}
