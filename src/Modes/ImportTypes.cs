namespace Modes
{
    /// <summary>
    /// Типы оборудования СО (MODES_ObjectTypes.id), по которым импорт ПГ выбирает значения: нагрузка суммируется
    /// в значение энергообъекта - станции (тип 1, как у станций UtilityEquipments53500)
    /// </summary>
    public enum EquipmentTypes
    {
        /// <summary>
        /// Values are MODES_ObjectTypes ids. Load (3) values are summed into the value of type 1,
        /// the station.
        /// </summary>
        EnergyObject = 1,
        Load = 3
    }

    /// <summary>
    /// Слой модели, в который ложится документ СО (значение по умолчанию до разбора макета)
    /// </summary>
    public enum ModelLayerType
    {
        /// <summary>
        /// The default value, so a layer that has not been set reads as SO_PLAN until the maket is
        /// parsed.
        /// </summary>
        SO_PLAN = 0
    }

    /// <summary>
    /// Комментарий к значению характеристики
    /// </summary>
    public class CommentInfo
    {
    }
}
