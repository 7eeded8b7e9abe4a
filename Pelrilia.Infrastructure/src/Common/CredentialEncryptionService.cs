/*
 * Encrypts and decrypts stored secrets with AES-GCM using one key fixed at construction. Encrypt
 * writes a fresh random nonce, the tag and the cipher bytes into one array and base64-encodes it,
 * and Decrypt splits that array at the same offsets.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Pelrilia.Application.Common.Interfaces;
using Pelrilia.Infrastructure.Auth;

namespace Pelrilia.Infrastructure.Common;

/// <summary>
/// Encrypts stored secrets (passwords, API keys, service accounts) with AES-GCM under a key taken
/// from SecuritySettings:CredentialEncryptionKey. The text holds nonce, tag and cipher, in base64.
/// </summary>
public class CredentialEncryptionService : ICredentialEncryptionService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _key;

    public CredentialEncryptionService(IOptions<SecuritySettings> settings)
    {
        string secret = settings.Value.CredentialEncryptionKey;
        if (string.IsNullOrEmpty(secret))
        {
            throw new InvalidOperationException("SecuritySettings:CredentialEncryptionKey is not set.");
        }

        // SHA-256 turns a secret of any length into the 32 bytes that AES-256 needs.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
    }

    public string Encrypt(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        // The layout is bytes 0-11 for the nonce, 12-27 for the tag, and the rest for the cipher,
        // which has the same length as the plain text. For example, 5 plain bytes give 33 bytes,
        // which is 44 base64 characters.
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    public string Decrypt(string cipherText)
    {
        var input = Convert.FromBase64String(cipherText);
        var plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(_key, TagSize);
        // AesGcm throws when the tag does not match, as happens with a different key or changed
        // text.
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
