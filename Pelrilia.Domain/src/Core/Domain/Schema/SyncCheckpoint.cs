/*
 * Saves, per tenant, how far one sync run has got: a phase name, a processed count and arbitrary
 * JSON state, linked to a DocumentSyncLog. A checkpoint starts with an empty JSON object.
 * UpdateProgress moves the count within a phase, and AdvancePhase starts a new phase, resetting
 * the count and CreatedAt.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Core.Domain.Schema;
using System.Text.Json;

[Table("SyncCheckpoint", Schema = "Pelrilia")]
public class SyncCheckpoint : TenantEntity, IAggregateRoot
{
    [Column("sync_log_id")]
    public Guid SyncLogId { get; private set; }

    [Column("phase")]
    [Required]
    [StringLength(50)]
    public string Phase { get; private set; }

    [Column("processed_count")]
    public int ProcessedCount { get; private set; }

    [Column("checkpoint_data")]
    public JsonDocument CheckpointData { get; private set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; private set; }

    // Navigation properties
    public virtual DocumentSyncLog SyncLog { get; private set; }

    // Private constructor for EF Core
    private SyncCheckpoint() { }

    // Public constructor for creating new checkpoint
    public SyncCheckpoint(
        Guid syncLogId,
        string phase,
        int processedCount)
    {
        SyncLogId = syncLogId;
        Phase = phase;
        ProcessedCount = processedCount;
        CheckpointData = JsonDocument.Parse("{}");
        CreatedAt = DateTime.UtcNow;
    }

    // Domain methods
    public SyncCheckpoint UpdateProgress(int processedCount, JsonDocument? checkpointData = null)
    {
        // A null checkpointData keeps the previous JSON, and CreatedAt is not changed.
        ProcessedCount = processedCount;
        if (checkpointData != null)
            CheckpointData = checkpointData;
        return this;
    }

    public SyncCheckpoint AdvancePhase(string newPhase, int processedCount = 0)
    {
        // Leaves CheckpointData as it was, so the previous phase's JSON remains until
        // UpdateProgress supplies new data. CreatedAt becomes the start time of the new phase.
        Phase = newPhase;
        ProcessedCount = processedCount;
        CreatedAt = DateTime.UtcNow;
        return this;
    }
}
