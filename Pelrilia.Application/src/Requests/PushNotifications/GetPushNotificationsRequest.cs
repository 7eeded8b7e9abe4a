/*
 * Defines a MediatR request for one page of notification DTOs, with optional filters on operator,
 * type, module, activity and date range.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.PushNotifications;

/// <summary>
/// Every filter defaults to null, so callers need only supply the page number and size.
/// </summary>
public record GetPushNotificationsRequest(
    int PageNumber,
    int PageSize,
    Guid? OperatorId = null,
    string? Type = null,
    string? MessageType = null,
    string? Module = null,
    bool? IsActive = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null) : IRequest<PaginationResponse<NotificationDto>>;
