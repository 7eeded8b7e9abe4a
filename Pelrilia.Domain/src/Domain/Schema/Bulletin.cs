/*
 * Describes an operator's bulletin as a stored file reference with an optional title and an
 * enabled flag. The constructor sets every field, Update patches the file metadata and title, and
 * SetEnabled alone switches IsEnabled.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Bulletin/Announcement entity for operators
/// </summary>
[Table("Bulletin", Schema = "Pelrilia")]
public class Bulletin : TenantEntity, IAggregateRoot
{
    [Column("operator_id")]
    public Guid OperatorId { get; private set; }

    [Column("title")]
    [StringLength(300)]
    public string? Title { get; private set; }

    [Column("file_name")]
    [Required]
    [StringLength(255)]
    public string FileName { get; private set; } = default!;

    /// <summary>
    /// Unlike the other string columns, the URL has no declared length limit or Required attribute.
    /// </summary>
    [Column("file_url")]
    public string FileUrl { get; private set; } = default!;

    [Column("file_size")]
    public long FileSize { get; private set; }

    [Column("content_type")]
    [Required]
    [StringLength(100)]
    public string ContentType { get; private set; } = default!;

    [Column("is_enabled")]
    public bool IsEnabled { get; private set; } = true;

    // Private constructor for EF Core
    private Bulletin() { }

    public Bulletin(
        Guid operatorId,
        string fileName,
        string fileUrl,
        long fileSize,
        string contentType,
        string? title = null,
        bool isEnabled = true)
    {
        OperatorId = operatorId;
        FileName = fileName;
        FileUrl = fileUrl;
        FileSize = fileSize;
        ContentType = contentType;
        Title = title;
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Each argument left null keeps the current value, so Update can change a field but never
    /// clear one, including the optional Title. Passing a fileSize of 0 does set the size to 0,
    /// because only a missing value is skipped. IsEnabled is not touched here.
    /// </summary>
    public Bulletin Update(
        string? title = null,
        string? fileName = null,
        string? fileUrl = null,
        long? fileSize = null,
        string? contentType = null)
    {
        if (title != null && Title != title)
            Title = title;
        if (fileName != null && FileName != fileName)
            FileName = fileName;
        if (fileUrl != null && FileUrl != fileUrl)
            FileUrl = fileUrl;
        if (fileSize.HasValue && FileSize != fileSize.Value)
            FileSize = fileSize.Value;
        if (contentType != null && ContentType != contentType)
            ContentType = contentType;

        return this;
    }

    public Bulletin SetEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
        return this;
    }

    // Navigation property
    public virtual Operator Operator { get; set; } = default!;
}
