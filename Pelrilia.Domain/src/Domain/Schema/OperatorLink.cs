/*
 * Represents a quick link an operator shows to its users, stored in the OperatorLink table with a
 * title, URL, optional description, icon and category, plus display flags and a sort order. Title
 * and Url have private setters, so after construction only Update can change them. New links start
 * active; Activate, Deactivate and the isActive argument of Update all set the same flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Stores quick links for an operator.
/// </summary>
[Table("OperatorLink", Schema = "Pelrilia")]
public class OperatorLink : TenantEntity, IAggregateRoot
{
    // EF Core constructor
    private OperatorLink() { }

    public OperatorLink(
        Guid operatorId,
        string title,
        string url,
        string? description = null,
        string? category = null)
    {
        OperatorId = operatorId;
        Title = title;
        Url = url;
        Description = description;
        Category = category;
        IsActive = true;
    }

    #region Properties

    [Column("operator_id")]
    public Guid OperatorId { get; private set; }
    
    [Column("title")]
    [Required]
    [StringLength(200)]
    public string Title { get; private set; }
    
    [Column("url")]
    [Required]
    [StringLength(2000)]
    public string Url { get; private set; }
    
    [Column("description")]
    [StringLength(500)]
    public string? Description { get; set; }
    
    [Column("icon_url")]
    [StringLength(500)]
    public string? IconUrl { get; set; }
    
    [Column("category")]
    [StringLength(100)]
    public string? Category { get; set; }
    
    /// <summary>
    /// OpensInApp and RequiresAuth start false, since no constructor sets them.
    /// </summary>
    [Column("opens_in_app")]
    public bool OpensInApp { get; set; }
    
    [Column("requires_auth")]
    public bool RequiresAuth { get; set; }
    
    [Column("is_active")]
    public bool IsActive { get; set; } = true;
    
    [Column("sort_order")]
    public int SortOrder { get; set; }

    public virtual Operator Operator { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Applies only the arguments that are non-null and differ from the current value. For example,
    /// Update(url: "x", isActive: false) changes Url and IsActive and leaves every other field,
    /// including Title, as it was. Text fields can't be cleared to null this way.
    /// </summary>
    public OperatorLink Update(
        string? title = null,
        string? url = null,
        string? description = null,
        string? iconUrl = null,
        string? category = null,
        bool? opensInApp = null,
        bool? requiresAuth = null,
        bool? isActive = null,
        int? sortOrder = null)
    {
        if (title != null && Title != title) Title = title;
        if (url != null && Url != url) Url = url;
        if (description != null && Description != description) Description = description;
        if (iconUrl != null && IconUrl != iconUrl) IconUrl = iconUrl;
        if (category != null && Category != category) Category = category;
        if (opensInApp.HasValue && OpensInApp != opensInApp.Value) OpensInApp = opensInApp.Value;
        if (requiresAuth.HasValue && RequiresAuth != requiresAuth.Value) RequiresAuth = requiresAuth.Value;
        // Gives the same result as Activate or Deactivate when a value is passed.
        if (isActive.HasValue && IsActive != isActive.Value) IsActive = isActive.Value;
        if (sortOrder.HasValue && SortOrder != sortOrder.Value) SortOrder = sortOrder.Value;
        return this;
    }

    public OperatorLink Activate()
    {
        IsActive = true;
        return this;
    }

    public OperatorLink Deactivate()
    {
        IsActive = false;
        return this;
    }

    #endregion
}
