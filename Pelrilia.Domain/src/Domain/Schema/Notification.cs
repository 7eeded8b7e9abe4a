/*
 * Represents a message an operator broadcasts to users, with text, an optional JSON payload,
 * targeting by roles or user IDs, scheduling and expiry times, and push and active flags. The
 * constructor sets the title, body, type, message type and module and turns push and active on.
 * After that, Update patches the other fields, MarkSent stamps the send time, and Activate and
 * Deactivate switch IsActive. Many properties also have public setters, so they can change outside
 * these methods.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Pelrilia.Domain.Common.Contracts;

namespace Pelrilia.Domain.Schema;

/// <summary>
/// Notification/Announcement entity for broadcasting messages to users
/// </summary>
[Table("Notification", Schema = "Pelrilia")]
public class Notification : TenantEntity, IAggregateRoot
{
    [Column("operator_id")]
    public Guid OperatorId { get; private set; }

    [Column("title")]
    [Required]
    [StringLength(300)]
    public string Title { get; private set; } = default!;

    [Column("body")]
    public string? Body { get; set; }

    [Column("type")]
    [StringLength(50)]
    public string? Type { get; set; }

    [Column("priority")]
    [StringLength(20)]
    public string? Priority { get; set; }

    /// <summary>
    /// Payload, TargetRoles and TargetUserIds are held as parsed JSON documents rather than as
    /// strings.
    /// </summary>
    [Column("payload")]
    public JsonDocument? Payload { get; set; }

    [Column("action_url")]
    [StringLength(500)]
    public string? ActionUrl { get; set; }

    [Column("image_url")]
    [StringLength(500)]
    public string? ImageUrl { get; set; }

    [Column("target_roles")]
    public JsonDocument? TargetRoles { get; set; }

    [Column("target_user_ids")]
    public JsonDocument? TargetUserIds { get; set; } // Specific user IDs

    [Column("scheduled_at")]
    public DateTime? ScheduledAt { get; set; }

    [Column("sent_at")]
    public DateTime? SentAt { get; set; }

    [Column("expires_at")]
    public DateTime? ExpiresAt { get; set; }

    [Column("is_push_enabled")]
    public bool IsPushEnabled { get; set; } = true;

    [Column("message_type")]
    [StringLength(20)]
    public string? MessageType { get; private set; }

    [Column("module")]
    [StringLength(50)]
    public string? Module { get; private set; }

    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    // Private constructor for EF Core
    private Notification() { }

    /// <summary>
    /// type defaults to Broadcast, while Priority, Payload, the targeting fields and the times
    /// start null until Update or a setter fills them.
    /// </summary>
    public Notification(
        Guid operatorId,
        string title,
        string? body = null,
        string type = "Broadcast",
        string? messageType = null,
        string? module = null)
    {
        OperatorId = operatorId;
        Title = title;
        Body = body;
        Type = type;
        MessageType = messageType;
        Module = module;
        IsPushEnabled = true;
        IsActive = true;
    }

    /// <summary>
    /// Null or missing arguments keep the current value, so no field can be cleared through Update,
    /// and Type is not among the parameters.
    /// </summary>
    public Notification Update(
        string? title = null,
        string? body = null,
        string? priority = null,
        JsonDocument? payload = null,
        string? actionUrl = null,
        string? imageUrl = null,
        JsonDocument? targetRoles = null,
        JsonDocument? targetUserIds = null,
        DateTime? scheduledAt = null,
        DateTime? expiresAt = null,
        bool? isPushEnabled = null,
        string? messageType = null,
        string? module = null)
    {
        if (title != null && Title != title)
            Title = title;
        if (body != null && Body != body)
            Body = body;
        if (priority != null && Priority != priority)
            Priority = priority;
        // JSON arguments are assigned whenever they are non-null, without the equality check used
        // for the string fields.
        if (payload != null)
            Payload = payload;
        if (actionUrl != null && ActionUrl != actionUrl)
            ActionUrl = actionUrl;
        if (imageUrl != null && ImageUrl != imageUrl)
            ImageUrl = imageUrl;
        if (targetRoles != null)
            TargetRoles = targetRoles;
        if (targetUserIds != null)
            TargetUserIds = targetUserIds;
        // A supplied time is compared with the stored nullable value, so passing the same instant
        // leaves ScheduledAt as it is; ExpiresAt follows the same rule.
        if (scheduledAt.HasValue && ScheduledAt != scheduledAt)
            ScheduledAt = scheduledAt;
        if (expiresAt.HasValue && ExpiresAt != expiresAt)
            ExpiresAt = expiresAt;
        if (isPushEnabled.HasValue && IsPushEnabled != isPushEnabled.Value)
            IsPushEnabled = isPushEnabled.Value;
        if (messageType != null && MessageType != messageType)
            MessageType = messageType;
        if (module != null && Module != module)
            Module = module;

        return this;
    }

    /// <summary>
    /// Overwrites SentAt with the current UTC time on every call, so after repeated calls only the
    /// latest time is kept.
    /// </summary>
    public Notification MarkSent()
    {
        SentAt = DateTime.UtcNow;
        return this;
    }

    public Notification Activate()
    {
        IsActive = true;
        return this;
    }

    public Notification Deactivate()
    {
        IsActive = false;
        return this;
    }

    // Navigation property
    public virtual Operator Operator { get; set; } = default!;
}
