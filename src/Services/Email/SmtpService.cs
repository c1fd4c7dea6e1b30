/*
 * Sends mail and checks SMTP logins for an EmailAccount through MailKit. Both public methods try
 * each host from EmailProviderProfile in turn, opening a new client for each one. They sign in
 * with a Google OAuth access token or with the normalized password, and they stop at the first
 * host that works. On success they write the working host and the normalized password back to the
 * account, so these calls change the caller's object. If every host fails, the last exception is
 * rethrown.
 */
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using MailKit.Net.Smtp;
using MailKit.Security;
using MeridianMail.Models;
using MimeKit;
using Serilog;

namespace MeridianMail.Services.Email;

public sealed class SmtpService : ISmtpService
{
    private readonly IGoogleOAuthService _googleOAuth;

    public SmtpService(IGoogleOAuthService googleOAuth)
    {
        _googleOAuth = googleOAuth;
    }

    public async Task TestConnectionAsync(EmailAccount account, CancellationToken ct = default)
    {
        // The profile supplies the host list and cleans the stored secret; the cleaned value
        // reaches the account only after a successful login.
        var profile = EmailProviderProfile.FromEmail(account.Email);
        var password = profile.NormalizeSecret(account.Password);
        var useGoogleOAuth = account.UsesGoogleOAuth;
        // Only the most recent failure is kept for rethrowing; failures on earlier hosts survive
        // only in the log.
        Exception? lastError = null;

        foreach (var host in profile.GetSmtpHostCandidates(account.SmtpHost))
        {
            // Each host gets its own client, disposed at the end of the iteration, so a half-open
            // connection never carries into the next attempt.
            using var client = CreateClient();

            try
            {
                await client.ConnectAsync(host, account.SmtpPort, GetSecureSocketOptions(account), ct);

                if (useGoogleOAuth)
                {
                    // Removing mechanisms works here because MailKit fills
                    // AuthenticationMechanisms from the server's reply during ConnectAsync.
                    PrepareOAuthAuthentication(client);
                    // A fresh token is fetched on every attempt and stored before the server
                    // accepts it. The account can therefore hold a new token even when
                    // authentication then fails. The expiry is set fifty minutes ahead whatever
                    // the token's real lifetime is.
                    var token = await _googleOAuth.GetAccessTokenAsync(account.RefreshToken, ct);
                    account.AccessToken = token;
                    account.AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(50);
                    var oauth2 = new SaslMechanismOAuth2(account.Email, token);
                    await client.AuthenticateAsync(oauth2, ct);
                }
                else
                {
                    PrepareBasicAuthentication(client);
                    await client.AuthenticateAsync(account.Email, password, ct);
                }

                await client.DisconnectAsync(true, ct);
                // The host that worked is saved, and the next call passes it back into
                // GetSmtpHostCandidates.
                account.SmtpHost = host;
                account.Password = password;
                Log.Information("SMTP authenticated via {Host} for {Email}", host, account.Email);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Log.Warning(ex, "SMTP authentication attempt failed for {Email} via {Host}", account.Email, host);

                try
                {
                    // Cleanup uses CancellationToken.None so the socket is still closed when ct
                    // caused the failure. Errors here are swallowed so the original exception
                    // stays in lastError.
                    if (client.IsConnected)
                    {
                        await client.DisconnectAsync(true, CancellationToken.None);
                    }
                }
                catch
                {
                }
            }
        }

        // lastError is null only when the profile yields no hosts at all.
        throw lastError ?? new InvalidOperationException($"SMTP connection failed for {account.Email}");
    }

