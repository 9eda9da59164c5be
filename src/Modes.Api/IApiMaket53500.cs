using System;
using System.Collections.Generic;
using System.Xml;
using Modes.BusinessLogic;

namespace Modes.Api
{
    /// <summary>
    /// Макеты 53500 для отправки в СО: заголовки, оборудование, состояние отправки, ответы шлюза, формирование документа
    /// </summary>
    public interface IApiMaket53500
    {
        IList<IMaketHeader> GetMaketHeaders(Guid[] mrids);

        /// <summary>
        /// Заголовки макетов на сутки с dt1 до dt2
        /// </summary>
        IList<IMaketHeader> GetMaketHeaders(DateTime dt1, DateTime dt2);
        IList<IMaketEquipmentInfo> GetMaketEquipmentInfo(IList<Guid> mrids);
        Dictionary<Guid, IMaketEquipmentInfo> GetMaketsInfragibleObjects(Guid[] mrids);
        IList<IMaketEquipment> GetMaketEquipment(IList<Guid> mrids);

        /// <summary>
        /// Меняет состояние отправки макета (StateProceed остаётся); comment - комментарий макета
        /// </summary>
        void ChangeMaketStatePosted53500(Guid mrid, StatePosted state, string comment);

        /// <summary>
        /// Ответы шлюза по макетам (и комментарии, если заданы)
        /// </summary>
        void SetGateMaketAnswers(Guid[] mrids, string[] answers, string[] comments);

        /// <summary>
        /// Документ макета задачи task по дереву root на сутки dtTarget (включены объекты с IncludeInMaket)
        /// </summary>
        XmlDocument GenerateMaket(IGenObject root, DateTime dtTarget, ModesTaskType task, ParamSource[] paramSources, bool isStationMaket, SyncZone syncZone);
    }
}
