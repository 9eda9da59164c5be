using Modes.BusinessLogic;
using Modes.NetAccess;

namespace Renteza.Modes.Event.Filtration
{
    /// <summary>
    /// Справочник событий: категории по идентификатору
    /// </summary>
    public class EventCategoryCollecton : ModesCollection<EventCategory>, IEventCategoryCollecton
    {
        public void AddCategory(EventCategory category)
        {
            AddItem(category);
        }

        /// <summary>
        /// Тип события по идентификатору во всех категориях; null, если его нет в справочнике
        /// </summary>
        public EventDefinition FindEventById(int id)
        {
            foreach (EventCategory category in this)
            {
                if (category.Events.ContainsId(id))
                    return category.Events[id];
            }
            return null;
        }
    }

    /// <summary>
    /// Категория событий: её номер задаёт класс события (MEvent) и набор параметров
    /// </summary>
    public class EventCategory : IModesCollectionItem
    {
        public EventCategory(int id, string name)
        {
            Id = id;
            Name = name;
            Events = new EventDefinitionCollection();
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public EventDefinitionCollection Events { get; private set; }
    }

    /// <summary>
    /// Типы событий категории по идентификатору
    /// </summary>
    public class EventDefinitionCollection : ModesCollection<EventDefinition>
    {
        public void AddEventDefinition(EventDefinition definition)
        {
            AddItem(definition);
        }
    }

    /// <summary>
    /// Тип события справочника: идентификатор (Modes.EventType), имя, категория и параметры (по идентификатору и по имени)
    /// </summary>
    public class EventDefinition : IModesCollectionItem
    {
        public EventDefinition(int id, string name, EventCategory category)
        {
            Id = id;
            Name = name;
            Category = category;
            Params = new ModesCollection<EventParamDefinition>();
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public EventCategory Category { get; private set; }
        public ModesCollection<EventParamDefinition> Params { get; private set; }

        public void AddParam(EventParamDefinition param)
        {
            Params.AddItem(param);
        }
    }

    /// <summary>
    /// Параметр типа события: идентификатор, имя, признак списка значений, описание
    /// </summary>
    public class EventParamDefinition : IModesCollectionItem
    {
        public EventParamDefinition(int id, string name, bool listParam, string description)
        {
            Id = id;
            Name = name;
            ListParam = listParam;
            Description = description;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public bool ListParam { get; private set; }
        public string Description { get; private set; }
    }
}
