using System;
using Modes.DataAccess.DataSets;

namespace Modes.DataAccess
{
    /// <summary>
    /// Заявки на ремонт (ZVK): заявки, справочники, связь оборудования ПК Заявки с оборудованием Системы
    /// </summary>
    public interface IManagerZVK
    {
        ZVKDataSet GetZVKByRange(DateTime dtBegin, DateTime dtEnd, ModelType? modelType);
        ZVKDataSet GetZVKById(int id);
        void SetZVK(ZVKDataSet zvk);
        ZVKDataSet GetDictionary();
        ZVKDataSet GetZVKParamsMapping();
        ZVKDataSet GetMappingEquipments();
        void SetMappingEquipments(ZVKDataSet mapping, bool inTransaction);
    }
}
