/*
 * Stores, per tenant and operator, the settings for calling the Jotform API: a name, an encrypted
 * API key string, an optional team id, a base address, timeout, retry and concurrency limits,
 * request logging and the last sync time. The constructor starts the integration active, with the
 * same defaults the property initializers give, no team and no last sync. Update then replaces the
 * configurable fields together, UpdateApiKey and UpdateSyncStatus change single fields, and
 * Activate and Deactivate toggle IsActive. Methods return the same instance so calls can be
 * chained.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;
using Pelrilia.Domain.Schema;

namespace Pelrilia.Core.Domain.Schema
{
    [Table("JotformIntegration", Schema = "Pelrilia")]
    public class JotformIntegration : TenantEntity, IAggregateRoot
    {
        [Column("operator_id")]
        public Guid OperatorId { get; private set; }

        [Column("name")]
        [Required]
        [StringLength(200)]
        public string Name { get; private set; }

        /// <summary>
        /// Stored as received; this class neither encrypts nor decrypts it.
        /// </summary>
        [Column("encrypted_api_key")]
        [Required]
        [StringLength(3000)]
        public string EncryptedApiKey { get; private set; }

        [Column("team_id")]
        [StringLength(100)]
        public string? TeamId { get; private set; }

        [Column("is_active")]
        public bool IsActive { get; private set; }

        [Column("base_url")]
        [StringLength(500)]
        public string BaseUrl { get; private set; } = "https://api.jotform.com";

        [Column("timeout_seconds")]
        public int TimeoutSeconds { get; private set; } = 30;

        [Column("max_retries")]
        public int MaxRetries { get; private set; } = 3;

        [Column("max_concurrent_requests")]
        public int MaxConcurrentRequests { get; private set; } = 10;

        [Column("last_sync_at")]
        public DateTime? LastSyncAt { get; private set; }

        /// <summary>
        /// The constructor does not set this, so it starts false until Update enables it.
        /// </summary>
        [Column("enable_request_logging")]
        public bool EnableRequestLogging { get; private set; }

        // Navigation properties for EF Core
        public virtual Operator Operator { get; private set; }

        // Private constructor for EF Core
        private JotformIntegration() { }

        // Public constructor for creating new integrations
        public JotformIntegration(
            Guid operatorId,
            string name,
            string encryptedApiKey)
        {
            OperatorId = operatorId;
            Name = name;
            EncryptedApiKey = encryptedApiKey;
            TeamId = null;
            IsActive = true;
            BaseUrl = "https://api.jotform.com";
            TimeoutSeconds = 30;
            MaxRetries = 3;
            MaxConcurrentRequests = 10;
            LastSyncAt = null;
        }

        // Domain methods for updating integration properties
        public JotformIntegration Update(
            string name,
            string? teamId,
            string baseUrl,
            int timeoutSeconds,
            int maxRetries,
            int maxConcurrentRequests,
            bool isActive,
            bool enableRequestLogging)
        {
            // Every field except TeamId is overwritten with its argument, null included.
            if (Name != name)
                Name = name;

            // For TeamId, null keeps the current value, a blank or whitespace-only string clears
            // it to null, and anything else is trimmed: " 42 " becomes "42".
            if (teamId != null && TeamId != teamId)
                TeamId = string.IsNullOrWhiteSpace(teamId) ? null : teamId.Trim();

            if (BaseUrl != baseUrl)
                BaseUrl = baseUrl;

            if (TimeoutSeconds != timeoutSeconds)
                TimeoutSeconds = timeoutSeconds;

            if (MaxRetries != maxRetries)
                MaxRetries = maxRetries;

            if (MaxConcurrentRequests != maxConcurrentRequests)
                MaxConcurrentRequests = maxConcurrentRequests;

            if (IsActive != isActive)
                IsActive = isActive;

            if (EnableRequestLogging != enableRequestLogging)
                EnableRequestLogging = enableRequestLogging;

            return this;
        }

        public JotformIntegration UpdateApiKey(string encryptedApiKey)
        {
            // Overwrites the key unconditionally, null included.
            EncryptedApiKey = encryptedApiKey;
            return this;
        }

        public JotformIntegration UpdateSyncStatus(
            DateTime? lastSyncAt = null)
        {
            // A null argument keeps LastSyncAt, so it cannot be reset to null here.
            if (lastSyncAt.HasValue)
                LastSyncAt = lastSyncAt;

            return this;
        }

        public JotformIntegration Activate()
        {
            IsActive = true;
            return this;
        }

        public JotformIntegration Deactivate()
        {
            IsActive = false;
            return this;
        }
    }
}
