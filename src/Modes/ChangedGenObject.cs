using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Modes
{
    /// <summary>
    /// Узел дерева изменений: объект (или характеристика) с изменёнными узлами-потомками
    /// </summary>
    public interface IChangedGenObject
    {
        int Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        IChangedGenObject Owner { get; set; }
        ObservableCollection<IChangedGenObject> Children { get; }

        /// <summary>
        /// Есть изменения в узле или его потомках
        /// </summary>
        bool IsChanged { get; set; }
    }

    /// <summary>
    /// Объект в дереве изменений
    /// </summary>
    [Serializable]
    public class ChangedGenObject : IChangedGenObject
    {
        public ChangedGenObject()
        {
            Children = new ObservableCollection<IChangedGenObject>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public IChangedGenObject Owner { get; set; }
        public ObservableCollection<IChangedGenObject> Children { get; private set; }
        public bool IsChanged { get; set; }
    }

    /// <summary>
    /// Характеристика в дереве изменений: пары значений по точкам (значение объекта и значение макета)
    /// </summary>
    [Serializable]
    public class VarParamChanged : ChangedGenObject
    {
        public VarParamChanged(IChangedGenObject owner)
        {
            Owner = owner;
            Values = new List<ChangedValue>();
        }

        public ModesValueType ValueType { get; set; }
        public List<ChangedValue> Values { get; private set; }

        public int Count
        {
            get { return Values.Count; }
        }

        public void AddValue(int index, int idParam, object baseValue, object maketValue, bool isManual)
        {
            Values.Add(new ChangedValue { Index = index, BaseValue = baseValue, MaketValue = maketValue, IsManual = isManual });
        }
    }

    /// <summary>
    /// Пара значений характеристики в точке index
    /// </summary>
    [Serializable]
    public class ChangedValue
    {
        public int Index { get; set; }
        public object BaseValue { get; set; }
        public object MaketValue { get; set; }
        public bool IsManual { get; set; }
    }
}
