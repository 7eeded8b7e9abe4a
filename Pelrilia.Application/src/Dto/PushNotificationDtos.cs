// Push notification read models, filled from their entities by Mapster; the handlers add
// OperatorName and the recipients.
namespace Pelrilia.Application.Dto;

/// <summary>
/// The FCM server key and service-account JSON are secrets and are left out.
/// </summary>
public class PushNotificationIntegrationDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string Provider { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string? FcmSenderId { get; set; }
    public string? FcmProjectId { get; set; }
    public DateTime? LastTestAt { get; set; }
    public string? LastTestResult { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorAt { get; set; }
    public DateTime CreatedOn { get; set; }
}

/// <summary>
/// A sent or scheduled notification. The JSON columns (payload, target roles and users) are not
/// mapped; targeted users are listed in Recipients.
/// </summary>
public class NotificationDto
{
    public Guid Id { get; set; }
    public Guid OperatorId { get; set; }
    public string? OperatorName { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string? Type { get; set; }
    public string? Priority { get; set; }
    public string? ActionUrl { get; set; }
    public string? ImageUrl { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsPushEnabled { get; set; }
    public string? MessageType { get; set; }
    public string? Module { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOn { get; set; }
    public List<NotificationRecipientDto> Recipients { get; set; } = new();
}

/// <summary>
/// One targeted user on one platform; Platform is null when the user has no known device.
/// </summary>
public class NotificationRecipientDto
{
    public string UserId { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? UserEmail { get; set; }
    public string? Platform { get; set; }
}
