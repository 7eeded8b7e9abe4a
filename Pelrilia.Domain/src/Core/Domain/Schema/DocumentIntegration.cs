/*
 * Holds, per tenant and operator, the connection settings, credentials and scheduling state of an
 * external document source, along with its folders, synced documents and sync logs as EF Core
 * navigation collections. A new integration starts active and auto-syncing every 60 minutes, with
 * no failed attempts. The Update methods then change groups of fields, while the Set, Activate and
 * Deactivate methods change one field each. The grouped methods mostly treat null as "keep the
 * current value", whereas most single-field setters assign whatever they receive, including null.
 * Every method returns the same instance for chaining.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Core.Domain.Schema
{
    [Table("DocumentIntegration", Schema = "Pelrilia")]
    public class DocumentIntegration : TenantEntity, IAggregateRoot
    {
        [Column("operator_id")]
        public Guid OperatorId { get; private set; }
        public string Name { get; private set; }
        public string Provider { get; private set; }
        public string BaseUrl { get; private set; }
        public string Username { get; private set; }
        /// <summary>
        /// Holds whatever string the caller supplies; this class performs no encryption or
        /// decryption itself.
        /// </summary>
        public string EncryptedPassword { get; private set; }
        public string ApiKey { get; private set; }
        public string ProjectId { get; private set; }
        public string BaseFolder { get; private set; }
        public string RefreshToken { get; private set; }
        /// <summary>
        /// Only UpdateCredentials and SetRefreshToken change this, and both skip a null expiry, so
        /// once set it cannot be returned to null through this class.
        /// </summary>
        public DateTime? TokenExpiry { get; private set; }
        public bool IsActive { get; private set; }
        public bool IsAutoSync { get; private set; }
        public int SyncIntervalMinutes { get; private set; }
        /// <summary>
        /// After construction only UpdateSyncStatus changes this count.
        /// </summary>
        public int FailedSyncAttempts { get; private set; }
        public DateTime? LastSyncAt { get; private set; }
        public DateTime? NextSyncAt { get; private set; }
        [Column("allowed_file_types")]
        public string AllowedFileTypes { get; private set; }

        // Navigation properties
        public virtual Operator Operator { get; private set; }
        /// <summary>
        /// The collections start empty, so children can be added to a new integration before it is
        /// saved without a null check.
        /// </summary>
        public virtual List<DocumentIntegrationFolder> Folders { get; private set; } = new List<DocumentIntegrationFolder>();
        public virtual List<SyncedDocument> Documents { get; private set; } = new List<SyncedDocument>();
        public virtual List<DocumentSyncLog> SyncLogs { get; private set; } = new List<DocumentSyncLog>();

        // Private constructor for EF Core
        private DocumentIntegration() { }

        // Public constructor for creating new integrations
        public DocumentIntegration(
            Guid operatorId,
            string name,
            string provider,
            string baseUrl,
            string username,
            string encryptedPassword)
        {
            OperatorId = operatorId;
            Name = name;
            Provider = provider;
            BaseUrl = baseUrl;
            Username = username;
            EncryptedPassword = encryptedPassword;
            IsActive = true;
            IsAutoSync = true;
            SyncIntervalMinutes = 60;
            FailedSyncAttempts = 0;
        }

        /// <summary>
        /// Name, BaseUrl, the interval and the active flag are always set to the arguments, null
        /// included. A null isAutoSync keeps the current auto-sync setting.
        /// </summary>
        public DocumentIntegration Update(string name, string baseUrl, int syncIntervalMinutes, bool isActive, bool? isAutoSync = null)
        {
            if (Name != name)
                Name = name;

            if (BaseUrl != baseUrl)
                BaseUrl = baseUrl;

            if (SyncIntervalMinutes != syncIntervalMinutes)
                SyncIntervalMinutes = syncIntervalMinutes;

            if (IsActive != isActive)
                IsActive = isActive;

            if (isAutoSync.HasValue && IsAutoSync != isAutoSync.Value)
                IsAutoSync = isAutoSync.Value;

            return this;
        }

        /// <summary>
        /// Each null argument keeps the stored value, but an empty string is not null and does
        /// overwrite. For example, passing only apiKey changes ApiKey and leaves the username,
        /// password, refresh token and expiry untouched.
        /// </summary>
        public DocumentIntegration UpdateCredentials(
            string username = null,
            string encryptedPassword = null,
            string apiKey = null,
            string refreshToken = null,
            DateTime? tokenExpiry = null)
        {
            if (username != null && Username != username)
                Username = username;

            if (encryptedPassword != null && EncryptedPassword != encryptedPassword)
                EncryptedPassword = encryptedPassword;

            if (apiKey != null)
                ApiKey = apiKey;

            if (refreshToken != null)
                RefreshToken = refreshToken;

            if (tokenExpiry.HasValue)
                TokenExpiry = tokenExpiry;

            return this;
        }

        /// <summary>
        /// FailedSyncAttempts is replaced, not incremented, so the caller computes the new count.
        /// Null arguments keep the current values, so LastSyncAt and NextSyncAt cannot be reset to
        /// null here.
        /// </summary>
        public DocumentIntegration UpdateSyncStatus(
            DateTime? lastSyncAt = null,
            DateTime? nextSyncAt = null,
            int? failedAttempts = null)
        {
            if (lastSyncAt.HasValue)
                LastSyncAt = lastSyncAt;

            if (nextSyncAt.HasValue)
                NextSyncAt = nextSyncAt;

            if (failedAttempts.HasValue)
                FailedSyncAttempts = failedAttempts.Value;

            return this;
        }

        /// <summary>
        /// Unlike UpdateCredentials, passing null here clears the key.
        /// </summary>
        public DocumentIntegration SetApiKey(string apiKey)
        {
            ApiKey = apiKey;
            return this;
        }

        public DocumentIntegration SetSyncInterval(int minutes)
        {
            SyncIntervalMinutes = minutes;
            return this;
        }

        /// <summary>
        /// The token is always replaced, null included, while a null expiry keeps the previous
        /// TokenExpiry.
        /// </summary>
        public DocumentIntegration SetRefreshToken(string refreshToken, DateTime? tokenExpiry)
        {
            RefreshToken = refreshToken;
            if (tokenExpiry.HasValue)
                TokenExpiry = tokenExpiry;
            return this;
        }

        public DocumentIntegration SetProjectId(string projectId)
        {
            ProjectId = projectId;
            return this;
        }

        public DocumentIntegration SetBaseFolder(string baseFolder)
        {
            BaseFolder = baseFolder;
            return this;
        }

        public DocumentIntegration SetAllowedFileTypes(string allowedFileTypes)
        {
            // Blank or whitespace input is stored as null, and any other input is trimmed: "  abc
            // " becomes "abc".
            AllowedFileTypes = string.IsNullOrWhiteSpace(allowedFileTypes) ? null : allowedFileTypes.Trim();
            return this;
        }

        /// <summary>
        /// Has the same effect as Activate or Deactivate, chosen by the flag.
        /// </summary>
        public DocumentIntegration SetActive(bool isActive)
        {
            IsActive = isActive;
            return this;
        }

        public DocumentIntegration Activate()
        {
            IsActive = true;
            return this;
        }

        public DocumentIntegration Deactivate()
        {
            IsActive = false;
            return this;
        }

        public DocumentIntegration EnableAutoSync()
        {
            IsAutoSync = true;
            return this;
        }

        public DocumentIntegration DisableAutoSync()
        {
            IsAutoSync = false;
            return this;
        }

        /// <summary>
        /// A parametrised form of EnableAutoSync and DisableAutoSync.
        /// </summary>
        public DocumentIntegration SetAutoSync(bool isAutoSync)
        {
            IsAutoSync = isAutoSync;
            return this;
        }
    }
}
