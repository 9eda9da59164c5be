namespace Modes.Model53500
{
    /// <summary>
    /// Задача расчёта характеристики (MODES_ObjectTypesParams_Task.idTask)
    /// </summary>
    public enum CalcTasks
    {
        VSVGO = 0,
        RSV = 1,
        OU = 2
    }
}
