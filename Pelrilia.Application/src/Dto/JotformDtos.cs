// Jotform models returned by IJotformService and the Forms / JotformIntegrations requests.
// Handlers add OperatorId and OperatorName to what the service returns.
namespace Pelrilia.Application.Dto;

/// <summary>
/// A form as stored after sync (or as listed by the API). Id is the Jotform form id.
/// </summary>
public class JotformFormDto
{
    public string Id { get; set; } = string.Empty;
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Status { get; set; }
    public string? Url { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastSubmission { get; set; }
    public int SubmissionCount { get; set; }
    public int QuestionsCount { get; set; }
    public int NewCount { get; set; }
    public bool IsTraining { get; set; }
    public bool IsForm { get; set; }
}

/// <summary>
/// LimitLeft is the remaining API quota, or -1 when the list came from the database.
/// </summary>
public class JotformFormsListResponseDto
{
    public List<JotformFormDto> Forms { get; set; } = new();
    public int LimitLeft { get; set; }
}

/// <summary>
/// Live form details from the API: Count, New and Today are submission counters.
/// </summary>
public class JotformFormDetailsDto
{
    public string Id { get; set; } = string.Empty;
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int Count { get; set; }
    public int New { get; set; }
    public int Today { get; set; }
}

public class JotformSubmissionsListDto
{
    public List<JotformSubmissionDto> Submissions { get; set; } = new();
    public int TotalCount { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
}

/// <summary>
/// Answers maps each question id to its answer (or text, or pretty format).
/// </summary>
public class JotformSubmissionDto
{
    public string Id { get; set; } = string.Empty;
    public string FormId { get; set; } = string.Empty;
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public Dictionary<string, object> Answers { get; set; } = new();
}

public class JotformReportsListDto
{
    public List<JotformReportDto> Reports { get; set; } = new();
}

public class JotformReportDto
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Filled from JotformIntegration by Mapster; the encrypted API key is left out.
/// </summary>
public class JotformIntegrationDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? TeamId { get; set; }
    public bool IsActive { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; }
    public int MaxRetries { get; set; }
    public int MaxConcurrentRequests { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public bool EnableRequestLogging { get; set; }
    public DateTime CreatedOn { get; set; }
}

/// <summary>
/// Outcome of a manual form sync. On failure FormsSynced is 0, LimitLeft -1 and ErrorMessage set.
/// </summary>
public class JotformSyncResponseDto
{
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public Guid IntegrationId { get; set; }
    public string IntegrationName { get; set; } = string.Empty;
    public int FormsSynced { get; set; }
    public int LimitLeft { get; set; }
    public DateTime SyncCompletedAt { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
