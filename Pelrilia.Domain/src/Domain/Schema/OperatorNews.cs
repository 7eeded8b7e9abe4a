/*
 * Represents an announcement posted by an operator, persisted to the OperatorNews table with text,
 * images, author, publish and expiry dates, pinning and importance flags, and a view counter. A
 * new item is published at the moment it is constructed and starts active. Update applies partial
 * edits, and dedicated methods pin, mark important, activate or count views, each returning the
 * same instance for chaining.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Stores news/announcements for an operator.
/// </summary>
[Table("OperatorNews", Schema = "Pelrilia")]
public class OperatorNews : TenantEntity, IAggregateRoot
{
    // EF Core constructor
    private OperatorNews() { }

    public OperatorNews(
        Guid operatorId,
        string title,
        string? summary = null,
        string? content = null)
    {
        OperatorId = operatorId;
        Title = title;
        Summary = summary;
        Content = content;
        // Overrides the property initializer with its own UtcNow reading, so PublishDate is the
        // construction time in UTC unless Update later passes another date.
        PublishDate = DateTime.UtcNow;
        IsActive = true;
    }

    #region Properties

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }
    
    [Column("title")]
    [Required]
    [StringLength(300)]
    public string Title { get; set; }
    
    [Column("summary")]
    [StringLength(500)]
    public string? Summary { get; set; }
    
    [Column("content")]
    public string? Content { get; set; }
    
    [Column("image_url")]
    [StringLength(500)]
    public string? ImageUrl { get; set; }
    
    [Column("thumbnail_url")]
    [StringLength(500)]
    public string? ThumbnailUrl { get; set; }
    
    [Column("category")]
    [StringLength(100)]
    public string? Category { get; set; }
    
    [Column("author")]
    [StringLength(200)]
    public string? Author { get; set; }
    
    [Column("publish_date")]
    public DateTime PublishDate { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Null means the item has no expiry. The entity does not hide or deactivate itself when this
    /// date passes.
    /// </summary>
    [Column("expiry_date")]
    public DateTime? ExpiryDate { get; set; }
    
    [Column("is_pinned")]
    public bool IsPinned { get; set; }
    
    [Column("is_important")]
    public bool IsImportant { get; set; }
    
    [Column("external_url")]
    [StringLength(500)]
    public string? ExternalUrl { get; set; }
    
    [Column("sort_order")]
    public int SortOrder { get; set; }
    
    /// <summary>
    /// The setter is private, so IncrementViewCount is the only way this class changes the count,
    /// which starts at 0.
    /// </summary>
    [Column("view_count")]
    public int ViewCount { get; private set; }
    
    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    public virtual Operator Operator { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Null arguments leave fields unchanged, so optional text, ExpiryDate and ExternalUrl can be
    /// replaced but not cleared to null. The isPinned and isImportant arguments set the same flags
    /// as the Pin/Unpin and MarkImportant/ClearImportant pairs.
    /// </summary>
    public OperatorNews Update(
        string? title = null,
        string? summary = null,
        string? content = null,
        string? imageUrl = null,
        string? thumbnailUrl = null,
        string? category = null,
        string? author = null,
        DateTime? publishDate = null,
        DateTime? expiryDate = null,
        bool? isPinned = null,
        bool? isImportant = null,
        string? externalUrl = null,
        int? sortOrder = null)
    {
        if (title != null && Title != title) Title = title;
        if (summary != null && Summary != summary) Summary = summary;
        if (content != null && Content != content) Content = content;
        if (imageUrl != null && ImageUrl != imageUrl) ImageUrl = imageUrl;
        if (thumbnailUrl != null && ThumbnailUrl != thumbnailUrl) ThumbnailUrl = thumbnailUrl;
        if (category != null && Category != category) Category = category;
        if (author != null && Author != author) Author = author;
        if (publishDate.HasValue && PublishDate != publishDate.Value) PublishDate = publishDate.Value;
        if (expiryDate.HasValue && ExpiryDate != expiryDate) ExpiryDate = expiryDate;
        if (isPinned.HasValue && IsPinned != isPinned.Value) IsPinned = isPinned.Value;
        if (isImportant.HasValue && IsImportant != isImportant.Value) IsImportant = isImportant.Value;
        if (externalUrl != null && ExternalUrl != externalUrl) ExternalUrl = externalUrl;
        if (sortOrder.HasValue && SortOrder != sortOrder.Value) SortOrder = sortOrder.Value;
        return this;
    }

    public OperatorNews IncrementViewCount()
    {
        // Adds one per call on this instance: for example, a stored count of 41 becomes 42. The
        // change reaches the table only when the entity is saved.
        ViewCount++;
        return this;
    }

    public OperatorNews Pin()
    {
        IsPinned = true;
        return this;
    }

    public OperatorNews Unpin()
    {
        IsPinned = false;
        return this;
    }

    public OperatorNews MarkImportant()
    {
        IsImportant = true;
        return this;
    }

    public OperatorNews ClearImportant()
    {
        IsImportant = false;
        return this;
    }

    public OperatorNews Activate()
    {
        IsActive = true;
        return this;
    }

    public OperatorNews Deactivate()
    {
        IsActive = false;
        return this;
    }

    #endregion
}
