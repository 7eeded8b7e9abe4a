/*
 * Lists the four kinds of support e-mail that a request can name.
 */
namespace Pelrilia.Application.Requests.Notifications;

public enum SupportEmailType
{
    GeneralInquiry,
    TechnicalIssue,
    AccountSupport,
    FeatureRequest
}
