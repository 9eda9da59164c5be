using System;

namespace Modes
{
    /// <summary>
    /// Исключение бизнес-логики Modes с сообщением для пользователя
    /// </summary>
    public class ModesCommonExeption : Exception
    {
        public ModesCommonExeption(string message)
            : base(message)
        {
        }
    }
}
