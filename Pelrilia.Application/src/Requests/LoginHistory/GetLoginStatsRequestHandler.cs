/*
 * Computes login dashboard statistics in memory. The handler loads rows through a specification
 * that sets no criteria. From that single list it derives totals, success, failure and suspicious
 * counts, rolling 24-hour and 7-day counts, and distinct users. It also builds top-five country
 * and device rankings.
 */
using MediatR;
using Pelrilia.Application.Common.Persistence;
using Pelrilia.Application.Dto;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Application.Requests.LoginHistory;

public class GetLoginStatsRequestHandler : IRequestHandler<GetLoginStatsRequest, LoginStatsDto>
{
    private readonly IReadRepository<Pelrilia.Domain.Schema.LoginHistory> _repository;

    public GetLoginStatsRequestHandler(IReadRepository<Pelrilia.Domain.Schema.LoginHistory> repository)
    {
        _repository = repository;
    }

    public async Task<LoginStatsDto> Handle(GetLoginStatsRequest request, CancellationToken cancellationToken)
    {
        var spec = new GetLoginHistoryStatsSpecification();
        var loginHistories = await _repository.ListAsync(spec, cancellationToken);

        var totalLogins = loginHistories.Count;
        var successfulLogins = loginHistories.Count(lh => lh.IsSuccess);
        // Failures are counted as every row not marked successful.
        var failedLogins = totalLogins - successfulLogins;
        var suspiciousLogins = loginHistories.Count(lh => lh.IsSuspicious);
        
        // Both windows are measured back from UtcNow at call time, so LoginAt is compared against
        // a UTC instant.
        var last24HoursDate = DateTime.UtcNow.AddHours(-24);
        var last24Hours = loginHistories.Count(lh => lh.LoginAt >= last24HoursDate);
        
        var last7DaysDate = DateTime.UtcNow.AddDays(-7);
        var last7Days = loginHistories.Count(lh => lh.LoginAt >= last7DaysDate);
        
        var uniqueUsers = loginHistories.Select(lh => lh.UserId).Distinct().Count();
        
        // Rows with a null country are dropped before grouping. Groups are ranked by count and cut
        // to five. Because OrderByDescending is stable, tied countries keep the order in which
        // they first appear.
        var topCountries = loginHistories
            .Where(lh => lh.Country != null)
            .GroupBy(lh => lh.Country)
            .Select(g => new CountryLoginStats
            {
                Country = g.Key!,
                Count = g.Count()
            })
            .OrderByDescending(c => c.Count)
            .Take(5)
            .ToList();

        var topDevices = loginHistories
            .Where(lh => lh.DeviceType != null)
            .GroupBy(lh => lh.DeviceType)
            .Select(g => new DeviceLoginStats
            {
                DeviceType = g.Key!,
                Count = g.Count()
            })
            .OrderByDescending(d => d.Count)
            .Take(5)
            .ToList();

        // SuccessRate is a percentage rounded to two places: 2 successes out of 3 rows give 66.67.
        // With no rows it is 0 instead of dividing by zero.
        return new LoginStatsDto
        {
            TotalLogins = totalLogins,
            SuccessfulLogins = successfulLogins,
            FailedLogins = failedLogins,
            SuspiciousLogins = suspiciousLogins,
            Last24HoursLogins = last24Hours,
            Last7DaysLogins = last7Days,
            UniqueUsers = uniqueUsers,
            SuccessRate = totalLogins > 0 ? Math.Round((double)successfulLogins / totalLogins * 100, 2) : 0,
            TopCountries = topCountries,
            TopDevices = topDevices
        };
    }
}

/// <summary>
/// Declares no criteria, so ListAsync with it returns every login history row.
/// </summary>
public class GetLoginHistoryStatsSpecification : Ardalis.Specification.Specification<Pelrilia.Domain.Schema.LoginHistory>
{
}
