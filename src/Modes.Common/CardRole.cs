/*
 * Holds a role's name, description and function names, set once in the constructor; the private
 * setters keep them fixed afterwards, though the array itself is stored as passed.
 */
namespace Modes.Common
{
    /// <summary>
    /// Карточка роли: имя, описание и функции
    /// </summary>
    public class CardRole
    {
        public CardRole(string name, string description, string[] functions)
        {
            Name = name;
            Description = description;
            Functions = functions;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string[] Functions { get; private set; }
    }
}
