/*
 * Exposes one endpoint for support email. The action passes the bound request and a fixed success
 * message to ExecuteRequestAsync, which it inherits through NotificationsBaseController.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Requests.Notifications;
using Pelrilia.Infrastructure.Auth.Permissions;
using Pelrilia.Infrastructure.OpenApi;

namespace Pelrilia.Host.Controllers.Notifications;

public class EmailController : NotificationsBaseController
{
    [HttpPost("send")]
    [MustHavePermission(ApplicationAction.Create, ApplicationResource.Notifications)]
    [tenantidHeader]
    [OpenApiOperation("Send support email.", "Sends an email to support@helpdesk.example with the given type, subject, body and sender email. Reply-To is set to the sender so support can reply directly.")]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> SendSupportEmailAsync([FromBody] SendSupportEmailRequest request)
    {
        // The body is passed on without checks in this method, and the success message does not
        // depend on the request.
        return ExecuteRequestAsync(request, "Support email has been sent successfully.");
    }
}
