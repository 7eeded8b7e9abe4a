/*
 * Empty abstract base that marks user-area controllers as UsersApi and version-neutral.
 */
namespace Pelrilia.Host.Controllers.Users;

[UsersApi]
[ApiVersionNeutral]
public abstract class UsersBaseController : BaseApiController
{
}
