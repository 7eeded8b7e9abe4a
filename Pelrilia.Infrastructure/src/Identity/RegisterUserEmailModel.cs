/*
 * Carries the recipient, link and operator branding values for a registration email; every field
 * is nullable.
 */
namespace Pelrilia.Infrastructure.Identity;

public class RegisterUserEmailModel
{
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? Url { get; set; }
    public string? OperatorName { get; set; }
    public string? OperatorLogoUrl { get; set; }
}
