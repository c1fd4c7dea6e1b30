/*
 * What a Google sign-in yields: the address, its access and refresh tokens, and the access token's
 * expiry when it is known.
 */
namespace MeridianMail.Models;

public class GoogleOAuthSession
{
    public string Email { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
}
