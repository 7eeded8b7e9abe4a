/*
 * Builds and sends HTML mail through MailKit, and fills embedded HTML e-mail templates.
 * SmtpMailService builds a MimeMessage from a MailRequest, with values from MailSettings used
 * where the request leaves them out. It then opens a new SMTP connection for each message, signs
 * in only when a user name is configured, sends, and disconnects. EmailTemplateService reads a
 * template from the assembly's manifest resources and substitutes values taken from model
 * properties.
 */
using System.Net;
using System.Text.RegularExpressions;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Options;
using MimeKit;
using Pelrilia.Application.Common.Mailing;

namespace Pelrilia.Infrastructure.Mailing;

/// <summary>The SMTP server and sender, from Configurations/mail.json.</summary>
public class MailSettings
{
    public string? From { get; set; }
    public string? DisplayName { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? UserName { get; set; }
    public string? Password { get; set; }
}

public class SmtpMailService : IMailService
{
    private readonly MailSettings _settings;

    public SmtpMailService(IOptions<MailSettings> settings) => _settings = settings.Value;

    /// <summary>
    /// Runs in a background job; a failure throws, so the job is retried.
    /// </summary>
    public async Task SendAsync(MailRequest request)
    {
        var email = new MimeMessage { Subject = request.Subject };
        // The request's sender name and address override the configured ones independently.
        email.From.Add(new MailboxAddress(request.DisplayName ?? _settings.DisplayName, request.From ?? _settings.From));
        // MailboxAddress.Parse throws on an address it cannot parse, so one bad recipient stops
        // the whole message.
        email.To.AddRange(request.To.Select(MailboxAddress.Parse));
        if (!string.IsNullOrEmpty(request.ReplyTo))
        {
            email.ReplyTo.Add(new MailboxAddress(request.ReplyToName, request.ReplyTo));
        }

        // A null header or attachment dictionary is treated as empty.
        foreach (var header in request.Headers ?? new Dictionary<string, string>())
        {
            email.Headers.Add(header.Key, header.Value);
        }

        var body = new BodyBuilder { HtmlBody = request.Body };
        foreach (var attachment in request.AttachmentData ?? new Dictionary<string, byte[]>())
        {
            body.Attachments.Add(attachment.Key, attachment.Value);
        }

        email.Body = body.ToMessageBody();

        using var smtp = new SmtpClient();
        // With SecureSocketOptions.Auto, MailKit picks the TLS mode from the port and the server's
        // offer.
        await smtp.ConnectAsync(_settings.Host, _settings.Port, SecureSocketOptions.Auto);
        // An empty configured user name means the server is used without authentication.
        if (!string.IsNullOrEmpty(_settings.UserName))
        {
            await smtp.AuthenticateAsync(_settings.UserName, _settings.Password);
        }

        await smtp.SendAsync(email);
        // Passing true sends QUIT before the socket closes.
        await smtp.DisconnectAsync(true);
    }
}

/// <summary>
/// Fills the template "{name}.html" (src/Mailing/Templates, shipped in the assembly): each
/// {{Property}} becomes the model's property value, HTML-encoded.
/// </summary>
public class EmailTemplateService : IEmailTemplateService
{
    public string GenerateEmailTemplate<T>(string templateName, T mailTemplateModel)
    {
        using var stream = typeof(EmailTemplateService).Assembly.GetManifestResourceStream($"{templateName}.html")
            ?? throw new FileNotFoundException($"E-mail template {templateName} not found.");
        string template = new StreamReader(stream).ReadToEnd();
        // The name between the braces must match a public property exactly. For example, "Hi
        // {{FirstName}}" with FirstName "A&B" gives "Hi A&amp;B". An unknown name or a null value
        // gives an empty string.
        return Regex.Replace(template, @"\{\{(\w+)\}\}", m =>
            WebUtility.HtmlEncode(typeof(T).GetProperty(m.Groups[1].Value)?.GetValue(mailTemplateModel)?.ToString() ?? string.Empty));
    }
}
