/*
 * Gives each instance of a derived class a protected object to lock on.
 */
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
    public class AdapterBase
    {
        protected object locker = new object();

        public AdapterBase()
		{ }
    }
}
