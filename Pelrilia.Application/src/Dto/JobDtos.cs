// Hangfire job views returned by IJobManagementService.
namespace Pelrilia.Application.Dto;

/// <summary>
/// One Hangfire job. Which members are set depends on the state the job was read from; Duration
/// is in milliseconds.
/// </summary>
public class JobInfoDto
{
    public string JobId { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    public DateTime? CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? SucceededAt { get; set; }
    public DateTime? FailedAt { get; set; }
    public string? MethodName { get; set; }
    public string? Arguments { get; set; }
    public string? ExceptionMessage { get; set; }
    public string? ExceptionType { get; set; }
    public string? ExceptionDetails { get; set; }
    public long? Duration { get; set; }
    public int? RetryAttempt { get; set; }
    public string? Queue { get; set; }
    public string? ServerId { get; set; }
    public string? ServerName { get; set; }
}

/// <summary>
/// A page of jobs: From is the offset, Count the number returned.
/// </summary>
public class JobListDto
{
    public List<JobInfoDto> Jobs { get; set; } = new();
    public int TotalCount { get; set; }
    public int From { get; set; }
    public int Count { get; set; }
}

public class JobStatisticsDto
{
    public long Enqueued { get; set; }
    public long Failed { get; set; }
    public long Recurring { get; set; }
    public long Processing { get; set; }
    public long Scheduled { get; set; }
    public long Succeeded { get; set; }
    public long Deleted { get; set; }
    public long Awaiting { get; set; }
    public long Servers { get; set; }
}
