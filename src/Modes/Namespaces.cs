// Пространства имён, которые файлы подключают директивой using, но типов из них не берут
namespace Modes.Entities
{
}

namespace Modes.DataAccess.Entities
{
}

namespace Modes.Abstract
{
}

namespace Modes.Services
{
}

namespace Modes.Common
{
}

namespace Modes.TableOperations
{
}

namespace Modes.ModesDataSetTableAdapters
{
}

namespace Modes.ModesMaketListDataSetTableAdapters
{
}

namespace Modes.BusinessLogic.ManagerBusinessObjects
{
}

namespace Modes.BusinessLogic.Converters
{
}

namespace Modes.DataAccess.Timeline
{
}

namespace Modes.DataAccess.ModesStorageDataSetTableAdapters
{
}

namespace Modes.DataAccess.DataDataSetTableAdapters
{
}

namespace Modes.DataAccess.EquipmentsDataSetTableAdapters
{
}

namespace Modes.DataAccess.OptionsDataSetTableAdapters
{
}

namespace Modes.NetAccess.NetInfo
{
}

namespace Modes.BusinessLogic.Soap
{
}

namespace Modes.NetExchange
{
}

namespace Modes.NetExchange.BusinessLogic
{
}

namespace Infrastructure
{
}

namespace NWModes
{
}

namespace Modes.RoleProvider
{
}

namespace Modes.SecurityReal
{
}

namespace Modes.CoreXmlSchema
{
}

namespace Modes.Soap.MessagePresenter
{
}

namespace Modes.Soap.ISO
{
}

namespace Modes.Interval
{
}

namespace Modes.DataAccess.TableAdapters
{
}

namespace Modes.PlanRecorder
{
}
