/*
 * Makes a full copy through a JSON round trip, then runs Protect or Unprotect over the password,
 * access token and refresh token. The caller's account is never changed, and every other field,
 * the token expiry included, is copied as it is.
 */
using System.Text.Json;
using MeridianMail.Models;
using MeridianMail.Services.Storage;

namespace MeridianMail.Services.Email;

/// <summary>Copies of an account with its password and tokens protected for storage, or readable again.</summary>
public static class EmailAccountProtector
{
    public static EmailAccount CloneForStorage(EmailAccount account)
        => Transform(account, CredentialProtector.Protect);

    public static EmailAccount CloneForRuntime(EmailAccount account)
        => Transform(account, CredentialProtector.Unprotect);

    private static EmailAccount Transform(EmailAccount account, Func<string, string> transform)
    {
        var copy = JsonSerializer.Deserialize<EmailAccount>(JsonSerializer.Serialize(account))!;
        copy.Password = transform(copy.Password);
        copy.AccessToken = transform(copy.AccessToken);
        copy.RefreshToken = transform(copy.RefreshToken);
        return copy;
    }
}
