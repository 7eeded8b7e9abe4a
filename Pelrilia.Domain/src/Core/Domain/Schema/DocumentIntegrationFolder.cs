/*
 * Records, per tenant, a folder from an external document source that belongs to a
 * DocumentIntegration. It is keyed by the integration's id and the folder's external id, and
 * carries its synced documents as a navigation collection. New folders start active. Update
 * refreshes the name, path, parent and active state, and Activate and Deactivate toggle the active
 * flag. Methods return the same instance for chaining.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Core.Domain.Schema
{
    [Table("DocumentIntegrationFolder", Schema = "Pelrilia")]
    public class DocumentIntegrationFolder : TenantEntity, IAggregateRoot
    {
        [Column("integration_id")]
        public Guid IntegrationId { get; private set; }
        /// <summary>
        /// Only the constructor sets this; no method here changes it after creation.
        /// </summary>
        [Column("external_folder_id")]
        public string ExternalFolderId { get; private set; }
        public string Name { get; private set; }
        [Column("parent_folder_id")]
        public string ParentFolderId { get; private set; }
        public string Path { get; private set; }
        public bool IsActive { get; private set; }

        // Navigation properties
        public virtual DocumentIntegration Integration { get; private set; }
        public virtual List<SyncedDocument> Documents { get; private set; } = new List<SyncedDocument>();

        // Private constructor for EF Core
        private DocumentIntegrationFolder() { }

        // Public constructor for creating new folders
        public DocumentIntegrationFolder(
            Guid integrationId,
            string externalFolderId,
            string name,
            string path,
            string parentFolderId = null)
        {
            IntegrationId = integrationId;
            ExternalFolderId = externalFolderId;
            Name = name;
            Path = path;
            ParentFolderId = parentFolderId;
            IsActive = true;
        }

        /// <summary>
        /// Name and Path are always overwritten, null included. A null parentFolderId or isActive
        /// keeps the current value, so once a parent is set it cannot be cleared through this
        /// method.
        /// </summary>
        public DocumentIntegrationFolder Update(string name, string path, string parentFolderId = null, bool? isActive = null)
        {
            if (Name != name)
                Name = name;

            if (Path != path)
                Path = path;

            if (parentFolderId != null)
                ParentFolderId = parentFolderId;

            if (isActive.HasValue)
                IsActive = isActive.Value;

            return this;
        }

        public DocumentIntegrationFolder Activate()
        {
            IsActive = true;
            return this;
        }

        public DocumentIntegrationFolder Deactivate()
        {
            IsActive = false;
            return this;
        }
    }
}
