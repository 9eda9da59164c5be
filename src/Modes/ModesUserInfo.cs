using Modes.Common;

namespace Modes
{
    /// <summary>
    /// Пользователь и его права на станции
    /// </summary>
    public class ModesUserInfo
    {
        private readonly CardUser card;

        public ModesUserInfo(CardUser card)
        {
            this.card = card;
        }

        public string Login { get { return card.UserLogin; } }
        public string Description { get { return card.Description; } }

        /// <summary>
        /// Может ли пользователь работать с данными станции idInner по задаче task: станция закреплена за ним
        /// </summary>
        public bool IsRoles(int idInner, ModesTaskType task)
        {
            return card.ControlledStations != null && System.Array.IndexOf(card.ControlledStations, idInner) >= 0;
        }
    }
}
