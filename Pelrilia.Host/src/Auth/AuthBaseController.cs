/*
 * Empty base giving derived controllers version-neutral routing and the auth API attribute.
 */
using Pelrilia.Host.Controllers;
using Pelrilia.Infrastructure.OpenApi;
using Microsoft.AspNetCore.Mvc;

namespace Pelrilia.Host.Controllers.Auth;

[ApiVersionNeutral]
[AuthApi]
public abstract class AuthBaseController : BaseApiController
{
}
