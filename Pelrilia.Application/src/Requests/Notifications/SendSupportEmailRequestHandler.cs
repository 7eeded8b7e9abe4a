/*
 * Turns a support request into an HTML email to a fixed support address and hands the send to the
 * job service. The request type becomes a display label, and unlisted values fall back to the enum
 * name. The label prefixes the subject and appears in the body. The sender address and body are
 * HTML-encoded into the mail body, and the reply-to is set to the sender so replies go back to
 * them.
 */
using Pelrilia.Application.Common.Mailing;
using Pelrilia.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Net;

namespace Pelrilia.Application.Requests.Notifications;

public class SendSupportEmailRequestHandler : IRequestHandler<SendSupportEmailRequest>
{
    private readonly IMailService _mailService;
    private readonly IJobService _jobService;
    private readonly ILogger<SendSupportEmailRequestHandler> _logger;

    private const string SupportEmailTo = "tech@support.example";

    public SendSupportEmailRequestHandler(
        IMailService mailService,
        IJobService jobService,
        ILogger<SendSupportEmailRequestHandler> logger)
    {
        _mailService = mailService;
        _jobService = jobService;
        _logger = logger;
    }

    public Task Handle(SendSupportEmailRequest request, CancellationToken cancellationToken)
    {
        var typeLabel = request.Type switch
        {
            SupportEmailType.GeneralInquiry => "General Inquiry",
            SupportEmailType.TechnicalIssue => "Technical Issue",
            SupportEmailType.AccountSupport => "Account Support",
            SupportEmailType.FeatureRequest => "Feature Request",
            _ => request.Type.ToString()
        };

        // For example, Type TechnicalIssue with Subject "Login fails" gives "[Technical Issue]
        // Login fails"; the subject is not HTML-encoded.
        var mailSubject = $"[{typeLabel}] {request.Subject}";

        var mailBody = $@"<p><strong>Sent from:</strong> {WebUtility.HtmlEncode(request.SenderEmail)}</p>
<p><strong>Type:</strong> {WebUtility.HtmlEncode(typeLabel)}</p>
<hr/>
<div>{WebUtility.HtmlEncode(request.Body)}</div>";

        var mailRequest = new MailRequest(
            To: new List<string> { SupportEmailTo },
            Subject: mailSubject,
            Body: mailBody,
            From: null,
            DisplayName: null,
            ReplyTo: request.SenderEmail,
            ReplyToName: request.SenderEmail
        );

        // The lambda captures mailRequest and the mail service, and the handler returns a
        // completed task without awaiting the send.
        _jobService.Enqueue(() => _mailService.SendAsync(mailRequest));
        _logger.LogInformation(
            "Support email queued to {To} from {Sender}, type {Type}",
            SupportEmailTo, request.SenderEmail, typeLabel);

        return Task.CompletedTask;
    }
}
