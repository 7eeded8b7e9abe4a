/*
 * Records, per tenant, one synchronisation run of a document integration: its type, status, start
 * and end times, and the counts of documents processed, added, updated, deleted and skipped. The
 * constructor opens a run with all counts at zero and no end time. UpdateProgress overwrites the
 * counts while the run proceeds, and either Complete or Cancel closes it by setting CompletedAt
 * and the final Status. Status is free text supplied at creation and is later set to "Success",
 * "Failed" or "Cancelled" by the closing methods. SetJobId stores a job identifier string.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Core.Domain.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Core.Domain.Schema
{
    [Table("DocumentSyncLog", Schema = "Pelrilia")]
    public class DocumentSyncLog : TenantEntity, IAggregateRoot
    {
        [Column("integration_id")]
        public Guid IntegrationId { get; private set; }
        public string SyncType { get; private set; }
        public string Status { get; private set; }
        [Column("started_at")]
        public DateTime StartedAt { get; private set; }
        [Column("completed_at")]
        public DateTime? CompletedAt { get; private set; }
        [Column("documents_processed")]
        public int DocumentsProcessed { get; private set; }
        [Column("documents_added")]
        public int DocumentsAdded { get; private set; }
        [Column("documents_updated")]
        public int DocumentsUpdated { get; private set; }
        [Column("documents_deleted")]
        public int DocumentsDeleted { get; private set; }
        [Column("documents_skipped")]
        public int DocumentsSkipped { get; private set; }
        [Column("error_message")]
        public string ErrorMessage { get; private set; }
        public string Details { get; private set; }
        [Column("job_id")]
        public string JobId { get; private set; }

        // Navigation properties
        public virtual DocumentIntegration Integration { get; private set; }

        // Private constructor for EF Core
        private DocumentSyncLog() { }

        // Public constructor for creating new sync logs
        public DocumentSyncLog(
            Guid integrationId,
            string syncType,
            string status,
            DateTime startedAt)
        {
            IntegrationId = integrationId;
            SyncType = syncType;
            Status = status;
            StartedAt = startedAt;
            DocumentsProcessed = 0;
            DocumentsAdded = 0;
            DocumentsUpdated = 0;
            DocumentsDeleted = 0;
            DocumentsSkipped = 0;
        }

        /// <summary>
        /// The status is derived from errorMessage rather than passed in: null or "" gives
        /// "Success", and any other text, such as "timeout", gives "Failed". All counts and Details
        /// are replaced, so a null details argument clears earlier Details.
        /// </summary>
        public DocumentSyncLog Complete(
            DateTime completedAt,
            int documentsProcessed,
            int documentsAdded,
            int documentsUpdated,
            int documentsDeleted,
            int documentsSkipped,
            string errorMessage = null,
            string details = null)
        {
            CompletedAt = completedAt;
            DocumentsProcessed = documentsProcessed;
            DocumentsAdded = documentsAdded;
            DocumentsUpdated = documentsUpdated;
            DocumentsDeleted = documentsDeleted;
            DocumentsSkipped = documentsSkipped;
            ErrorMessage = errorMessage;
            Details = details;
            Status = string.IsNullOrEmpty(errorMessage) ? "Success" : "Failed";
            return this;
        }

        /// <summary>
        /// The counts are absolute totals that replace the stored ones, not increments; status and
        /// times are left untouched.
        /// </summary>
        public DocumentSyncLog UpdateProgress(
            int documentsProcessed,
            int documentsAdded,
            int documentsUpdated,
            int documentsDeleted,
            int documentsSkipped)
        {
            DocumentsProcessed = documentsProcessed;
            DocumentsAdded = documentsAdded;
            DocumentsUpdated = documentsUpdated;
            DocumentsDeleted = documentsDeleted;
            DocumentsSkipped = documentsSkipped;
            return this;
        }

        public DocumentSyncLog SetJobId(string jobId)
        {
            JobId = jobId;
            return this;
        }

        /// <summary>
        /// Counts and Details stay as they were, so a cancelled log keeps the progress it reached.
        /// A null reason stores a default message in ErrorMessage.
        /// </summary>
        public DocumentSyncLog Cancel(DateTime cancelledAt, string reason = null)
        {
            CompletedAt = cancelledAt;
            Status = "Cancelled";
            ErrorMessage = reason ?? "Sync was cancelled by user";
            return this;
        }
    }
}
