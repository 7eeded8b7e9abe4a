/*
 * Defines the stored audit row and a builder that collects one tracked entry's key, old and new
 * values, changed columns and trail type during save. The builder then serializes them into that
 * row through the injected serializer.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Infrastructure.Auditing;

/// <summary>
/// One audit row: who changed which row of which table, and the old and new values as JSON.
/// </summary>
public class Trail
{
    /// <summary>
    /// Each new row gets a fresh Guid unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string? Type { get; set; }
    public string? TableName { get; set; }
    public DateTime DateTime { get; set; }
    public string? OldValues { get; set; }
    public string? NewValues { get; set; }
    public string? AffectedColumns { get; set; }
    public string? PrimaryKey { get; set; }
}

/// <summary>
/// Collects the changes of one tracked entry while the context saves, then becomes a Trail.
/// </summary>
public class AuditTrail
{
    private readonly ISerializerService _serializer;

    public AuditTrail(EntityEntry entry, ISerializerService serializer)
    {
        Entry = entry;
        _serializer = serializer;
    }

    public EntityEntry Entry { get; }
    public Guid UserId { get; set; }
    public string? TableName { get; set; }
    public Dictionary<string, object?> KeyValues { get; } = new();
    public Dictionary<string, object?> OldValues { get; } = new();
    public Dictionary<string, object?> NewValues { get; } = new();
    public List<PropertyEntry> TemporaryProperties { get; } = new();
    public TrailType TrailType { get; set; }
    public List<string> ChangedColumns { get; } = new();
    public bool HasTemporaryProperties => TemporaryProperties.Count > 0;

    /// <summary>
    /// The time is stamped in UTC at conversion, which AuditTrailService's relative age assumes.
    /// The key is always serialized, while empty old values, new values or changed columns are
    /// stored as null, and AuditTrailService reads a null old or new column back as no values.
    /// </summary>
    public Trail ToAuditTrail() =>
        new()
        {
            UserId = UserId,
            Type = TrailType.ToString(),
            TableName = TableName,
            DateTime = DateTime.UtcNow,
            PrimaryKey = _serializer.Serialize(KeyValues),
            OldValues = OldValues.Count == 0 ? null : _serializer.Serialize(OldValues),
            NewValues = NewValues.Count == 0 ? null : _serializer.Serialize(NewValues),
            AffectedColumns = ChangedColumns.Count == 0 ? null : _serializer.Serialize(ChangedColumns)
        };
}
