/*
 * Represents one per-operator feature flag, identified by FeatureKey, with an on/off state, an
 * optional JSON payload and an optional expiry time, persisted to the OperatorFeature table. The
 * key and operator are fixed at construction. Update, Enable and Disable change the rest and
 * return the same instance.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Represents a feature flag specific to an operator.
/// </summary>
[Table("OperatorFeature", Schema = "Pelrilia")]
public class OperatorFeature : TenantEntity, IAggregateRoot
{
    // EF Core constructor
    private OperatorFeature() { }

    public OperatorFeature(
        Guid operatorId,
        string featureKey,
        bool isEnabled = true,
        DateTime? expiresAt = null)
    {
        OperatorId = operatorId;
        FeatureKey = featureKey;
        IsEnabled = isEnabled;
        ExpiresAt = expiresAt;
    }

    #region Properties

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }
    
    [Column("feature_key")]
    [Required]
    [StringLength(100)]
    public string FeatureKey { get; private set; }
    
    [Column("is_enabled")]
    public bool IsEnabled { get; set; } = true;
    
    [Column("feature_value")]
    public JsonDocument? FeatureValue { get; set; }
    
    [Column("expires_at")]
    public DateTime? ExpiresAt { get; set; }

    public virtual Operator Operator { get; set; }

    #endregion

    #region Methods

    public OperatorFeature Update(
        JsonDocument? featureValue = null,
        DateTime? expiresAt = null)
    {
        // A non-null document replaces the stored one without an equality check, while null leaves
        // it unchanged, so the value can't be cleared through this method. The same holds for
        // ExpiresAt.
        if (featureValue != null) FeatureValue = featureValue;
        if (expiresAt.HasValue && ExpiresAt != expiresAt) ExpiresAt = expiresAt;
        return this;
    }

    public OperatorFeature Enable()
    {
        IsEnabled = true;
        return this;
    }

    public OperatorFeature Disable()
    {
        IsEnabled = false;
        return this;
    }

    #endregion
}
