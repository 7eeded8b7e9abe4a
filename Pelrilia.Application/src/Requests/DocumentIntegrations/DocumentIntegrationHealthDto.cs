namespace Pelrilia.Application.Requests.DocumentIntegrations;

// Kept from GetDocumentIntegrationHealthQuery.cs, left out of the build: its query class repeats the
// record in DocumentIntegrationQueries.cs.
public class DocumentIntegrationHealthDto
{
    public int TotalIntegrations { get; set; }
    public int ActiveIntegrations { get; set; }
    public int FailedIntegrations { get; set; }
    public int HealthyIntegrations { get; set; }
    public int DegradedIntegrations { get; set; }
    public int CriticalIntegrations { get; set; }
    public int SyncSuccessCount { get; set; }
    public int SyncFailedCount { get; set; }
    /// <summary>
    /// Percentage from 0 to 100 over at most the 100 newest syncs of the last 7 days.
    /// </summary>
    public double ErrorRate { get; set; }
    /// <summary>
    /// Mean duration in seconds of completed syncs; 0 when none completed.
    /// </summary>
    public double AverageSyncDuration { get; set; }
    public string OverallHealthStatus { get; set; } = null!;
    public int DocumentsSyncedLast24Hours { get; set; }
    public DateTime? LastSyncTime { get; set; }
}
