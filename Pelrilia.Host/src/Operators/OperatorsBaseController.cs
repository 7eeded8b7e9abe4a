/*
 * Shared base that marks operator controllers with the operators API attribute and version
 * neutrality.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Infrastructure.OpenApi;

namespace Pelrilia.Host.Controllers.Operators;

[OperatorsApi]
[ApiVersionNeutral]
public abstract class OperatorsBaseController : BaseApiController
{
}
