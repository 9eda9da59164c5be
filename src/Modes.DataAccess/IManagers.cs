using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Modes.DataAccess
{
    /// <summary>
    /// Метаданные: типы объектов, их характеристики, типы значений и перечисления
    /// </summary>
    public interface IManagerMetadata
    {
        MetadataDataSet GetMetadataByDay(DateTime date, int idArea);
        DateTime GetMetaDataVersion(int idArea);
    }

    /// <summary>
    /// Оборудование: объекты и их условно-постоянные значения
    /// </summary>
    public interface IManagerEquipment
    {
        ModelType ManagerModelType { get; }
        EquipmentsDataSet GetEquipments();
        EquipmentsDataSet GetEquipmentsByArea(int idArea);
        EquipmentsDataSet GetEquipmentsByDay(DateTime date, int idArea);
        EquipmentsDataSet GetEquipmentsByDayForObjs(DateTime date, List<int> objInners, int idArea);
        EquipmentsDataSet GetEquipmentByDay(DateTime date, int idInner, int idArea);
        DateTime?[] GetPermanentRangeFromDay(DateTime date);
    }

    /// <summary>
    /// Значения условно-переменных характеристик (MODES_VarVal)
    /// </summary>
    public interface IManagerData
    {
        DataDataSet GetActualDataForDay(DateTime date);
        DataDataSet GetActualDataForObjects(IList<int> objInners, DateTime date, int sourceType, int idTask, DbTransaction transaction = null);
        DataDataSet[] GetActualDataForObjectDataWnd(int objInner, DateTime date, int dataWnd, int sourceType, int idTask);
        void Update(DataDataSet data, int idUser, bool isBackData, DbConnection connection = null, DbTransaction transaction = null);
        void SetUneditableParamsValuesToLayer(DataDataSet data, DateTime dt, int idLayer);
    }

    /// <summary>
    /// Настройки: слои
    /// </summary>
    public interface IManagerOptions
    {
        OptionsDataSet GetLayers();
        OptionsDataSet GetLayersByArea(int idArea);
    }

    /// <summary>
    /// Список макетов
    /// </summary>
    public interface IManagerMaketList
    {
        MaketListDataSet GetMakets(Guid[] maketUids, bool fillData);
        MaketListDataSet GetMaketHeaders(DateTime dt1, DateTime dt2);
        MaketListDataSet GetMaketHeaders(Guid[] maketUids);
        void UpdateMakets(MaketListDataSet maketDataSet, DbConnection connection = null, DbTransaction transaction = null);
        MaketListDataSet GetAcceptMaketByObjects(List<int> lstIdInnerObjects, DateTime date, int idlayer);
        MaketListDataSet GetAcceptMaketBySender(string idInnerControlCenter, DateTime date, int idlayer);
        DataTable GetMaketsInfragibleObjects(Guid[] mridMakets);
        HashSet<Guid> GetGuidRgt(Guid[] mridMakets, bool WhichHas);
    }
}
