using System;
using System.Collections.Generic;
using System.Linq;

namespace Modes
{
    /// <summary>
    /// Слой данных задачи: смещение (в минутах от начала целевых суток), с которого слой действует
    /// </summary>
    public class ModesLayer : IComparable<ModesLayer>
    {
        public ModesLayer(int id, int idTask, string name, int localOffSet, int offset, int? idArea = null,
            DayOfWeek? day = null, int? period = null, int offsetNotify = 0, int offsetSystem = 0)
        {
            Id = id;
            IdTask = idTask;
            Name = name;
            OffsetLocal = localOffSet;
            Offset = offset;
            Area = idArea;
            Day = day;
            Period = period;
            OffsetNotify = offsetNotify;
            OffsetSystem = offsetSystem;
        }

        public int Id { get; private set; }
        public int IdTask { get; private set; }
        public string Name { get; private set; }
        public int OffsetLocal { get; private set; }
        public int Offset { get; private set; }
        public int? Area { get; private set; }
        public DayOfWeek? Day { get; private set; }
        public int? Period { get; private set; }
        public int OffsetNotify { get; private set; }
        public int OffsetSystem { get; private set; }

        /// <summary>
        /// Слои упорядочены по локальному смещению
        /// </summary>
        public int CompareTo(ModesLayer other)
        {
            return OffsetLocal.CompareTo(other.OffsetLocal);
        }
    }

    public static class CurrentLayerUtil
    {
        /// <summary>
        /// Текущий слой на момент now для суток dtTarget: последний по смещению слой, который уже начал действовать
        /// (если ни один не начал - самый ранний)
        /// </summary>
        public static ModesLayer GetCurrentLayer(DateTime now, DateTime dtTarget, IEnumerable<ModesLayer> layers)
        {
            return GetCurrentLayer(now, dtTarget, layers, n => n.OffsetLocal);
        }

        /// <summary>
        /// Текущий слой суток dtTarget на текущий момент (DateTime.UtcNow) по локальному или системному смещению слоёв
        /// </summary>
        public static ModesLayer GetCurrentLayer(DateTime dtTarget, IEnumerable<ModesLayer> layers, LayerOffset layerOffset)
        {
            return GetCurrentLayer(DateTime.UtcNow, dtTarget, layers,
                layerOffset == LayerOffset.Local ? (Func<ModesLayer, int>)(n => n.OffsetLocal) : n => n.OffsetSystem);
        }

        private static ModesLayer GetCurrentLayer(DateTime now, DateTime dtTarget, IEnumerable<ModesLayer> layers, Func<ModesLayer, int> offset)
        {
            List<ModesLayer> sorted = layers.OrderBy(offset).ToList();
            ModesLayer result = sorted.FirstOrDefault();
            foreach (ModesLayer layer in sorted)
            {
                if (dtTarget.AddMinutes(offset(layer)) <= now)
                {
                    result = layer;
                }
            }
            return result;
        }
    }
}
