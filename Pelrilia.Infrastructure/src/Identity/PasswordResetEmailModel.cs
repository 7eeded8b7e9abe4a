/*
 * Carries the recipient, reset link and operator branding values for a password-reset email; every
 * field is nullable.
 */
namespace Pelrilia.Infrastructure.Identity;

public class PasswordResetEmailModel
{
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? ResetUrl { get; set; }
    public string? OperatorName { get; set; }
    public string? OperatorLogoUrl { get; set; }
}
