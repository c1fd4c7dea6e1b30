/*
 * Contracts for mail transport. The IMAP session is opened once by ConnectAsync with an account;
 * the folder and message calls take no account, so they act on that session, and connection
 * changes are reported through ConnectionStatusChanged. SMTP sending and testing take the account
 * on every call. Google sign-in returns a session and can mint access tokens from its refresh
 * token.
 */
using MeridianMail.Models;

namespace MeridianMail.Services.Email;

public interface IImapService
{
    bool IsConnected { get; }
    event Action<bool>? ConnectionStatusChanged;
    Task ConnectAsync(EmailAccount account, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    Task<List<MailFolder>> GetFoldersAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns one page of messages together with the folder's total count.
    /// </summary>
    Task<(List<EmailMessage> messages, int total)> FetchEmailsAsync(string folder, int page, int pageSize = 50, bool includeBodyStructure = true, CancellationToken ct = default);
    /// <summary>
    /// markAsRead defaults to true and comes after the token, so callers that want to leave a
    /// message unread pass it by name.
    /// </summary>
    Task<EmailMessage?> FetchEmailAsync(string folder, uint uid, CancellationToken ct = default, bool markAsRead = true);
    Task ToggleFlagAsync(string folder, uint uid, string flag, bool value, CancellationToken ct = default);
    Task MoveEmailAsync(string folder, uint uid, string destFolder, CancellationToken ct = default);
    Task DeleteEmailAsync(string folder, uint uid, CancellationToken ct = default);
    Task<List<EmailMessage>> SearchAsync(string folder, string query, CancellationToken ct = default);
    Task<int> CheckNewAsync(string folder, CancellationToken ct = default);
}

public interface ISmtpService
{
    Task TestConnectionAsync(EmailAccount account, CancellationToken ct = default);
    /// <summary>
    /// inReplyTo and references carry the In-Reply-To and References header values that thread a
    /// reply.
    /// </summary>
    Task SendAsync(EmailAccount account, string to, string subject, string body, string? cc = null, string? bcc = null,
        string? inReplyTo = null, string? references = null, List<string>? attachmentPaths = null, CancellationToken ct = default);
}

/// <summary>Google sign-in: a session for an address, and access tokens minted from its refresh token.</summary>
public interface IGoogleOAuthService
{
    Task<GoogleOAuthSession> SignInAsync(string? emailHint, CancellationToken ct = default);
    Task<string> GetAccessTokenAsync(string refreshToken, CancellationToken ct = default);
}