    public async Task SendAsync(
        EmailAccount account,
        string to,
        string subject,
        string body,
        string? cc = null,
        string? bcc = null,
        string? inReplyTo = null,
        string? references = null,
        List<string>? attachmentPaths = null,
        CancellationToken ct = default)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(account.DisplayName, account.Email));

        foreach (var addr in ParseAddresses(to))
        {
            message.To.Add(addr);
        }

        if (!string.IsNullOrWhiteSpace(cc))
        {
            foreach (var addr in ParseAddresses(cc))
            {
                message.Cc.Add(addr);
            }
        }

        if (!string.IsNullOrWhiteSpace(bcc))
        {
            foreach (var addr in ParseAddresses(bcc))
            {
                message.Bcc.Add(addr);
            }
        }

        message.Subject = subject;

        if (!string.IsNullOrWhiteSpace(inReplyTo))
        {
            message.InReplyTo = inReplyTo;
        }

        if (!string.IsNullOrWhiteSpace(references))
        {
            // The References value is treated as space-separated message ids, and each one is
            // added separately.
            var refs = references.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var r in refs)
            {
                message.References.Add(r);
            }
        }

        // The plain-text part is derived before the signature is added, so only the HTML part
        // carries the signature.
        var builder = new BodyBuilder
        {
            HtmlBody = body,
            TextBody = HtmlToPlainText(body)
        };

        if (attachmentPaths != null && attachmentPaths.Count > 0)
        {
            foreach (var path in attachmentPaths)
            {
                // Paths that do not exist are skipped silently rather than failing the send.
                if (File.Exists(path))
                {
                    await builder.Attachments.AddAsync(path, ct);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(account.Signature))
        {
            builder.HtmlBody += $"<br><br>{account.Signature}";
        }

        // The message is built once, before the host loop, and the same instance is offered to
        // every host that is tried.
        message.Body = builder.ToMessageBody();

        var profile = EmailProviderProfile.FromEmail(account.Email);
        var password = profile.NormalizeSecret(account.Password);
        var useGoogleOAuth = account.UsesGoogleOAuth;
        Exception? lastError = null;

        // Same host loop as TestConnectionAsync, with the send placed between authentication and
        // disconnect.
        foreach (var host in profile.GetSmtpHostCandidates(account.SmtpHost))
        {
            using var client = CreateClient();

            try
            {
                await client.ConnectAsync(host, account.SmtpPort, GetSecureSocketOptions(account), ct);

                if (useGoogleOAuth)
                {
                    PrepareOAuthAuthentication(client);
                    var token = await _googleOAuth.GetAccessTokenAsync(account.RefreshToken, ct);
                    account.AccessToken = token;
                    account.AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(50);
                    var oauth2 = new SaslMechanismOAuth2(account.Email, token);
                    await client.AuthenticateAsync(oauth2, ct);
                }
                else
                {
                    PrepareBasicAuthentication(client);
                    await client.AuthenticateAsync(account.Email, password, ct);
                }

                await client.SendAsync(message, ct);
                await client.DisconnectAsync(true, ct);
                account.SmtpHost = host;
                account.Password = password;
                Log.Information("Email sent to {To} via {Host}", to, host);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Log.Warning(ex, "SMTP send attempt failed for {Email} via {Host}", account.Email, host);

                try
                {
                    if (client.IsConnected)
                    {
                        await client.DisconnectAsync(true, CancellationToken.None);
                    }
                }
                catch
                {
                }
            }
        }

        throw lastError ?? new InvalidOperationException($"SMTP send failed for {account.Email}");
    }

    /// <summary>
    /// Port 465 expects TLS from the first byte; other ports, and every port with SSL off, must
    /// upgrade via STARTTLS or fail, so the password never goes out in plain text.
    /// </summary>
    private static SecureSocketOptions GetSecureSocketOptions(EmailAccount account)
    {
        if (!account.UseSsl)
        {
            return SecureSocketOptions.StartTls;
        }

        return account.SmtpPort == 465
            ? SecureSocketOptions.SslOnConnect
            : SecureSocketOptions.StartTls;
    }

    private static IEnumerable<InternetAddress> ParseAddresses(string addresses)
    {
        return EmailAddressParser.ParseMailboxAddresses(addresses);
    }

    private static string HtmlToPlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }

        // Line breaks become newlines before tags are stripped, because the next pattern would
        // remove them too. For example, "<p>Hi<br/>there &amp; you</p>" becomes "<p>Hi\nthere
        // &amp; you</p>", then "Hi\nthere &amp; you", and finally "Hi\nthere & you".
        var text = Regex.Replace(html, @"<br\s*/?>", "\n");
        text = Regex.Replace(text, @"<[^>]+>", "");
        return WebUtility.HtmlDecode(text).Trim();
    }

    private static SmtpClient CreateClient()
    {
        // The timeout is 20000 ms, or 20 seconds per operation. The callback accepts a server
        // certificate only when there are no SSL policy errors.
        return new SmtpClient
        {
            Timeout = 20000,
            ServerCertificateValidationCallback = (_, _, _, errors) => errors == SslPolicyErrors.None,
        };
    }

    private static void PrepareBasicAuthentication(SmtpClient client)
    {
        // Removing token and single-sign-on mechanisms leaves MailKit to pick one that works with
        // a user name and password.
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        client.AuthenticationMechanisms.Remove("OAUTHBEARER");
        client.AuthenticationMechanisms.Remove("NTLM");
        client.AuthenticationMechanisms.Remove("GSSAPI");
    }

    private static void PrepareOAuthAuthentication(SmtpClient client)
    {
        // NTLM and GSSAPI are dropped here as well. The OAuth path passes SaslMechanismOAuth2
        // explicitly, so the remaining list does not decide which mechanism is used.
        client.AuthenticationMechanisms.Remove("NTLM");
        client.AuthenticationMechanisms.Remove("GSSAPI");
    }
}
