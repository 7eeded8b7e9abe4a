/*
 * Holds the values for a login details email: the recipient's name, address and password, the
 * operator's name and logo, and the login link.
 */
namespace Pelrilia.Infrastructure.Identity;

public class LoginDetailsEmailModel
{
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? OperatorName { get; set; }
    public string? OperatorLogoUrl { get; set; }
    public string? LoginUrl { get; set; }
}
