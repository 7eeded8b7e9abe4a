/*
 * Declares hashing a password and checking a plain password against a stored hash, with a bool
 * result for the match.
 */
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Interfaces;
public interface IPasswordHasher : ITransientService
{
    string HashPassword(string password);
    bool VerifyPassword(string password, string hashedPassword);
}
