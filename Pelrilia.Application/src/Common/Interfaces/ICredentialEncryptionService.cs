namespace Pelrilia.Application.Common.Interfaces;

/// <summary>
/// Interface for encrypting and decrypting sensitive credentials for integration configurations.
/// </summary>
public interface ICredentialEncryptionService : ITransientService
{
    /// <summary>
    /// Encrypts a plain text credential (password, token, API key).
    /// </summary>
    /// <param name="plainText">The credential to encrypt</param>
    /// <returns>The encrypted credential</returns>
    string Encrypt(string plainText);

    /// <summary>
    /// Decrypts an encrypted credential.
    /// </summary>
    /// <param name="cipherText">The encrypted credential</param>
    /// <returns>The decrypted plain text credential</returns>
    string Decrypt(string cipherText);
}
