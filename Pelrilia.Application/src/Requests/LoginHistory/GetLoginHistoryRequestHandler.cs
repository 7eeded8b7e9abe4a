/*
 * Serves a filtered, newest-first page of login history records. The handler builds one
 * GetLoginHistorySpecification from the request and uses it both to list rows and to count
 * matches. It then maps the entities to LoginHistoryDto with Mapster and wraps them with the
 * request's page number and size.
 */
using Mapster;
using MediatR;
using Pelrilia.Application.Common.Models;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.LoginHistory;

public class GetLoginHistoryRequestHandler : IRequestHandler<GetLoginHistoryRequest, PaginationResponse<LoginHistoryDto>>
{
    private readonly IReadRepository<Pelrilia.Domain.Schema.LoginHistory> _repository;

    public GetLoginHistoryRequestHandler(IReadRepository<Pelrilia.Domain.Schema.LoginHistory> repository)
    {
        _repository = repository;
    }

    public async Task<PaginationResponse<LoginHistoryDto>> Handle(GetLoginHistoryRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetLoginHistorySpecification(request);
        var loginHistories = await _repository.ListAsync(spec, cancellationToken);
        var totalCount = await _repository.CountAsync(spec, cancellationToken);

        var dtos = loginHistories.Adapt<List<LoginHistoryDto>>();
        return new PaginationResponse<LoginHistoryDto>(dtos, totalCount, request.PageNumber, request.PageSize);
    }
}

public class GetLoginHistorySpecification : Ardalis.Specification.Specification<Pelrilia.Domain.Schema.LoginHistory>
{
    /// <summary>
    /// Each filter that is set adds its own Where, so filters combine with AND. User ID must match
    /// exactly, while email, IP address and device type match by substring.
    /// </summary>
    public GetLoginHistorySpecification(GetLoginHistoryRequest request)
    {
        if (!string.IsNullOrEmpty(request.UserId))
        {
            Query.Where(lh => lh.UserId == request.UserId);
        }

        if (!string.IsNullOrEmpty(request.Email))
        {
            Query.Where(lh => lh.Email.Contains(request.Email));
        }

        if (!string.IsNullOrEmpty(request.IpAddress))
        {
            Query.Where(lh => lh.IpAddress.Contains(request.IpAddress));
        }

        if (request.IsSuccess.HasValue)
        {
            Query.Where(lh => lh.IsSuccess == request.IsSuccess.Value);
        }

        // Once this filter is set, rows with no device type are left out entirely.
        if (!string.IsNullOrEmpty(request.DeviceType))
        {
            Query.Where(lh => lh.DeviceType != null && lh.DeviceType.Contains(request.DeviceType));
        }

        // FromDate and ToDate are both inclusive bounds on LoginAt.
        if (request.FromDate.HasValue)
        {
            Query.Where(lh => lh.LoginAt >= request.FromDate.Value);
        }

        if (request.ToDate.HasValue)
        {
            Query.Where(lh => lh.LoginAt <= request.ToDate.Value);
        }

        // Pages are 1-based: with PageNumber 3 and PageSize 20, Skip is (3 - 1) * 20 = 40, so rows
        // 41 to 60 come back. The ordering is set before paging, so each page slices the same
        // newest-first sequence.
        Query.OrderByDescending(lh => lh.LoginAt)
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize);
    }
}
