/*
 * Base class that gives integration controllers the IntegrationsApi attribute and version-neutral
 * routes.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Infrastructure.OpenApi;

namespace Pelrilia.Host.Controllers.Integrations;

[IntegrationsApi]
[ApiVersionNeutral]
public abstract class IntegrationsBaseController : BaseApiController
{
}
