/*
 * Shared base giving derived forms controllers the FormsApi and ApiVersionNeutral attributes.
 */
using Microsoft.AspNetCore.Mvc;
using Pelrilia.Infrastructure.OpenApi;

namespace Pelrilia.Host.Controllers.Forms;

[FormsApi]
[ApiVersionNeutral]
public abstract class FormsBaseController : BaseApiController
{
}
