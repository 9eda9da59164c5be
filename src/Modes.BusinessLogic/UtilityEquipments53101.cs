namespace Modes.BusinessLogic
{
    /// <summary>
    /// Справочник оборудования подсистемы 53101: те же поиски по внутреннему коду и дате, что у UtilityEquipments53500,
    /// над оборудованием 53101 (готовится тем же PrepEquipments с менеджером оборудования 53101)
    /// </summary>
    public class UtilityEquipments53101 : UtilityEquipments53500
    {
    }
}
