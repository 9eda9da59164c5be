using System;

namespace Modes.DataAccess
{
    /// <summary>
    /// Внешние модули (проверка, расчёт, автозаполнение) по датам действия
    /// </summary>
    public interface IManagerModules
    {
        ModulesDataSet GetAllPeriods();
        ModulesDataSet GetModuleByDate(DateTime dt, string name);
        void UpdateModule(ModulesDataSet changes, bool inTransaction);
        void SetNewVersion(DateTime version, ModesModule module);
        DateTime GetVersionModule(ModesModule module);
    }
}
