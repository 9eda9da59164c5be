using System;
using System.Collections.Generic;

namespace Modes.DataAccess
{
    /// <summary>
    /// Параметры обмена со шлюзом (MODES_AutoUpdateGW): повторные опросы ПГ и обратного хода в окне расписания,
    /// время до повтора после ошибки (минуты, -1 - нарастающая пауза задачи), сохранение ответов, proxy, почта макетов
    /// </summary>
    public class AutoUpdateGW
    {
        public AutoUpdateGW()
        {
            PGReset = BackReset = -1;
        }

        public bool PGCheck { get; set; }
        public bool BackCheck { get; set; }
        public int PGReset { get; set; }
        public int BackReset { get; set; }
        public bool SaveForcedBackPGMPPMReply { get; set; }
        public bool SaveRefuseMaket { get; set; }
        public bool UseProxy { get; set; }
        public string proxyAddress { get; set; }
        public string proxyUserName { get; set; }
        public string proxyPassword { get; set; }
        public bool proxyUseNTLM { get; set; }
        public string MaketMailSMTPServer { get; set; }
        public int MaketMailSMTPPort { get; set; }
        public bool MaketMailSMTPAuth { get; set; }
        public string MaketMailSMTPUser { get; set; }
        public string MaketMailSMTPPass { get; set; }
        public string MaketMailFrom { get; set; }
    }

    /// <summary>
    /// Локальные параметры пула: пользователь, от имени которого работает сервер, резервный адрес шлюза и его proxy
    /// (если UseLocalParam), смена основного и резервного адресов, физический ключ
    /// </summary>
    public class LocalParams
    {
        public LocalParams()
        {
            PhysKey = TC.Empty(GateTasks.OU);
        }

        public ModesUserInfo UI { get; set; }
        public bool UseLocalParam { get; set; }
        public string ReservURI { get; set; }
        public string reservProxyAddress { get; set; }
        public string reservProxyUserName { get; set; }
        public string reservProxyPassword { get; set; }
        public bool reservProxyUseNTLM { get; set; }
        public bool SwapGateUrl { get; set; }
        public TC PhysKey { get; set; }

        /// <summary>
        /// Подключения с учётом локальных параметров (их подстановок нет: подключения как есть)
        /// </summary>
        public static IEnumerable<GateConnectionParam> SubsAndDcrp(IEnumerable<GateConnectionParam> connections, LocalParams param)
        {
            return connections;
        }
    }

    /// <summary>
    /// Результат сохранения оригинала: версия данных, предупреждение, станции, данные которых в нём
    /// </summary>
    public class ResultOperationSaveOriginal : Modes.Common.ResultOperation
    {
        public DateTime Version { get; set; }
        public string Warning { get; set; }
        public IEnumerable<string> Statinos { get; set; }
    }
}
