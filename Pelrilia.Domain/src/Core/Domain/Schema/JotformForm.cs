/*
 * Mirrors, per tenant, one form fetched from Jotform for an operator, storing its external id,
 * title, status, URL, counts and source timestamps. The constructor and UpdateMetadata copy these
 * values from the source and stamp LastSyncedAt, while MarkAsSynced only refreshes that stamp. The
 * flag setters manage two local booleans that the metadata methods never touch. Every method other
 * than the constructor also stamps the inherited LastModifiedOn, unless it throws.
 * UpdateOperatorId lets the owning operator be assigned once but never changed to a different one.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Core.Domain.Schema
{
    [Table("JotformForm", Schema = "Pelrilia")]
    public class JotformForm : TenantEntity, IAggregateRoot
    {
        // Private constructor for EF Core
        private JotformForm() { }

        // Public constructor for creating new form records
        public JotformForm(
            Guid operatorId,
            string externalFormId,
            string title,
            string status,
            string url,
            DateTime createdAt,
            DateTime updatedAt,
            DateTime? lastSubmission,
            int submissionCount,
            int questionsCount,
            int newCount)
        {
            OperatorId = operatorId;
            ExternalFormId = externalFormId;
            Title = title;
            Status = status;
            Url = url;
            CreatedAt = createdAt;
            UpdatedAt = updatedAt;
            LastSubmission = lastSubmission;
            SubmissionCount = submissionCount;
            QuestionsCount = questionsCount;
            NewCount = newCount;
            // The constructor records when this local copy was made but does not set
            // LastModifiedOn.
            LastSyncedAt = DateTime.UtcNow;
        }

        [Column("operator_id")]
        public Guid OperatorId { get; private set; }

        [Column("external_form_id")]
        [Required]
        [StringLength(100)]
        public string ExternalFormId { get; private set; }

        [Required]
        [StringLength(500)]
        public string Title { get; private set; }

        [StringLength(50)]
        public string Status { get; private set; }

        [StringLength(1000)]
        public string Url { get; private set; }

        [Column("submission_count")]
        public int SubmissionCount { get; private set; }

        [Column("questions_count")]
        public int QuestionsCount { get; private set; }

        [Column("new_count")]
        public int NewCount { get; private set; }

        [Column("last_synced_at")]
        public DateTime LastSyncedAt { get; private set; }

        /// <summary>
        /// IsTraining and IsForm are local flags not supplied by the source; they default to false
        /// and only the flag setters change them.
        /// </summary>
        [Column("is_training")]
        public bool IsTraining { get; private set; } = false;

        [Column("is_form")]
        public bool IsForm { get; private set; } = false;

        /// <summary>
        /// CreatedAt and UpdatedAt are taken from the source, not from when this row was written.
        /// </summary>
        [Column("created_at")]
        public DateTime CreatedAt { get; private set; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; private set; }

        [Column("last_submission")]
        public DateTime? LastSubmission { get; private set; }

        // Domain methods for updating form metadata
        public JotformForm UpdateMetadata(
            string title,
            string status,
            string url,
            DateTime createdAt,
            DateTime updatedAt,
            DateTime? lastSubmission,
            int submissionCount,
            int questionsCount,
            int newCount)
        {
            // Replaces every source-supplied field, including CreatedAt, so a resync reflects the
            // source's current values, while IsTraining, IsForm and OperatorId are kept.
            Title = title;
            Status = status;
            Url = url;
            CreatedAt = createdAt;
            UpdatedAt = updatedAt;
            LastSubmission = lastSubmission;
            SubmissionCount = submissionCount;
            QuestionsCount = questionsCount;
            NewCount = newCount;
            LastSyncedAt = DateTime.UtcNow;
            LastModifiedOn = DateTime.UtcNow;
            return this;
        }

        public JotformForm MarkAsSynced()
        {
            LastSyncedAt = DateTime.UtcNow;
            LastModifiedOn = DateTime.UtcNow;
            return this;
        }

        // Domain methods for managing form-specific flags
        public JotformForm SetTrainingFlag(bool isTraining)
        {
            IsTraining = isTraining;
            LastModifiedOn = DateTime.UtcNow;
            return this;
        }

        public JotformForm SetFormFlag(bool isForm)
        {
            IsForm = isForm;
            LastModifiedOn = DateTime.UtcNow;
            return this;
        }

        public JotformForm SetFlags(bool isTraining, bool isForm)
        {
            // Sets both flags with a single LastModifiedOn stamp.
            IsTraining = isTraining;
            IsForm = isForm;
            LastModifiedOn = DateTime.UtcNow;
            return this;
        }

        public JotformForm UpdateOperatorId(Guid newOperatorId)
        {
            // Assignment is allowed when no operator is set yet or when the same one is passed.
            // Empty to A succeeds; A to A succeeds and still stamps LastModifiedOn; A to B throws
            // and changes nothing.
            if (OperatorId != Guid.Empty && OperatorId != newOperatorId)
                throw new InvalidOperationException($"Cannot update OperatorId from {OperatorId} to {newOperatorId}. OperatorId can only be set when it is Guid.Empty.");
            
            OperatorId = newOperatorId;
            LastModifiedOn = DateTime.UtcNow;
            return this;
        }
    }
}
