/*
 * Maps an address's domain, lowercased and taken after its last "@", to a fixed profile for Gmail,
 * Outlook, Yahoo, iCloud or Proton, or to a guessed profile for any other domain. Callers then use
 * the profile three ways: the hosts to try in order, the password cleaned for providers whose app
 * passwords are shown with spaces, and the help text to show when a sign-in is refused. Profiles
 * cannot change once built. The private arrays hold the full host lists; ImapHost and SmtpHost are
 * their first entries.
 */
namespace MeridianMail.Services.Email;

/// <summary>
/// What Meridian knows of a mail provider from the address's domain: its hosts, ports, how it
/// wants passwords typed, and what to tell the user when a sign-in is refused.
/// </summary>
public sealed class EmailProviderProfile
{
    public string DisplayName { get; private init; } = "";
    public string Summary { get; private init; } = "";
    public string ImapHost { get; private init; } = "";
    public int ImapPort { get; private init; } = 993;
    public string SmtpHost { get; private init; } = "";
    public int SmtpPort { get; private init; } = 587;
    public bool UseSsl { get; private init; } = true;
    private string[] ImapHosts { get; init; } = [];
    private string[] SmtpHosts { get; init; } = [];
    /// <summary>App passwords are shown in groups separated by spaces; the spaces are not part of them.</summary>
    private bool UsesAppPasswords { get; init; }
    private bool IsCustomDomain { get; init; }
    private string AuthenticationHelp { get; init; } = "";

    public static EmailProviderProfile FromEmail(string? email)
    {
        var at = email?.LastIndexOf('@') ?? -1;
        var domain = at >= 0 ? email![(at + 1)..].Trim().ToLowerInvariant() : "";

        // Domains must match exactly, so a subdomain or a company domain hosted by one of these
        // providers gets the generic guesses.
        return domain switch
        {
            "gmail.com" or "googlemail.com" => Known("Gmail",
                "Gmail uses IMAP over TLS. Sign in with Google, or use an app password if 2-Step Verification is on.",
                ["imap.gmail.com"], 993, ["smtp.gmail.com"], 587, appPasswords: true,
                "Gmail refused the sign-in. Use Continue with Google, or create an app password under Google Account > Security > App passwords and paste it here."),
            "outlook.com" or "hotmail.com" or "live.com" or "msn.com" => Known("Outlook",
                "Outlook.com and Hotmail use Microsoft's IMAP and SMTP servers over TLS.",
                ["outlook.office365.com", "imap-mail.outlook.com"], 993, ["smtp-mail.outlook.com", "smtp.office365.com"], 587, appPasswords: false,
                "Outlook refused the sign-in. Check the password, make sure IMAP is turned on in Outlook.com settings, and use an app password if two-step verification is on."),
            "yahoo.com" or "ymail.com" or "rocketmail.com" => Known("Yahoo Mail",
                "Yahoo Mail needs an app password generated in Yahoo Account Security.",
                ["imap.mail.yahoo.com"], 993, ["smtp.mail.yahoo.com"], 465, appPasswords: true,
                "Yahoo refused the sign-in. Generate an app password in Yahoo Account Security and use it instead of your normal password."),
            "icloud.com" or "me.com" or "mac.com" => Known("iCloud Mail",
                "iCloud Mail needs an app-specific password from your Apple Account.",
                ["imap.mail.me.com"], 993, ["smtp.mail.me.com"], 587, appPasswords: true,
                "iCloud refused the sign-in. Create an app-specific password at account.apple.com and use it here."),
            "proton.me" or "protonmail.com" or "protonmail.ch" or "pm.me" => new EmailProviderProfile
            {
                DisplayName = "Proton Mail",
                Summary = "Proton Mail works through Proton Mail Bridge running on this computer.",
                ImapHost = "127.0.0.1", ImapPort = 1143, SmtpHost = "127.0.0.1", SmtpPort = 1025, UseSsl = false,
                ImapHosts = ["127.0.0.1"], SmtpHosts = ["127.0.0.1"],
                AuthenticationHelp = "Proton Mail Bridge refused the sign-in. Start Bridge and use the password it shows for this mailbox, not your Proton password."
            },
            _ => new EmailProviderProfile
            {
                DisplayName = string.IsNullOrEmpty(domain) ? "Your mail provider" : domain,
                Summary = $"Meridian will try the usual IMAP and SMTP hosts for {(string.IsNullOrEmpty(domain) ? "your domain" : domain)}. Adjust them in Advanced settings if needed.",
                ImapHost = $"imap.{domain}", SmtpHost = $"smtp.{domain}",
                ImapHosts = [$"imap.{domain}", $"mail.{domain}"], SmtpHosts = [$"smtp.{domain}", $"mail.{domain}"],
                IsCustomDomain = true,
                AuthenticationHelp = $"{(string.IsNullOrEmpty(domain) ? "The mail server" : domain)} refused the sign-in. Check your email address and password, or ask your provider for an app password and the correct IMAP/SMTP settings."
            }
        };
    }

    /// <summary>
    /// The first host in each list becomes the default host shown on the account.
    /// </summary>
    private static EmailProviderProfile Known(string name, string summary, string[] imapHosts, int imapPort,
        string[] smtpHosts, int smtpPort, bool appPasswords, string help)
        => new()
        {
            DisplayName = name, Summary = summary,
            ImapHost = imapHosts[0], ImapPort = imapPort, SmtpHost = smtpHosts[0], SmtpPort = smtpPort,
            ImapHosts = imapHosts, SmtpHosts = smtpHosts, UsesAppPasswords = appPasswords, AuthenticationHelp = help
        };

    /// <summary>
    /// For example, a Gmail app password "abcd efgh ijkl mnop" becomes "abcdefghijklmnop"; other
    /// providers get the secret unchanged, spaces included. Null or empty gives "".
    /// </summary>
    public string NormalizeSecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        // char.IsWhiteSpace also removes tabs and line breaks, not only spaces.
        return UsesAppPasswords ? string.Concat(secret.Where(c => !char.IsWhiteSpace(c))) : secret;
    }

    public IEnumerable<string> GetImapHostCandidates(string? storedHost) => Candidates(storedHost, ImapHosts);

    public IEnumerable<string> GetSmtpHostCandidates(string? storedHost) => Candidates(storedHost, SmtpHosts);

    /// <summary>
    /// The stored host comes first. A custom domain's own hosts are only guesses, so once a host
    /// has been given for it, that host alone is tried.
    /// </summary>
    private List<string> Candidates(string? storedHost, string[] known)
    {
        // For example, Outlook SMTP with the stored host "smtp.office365.com" gives
        // ["smtp.office365.com", "smtp-mail.outlook.com"]; a custom domain with the stored host
        // "mx.corp.example" gives only that host.
        var hosts = new List<string>();
        if (!string.IsNullOrWhiteSpace(storedHost))
        {
            hosts.Add(storedHost.Trim());
            if (IsCustomDomain)
                return hosts;
        }

        foreach (var host in known)
        {
            // Matching ignores case, so a stored host typed in capitals is not tried twice.
            if (!hosts.Contains(host, StringComparer.OrdinalIgnoreCase))
                hosts.Add(host);
        }
        return hosts;
    }

    public string BuildAuthenticationGuidance() => AuthenticationHelp;
}
