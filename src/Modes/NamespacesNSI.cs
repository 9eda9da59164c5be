// Пространства имён, которые файлы задач НСИ, новостей и AGW_Model подключают директивой using, но типов из них не берут
namespace Modes.PlanTemplateLibrary
{
}

namespace Modes.DataAccess.EquipmentsDataSetTableAdapters.ViewsPermissionsTableAdapters
{
}

namespace Modes.DataAccess.DataSetsTableAdapters
{
}

namespace Renteza.Cryptography
{
}

namespace Modes.BusinessLogic.DBCoherer
{
}

namespace SOLibrary
{
}

namespace Modes.BusinessLogic.Providers
{
}

namespace Modes.DataAccess.Equipments
{
}

namespace Modes.DataAccess.Message.Processing
{
}

namespace Modes.DataAccess.ModesUserInfoData
{
}

namespace Modes.Providers.SOInformationSettings.UtmForecast
{
}

namespace WEB_srv_tv
{
}

namespace AlvoNix.WebService.Client
{
}

namespace AlvoNix.Xml
{
}

namespace Modes.BusinessLogic.CommonHelpers.TaskCache
{
}

namespace Modes.DataAccess.Module
{
}

namespace Modes.BusinessLogic.TasksGate
{
}

namespace Modes.BusinessLogic.Checks
{
}

namespace Modes.BusinessLogic.CountObjects
{
}

namespace Refs
{
}

namespace Modes.NetAccess.NMessage
{
}

namespace Modes.BusinessLogic.GWInteraction
{
}

namespace Modes.BusinessLogic.Services
{
}

namespace Modes.CommonUI
{
}
