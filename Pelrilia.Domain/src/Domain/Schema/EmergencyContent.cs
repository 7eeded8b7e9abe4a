/*
 * Stores one language version of an operator's emergency text, identified by a language code of at
 * most ten characters, together with an active flag. Update patches any subset of the fields, and
 * Activate and Deactivate are shorthands for setting IsActive on its own.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Emergency content (multi-language) managed by operator admin.
/// </summary>
[Table("EmergencyContent", Schema = "Pelrilia")]
public class EmergencyContent : TenantEntity, IAggregateRoot
{
    [Column("operator_id")]
    public Guid OperatorId { get; private set; }

    /// <summary>
    /// Only the length is limited; the value is not checked against any list of languages.
    /// </summary>
    [Column("lang")]
    [Required]
    [StringLength(10)]
    public string Lang { get; private set; } = default!;

    [Column("title")]
    [Required]
    [StringLength(500)]
    public string Title { get; private set; } = default!;

    [Column("content")]
    public string? Content { get; private set; }

    [Column("is_active")]
    public bool IsActive { get; private set; } = true;

    // Private constructor for EF Core
    private EmergencyContent() { }

    /// <summary>
    /// isActive defaults to true, matching the property initializer.
    /// </summary>
    public EmergencyContent(
        Guid operatorId,
        string lang,
        string title,
        string? content,
        bool isActive = true)
    {
        OperatorId = operatorId;
        Lang = lang;
        Title = title;
        Content = content;
        IsActive = isActive;
    }

    /// <summary>
    /// Null arguments leave fields unchanged, so Content cannot be cleared here even though it is
    /// nullable. Passing isActive as false has the same effect as Deactivate.
    /// </summary>
    public EmergencyContent Update(
        string? lang = null,
        string? title = null,
        string? content = null,
        bool? isActive = null)
    {
        if (lang != null && Lang != lang)
            Lang = lang;
        if (title != null && Title != title)
            Title = title;
        if (content != null && Content != content)
            Content = content;
        if (isActive.HasValue && IsActive != isActive.Value)
            IsActive = isActive.Value;

        return this;
    }

    public EmergencyContent Activate()
    {
        IsActive = true;
        return this;
    }

    public EmergencyContent Deactivate()
    {
        IsActive = false;
        return this;
    }

    // Navigation property
    public virtual Operator Operator { get; set; } = default!;
}
