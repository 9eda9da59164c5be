namespace Modes
{
    /// <summary>
    /// Тип события журнала: идентификатор события (idEv справочника событий).
    /// Структура с целочисленными константами, а не перечисление: MEvent.Id - число, которое сравнивают и с числами
    /// (Id == 456), и с членами EventType (switch (e.Id) { case EventType.X: }, e.Id.Equals(EventType.X)).
    /// Идентификаторы сгруппированы по сотням по категории справочника: категория N - (N + 1) * 100 + k,
    /// как номера 755-764 (NSI GW, категория 6), 854-855 (ПГ, 7), 951-955 (Back, 8), которыми код создаёт события.
    /// </summary>
    public struct EventType
    {
        // 0 - НСИ (MEventNSIInfo)
        public const int ImportNSI = 101;
        public const int DataBaseNSI_SaveNSI = 102;

        // 1 - макеты (MEventMaket)
        public const int ImportModelMarket = 201;
        public const int ExportModelMarket = 202;
        public const int ImportModelMarketError = 203;
        public const int ExportModelMarketError = 204;
        public const int MODELING_START = 205;
        public const int MODELING_FINISH = 206;
        public const int MODELING_ERROR = 207;
        public const int SYNC_IMPORT_START = 208;
        public const int SYNC_IMPORT_END = 209;
        public const int SYNC_IMPORT_ERROR = 210;
        public const int ImportModelMarketHist = 211;
        public const int ExportModelMarketHist = 212;
        public const int SC_ALARM_LOG = 213;
        public const int GW_Warning = 214;
        public const int GW_Error = 215;
        public const int MODELING_NOTICE = 216;
        public const int MODELING_FETCH_BACWARD_START = 217;
        public const int MODELING_FETCH_BACWARD_END = 218;
        public const int CreateMaketOrChangePrticipants_CreateMaket = 219;
        public const int ChangeMaketState_LockMaket = 220;
        public const int ChangeMaketState_UnlockMaket = 221;
        public const int ChangeMaketState_SendMaket = 222;
        public const int ChangeMaketState_RejectSendMaket = 223;

        // 2 - данные (MEventDataInfo)
        public const int ExportData = 301;

        // 3 - пользователи и права (MEventUserAccess)
        public const int PasswordChange = 401;
        public const int RoleChange = 402;
        public const int ChangeUserState_ChangeRight = 403;

        // 4 - бизнес-процессы (MEventBusinesProcess)
        public const int BP_Started = 501;
        public const int BP_Finished = 502;
        public const int BP_Stopped = 503;
        public const int BP_Selected = 504;
        public const int BP_Error = 505;
        public const int BP_Stupid = 506;
        public const int BP_TimeOUT = 507;
        public const int BPStationMessageInfo = 508;
        public const int BPStationMessageLock = 509;
        public const int BPStationMessageUnlock = 510;
        public const int BPStationMessageIndividual = 511;
        public const int BPStationMessageRoll = 512;
        public const int BPStationMessageAutoChange = 513;
        public const int BPMessageRallBackFailure = 514;

        // 5 - модули (MEventModuleWorkProcess)
        public const int CommandStartModule = 601;
        public const int LogKorrModule = 602;

        // 6 - НСИ шлюза (MEventNSIInfoGW)
        public const int DefaultFileExportEvents = 701;
        public const int DefaultFileImportEvents = 702;
        public const int ImportNSICaa = 703;
        public const int ImportNSICim = 704;
        public const int ImportNSIHistModeling = 705;
        public const int ImportNSIArchivePG = 706;

        // 7 - ПГ (MEventPG)
        public const int PG_Uploaded = 801;
        public const int PG_Changed = 802;
        public const int PG_Succesfully = 803;
        public const int PG_Notification = 804;
        public const int PG_Activated = 805;

        // 8 - обратная выборка (MEventBack); CIMIStateSample и CIMSTATESAMPLE - разные события (метки одного switch)
        public const int MODELING_FETCH_BACKWARD_CIMTRANSFERBUILDER_ERROR = 901;
        public const int MODELING_FETCH_BACKWARD_CIMINFOPORTION_ERROR = 902;
        public const int MODELING_FETCH_BACKWARD_CIMSTATESAMPLETASK_ERROR = 903;
        public const int MODELING_FETCH_BACKWARD_CIMIStateSample_ERROR = 904;
        public const int MODELING_FETCH_BACKWARD_CIMSTATESAMPLE_ERROR = 905;

        // 9 - подтверждения заявок (MEventZVK)
        public const int Confirm150 = 1001;

        // 10 - экспорт (MEventExport)
        public const int ExportNSIInfo = 1101;
        public const int ExportNSIInfoLong = 1102;

        private readonly int id;

        private EventType(int id)
        {
            this.id = id;
        }

        public static implicit operator int(EventType type)
        {
            return type.id;
        }

        public static implicit operator EventType(int id)
        {
            return new EventType(id);
        }

        public override string ToString()
        {
            return id.ToString();
        }
    }
}
