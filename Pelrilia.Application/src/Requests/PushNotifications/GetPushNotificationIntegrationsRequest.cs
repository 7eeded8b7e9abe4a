using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.PushNotifications;

/// <summary>
/// Query to retrieve a paginated list of push notification integrations with optional filters.
/// </summary>
public record GetPushNotificationIntegrationsRequest(
    int PageNumber,
    int PageSize,
    string? Provider = null,
    bool? IsEnabled = null,
    string? OperatorName = null) : IRequest<PaginationResponse<PushNotificationIntegrationDto>>;
