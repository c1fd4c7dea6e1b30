/*
 * Encrypts and decrypts strings with Windows data protection scoped to the current user and stores
 * the result as Base64. IsEncrypted is a shape check on the text, not an attempt to decrypt it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MeridianMail.Services.Storage;

/// <summary>
/// Lightweight local credential protector. Encrypts secrets for the
/// current Windows user so they are not kept as plain text.
/// </summary>
public static class CredentialProtector
{
    public static string Protect(string plainText)
    {
        // Empty input stays empty rather than being encrypted.
        if (string.IsNullOrEmpty(plainText))
            return "";

        var bytes = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }

    public static string Unprotect(string encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64))
            return "";

        try
        {
            var protectedBytes = Convert.FromBase64String(encryptedBase64);
            var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            // If Base64 decoding or decryption fails, the input is returned unchanged, so a value
            // that was never protected comes back as it is.
            return encryptedBase64;
        }
    }

    public static bool IsEncrypted(string? value)
    {
        // A 20-character Base64 string decodes to 15 bytes and is rejected, while 24 characters
        // decode to 18 bytes and pass.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 20)
            return false;

        try
        {
            return Convert.FromBase64String(value).Length >= 16;
        }
        catch
        {
            return false;
        }
    }
}
