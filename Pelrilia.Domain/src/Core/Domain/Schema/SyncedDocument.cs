/*
 * Models a document pulled from an external integration folder and stored under a storage key,
 * with soft deletion and per-document mobile and category settings. The public constructor records
 * the external metadata and stamps SyncedAt. A later sync calls Update, which refreshes the
 * metadata, restamps SyncedAt and revives a soft-deleted row, while MarkAsDeleted and
 * UnmarkAsDeleted toggle the deletion flag and DeletedAt together. SetEnabledForMobile and
 * SetPublicationCategory change only their own field and leave SyncedAt alone. Every setter is
 * private, so these methods are the only way to change state from outside the class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Core.Domain.Schema;

[Table("SyncedDocument", Schema = "Pelrilia")]
public class SyncedDocument : TenantEntity, IAggregateRoot
{
    [Column("integration_id")]
    public Guid IntegrationId { get; private set; }

    [Column("folder_id")]
    public Guid FolderId { get; private set; }

    /// <summary>
    /// Identifier the external source gives the document; it is stored as passed and never changed
    /// after construction.
    /// </summary>
    [Column("external_document_id")]
    public string ExternalDocumentId { get; private set; } = default!;

    public string Title { get; private set; } = default!;
    public string FileName { get; private set; } = default!;
    public string ContentType { get; private set; } = default!;
    public long FileSize { get; private set; }
    public string StorageKey { get; private set; } = default!;
    /// <summary>
    /// Optional, and Update overwrites it even with null, unlike the null-skipping Update methods
    /// of the other entities.
    /// </summary>
    public string? Checksum { get; private set; }

    [Column("external_updated_at")]
    public DateTime ExternalUpdatedAt { get; private set; }

    /// <summary>When indexing/download from cloud completed.</summary>
    public DateTime SyncedAt { get; private set; }

    /// <summary>Removed from external folder.</summary>
    [Column("is_deleted")]
    public bool IsDeleted { get; private set; }

    [Column("deleted_at")]
    public DateTime? DeletedAt { get; private set; }

    [Column("is_enabled_for_mobile")]
    public bool IsEnabledForMobile { get; private set; }

    [Column("publication_category_id")]
    public Guid? PublicationCategoryId { get; private set; }

    /// <summary>
    /// Leaves every property at its default; being private, it cannot be called from outside the
    /// class.
    /// </summary>
    private SyncedDocument() { }

    public SyncedDocument(Guid integrationId, Guid folderId, string externalDocumentId, string title, string fileName, string contentType, long fileSize, string storageKey, string? checksum, DateTime externalUpdatedAt, bool isEnabledForMobile = false, Guid? publicationCategoryId = null)
    {
        this.IntegrationId = integrationId;
        this.FolderId = folderId;
        this.ExternalDocumentId = externalDocumentId;
        this.Title = title;
        this.FileName = fileName;
        this.ContentType = contentType;
        this.FileSize = fileSize;
        this.StorageKey = storageKey;
        this.Checksum = checksum;
        // An Unspecified time is taken to already be UTC and only relabelled, while a Local time
        // is converted. For example, 10:00 Unspecified stays 10:00 UTC, and 10:00 Local on a UTC+2
        // machine becomes 08:00 UTC.
        this.ExternalUpdatedAt = externalUpdatedAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(externalUpdatedAt, DateTimeKind.Utc) : externalUpdatedAt.ToUniversalTime();
        this.SyncedAt = DateTime.UtcNow;
        this.IsEnabledForMobile = isEnabledForMobile;
        this.PublicationCategoryId = publicationCategoryId;
    }

    public SyncedDocument Update(string title, string fileName, string contentType, long fileSize, string storageKey, string? checksum, DateTime externalUpdatedAt)
    {
        if (this.Title != title) this.Title = title;
        if (this.FileName != fileName) this.FileName = fileName;
        if (this.ContentType != contentType) this.ContentType = contentType;
        if (this.FileSize != fileSize) this.FileSize = fileSize;
        if (this.StorageKey != storageKey) this.StorageKey = storageKey;
        if (this.Checksum != checksum) this.Checksum = checksum;
        var utcUpdated = externalUpdatedAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(externalUpdatedAt, DateTimeKind.Utc) : externalUpdatedAt.ToUniversalTime();
        // The comparison uses the same normalization as the constructor, so an equal instant
        // passed with another Kind leaves the stored value as it is.
        if (this.ExternalUpdatedAt != utcUpdated) this.ExternalUpdatedAt = utcUpdated;
            
        // Every Update restamps SyncedAt and clears any soft deletion, even when the metadata is
        // identical, so a document seen again in a sync comes back as not deleted.
        this.SyncedAt = DateTime.UtcNow;
        this.IsDeleted = false;
        this.DeletedAt = null;

        return this;
    }

    /// <summary>
    /// This is a soft delete: the row keeps its data, and only the flag and timestamps change.
    /// Calling it again moves DeletedAt forward to the time of the new call.
    /// </summary>
    public SyncedDocument MarkAsDeleted()
    {
        this.IsDeleted = true;
        this.DeletedAt = DateTime.UtcNow;
        this.SyncedAt = DateTime.UtcNow;
        return this;
    }

    /// <summary>
    /// Reverses MarkAsDeleted without touching the metadata, keeping DeletedAt null whenever
    /// IsDeleted is false.
    /// </summary>
    public SyncedDocument UnmarkAsDeleted()
    {
        this.IsDeleted = false;
        this.DeletedAt = null;
        this.SyncedAt = DateTime.UtcNow;
        return this;
    }

    public SyncedDocument SetEnabledForMobile(bool enabled)
    {
        this.IsEnabledForMobile = enabled;
        return this;
    }
    
    /// <summary>
    /// Null removes the category, and the Guid is not checked against existing categories here.
    /// </summary>
    public SyncedDocument SetPublicationCategory(Guid? publicationCategoryId)
    {
        this.PublicationCategoryId = publicationCategoryId;
        return this;
    }

    /// <summary>Per-user completion and favorite state.</summary>
    public virtual List<UserDocumentStatus> UserStatuses { get; private set; } = new();

    /// <summary>
    /// These navigation references have no setter outside the class. Integration and Folder are
    /// declared non-null, while PublicationCategory may be null to match the nullable
    /// PublicationCategoryId.
    /// </summary>
    public virtual DocumentIntegration Integration { get; private set; } = default!;
    public virtual DocumentIntegrationFolder Folder { get; private set; } = default!;
    public virtual PublicationCategory? PublicationCategory { get; private set; }
}
