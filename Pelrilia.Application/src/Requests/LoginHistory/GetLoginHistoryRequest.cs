/*
 * Declares three MediatR requests for login history: a paged, filterable listing, plus
 * parameterless queries returning login statistics and a list of platform strings.
 */
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Dto;

namespace Pelrilia.Application.Requests.LoginHistory;

/// <summary>
/// Paging fields come from PaginationFilter, and every filter below is nullable, so each can be
/// left unset.
/// </summary>
public class GetLoginHistoryRequest : PaginationFilter, IRequest<PaginationResponse<LoginHistoryDto>>
{
    public string? UserId { get; set; }
    public string? Email { get; set; }
    public string? IpAddress { get; set; }
    public bool? IsSuccess { get; set; }
    public string? DeviceType { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}

public class GetLoginStatsRequest : IRequest<LoginStatsDto>;

public class GetPlatformsRequest : IRequest<List<string>>;
