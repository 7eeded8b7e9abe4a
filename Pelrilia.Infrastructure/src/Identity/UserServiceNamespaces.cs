// Imported by UserService.cs; nothing else holds these namespaces.
namespace Pelrilia.Application.Notifications
{
}

namespace Pelrilia.Domain.Constants
{
}
