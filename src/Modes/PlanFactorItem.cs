/*
 * Serializable plan factor record: an id, a name, a description and a default colour name, each
 * freely settable.
 */
using System;

namespace Modes
{
    /// <summary>
    /// Фактор планового графика
    /// </summary>
    [Serializable]
    public class PlanFactorItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DefaultColourName { get; set; }
    }
}
