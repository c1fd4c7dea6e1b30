/*
 * Sign-in and server settings for one mailbox, serialised as JSON. The password and tokens here
 * are readable values; EmailAccountProtector makes the protected copies used for storage.
 * DetectProvider fills the hosts, ports and SSL choice from the address's domain and leaves the
 * password, display name and AuthMode at their defaults.
 */
using System.Text.Json.Serialization;
using MeridianMail.Services.Email;

namespace MeridianMail.Models;

public class EmailAccount
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ImapHost { get; set; } = "";
    /// <summary>
    /// The default ports are the usual ones: IMAP over TLS on 993 and SMTP submission on 587.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    /// <summary>"Password" or "GoogleOAuth".</summary>
    public string AuthMode { get; set; } = "Password";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
    public string Signature { get; set; } = "";

    /// <summary>
    /// Derived from AuthMode and so left out of the JSON; the comparison ignores case, so
    /// "googleoauth" counts.
    /// </summary>
    [JsonIgnore]
    public bool UsesGoogleOAuth => string.Equals(AuthMode, "GoogleOAuth", StringComparison.OrdinalIgnoreCase);

    /// <summary>The provider's hosts, ports and SSL choice for an address.</summary>
    public static EmailAccount DetectProvider(string email)
    {
        // For an unrecognised domain these hosts are guesses built from the domain, such as
        // imap.example.org.
        var profile = EmailProviderProfile.FromEmail(email);
        return new EmailAccount
        {
            Email = email,
            ImapHost = profile.ImapHost,
            ImapPort = profile.ImapPort,
            SmtpHost = profile.SmtpHost,
            SmtpPort = profile.SmtpPort,
            UseSsl = profile.UseSsl
        };
    }
}
