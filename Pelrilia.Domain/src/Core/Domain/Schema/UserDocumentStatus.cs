/*
 * Holds one user's completion and favorite flags for a single synced document. Each flag is paired
 * with a timestamp, and the Mark and Unmark methods set and clear the two together, so a timestamp
 * is present exactly when its flag is true.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Core.Domain.Schema;

[Table("UserDocumentStatus", Schema = "Pelrilia")]
public class UserDocumentStatus : TenantEntity, IAggregateRoot
{
    [Column("user_id")]
    [Required]
    [StringLength(256)]
    public string UserId { get; private set; } = default!;

    [Column("document_id")]
    public Guid DocumentId { get; private set; }

    [Column("is_completed")]
    public bool IsCompleted { get; private set; }

    [Column("completed_at")]
    public DateTime? CompletedAt { get; private set; }

    [Column("is_favorite")]
    public bool IsFavorite { get; private set; }

    [Column("favorited_at")]
    public DateTime? FavoritedAt { get; private set; }

    private UserDocumentStatus() { }

    /// <summary>
    /// A new status starts neither completed nor favorited, with both timestamps null.
    /// </summary>
    public UserDocumentStatus(string userId, Guid documentId)
    {
        UserId = userId;
        DocumentId = documentId;
        IsCompleted = false;
        IsFavorite = false;
    }

    /// <summary>
    /// Calling this on a status that is already completed moves CompletedAt to the current UTC
    /// time; MarkFavorite behaves the same way for FavoritedAt.
    /// </summary>
    public UserDocumentStatus MarkCompleted()
    {
        IsCompleted = true;
        CompletedAt = DateTime.UtcNow;
        return this;
    }

    public UserDocumentStatus UnmarkCompleted()
    {
        IsCompleted = false;
        CompletedAt = null;
        return this;
    }

    public UserDocumentStatus MarkFavorite()
    {
        IsFavorite = true;
        FavoritedAt = DateTime.UtcNow;
        return this;
    }

    public UserDocumentStatus UnmarkFavorite()
    {
        IsFavorite = false;
        FavoritedAt = null;
        return this;
    }

    public virtual SyncedDocument Document { get; private set; } = default!;
}
