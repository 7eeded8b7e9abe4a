/*
 * Puts the ASP.NET Core Identity password hasher behind the application's IPasswordHasher, so the
 * rest of the program can hash and check passwords without dealing with Identity users.
 */
using Microsoft.AspNetCore.Identity;
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Infrastructure.Identity;

internal class PasswordHasher : IPasswordHasher, ITransientService
{
    private readonly PasswordHasher<ApplicationUser> _identityPasswordHasher;

    public PasswordHasher() => _identityPasswordHasher = new PasswordHasher<ApplicationUser>();

    public string HashPassword(string password)
    {
        // Identity's hasher needs a user instance, so each call passes a new blank ApplicationUser
        // instead of a real account.
        var user = new ApplicationUser();
        return _identityPasswordHasher.HashPassword(user, password);
    }

    public bool VerifyPassword(string password, string hashedPassword)
    {
        var user = new ApplicationUser();
        // Success and SuccessRehashNeeded both count as a match.
        return _identityPasswordHasher.VerifyHashedPassword(user, hashedPassword, password) != PasswordVerificationResult.Failed;
    }
}
