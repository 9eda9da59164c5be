using System;
using Modes.Common;
using System.Collections.Generic;
using System.Xml;
using Modes.BusinessLogic;
using Modes.NetAccess;

namespace Modes.DataAccess
{
    /// <summary>
    /// Конфигурация шлюзов, квитанции и архив оригиналов обмена со шлюзом СО
    /// </summary>
    public interface IApiGateConnect
    {
        GateConnection[] GetGateWayConnect(bool fullDate, DateTime? dtTarget, string[] clientIds);
        List<GateWay> GetAllGate();

        /// <summary>
        /// Параметры обмена со шлюзом (update и save вызывающие не задают: null, false)
        /// </summary>
        AutoUpdateGW AutoUpdateGS(AutoUpdateGW update, bool save);

        /// <summary>
        /// Неотправленные квитанции участников clientIds ("c1;c2;")
        /// </summary>
        IEnumerable<GateTaskVersion> GetTargetAcc(string clientIds);

        /// <summary>
        /// Записывает версии с отправленными квитанциями (уровень квитирования null записывается как 0)
        /// </summary>
        void SetAccComplete(GateTaskVersion[] versions);

        /// <summary>
        /// Сохраняет оригинал обмена (запрос и ответ шлюза) в архив
        /// </summary>
        ResultOperation SaveOriginal(DateTime dtTarget, OriginalStorageType type, int idGate, DateTime dtSave, XmlDocument original, XmlDocument reply, string author = null);

        /// <summary>
        /// Сохраняет полученный плановый график: оригинал в архив, значения - версией графика; результат -
        /// ResultOperationSaveOriginal с версией
        /// </summary>
        ResultOperation SaveOriginal(DateTime dtTarget, PlanType type, int idGate, DateTime dtSave, XmlDocument original);
    }

    /// <summary>
    /// API сервера Modes для пула соединений со шлюзом СО: события, пользователь сервера, макеты, пользователи, шлюзы
    /// </summary>
    public interface IAggregateApi : IApiGateConnect, Api.IApiMaket53500, Api.IApiSecurity
    {
        void GenerateEvent(MEvent ev);

        /// <summary>
        /// Пользователь, от имени которого работает сервер
        /// </summary>
        ModesUserInfo UserInfoRoles { get; }

        /// <summary>
        /// Новый срез модели на сутки (treeKind - вид дерева ModesTreeKind, 0 - все объекты)
        /// </summary>
        IModesTimeSlice GetGenObjectsForDay(DateTime dtTarget, int idArea, bool fillValues, int treeKind = 0);

        /// <summary>
        /// Слои планирования зоны idArea
        /// </summary>
        IEnumerable<ModesLayer> GetLayersByArea(int idArea);

        /// <summary>
        /// Лицензированные экземпляры (лицензии нет: пустой список)
        /// </summary>
        string[] CurrentCL();
    }
}
