/*
 * Validates a push notification to an operator. It requires a title, limits the length of the
 * title and body, and allows only fixed values for message type and module. A result type holds
 * the delivery counts and the per-item results.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Pelrilia.Application.Common.Exceptions;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Application.Common.Localization;
using Pelrilia.Application.Common.Validation;

namespace Pelrilia.Application.Requests.PushNotifications;

public class SendPushNotificationToOperatorRequestValidator : CustomValidator<SendPushNotificationToOperatorRequest>
{
    public SendPushNotificationToOperatorRequestValidator()
    {
        RuleFor(x => x.Title)
            .NotEmpty()
                .WithMessage("Title is required.")
            .MaximumLength(200)
                .WithMessage("Title must not exceed 200 characters.");

        // The When condition covers the length rule, so a null or empty body is skipped and the
        // body is optional.
        RuleFor(x => x.Body)
            .MaximumLength(1000)
                .WithMessage("Body must not exceed 1000 characters.")
            .When(x => !string.IsNullOrEmpty(x.Body));

        // Matching is exact and case-sensitive: "alert" fails, "Alert" passes, and null or empty
        // passes.
        RuleFor(x => x.MessageType)
            .Must(mt => string.IsNullOrEmpty(mt) || mt == "Alert" || mt == "Update")
                .WithMessage("MessageType must be either 'Alert' or 'Update' if provided.");

        // Follows the same scheme as MessageType: the value must be one of nine exact module
        // names, or none at all.
        RuleFor(x => x.Module)
            .Must(m => string.IsNullOrEmpty(m) ||
                      m == "Contact" ||
                      m == "Link" ||
                      m == "Form" ||
                      m == "Training" ||
                      m == "Publication" ||
                      m == "General" ||
                      m == "Integration" ||
                      m == "Dashboard" ||
                      m == "Tagline")
                .WithMessage("Module must be one of: 'Contact', 'Link', 'Form', 'Training', 'Publication', 'General', 'Integration', 'Dashboard', or 'Tagline' if provided.");
    }
}

/// <summary>
/// Holds the counters for a send, with one PushNotificationResult per entry in Results.
/// </summary>
public class SendPushNotificationToOperatorResult
{
    public int TotalUsers { get; set; }
    public int TotalDevices { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public List<PushNotificationResult> Results { get; set; } = new();
}
