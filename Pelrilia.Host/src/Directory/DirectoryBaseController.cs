/*
 * Base class that gives directory controllers the DirectoryApi attribute and version-neutral
 * routes.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Infrastructure.OpenApi;

namespace Pelrilia.Host.Controllers.Directory;

[DirectoryApi]
[ApiVersionNeutral]
public abstract class DirectoryBaseController : BaseApiController
{
}
