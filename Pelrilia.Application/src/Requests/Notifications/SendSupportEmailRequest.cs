namespace Pelrilia.Application.Requests.Notifications;

/// <summary>
/// Request to send a support/feedback/bug report/suggestion email to the platform support.
/// </summary>
public class SendSupportEmailRequest : IRequest
{
    /// <summary>
    /// Type of support email: Support, Feedback, BugReport, or Suggestion.
    /// </summary>
    public SupportEmailType Type { get; set; }

    /// <summary>
    /// Subject of the email.
    /// </summary>
    public string Subject { get; set; } = default!;

    /// <summary>
    /// Body/message of the email.
    /// </summary>
    public string Body { get; set; } = default!;

    /// <summary>
    /// Email address of the sender.
    /// </summary>
    public string SenderEmail { get; set; } = default!;
}
