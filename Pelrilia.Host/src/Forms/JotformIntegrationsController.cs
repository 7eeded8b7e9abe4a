/*
 * Exposes list, get, create, update, API-key replacement, activation, delete and an immediate form
 * sync for Jotform integrations. Each action builds or completes a request object and passes it,
 * with a success message and the caller's cancellation token, to ExecuteTypedRequestAsync. Every
 * route except delete checks its permission on OperatorIntegrations. These routes declare neither
 * the tenant header attribute nor response types.
 */
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;
using Pelrilia.Application.Requests.JotformIntegrations;

namespace Pelrilia.Host.Controllers.Forms;

/// <summary>
/// An operator's Jotform account (the API key is stored encrypted), which every forms route needs.
/// The route id overwrites any id in the body.
/// </summary>
public class JotformIntegrationsController : FormsBaseController
{
    /// <summary>
    /// Paging and filter fields bind from the query string, and the result is declared as a paged
    /// list of integration DTOs.
    /// </summary>
    [HttpGet("list")]
    [MustHavePermission(ActionConst.View, ResourceConst.OperatorIntegrations)]
    [OpenApiOperation("List Jotform integrations.", "")]
    public Task<IActionResult> GetIntegrationsAsync([FromQuery] GetJotformIntegrationsRequest request, CancellationToken cancellationToken) =>
        ExecuteTypedRequestAsync<GetJotformIntegrationsRequest, PaginationResponse<JotformIntegrationDto>>(request, "Jotform integrations retrieved successfully.", cancellationToken);

    /// <summary>
    /// The id comes only from the route and is copied into a new request, so no body is read.
    /// </summary>
    [HttpGet("{id:guid}")]
    [MustHavePermission(ActionConst.View, ResourceConst.OperatorIntegrations)]
    [OpenApiOperation("Get a Jotform integration.", "")]
    public Task<IActionResult> GetIntegrationAsync(Guid id, CancellationToken cancellationToken) =>
        ExecuteTypedRequestAsync(new GetJotformIntegrationByIdRequest { Id = id }, "Jotform integration retrieved successfully.", cancellationToken);

    [HttpPost("create")]
    [MustHavePermission(ActionConst.Create, ResourceConst.OperatorIntegrations)]
    [OpenApiOperation("Create a Jotform integration.", "")]
    public Task<IActionResult> CreateIntegrationAsync(CreateJotformIntegrationRequest request, CancellationToken cancellationToken) =>
        ExecuteTypedRequestAsync(request, "Jotform integration created successfully.", cancellationToken);

    [HttpPut("{id:guid}")]
    [MustHavePermission(ActionConst.Update, ResourceConst.OperatorIntegrations)]
    [OpenApiOperation("Update a Jotform integration.", "")]
    public Task<IActionResult> UpdateIntegrationAsync(Guid id, UpdateJotformIntegrationRequest request, CancellationToken cancellationToken)
    {
        // The id is assigned before the call so the handler sees the route's id even when the body
        // held another id or none, and no 400 is returned on a mismatch.
        request.Id = id;
        return ExecuteTypedRequestAsync(request, "Jotform integration updated successfully.", cancellationToken);
    }

    /// <summary>
    /// Key replacement has its own route and request type, separate from the general update above.
    /// </summary>
    [HttpPut("{id:guid}/api-key")]
    [MustHavePermission(ActionConst.Update, ResourceConst.OperatorIntegrations)]
    [OpenApiOperation("Replace a Jotform integration's API key.", "")]
    public Task<IActionResult> UpdateApiKeyAsync(Guid id, UpdateJotformIntegrationApiKeyRequest request, CancellationToken cancellationToken)
    {
        request.Id = id;
        return ExecuteTypedRequestAsync(request, "Jotform integration API key updated successfully.", cancellationToken);
    }

    [HttpPost("{id:guid}/active")]
    [MustHavePermission(ActionConst.Update, ResourceConst.OperatorIntegrations)]
    [OpenApiOperation("Activate or deactivate a Jotform integration.", "")]
    public Task<IActionResult> SetActiveStatusAsync(Guid id, SetJotformIntegrationActiveStatusRequest request, CancellationToken cancellationToken)
    {
        // The route id goes into IntegrationId here, not into Id as in the other requests of this
        // controller.
        request.IntegrationId = id;
        // The message follows the body's IsActive as sent: true gives the activated text and false
        // the deactivated text.
        return ExecuteTypedRequestAsync(request, request.IsActive ? "Integration activated successfully." : "Integration deactivated successfully.", cancellationToken);
    }

    /// <summary>
    /// The same permission DMSController asks to delete an integration.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [MustHavePermission(ActionConst.Delete, ResourceConst.DocumentIntegrations)]
    [OpenApiOperation("Delete a Jotform integration.", "")]
    public Task<IActionResult> DeleteIntegrationAsync(Guid id, CancellationToken cancellationToken) =>
        ExecuteTypedRequestAsync(new DeleteJotformIntegrationRequest { Id = id }, "Jotform integration deleted successfully.", cancellationToken);

    /// <summary>
    /// Sync is guarded by the View permission on OperatorIntegrations, the same one the read routes
    /// check.
    /// </summary>
    [HttpPost("sync")]
    [MustHavePermission(ActionConst.View, ResourceConst.OperatorIntegrations)]
    [OpenApiOperation("Sync an operator's forms from Jotform now.", "")]
    public Task<IActionResult> SyncFormsAsync(SyncJotformFormsRequest request, CancellationToken cancellationToken) =>
        ExecuteTypedRequestAsync(request, "Jotform forms synced.", cancellationToken);
}
