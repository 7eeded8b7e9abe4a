// Dashboard read models: the admin dashboard built by DashboardQueryService and the operator
// administrator dashboard. Every value is set by hand in the builders; none is mapped.
namespace Pelrilia.Application.Dto;

/// <summary>
/// The whole admin dashboard. When a section fails, Meta.SectionErrors is set and the other
/// sections come back empty (Banner null).
/// </summary>
public class DashboardDto
{
    public DashboardMetaDto Meta { get; set; } = new();
    public DashboardBannerDto? Banner { get; set; }
    public DashboardKpisDto Kpis { get; set; } = new();
    public DashboardIntegrationIssuesSummaryDto IntegrationIssuesSummary { get; set; } = new();
    public List<DashboardIntegrationHealthDto> IntegrationHealthTop { get; set; } = new();
    public List<DashboardOperatorSummaryDto> OperatorSummaryTop { get; set; } = new();
    public List<DashboardSyncActivityDto> SyncActivity { get; set; } = new();
    public List<DashboardSyncFailureDto> SyncFailures24h { get; set; } = new();
}

public class DashboardMetaDto
{
    public DateTime GeneratedAt { get; set; }
    public int RangeDays { get; set; }
    public List<DashboardSectionErrorDto>? SectionErrors { get; set; }
}

public class DashboardSectionErrorDto
{
    public string Section { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}

/// <summary>
/// Percentages are 0 to 100, rounded to one decimal. ActiveNowHealth is "healthy", "attention" or
/// "low".
/// </summary>
public class DashboardKpisDto
{
    public int TotalUsers { get; set; }
    public int AdminUsers { get; set; }
    public int OperatorUsers { get; set; }
    public int ActiveUsers30d { get; set; }
    public double TotalUsersTrendPct { get; set; }
    public int ActiveNow { get; set; }
    public int PeakToday { get; set; }
    public double DailyAverage { get; set; }
    public string ActiveNowHealth { get; set; } = string.Empty;
    public double SyncSuccessRate24h { get; set; }
    public int SyncAttemptsToday { get; set; }
}

public class DashboardIntegrationsOverviewDto
{
    public DashboardIntegrationIssuesSummaryDto IntegrationIssuesSummary { get; set; } = new();
    public DashboardBannerDto? Banner { get; set; }
    public List<DashboardIntegrationHealthDto> IntegrationHealthTop { get; set; } = new();
    public List<DashboardOperatorSummaryDto> OperatorSummaryTop { get; set; } = new();
}

public class DashboardIntegrationIssuesSummaryDto
{
    public int OperatorsWithErrors { get; set; }
    public int OperatorsWithIssues { get; set; }
    public int FailedSources { get; set; }
}

/// <summary>
/// Severity is "critical" or "warning".
/// </summary>
public class DashboardBannerDto
{
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Dismissible { get; set; }
}

/// <summary>
/// Integration health of one operator (Id is "op-{code}"), with one entry per document source.
/// </summary>
public class DashboardIntegrationHealthDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime? LastSyncAt { get; set; }
    public int IssuesCount { get; set; }
    public List<DashboardIntegrationSourceDto> Sources { get; set; } = new();
}

/// <summary>
/// One document integration of an operator; Abbrev is e.g. "GD", "SP" or "CH".
/// </summary>
public class DashboardIntegrationSourceDto
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Abbrev { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public DateTime? LastSyncAt { get; set; }
    public int Documents { get; set; }
    public string? ErrorMessage { get; set; }
    public string Route { get; set; } = string.Empty;
}

/// <summary>
/// Sources holds the provider abbreviations of the operator's integrations.
/// </summary>
public class DashboardOperatorSummaryDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Users { get; set; }
    public int Documents { get; set; }
    public double SyncRate { get; set; }
    public List<string> Sources { get; set; } = new();
    public string Health { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
}

/// <summary>
/// Sync counts of one day; Date is "yyyy-MM-dd".
/// </summary>
public class DashboardSyncActivityDto
{
    public string Date { get; set; } = string.Empty;
    public int Success { get; set; }
    public int Failed { get; set; }
}

public class DashboardSyncFailureDto
{
    public string Id { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public int Attempts { get; set; }
    public string Route { get; set; } = string.Empty;
}

/// <summary>
/// Dashboard of an operator administrator: counts, integration health and the newest items.
/// </summary>
public class OperatorAdminDashboardDto
{
    public OperatorAdminDashboardKpisDto Kpis { get; set; } = new();
    public List<OperatorAdminDashboardIntegrationDto> DocumentIntegrations { get; set; } = new();
    public List<OperatorAdminDashboardRecentDocumentDto> RecentDocuments { get; set; } = new();
    public List<OperatorAdminDashboardRecentFormDto> RecentForms { get; set; } = new();
    public List<OperatorAdminDashboardRecentOccurrenceDto> RecentOccurrences { get; set; } = new();
}

public class OperatorAdminDashboardKpisDto
{
    public int TotalUsersActive { get; set; }
    public int TotalUsersInactive { get; set; }
    public int TotalDocuments { get; set; }
    public int TotalOccurrences { get; set; }
    public int TotalTrainingForms { get; set; }
    public int TotalMobileForms { get; set; }
}

/// <summary>
/// HealthStatus is "Inactive", "Error", "Degraded", "Pending", "Stale" or "Healthy".
/// </summary>
public class OperatorAdminDashboardIntegrationDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IntegrationType { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public int FailedSyncAttempts { get; set; }
    public string HealthStatus { get; set; } = string.Empty;
}

public class OperatorAdminDashboardRecentDocumentDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public DateTime SyncedAt { get; set; }
}

public class OperatorAdminDashboardRecentFormDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool IsTraining { get; set; }
    public bool IsForm { get; set; }
    public DateTime LastSyncedAt { get; set; }
}

public class OperatorAdminDashboardRecentOccurrenceDto
{
    public Guid Id { get; set; }
    public string? ReportNumber { get; set; }
    public string? ReportTitle { get; set; }
    public string? ReportedByUserName { get; set; }
    public DateTime CreatedOn { get; set; }
}
