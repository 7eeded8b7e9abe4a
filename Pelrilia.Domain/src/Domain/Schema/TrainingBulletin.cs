/*
 * Training bulletin for an operator: a title and optional description, attached file details,
 * validity dates, acknowledgment rules, target roles as JSON and a sort position, with a
 * collection of per-user statuses. New bulletins start active; Update patches only the fields
 * supplied, and Activate and Deactivate toggle IsActive. Most properties have public setters, so
 * these methods are not the only way to change state.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Boletín de entrenamiento para una empresa de remolque.
/// Contiene información, documentación o anuncios para los choferes.
/// </summary>
[Table("TrainingBulletin", Schema = "Pelrilia")]
public class TrainingBulletin : TenantEntity, IAggregateRoot
{
    private TrainingBulletin() { } // EF Constructor

    /// <summary>
    /// OperatorId can be set only here, since its setter is private; a bulletin starts active and
    /// requires acknowledgment only when that is requested.
    /// </summary>
    public TrainingBulletin(
        Guid operatorId,
        string title,
        string? description = null,
        bool requiresAcknowledgment = false)
    {
        OperatorId = operatorId;
        Title = title;
        Description = description;
        RequiresAcknowledgment = requiresAcknowledgment;
        IsActive = true;
    }

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }

    [Required]
    [StringLength(300)]
    [Column("title")]
    public string Title { get; private set; } = null!;

    [Column("description")]
    public string? Description { get; set; }

    [StringLength(500)]
    [Column("file_url")]
    public string? FileUrl { get; set; }

    [StringLength(200)]
    [Column("file_name")]
    public string? FileName { get; set; }

    [Column("file_size")]
    public long? FileSize { get; set; }

    [StringLength(20)]
    [Column("version")]
    public string? Version { get; set; }

    [StringLength(100)]
    [Column("category")]
    public string? Category { get; set; }

    [Column("effective_date")]
    public DateTime? EffectiveDate { get; set; }

    [Column("expiry_date")]
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// The initializer also runs with the EF constructor, so a materialized row starts as true
    /// until the stored value is written over it.
    /// </summary>
    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("requires_acknowledgment")]
    public bool RequiresAcknowledgment { get; set; }

    [Column("acknowledgment_deadline")]
    public DateTime? AcknowledgmentDeadline { get; set; }

    /// <summary>
    /// A JsonDocument is disposable, and the entity keeps the reference it is given, so disposing
    /// that document elsewhere leaves this property unusable.
    /// </summary>
    [Column("target_roles")]
    public JsonDocument? TargetRoles { get; set; }

    [Column("is_mandatory")]
    public bool IsMandatory { get; set; }

    [Column("sort_order")]
    public int SortOrder { get; set; }

    public virtual Operator? Operator { get; set; } = null!;
    /// <summary>
    /// Initialized empty, so statuses can be added to a new bulletin without a null check.
    /// </summary>
    public virtual ICollection<TrainingUserStatus> UserStatuses { get; set; } = [];

    /// <summary>
    /// Null arguments mean "leave unchanged", so no field can be cleared through Update; for
    /// example, Update(category: "Safety") assigns only Category and leaves every other field as it
    /// was.
    /// </summary>
    public TrainingBulletin Update(
        string? title = null,
        string? description = null,
        string? fileUrl = null,
        string? fileName = null,
        long? fileSize = null,
        string? version = null,
        string? category = null,
        DateTime? effectiveDate = null,
        DateTime? expiryDate = null,
        bool? requiresAcknowledgment = null,
        DateTime? acknowledgmentDeadline = null,
        JsonDocument? targetRoles = null,
        bool? isMandatory = null,
        int? sortOrder = null)
    {
        if (title is not null && Title != title) Title = title;
        if (description is not null && Description != description) Description = description;
        if (fileUrl is not null && FileUrl != fileUrl) FileUrl = fileUrl;
        if (fileName is not null && FileName != fileName) FileName = fileName;
        if (fileSize is not null && FileSize != fileSize) FileSize = fileSize;
        if (version is not null && Version != version) Version = version;
        if (category is not null && Category != category) Category = category;
        if (effectiveDate.HasValue && EffectiveDate != effectiveDate) EffectiveDate = effectiveDate;
        if (expiryDate.HasValue && ExpiryDate != expiryDate) ExpiryDate = expiryDate;
        if (requiresAcknowledgment.HasValue && RequiresAcknowledgment != requiresAcknowledgment.Value)
            RequiresAcknowledgment = requiresAcknowledgment.Value;
        if (acknowledgmentDeadline.HasValue && AcknowledgmentDeadline != acknowledgmentDeadline)
            AcknowledgmentDeadline = acknowledgmentDeadline;
        // JsonDocument has no value equality, so any document passed in is assigned without first
        // being compared to the stored one.
        if (targetRoles is not null) TargetRoles = targetRoles;
        if (isMandatory.HasValue && IsMandatory != isMandatory.Value) IsMandatory = isMandatory.Value;
        if (sortOrder.HasValue && SortOrder != sortOrder.Value) SortOrder = sortOrder.Value;
        return this;
    }

    /// <summary>
    /// Activate and Deactivate only flip IsActive; they touch no dates and no acknowledgment
    /// fields.
    /// </summary>
    public TrainingBulletin Activate()
    {
        IsActive = true;
        return this;
    }

    public TrainingBulletin Deactivate()
    {
        IsActive = false;
        return this;
    }
}
