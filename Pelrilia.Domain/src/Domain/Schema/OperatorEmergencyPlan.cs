/*
 * Represents one emergency response plan for an operator, stored in the OperatorEmergencyPlan
 * table. A plan can carry inline Content, a linked file described by FileUrl, FileName and
 * FileSize, or both. New plans start active with Priority and SortOrder at zero. Update applies
 * partial edits, and Activate and Deactivate flip the IsActive flag; each returns the same
 * instance.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Stores emergency response plans for an operator.
/// </summary>
[Table("OperatorEmergencyPlan", Schema = "Pelrilia")]
public class OperatorEmergencyPlan : TenantEntity, IAggregateRoot
{
    // EF Core constructor
    private OperatorEmergencyPlan() { }

    public OperatorEmergencyPlan(
        Guid operatorId,
        string title,
        string? content = null,
        string? category = null)
    {
        OperatorId = operatorId;
        Title = title;
        Content = content;
        Category = category;
        IsActive = true;
    }

    #region Properties

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }
    
    [Column("title")]
    [Required]
    [StringLength(300)]
    public string Title { get; set; }
    
    [Column("content")]
    public string? Content { get; set; }
    
    [Column("file_url")]
    [StringLength(500)]
    public string? FileUrl { get; set; }
    
    [Column("file_name")]
    [StringLength(200)]
    public string? FileName { get; set; }
    
    /// <summary>
    /// The three file fields are set independently, so Update can change FileUrl without changing
    /// FileName or FileSize.
    /// </summary>
    [Column("file_size")]
    public long? FileSize { get; set; }
    
    [Column("category")]
    [StringLength(100)]
    public string? Category { get; set; }
    
    [Column("icon_url")]
    [StringLength(500)]
    public string? IconUrl { get; set; }
    
    /// <summary>
    /// Defaults to 0 because no constructor sets it; only Update changes it.
    /// </summary>
    [Column("priority")]
    public int Priority { get; set; }
    
    [Column("version")]
    [StringLength(20)]
    public string? Version { get; set; }
    
    [Column("effective_date")]
    public DateTime? EffectiveDate { get; set; }
    
    [Column("review_date")]
    public DateTime? ReviewDate { get; set; }
    
    [Column("is_active")]
    public bool IsActive { get; set; } = true;
    
    [Column("sort_order")]
    public int SortOrder { get; set; }

    public virtual Operator Operator { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Null arguments leave a field unchanged, and any non-null value, empty strings included, is
    /// stored as is. Because null means "skip", Content, the dates and the file fields can be
    /// replaced but not cleared back to null here.
    /// </summary>
    public OperatorEmergencyPlan Update(
        string? title = null,
        string? content = null,
        string? fileUrl = null,
        string? fileName = null,
        long? fileSize = null,
        string? category = null,
        string? iconUrl = null,
        int? priority = null,
        string? version = null,
        DateTime? effectiveDate = null,
        DateTime? reviewDate = null,
        int? sortOrder = null)
    {
        if (title != null && Title != title) Title = title;
        if (content != null && Content != content) Content = content;
        if (fileUrl != null && FileUrl != fileUrl) FileUrl = fileUrl;
        if (fileName != null && FileName != fileName) FileName = fileName;
        if (fileSize.HasValue && FileSize != fileSize) FileSize = fileSize;
        if (category != null && Category != category) Category = category;
        if (iconUrl != null && IconUrl != iconUrl) IconUrl = iconUrl;
        if (priority.HasValue && Priority != priority.Value) Priority = priority.Value;
        if (version != null && Version != version) Version = version;
        // Dates are assigned exactly as passed, with no conversion of their DateTimeKind.
        if (effectiveDate.HasValue && EffectiveDate != effectiveDate) EffectiveDate = effectiveDate;
        if (reviewDate.HasValue && ReviewDate != reviewDate) ReviewDate = reviewDate;
        if (sortOrder.HasValue && SortOrder != sortOrder.Value) SortOrder = sortOrder.Value;
        return this;
    }

    public OperatorEmergencyPlan Activate()
    {
        IsActive = true;
        return this;
    }

    public OperatorEmergencyPlan Deactivate()
    {
        IsActive = false;
        return this;
    }

    #endregion
}
