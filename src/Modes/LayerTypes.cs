using System.Security.Cryptography.X509Certificates;

namespace Modes
{
    /// <summary>
    /// Смещение слоя, по которому выбирается текущий слой: локальное (MODES_Layers.localOffSet)
    /// или системное (ограничение шлюза MODES_GateWayLayer типа 1)
    /// </summary>
    public enum LayerOffset
    {
        Local = 0,
        System = 1
    }

    /// <summary>
    /// Задача планирования (MODES_Tasks)
    /// </summary>
    public class ModesTask
    {
        public ModesTask(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Изменение смещений слоя: системное смещение слоя (null - не менять) и ограничение шлюза типа NType
    /// (NotifyOffset = 0 - удалить ограничение)
    /// </summary>
    public class ModesLayerChange
    {
        public int idLayer { get; set; }
        public int? SystemOffset { get; set; }
        public int NType { get; set; }
        public int NotifyOffset { get; set; }
    }

    /// <summary>
    /// Тип диспетчерского центра
    /// </summary>
    public enum ControlCenterTypes
    {
        None = 0
    }

    /// <summary>
    /// Сведения о локальном диспетчерском центре
    /// </summary>
    public class LocalCCInfo
    {
        /// <summary>
        /// Зоны, в которых работает пользователь
        /// </summary>
        public int[] Areas { get; set; }
        public string Description { get; set; }
        public ControlCenterTypes CCType { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public bool IsMCLE { get; set; }
    }
}
