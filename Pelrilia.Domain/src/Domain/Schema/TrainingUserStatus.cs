/*
 * Tracks one user's progress on one bulletin: a string status moving from Pending to Viewed to
 * Acknowledged, plus view and acknowledgment times, email delivery, reminders and feedback.
 * Methods that record an event stamp the current UTC time, and each method returns the instance
 * for chaining.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Registra el estado de lectura y confirmación de cada usuario
/// para un boletín de entrenamiento específico.
/// </summary>
[Table("TrainingUserStatus", Schema = "Pelrilia")]
public class TrainingUserStatus : TenantEntity, IAggregateRoot
{
    private TrainingUserStatus() { } // EF Constructor

    public TrainingUserStatus(Guid bulletinId, string userId)
    {
        BulletinId = bulletinId;
        UserId = userId;
        Status = "Pending";
    }

    [Column("bulletin_id")]
    public Guid BulletinId { get; private set; }

    [Column("user_id")]
    public string UserId { get; private set; } = null!;

    [StringLength(50)]
    [Column("status")]
    public string Status { get; set; } = null!; // Pending, Viewed, Acknowledged

    [Column("acknowledged")]
    public bool Acknowledged { get; set; }

    [Column("acknowledged_at")]
    public DateTime? AcknowledgedAt { get; set; }

    [Column("viewed_at")]
    public DateTime? ViewedAt { get; set; }

    [Column("email_sent")]
    public bool EmailSent { get; set; }

    [Column("email_sent_at")]
    public DateTime? EmailSentAt { get; set; }

    [Column("email_delivery_log")]
    public JsonDocument? EmailDeliveryLog { get; set; }

    [Column("reminder_count")]
    public int ReminderCount { get; set; }

    [Column("last_reminder_at")]
    public DateTime? LastReminderAt { get; set; }

    [StringLength(2000)]
    [Column("feedback")]
    public string? Feedback { get; set; }

    public virtual TrainingBulletin? Bulletin { get; set; } = null!;

    /// <summary>
    /// Sets Status whatever its current value, so a Pending record can go straight to Acknowledged;
    /// calling this again overwrites AcknowledgedAt with the later time.
    /// </summary>
    public TrainingUserStatus Acknowledge()
    {
        Acknowledged = true;
        AcknowledgedAt = DateTime.UtcNow;
        Status = "Acknowledged";
        return this;
    }

    /// <summary>
    /// Only a Pending status moves to Viewed; after Acknowledge, MarkViewed still updates ViewedAt
    /// but leaves Status at Acknowledged.
    /// </summary>
    public TrainingUserStatus MarkViewed()
    {
        ViewedAt = DateTime.UtcNow;
        if (Status == "Pending")
            Status = "Viewed";
        return this;
    }

    /// <summary>
    /// Replaces any earlier delivery log, so calling this without a log clears the previous one.
    /// </summary>
    public TrainingUserStatus RecordEmailSent(JsonDocument? deliveryLog = null)
    {
        EmailSent = true;
        EmailSentAt = DateTime.UtcNow;
        EmailDeliveryLog = deliveryLog;
        return this;
    }

    public TrainingUserStatus RecordReminder()
    {
        ReminderCount++;
        LastReminderAt = DateTime.UtcNow;
        return this;
    }

    public TrainingUserStatus SetFeedback(string? feedback)
    {
        Feedback = feedback;
        return this;
    }

    /// <summary>
    /// Accepts any string and does not touch Acknowledged or any timestamp.
    /// </summary>
    public TrainingUserStatus SetStatus(string status)
    {
        Status = status;
        return this;
    }
}
