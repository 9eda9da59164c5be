// Пространства имён, которые файлы подключают директивой using, но типов из них не берут
namespace Modes.Entities
{
}

namespace Modes.DataAccess.Entities
{
}
