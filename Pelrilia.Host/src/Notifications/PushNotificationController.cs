/*
 * Exposes admin endpoints for push notification integrations: listing, reading, creating,
 * updating, testing and toggling them, sending a notification to an operator's users, and listing
 * push notifications. Each action is a thin adapter. It binds a request and copies the route ID
 * into it where the route has one. It then passes the request, with a fixed or status-dependent
 * success message, to ExecuteTypedRequestAsync from the base chain. Every action needs a
 * permission on OperatorIntegrations: View for reads, Create for creating and sending, and Update
 * for changes and tests.
 */
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Response;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.PushNotifications;
using Pelrilia.Infrastructure.Auth.Permissions;

namespace Pelrilia.Host.Controllers.Notifications;

public class PushNotificationController : NotificationsBaseController
{
    [HttpGet("list")]
    [MustHavePermission(ApplicationAction.View, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Get a paginated list of push notification integrations.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<PushNotificationIntegrationDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetIntegrationsAsync([FromQuery] GetPushNotificationIntegrationsRequest request)
    {
        // Paging and filter values are bound from the query string into
        // GetPushNotificationIntegrationsRequest.
        return ExecuteTypedRequestAsync(request, "Push notification integrations retrieved successfully.");
    }

    /// <summary>
    /// The guid route constraint means a segment that is not a GUID does not match this route, so
    /// such a path never reaches the action.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission(ApplicationAction.View, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Get push notification integration details by ID.", "")]
    [ProducesResponseType(typeof(ApiResponse<PushNotificationIntegrationDto>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetIntegrationAsync(Guid id)
    {
        return ExecuteTypedRequestAsync(new GetPushNotificationIntegrationQuery(id), "Push notification integration retrieved successfully.");
    }

    [HttpPost("create")]
    [MustHavePermission(ApplicationAction.Create, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Create a new push notification integration (FCM).", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status201Created)]
    public Task<IActionResult> CreateIntegrationAsync(CreatePushNotificationIntegrationRequest request)
    {
        // This action is documented as 201 Created with the new integration's Guid, while the
        // other actions are documented as 200.
        return ExecuteTypedRequestAsync(request, "Push notification integration created successfully.");
    }

    [HttpPut("{id:guid}")]
    [MustHavePermission(ApplicationAction.Update, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Update an existing push notification integration.", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status200OK)]
    public Task<IActionResult> UpdateIntegrationAsync(Guid id, UpdatePushNotificationIntegrationRequest request)
    {
        // The route ID overwrites any Id in the body, so the URL alone decides the target. For
        // example, PUT to integration A with body Id B updates A.
        request.Id = id;
        return ExecuteTypedRequestAsync(request, "Push notification integration updated successfully.");
    }

    [HttpPost("{id:guid}/test")]
    [MustHavePermission(ApplicationAction.Update, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Test push notification integration by sending a test notification.", "")]
    [ProducesResponseType(typeof(ApiResponse<TestPushNotificationResult>), StatusCodes.Status200OK)]
    public Task<IActionResult> TestIntegrationAsync(Guid id, [FromBody] TestPushNotificationIntegrationRequest request)
    {
        // The route ID overwrites the body Id here in the same way, so the test runs against the
        // integration named in the URL.
        request.Id = id;
        return ExecuteTypedRequestAsync(request, "Test notification sent successfully.");
    }

    [HttpPost("{id:guid}/toggle-status")]
    [MustHavePermission(ApplicationAction.Update, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Toggle push notification integration status (enable/disable).", "")]
    [ProducesResponseType(typeof(ApiResponse<Guid>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> ToggleStatusAsync(Guid id, [FromBody] TogglePushNotificationIntegrationStatusRequest request)
    {
        // The ID comes from the route before the message is chosen. The message depends only on
        // the requested IsEnabled, so false gives the disabled text whatever the earlier state
        // was.
        request.Id = id;
        return ExecuteTypedRequestAsync(request, 
            request.IsEnabled 
                ? "Push notification integration enabled successfully." 
                : "Push notification integration disabled successfully.");
    }

    [HttpPost("send")]
    [MustHavePermission(ApplicationAction.Create, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Send push notification to all users of a specific operator.", "")]
    [ProducesResponseType(typeof(ApiResponse<SendPushNotificationToOperatorResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ApiResponse), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> SendToOperatorAsync([FromBody] SendPushNotificationToOperatorRequest request)
    {
        // This route has no ID segment, so the request body alone identifies the target.
        return ExecuteTypedRequestAsync(request, "Push notification sent to operator users successfully.");
    }

    [HttpGet("notifications")]
    [MustHavePermission(ApplicationAction.View, ApplicationResource.OperatorIntegrations)]
    [OpenApiOperation("Get a paginated list of push notifications.", "")]
    [ProducesResponseType(typeof(ApiResponse<PaginationResponse<NotificationDto>>), StatusCodes.Status200OK)]
    public Task<IActionResult> GetNotificationsAsync([FromQuery] GetPushNotificationsRequest request)
    {
        // Pages of NotificationDto are returned here, separate from the integration list served by
        // the list route.
        return ExecuteTypedRequestAsync(request, "Push notifications retrieved successfully.");
    }
}
