/*
 * A mail message record plus two transient services: one renders a named template from a model,
 * and the other sends a MailRequest. Only To and Subject are required.
 */
namespace Pelrilia.Application.Common.Mailing;

public record MailRequest(
    List<string> To,
    string Subject,
    string? Body = null,
    string? From = null,
    string? DisplayName = null,
    string? ReplyTo = null,
    string? ReplyToName = null,
    IDictionary<string, byte[]>? AttachmentData = null,
    IDictionary<string, string>? Headers = null);

public interface IMailService : Interfaces.ITransientService
{
    Task SendAsync(MailRequest request);
}

public interface IEmailTemplateService : Interfaces.ITransientService
{
    string GenerateEmailTemplate<T>(string templateName, T mailTemplateModel);
}
