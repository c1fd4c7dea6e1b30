/*
 * Wraps one MailKit IMAP connection for a single account: it connects with host fallback and
 * either OAuth2 or a password, lists folders with counts, pages message summaries, loads a full
 * message with its attachments and inline images, and changes flags, moves, deletes and searches.
 * Each data operation first calls EnsureConnectedAsync, which reconnects with the remembered
 * account, and only then takes _lock. ConnectAsync takes _lock itself, so the reconnect has to
 * happen before the caller holds it. Summaries become EmailMessage objects without bodies, and a
 * full fetch walks the MIME tree to fill attachments and inline resources.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MeridianMail.Models;
using MimeKit;
using Serilog;
using System.Text.RegularExpressions;
using StatusItems = MailKit.StatusItems;
using MailFolder = MeridianMail.Models.MailFolder;

namespace MeridianMail.Services.Email;

/// <summary>
/// Holds at most one ImapClient at a time, replaced on every ConnectAsync, and shares it across all
/// the operations below, which run one at a time under _lock.
/// </summary>
public sealed class ImapService : IImapService, IDisposable
{
    /// <summary>
    /// Null before the first connect and after a host attempt fails. ConnectAsync reassigns it for
    /// each host candidate, so most code reads it under _lock; IsConnected and
    /// EnsureConnectedAsync's checks are the exceptions.
    /// </summary>
    private ImapClient? _client;
    /// <summary>
    /// Set by ConnectAsync and reused by EnsureConnectedAsync to reconnect. While it is null,
    /// reconnection is skipped. ConnectAsync also writes the chosen host, the normalized secret and
    /// any OAuth access token back onto this object.
    /// </summary>
    private EmailAccount? _account;
    private readonly IGoogleOAuthService _googleOAuth;

    /// <summary>
    /// True only when the socket is open and login succeeded; an open but unauthenticated client
    /// counts as disconnected.
    /// </summary>
    public bool IsConnected => _client?.IsConnected == true && _client.IsAuthenticated;
    
    /// <summary>
    /// Makes Dispose safe to call more than once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised with true after a successful login, and with false when every host fails or on
    /// DisconnectAsync. It is invoked while _lock is held, so a handler that waits on another
    /// locked method of this service won't get the lock until the handler returns.
    /// </summary>
    public event Action<bool>? ConnectionStatusChanged;

    // Separate locks: _lock for regular IMAP ops, _reconnectLock to prevent concurrent reconnection attempts
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly SemaphoreSlim _reconnectLock = new(1, 1);

    /// <summary>
    /// The OAuth service is used only for accounts with UsesGoogleOAuth, to turn the refresh token
    /// into an access token at each connect.
    /// </summary>
    public ImapService(IGoogleOAuthService googleOAuth)
    {
        _googleOAuth = googleOAuth;
    }

    /// <summary>
    /// Tries each host candidate in turn and returns at the first one that both connects and
    /// authenticates. Any failure moves on to the next host, and if none succeeds the last error is
    /// rethrown. It holds _lock for the whole attempt and SemaphoreSlim is not reentrant, so it
    /// must not be called from code that already holds _lock.
    /// </summary>
    public async Task ConnectAsync(EmailAccount account, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            _account = account;
            // The provider profile derived from the address supplies the host candidates and the
            // secret normalization. The normalized secret is written back to account.Password only
            // after a successful login.
            var profile = EmailProviderProfile.FromEmail(account.Email);
            var secret = profile.NormalizeSecret(account.Password);
            var useGoogleOAuth = account.UsesGoogleOAuth;
            // With UseSsl the connection is TLS from the first byte; otherwise it starts plain and
            // must upgrade with STARTTLS.
            var secure = account.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

            Exception? lastError = null;

            // The configured host is passed in to produce the candidate list; the host that
            // succeeds is stored back in account.ImapHost.
            foreach (var host in profile.GetImapHostCandidates(account.ImapHost))
            {
                // Dispose any previous failed client
                _client?.Dispose();
                // A new client per host is needed because the certificate callback captures the
                // host name for its log line.
                _client = CreateClient(host);
                try
                {
                    await _client.ConnectAsync(host, account.ImapPort, secure, ct);
                    if (useGoogleOAuth)
                    {
                        // OAuth path: an access token is obtained from the refresh token on every
                        // connect. Its expiry is stamped locally as 50 minutes from now rather
                        // than read from the token response.
                        PrepareOAuthAuthentication(_client);
                        var accessToken = await _googleOAuth.GetAccessTokenAsync(account.RefreshToken, ct);
                        account.AccessToken = accessToken;
                        account.AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddMinutes(50);
                        await _client.AuthenticateAsync(new SaslMechanismOAuth2(account.Email, accessToken), ct);
                    }
                    else
                    {
                        // The password path strips the token-based and integrated mechanisms
                        // first, so the password login does not select XOAUTH2, OAUTHBEARER, NTLM
                        // or GSSAPI.
                        PrepareBasicAuthentication(_client);
                        await _client.AuthenticateAsync(account.Email, secret, ct);
                    }
                    account.ImapHost = host;
                    account.Password = secret;
                    Log.Information("IMAP connected to {Host} for {Email}", host, account.Email);
                    ConnectionStatusChanged?.Invoke(true);
                    return; // success
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Log.Warning(ex, "IMAP connection attempt failed for {Email} via {Host}", account.Email, host);
                    // Cleanup uses CancellationToken.None and swallows its own errors, so the
                    // original exception stays in lastError. A cancelled ct is caught here like
                    // any other failure, so the remaining hosts fail at once on the same token and
                    // the OperationCanceledException ends up rethrown.
                    try { if (_client.IsConnected) await _client.DisconnectAsync(true, CancellationToken.None); } catch { }
                    _client.Dispose();
                    _client = null;
                }
            }

            ConnectionStatusChanged?.Invoke(false);
            if (lastError is not null)
            {
                Log.Error(lastError, "IMAP connection failed for {Email}", account.Email);
            }
            // lastError is null only when the candidate list was empty; in that case an
            // InvalidOperationException is thrown instead.
            throw lastError ?? new InvalidOperationException($"IMAP connection failed for {account.Email}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Sends LOGOUT if connected but keeps the client object and _account. The next data
    /// operation's EnsureConnectedAsync will therefore reconnect on its own.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (_client?.IsConnected == true)
                await _client.DisconnectAsync(true, ct);
            // The false event fires even when the client was already disconnected or was never
            // created.
            ConnectionStatusChanged?.Invoke(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Builds a two-level listing. INBOX comes first with its counts, then each direct child of the
    /// first personal namespace, and after each child that child's own direct children. Deeper
    /// levels are not listed.
    /// </summary>
    public async Task<List<MailFolder>> GetFoldersAsync(CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        await _lock.WaitAsync(ct);
        try
        {
            var folders = new List<MailFolder>();
            var inbox = _client!.Inbox;
            // STATUS reads the counts without selecting the folder, so no folder is left open
            // here.
            await inbox.StatusAsync(StatusItems.Count | StatusItems.Unread, ct);

            folders.Add(new MailFolder
            {
                Name = "Inbox",
                Path = "INBOX",
                FolderType = MailFolderType.Inbox,
                TotalCount = inbox.Count,
                UnreadCount = inbox.Unread,
                IsSpecial = true
            });

            // Indexing [0] requires the server to report at least one personal namespace; with
            // none it throws, and no list is returned.
            var personalNamespace = _client.PersonalNamespaces[0];
            var rootFolder = _client.GetFolder(personalNamespace);
            var subFolders = await rootFolder.GetSubfoldersAsync(false, ct);

            foreach (var folder in subFolders)
            {
                // INBOX was already added above with its counts, so it is skipped here to avoid a
                // duplicate.
                if (folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) continue;

                var mf = new MailFolder
                {
                    Name = folder.Name,
                    Path = folder.FullName,
                    IsSpecial = folder.Attributes.HasFlag(FolderAttributes.All) ||
                                folder.Attributes.HasFlag(FolderAttributes.Inbox)
                };

                mf.FolderType = ClassifyFolder(folder);

                // A STATUS failure is only logged; the folder is still listed with its default
                // counts.
                try
                {
                    // Skip \Noselect folders (e.g. Gmail [Gmail]) — they cannot be opened or have message counts.
                    if (folder.Exists && !folder.Attributes.HasFlag(FolderAttributes.NoSelect))
                    {
                        await folder.StatusAsync(StatusItems.Count | StatusItems.Unread, ct);
                        mf.TotalCount = folder.Count;
                        mf.UnreadCount = folder.Unread;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not get status for folder {Folder}", folder.FullName);
                }

                folders.Add(mf);

                // Enumerate subfolders of this folder (e.g. [Gmail]/All Mail under [Gmail])
                try
                {
                    // Skipping folders marked \HasNoChildren saves a LIST round-trip for leaf
                    // folders. Failures in a nested listing are swallowed, so one bad subtree does
                    // not stop the remaining top-level folders.
                    if (!folder.Attributes.HasFlag(FolderAttributes.HasNoChildren))
                    {
                        var nestedFolders = await folder.GetSubfoldersAsync(false, ct);
                        foreach (var sub in nestedFolders)
                        {
                            var subMf = new MailFolder
                            {
                                Name = sub.Name,
                                Path = sub.FullName,
                                FolderType = ClassifyFolder(sub)
                            };
                            try
                            {
                                if (sub.Exists && !sub.Attributes.HasFlag(FolderAttributes.NoSelect))
                                {
                                    await sub.StatusAsync(StatusItems.Count | StatusItems.Unread, ct);
                                    subMf.TotalCount = sub.Count;
                                    subMf.UnreadCount = sub.Unread;
                                }
                            }
                            catch { /* non-fatal */ }
                            folders.Add(subMf);
                        }
                    }
                }
                catch { /* non-fatal — some servers don't support deep subfolder listings */ }
            }

            return folders;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns one page of summaries, without bodies, plus the folder's current message count. The
    /// page is 1-based, and page 1 holds the highest sequence numbers.
    /// </summary>
    public async Task<(List<EmailMessage> messages, int total)> FetchEmailsAsync(
        string folder, int page, int pageSize = 50,
        bool includeBodyStructure = true,
        CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        await _lock.WaitAsync(ct);
        try
        {
            // INBOX is matched case-insensitively and taken from the client's Inbox property; any
            // other path is resolved by name on the server.
            IMailFolder imapFolder = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client!.Inbox
                : await _client!.GetFolderAsync(folder, ct);

            // Open read-only first just to get the total count cheaply
            await imapFolder.OpenAsync(FolderAccess.ReadOnly, ct);
            // This count is taken at open time and is the basis for both the page range below and
            // the returned total.
            var total = imapFolder.Count;

            // An empty folder, or a page past the last one, returns before the range math.
            // Otherwise both bounds would clamp to 0 and fetch the oldest message again.
            if (total == 0 || (page - 1) * pageSize >= total)
            {
                await imapFolder.CloseAsync(false, ct);
                return (new List<EmailMessage>(), total);
            }

            // Page is 1-based and counts back from the newest sequence number. For example, with
            // total=120 and pageSize=50, page 1 is 70..119, page 2 is 20..69, and page 3 is 0..19.
            // Clamping at 0 keeps the last page from going negative.
            var start = Math.Max(0, total - (page * pageSize));
            var end   = Math.Max(0, total - ((page - 1) * pageSize) - 1);
            // The swap only guards against start > end, so the fetch range is always low-to-high.
            if (start > end) (start, end) = (end, start);

            // Fetch summaries — envelope, flags, internal date and UID; body structure only when requested.
            var summaryItems = MessageSummaryItems.Envelope | MessageSummaryItems.Flags
                             | MessageSummaryItems.InternalDate | MessageSummaryItems.UniqueId;
            // Attachment details in MapSummaryAttachments come from the body structure, so leaving
            // it out makes the fetch lighter but leaves the summaries without attachment entries.
            if (includeBodyStructure)
                summaryItems |= MessageSummaryItems.BodyStructure;
            // This overload takes 0-based sequence indexes, not UIDs, which is why start and end
            // are derived from the open-time count.
            var summaries = await imapFolder.FetchAsync(start, end, summaryItems, ct);

            // Within a page, messages are ordered by Date and then by UID, both descending. Page
            // boundaries still follow sequence numbers, so a message with an old Date header can
            // appear on an early page.
            var messages = summaries
                .Select(s => MapSummaryToEmail(s, folder))
                .OrderByDescending(m => m.Date)
                .ThenByDescending(m => m.Uid)
                .ToList();

            // Closing without expunge only deselects the folder; nothing flagged \Deleted is
            // removed.
            await imapFolder.CloseAsync(false, ct);
            return (messages, total);
        }
        catch (Exception ex)
        {
            // Logged and rethrown unchanged; the finally still releases _lock.
            Log.Error(ex, "FetchEmailsAsync failed for folder {Folder}", folder);
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Loads the full MIME message by UID, maps its headers and bodies, then walks the MIME tree to
    /// fill InlineResources and Attachments. Unlike the other operations, it returns null instead
    /// of throwing when ct is already cancelled, when _lock is not free within 8 seconds, or when
    /// the client is still disconnected after the reconnect attempt. Callers must treat null as
    /// "not loaded".
    /// </summary>
    public async Task<EmailMessage?> FetchEmailAsync(string folder, uint uid, CancellationToken ct = default, bool markAsRead = true)
    {
        if (ct.IsCancellationRequested) return null;

        await EnsureConnectedAsync(ct);

        if (ct.IsCancellationRequested) return null;

        // Use a short timeout rather than waiting indefinitely — if another IMAP operation
        // is running, the user can re-click. Prevents blocking the UI thread.
        if (!await _lock.WaitAsync(TimeSpan.FromSeconds(8), ct))
        {
            Log.Warning("Could not acquire IMAP lock within 8s for UID {Uid}", uid);
            return null;
        }

        try
        {
            // Guard: if connection died between EnsureConnectedAsync and acquiring the lock, bail out
            if (_client is null || !_client.IsConnected)
            {
                Log.Warning("IMAP client not connected after EnsureConnectedAsync for UID {Uid}", uid);
                return null;
            }
            
            IMailFolder imapFolder = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client.Inbox
                : await _client.GetFolderAsync(folder, ct);

            // The folder is opened read-write only when the message will be marked read; otherwise
            // read-only is enough.
            await imapFolder.OpenAsync(markAsRead ? FolderAccess.ReadWrite : FolderAccess.ReadOnly, ct);

            var uniqueId = new UniqueId(uid);

            // Fetch body WITHOUT creating \Seen flag atomically — then set it explicitly below.
            // ReadWrite access means the \Seen is set by us with AddFlagsAsync (not server side-effect).
            var message = await imapFolder.GetMessageAsync(uniqueId, ct);

            var email       = MapMimeToEmail(message, folder, uid);
            // Content-IDs referenced from the HTML decide which image parts become inline
            // resources rather than attachments.
            var referencedCids    = ExtractReferencedContentIds(email.BodyHtml);
            // Both sets are shared across the whole recursive walk, so duplicates are caught
            // anywhere in the tree, including inside attached messages.
            var inlineResourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var attachmentKeys    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Iterate the full MIME tree once; route each leaf part to either the inline-image
            // dictionary or the attachment list.
            if (message.Body is not null)
                await ExtractMessagePartsAsync(message.Body, email, referencedCids, inlineResourceIds, attachmentKeys, ct);

            // Recomputed from the walked list, replacing the value MapMimeToEmail took from
            // MimeKit's Attachments. Inline images therefore no longer count as attachments.
            email.HasAttachments = email.Attachments.Count > 0;

            if (markAsRead)
            {
                // Atomically set \Seen without triggering a full FETCH round-trip again
                try
                {
                    // Passing default instead of ct lets the flag update go ahead even if ct was
                    // cancelled after the body arrived. A failure here is only logged, so the
                    // loaded message is still returned.
                    await imapFolder.AddFlagsAsync(uniqueId, MessageFlags.Seen, silent: true, default);
                }
                catch (Exception flagEx)
                {
                    Log.Warning("Failed to mark email {Uid} as read: {Error}", uid, flagEx.Message);
                }
            }

            // Close without expunge — just release the folder
            try { await imapFolder.CloseAsync(false, CancellationToken.None); } catch { }

            return email;
        }
        catch (OperationCanceledException)
        {
            // CancellationToken was triggered (e.g. user clicked a different email while this
            // fetch was in progress, or a timeout hit). Just close the folder cleanly — do NOT
            // disconnect, as the connection is still valid for the next operation.
            try
            {
                if (_client?.IsConnected == true)
                {
                    var f = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                        ? _client.Inbox : null;
                    if (f?.IsOpen == true) await f.CloseAsync(false, CancellationToken.None);
                }
            }
            catch { }
            throw; // Re-throw so the caller knows it was cancelled
        }
        catch (Exception ex)
        {
            Log.Error(ex, "FetchEmailAsync failed for UID {Uid}", uid);
            // Connection may be in a broken state — force a full disconnect so the next op
            // gets a clean reconnect via EnsureConnectedAsync rather than an ownerless folder error
            try
            {
                if (_client?.IsConnected == true)
                {
                    try { await _client.Inbox.CloseAsync(false, CancellationToken.None); } catch { }
                    await _client.DisconnectAsync(false, CancellationToken.None);
                }
            }
            catch { }
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Flag names are matched case-insensitively: "seen"/"read" map to \Seen and
    /// "flagged"/"starred" map to \Flagged. For example, ("Read", true) adds \Seen. Any other name
    /// maps to None, and then the folder is opened and closed without a change.
    /// </summary>
    public async Task ToggleFlagAsync(string folder, uint uid, string flag, bool value, CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        await _lock.WaitAsync(ct);
        try
        {
            IMailFolder imapFolder = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client!.Inbox
                : await _client!.GetFolderAsync(folder, ct);

            await imapFolder.OpenAsync(FolderAccess.ReadWrite, ct);
            var uniqueId = new UniqueId(uid);
            var messageFlag = flag.ToLowerInvariant() switch
            {
                "seen" or "read" => MessageFlags.Seen,
                "flagged" or "starred" => MessageFlags.Flagged,
                _ => MessageFlags.None
            };

            if (messageFlag != MessageFlags.None)
            {
                if (value)
                    await imapFolder.AddFlagsAsync(uniqueId, messageFlag, true, ct);
                else
                    await imapFolder.RemoveFlagsAsync(uniqueId, messageFlag, true, ct);
            }

            await imapFolder.CloseAsync(false, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Both folders are resolved before anything is opened, but only the source is opened
    /// read-write. The destination is only named as the target of the move, keyed by the UID in the
    /// source folder.
    /// </summary>
    public async Task MoveEmailAsync(string folder, uint uid, string destFolder, CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        await _lock.WaitAsync(ct);
        try
        {
            IMailFolder sourceFolder = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client!.Inbox
                : await _client!.GetFolderAsync(folder, ct);

            IMailFolder dest = destFolder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client!.Inbox
                : await _client!.GetFolderAsync(destFolder, ct);

            await sourceFolder.OpenAsync(FolderAccess.ReadWrite, ct);
            await sourceFolder.MoveToAsync(new UniqueId(uid), dest, ct);
            await sourceFolder.CloseAsync(false, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Permanently removes the message by setting \Deleted and then expunging. This EXPUNGE is not
    /// limited to this UID, so any other message in the folder already marked \Deleted is removed
    /// as well.
    /// </summary>
    public async Task DeleteEmailAsync(string folder, uint uid, CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        await _lock.WaitAsync(ct);
        try
        {
            IMailFolder imapFolder = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client!.Inbox
                : await _client!.GetFolderAsync(folder, ct);

            await imapFolder.OpenAsync(FolderAccess.ReadWrite, ct);
            var uniqueId = new UniqueId(uid);
            await imapFolder.AddFlagsAsync(uniqueId, MessageFlags.Deleted, true, ct);
            await imapFolder.ExpungeAsync(ct);
            await imapFolder.CloseAsync(false, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns messages whose subject, body or From header contains the query. Summaries are
    /// fetched for every matching UID, then sorted by Date and cut to the newest 100. InternalDate
    /// is not requested, so a message without a Date header gets the current time in
    /// MapSummaryToEmail.
    /// </summary>
    public async Task<List<EmailMessage>> SearchAsync(string folder, string query, CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        await _lock.WaitAsync(ct);
        try
        {
            IMailFolder imapFolder = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client!.Inbox
                : await _client!.GetFolderAsync(folder, ct);

            await imapFolder.OpenAsync(FolderAccess.ReadOnly, ct);

            // Nested as SUBJECT OR (BODY OR FROM), because SearchQuery.Or combines only two terms
            // at a time.
            var searchQuery = SearchQuery.Or(
                SearchQuery.SubjectContains(query),
                SearchQuery.Or(
                    SearchQuery.BodyContains(query),
                    SearchQuery.FromContains(query)));

            var uids = await imapFolder.SearchAsync(searchQuery, ct);
            var summaries = await imapFolder.FetchAsync(uids,
                MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.UniqueId | MessageSummaryItems.BodyStructure, ct);

            var messages = summaries
                .OrderByDescending(s => s.Date)
                .Take(100)
                .Select(s => MapSummaryToEmail(s, folder))
                .ToList();

            await imapFolder.CloseAsync(false, ct);
            return messages;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns the folder's current unread count from STATUS, not a count of messages that arrived
    /// since the last check. The folder is not opened.
    /// </summary>
    public async Task<int> CheckNewAsync(string folder, CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        await _lock.WaitAsync(ct);
        try
        {
            IMailFolder imapFolder = folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                ? _client!.Inbox
                : await _client!.GetFolderAsync(folder, ct);
            await imapFolder.StatusAsync(StatusItems.Unread, ct);
            return imapFolder.Unread;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reconnects with the remembered account when the client is not connected and authenticated.
    /// It returns normally without reconnecting when no account is known yet or the reconnect lock
    /// times out, so callers then proceed with whatever state _client is in. Errors from
    /// ConnectAsync propagate to the caller.
    /// </summary>
    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // Fast path: already connected and authenticated — no lock needed
        if (_client is { IsConnected: true, IsAuthenticated: true })
        {
            return;
        }

        if (_account is null)
        {
            return; // first-time path — ConnectAsync will be called explicitly
        }

        // Only one reconnect attempt at a time — others wait on this lock, then re-check
        // Give more time for slow servers (AT&T, Gmail); 20s connect + 15s auth = 35s buffer
        if (!await _reconnectLock.WaitAsync(TimeSpan.FromSeconds(35), CancellationToken.None))
        {
            Log.Warning("Could not acquire reconnect lock within 35s — skipping reconnection");
            return;
        }

        try
        {
            // Re-check after acquiring — another thread may have already reconnected
            if (_client is { IsConnected: true, IsAuthenticated: true })
            {
                return;
            }

            Log.Information("IMAP reconnecting...");
            // Give reconnection a 30-second window total — don't inherit the caller's token
            using var reconnectCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // ConnectAsync acquires _lock itself, which is why every caller runs
            // EnsureConnectedAsync before taking _lock and never while holding it.
            await ConnectAsync(_account, reconnectCts.Token);
        }
        finally
        {
            _reconnectLock.Release();
        }
    }

    /// <summary>
    /// A part is inline only if it has content, is an image, and has a Content-ID that the HTML
    /// references. For example, HTML with src="cid:logo@x" and a part with Content-ID
    /// &lt;logo@x&gt; both normalize to "logo@x", so the part qualifies.
    /// </summary>
    private static bool IsInlineMimePart(MimePart part, HashSet<string> referencedContentIds)
    {
        if (part.Content is null)
        {
            return false;
        }

        if (!part.ContentType.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var normalizedContentId = NormalizeContentId(part.ContentId);

        return !string.IsNullOrWhiteSpace(normalizedContentId)
            && referencedContentIds.Contains(normalizedContentId);
    }

    /// <summary>
    /// Decodes the transfer encoding into raw bytes. It returns null when there is no content, no
    /// Content-ID or zero bytes. Without a file name, one is derived: Content-ID "logo" with
    /// image/png gives "inline-logo.png".
    /// </summary>
    private static async Task<EmailAttachment?> BuildInlineResourceAsync(MimePart part, CancellationToken ct)
    {
        if (part.Content is null)
        {
            return null;
        }

        var normalizedContentId = NormalizeContentId(part.ContentId);

        if (string.IsNullOrWhiteSpace(normalizedContentId))
        {
            return null;
        }

        using var ms = new MemoryStream();
        await part.Content.DecodeToAsync(ms, ct);
        var data = ms.ToArray();
        if (data.Length == 0)
        {
            return null;
        }

        var fileName = string.IsNullOrWhiteSpace(part.FileName)
            ? $"inline-{normalizedContentId}{GetFileExtension(part.ContentType.MimeType)}"
            : part.FileName;

        return new EmailAttachment
        {
            FileName = fileName,
            ContentType = part.ContentType.MimeType,
            ContentId = normalizedContentId,
            Data = data,
            Size = data.Length
        };
    }

    /// <summary>
    /// Single recursive pass over the MIME tree:
    /// - Multipart nodes recurse into children.
    /// - MessagePart nodes are attached whole and inspected via their nested Body.
    /// - Leaf image parts referenced by cid: in the HTML body → inline resources.
    /// - Other leaf parts flagged as attachments (or with filenames) → email attachments.
    /// </summary>
    private static async Task ExtractMessagePartsAsync(
        MimeEntity entity,
        EmailMessage email,
        HashSet<string> referencedContentIds,
        HashSet<string> inlineResourceIds,
        HashSet<string> attachmentKeys,
        CancellationToken ct)
    {
        // Multipart containers carry no payload of their own; only their children are examined.
        if (entity is Multipart multipart)
        {
            foreach (var child in multipart)
                await ExtractMessagePartsAsync(child, email, referencedContentIds, inlineResourceIds, attachmentKeys, ct);
            return;
        }

        // An attached message is added whole as an .eml and then walked as well. Attachments of a
        // forwarded message therefore appear both inside the .eml and as separate entries, and
        // images referenced from the outer HTML can become inline resources.
        if (entity is MessagePart messagePart)
        {
            await AddAttachedMessageAsync(messagePart, email, attachmentKeys, ct);
            if (messagePart.Message?.Body is not null)
                await ExtractMessagePartsAsync(messagePart.Message.Body, email, referencedContentIds, inlineResourceIds, attachmentKeys, ct);
            return;
        }

        // Leaf parts that are neither inline nor attachment-like, such as the text and HTML
        // bodies, are ignored here because MapMimeToEmail already took the bodies.
        if (entity is MimePart part)
        {
            // Priority: inline image (drop it from attachments list, render in HTML)
            if (IsInlineMimePart(part, referencedContentIds))
            {
                var resource = await BuildInlineResourceAsync(part, ct);
                var normalizedContentId = NormalizeContentId(resource?.ContentId);
                // The Add on inlineResourceIds keeps only the first image per Content-ID. An
                // inline part that cannot be built, for example an empty one, is dropped entirely
                // rather than falling through to the attachment check.
                if (resource is not null && !string.IsNullOrWhiteSpace(normalizedContentId)
                    && inlineResourceIds.Add(normalizedContentId))
                {
                    resource.ContentId = normalizedContentId;
                    email.InlineResources.Add(resource);
                }
                // Returning here means an image that qualifies as inline is never also listed as
                // an attachment, even if it has a file name.
                return;
            }

            // Attachment: explicit disposition OR presence of filename
            if (IsAttachmentLike(part))
            {
                await AddMimeAttachmentAsync(part, email, attachmentKeys, ct);
            }
        }
    }

    /// <summary>
    /// Any one of three signals is enough: MimeKit's IsAttachment, a non-blank file name, or an
    /// explicit "attachment" disposition.
    /// </summary>
    private static bool IsAttachmentLike(MimePart part)
        => part.IsAttachment
           || !string.IsNullOrWhiteSpace(part.FileName)
           || string.Equals(part.ContentDisposition?.Disposition, "attachment", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decodes the part into bytes and adds it unless it is empty or duplicates an earlier entry.
    /// Parts without content or with zero decoded bytes are skipped silently.
    /// </summary>
    private static async Task AddMimeAttachmentAsync(
        MimePart part,
        EmailMessage email,
        HashSet<string> attachmentKeys,
        CancellationToken ct)
    {
        if (part.Content is null)
        {
            return;
        }

        using var ms = new MemoryStream();
        await part.Content.DecodeToAsync(ms, ct);
        var data = ms.ToArray();
        if (data.Length == 0)
        {
            return;
        }

        // The name comes from the Content-Disposition filename, then the part's FileName, then a
        // generic fallback. For example, an unnamed application/pdf part becomes "attachment.bin",
        // because GetFileExtension knows only image types.
        var fileName = part.ContentDisposition?.FileName
                       ?? part.FileName
                       ?? $"attachment{GetFileExtension(part.ContentType.MimeType)}";
        var normalizedContentId = NormalizeContentId(part.ContentId);
        // For example, "report.pdf|application/pdf||52341": a second identical copy is dropped,
        // but the same name with a different size is kept.
        var dedupeKey = $"{fileName}|{part.ContentType.MimeType}|{normalizedContentId}|{data.Length}";

        if (!attachmentKeys.Add(dedupeKey))
        {
            return;
        }

        email.Attachments.Add(new EmailAttachment
        {
            FileName = fileName,
            ContentType = part.ContentType.MimeType,
            ContentId = normalizedContentId,
            Data = data,
            Size = data.Length
        });
    }

    /// <summary>
    /// Serializes the embedded message as raw RFC 822 bytes and records it as a message/rfc822
    /// attachment. It returns without adding anything when the message is missing or writes zero
    /// bytes.
    /// </summary>
    private static async Task AddAttachedMessageAsync(
        MessagePart messagePart,
        EmailMessage email,
        HashSet<string> attachmentKeys,
        CancellationToken ct)
    {
        if (messagePart.Message is null)
        {
            return;
        }

        using var ms = new MemoryStream();
        await messagePart.Message.WriteToAsync(ms, ct);
        var data = ms.ToArray();
        if (data.Length == 0)
        {
            return;
        }

        var fileName = messagePart.ContentDisposition?.FileName
                       ?? messagePart.ContentType.Name
                       ?? "attached-message.eml";
        // Forces an .eml suffix, so a name of "Fwd" becomes "Fwd.eml"; a name already ending in
        // .eml in any case is left as is.
        if (!fileName.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
        {
            fileName += ".eml";
        }

        // Unlike the MIME attachment key, this one has no Content-ID. Two embedded messages with
        // the same name and byte length count as duplicates.
        var dedupeKey = $"{fileName}|message/rfc822|{data.Length}";
        if (!attachmentKeys.Add(dedupeKey))
        {
            return;
        }

        email.Attachments.Add(new EmailAttachment
        {
            FileName = fileName,
            ContentType = "message/rfc822",
            Data = data,
            Size = data.Length
        });
    }

    /// <summary>
    /// Only common image types get a real extension, matched case-insensitively; every other type
    /// falls back to ".bin".
    /// </summary>
    private static string GetFileExtension(string contentType) => contentType.ToLowerInvariant() switch
    {
        "image/jpeg"    => ".jpg",
        "image/png"     => ".png",
        "image/gif"     => ".gif",
        "image/webp"    => ".webp",
        "image/svg+xml" => ".svg",
        "image/bmp"     => ".bmp",
        "image/tiff"    => ".tif",
        _               => ".bin"
    };

    /// <summary>
    /// Matches "cid:" with an optional raw or percent-encoded opening angle bracket, and captures
    /// up to whitespace, a quote, an angle bracket or ')'. For example, url(cid:logo) captures
    /// "logo", and src="cid:image001.png@01D" captures "image001.png@01D".
    /// </summary>
    private static readonly Regex CidReferenceRegex = new(
        """cid:(?:%3C|<)?(?<cid>[^\s'"<>\)]+)(?:%3E|>)?""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each captured value is URL-unescaped and normalized before being added. The set compares
    /// case-insensitively, so it matches Content-IDs in any case.
    /// </summary>
    private static HashSet<string> ExtractReferencedContentIds(string? htmlBody)
    {
        var referencedContentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(htmlBody))
        {
            return referencedContentIds;
        }

        foreach (Match match in CidReferenceRegex.Matches(htmlBody))
        {
            var contentId = NormalizeContentId(Uri.UnescapeDataString(match.Groups["cid"].Value));

            if (!string.IsNullOrWhiteSpace(contentId))
            {
                referencedContentIds.Add(contentId);
            }
        }

        return referencedContentIds;
    }

    /// <summary>
    /// Trims the value and strips one surrounding pair of angle brackets when something lies
    /// between them. For example, " &lt;a@b&gt; " becomes "a@b". "&lt;&gt;" stays as is, and null
    /// or blank input becomes an empty string, which callers treat as having no Content-ID.
    /// </summary>
    private static string NormalizeContentId(string? contentId)
    {
        if (string.IsNullOrWhiteSpace(contentId))
        {
            return string.Empty;
        }

        var normalized = contentId.Trim();

        if (normalized.StartsWith('<') && normalized.EndsWith('>') && normalized.Length > 2)
        {
            normalized = normalized[1..^1];
        }

        return normalized.Trim();
    }

    /// <summary>
    /// SPECIAL-USE attributes win, checked in a fixed order, so a folder carrying two of them gets
    /// the first match. Only then is the lowercased leaf name compared; for example, Name "Sent
    /// Mail" maps to Sent regardless of its parent path.
    /// </summary>
    private static MailFolderType ClassifyFolder(IMailFolder folder)
    {
        if (folder.Attributes.HasFlag(FolderAttributes.Inbox)) return MailFolderType.Inbox;
        if (folder.Attributes.HasFlag(FolderAttributes.Sent)) return MailFolderType.Sent;
        if (folder.Attributes.HasFlag(FolderAttributes.Drafts)) return MailFolderType.Drafts;
        if (folder.Attributes.HasFlag(FolderAttributes.Trash)) return MailFolderType.Trash;
        if (folder.Attributes.HasFlag(FolderAttributes.Junk)) return MailFolderType.Spam;
        if (folder.Attributes.HasFlag(FolderAttributes.Archive)) return MailFolderType.Archive;
        if (folder.Attributes.HasFlag(FolderAttributes.Flagged)) return MailFolderType.Starred;

        // Gmail uses "[Gmail]/All Mail" without the \All attribute — detect by name
        var name = folder.Name.ToLowerInvariant();
        return name switch
        {
            "sent" or "sent mail" or "sent items" => MailFolderType.Sent,
            "drafts" or "draft" => MailFolderType.Drafts,
            "trash" or "deleted" or "deleted items" or "bin" => MailFolderType.Trash,
            "spam" or "junk" or "bulk mail" or "junk email" => MailFolderType.Spam,
            "archive" or "all mail" => MailFolderType.Archive,
            "starred" or "flagged" => MailFolderType.Starred,
            _ => MailFolderType.Other
        };
    }

    /// <summary>
    /// Builds metadata-only attachment entries from the fetched body structure; no bytes are
    /// loaded. Size is the part's octet count as transferred, so for base64 parts it is larger than
    /// the decoded Data.Length that AddMimeAttachmentAsync records for the same file. Duplicates
    /// are dropped within one message.
    /// </summary>
    private static List<EmailAttachment> MapSummaryAttachments(IMessageSummary summary)
    {
        if (summary.Attachments is null)
        {
            return [];
        }

        var attachments = new List<EmailAttachment>();
        var dedupeKeys  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var attachment in summary.Attachments)
        {
            // Fallbacks keep every entry usable: a missing name becomes "attachment" and a missing
            // type becomes "application/octet-stream".
            var fileName    = attachment.ContentDisposition?.FileName ?? attachment.ContentType?.Name ?? "attachment";
            var contentType = attachment.ContentType?.MimeType ?? "application/octet-stream";
            var size        = attachment.Octets;
            var contentId   = NormalizeContentId(attachment.ContentId);
            var dedupeKey   = $"{fileName}|{contentType}|{contentId}|{size}";

            if (!dedupeKeys.Add(dedupeKey))
            {
                continue;
            }

            attachments.Add(new EmailAttachment
            {
                FileName    = fileName,
                ContentType = contentType,
                ContentId   = contentId,
                Size        = size
            });
        }

        return attachments;
    }

    /// <summary>
    /// Requires an Envelope in the summary, which both callers request. The sender is the first
    /// From mailbox, and its display name falls back to the address and then to "Unknown". Missing
    /// flags count as none, so such a message is unread and unstarred.
    /// </summary>
    private static EmailMessage MapSummaryToEmail(IMessageSummary summary, string folder)
    {
        var from = summary.Envelope.From.Mailboxes.FirstOrDefault();
        var attachments = MapSummaryAttachments(summary);

        return new EmailMessage
        {
            Uid        = summary.UniqueId.Id,
            MessageId  = summary.Envelope.MessageId ?? "",
            Subject    = summary.Envelope.Subject ?? "(No Subject)",
            FromName   = from?.Name ?? from?.Address ?? "Unknown",
            FromAddress = from?.Address ?? "",
            ToAddresses = string.Join(", ", summary.Envelope.To.Mailboxes.Select(m => m.Address)),
            CcAddresses = string.Join(", ", summary.Envelope.Cc.Mailboxes.Select(m => m.Address)),
            BccAddresses = string.Join(", ", summary.Envelope.Bcc.Mailboxes.Select(m => m.Address)),
            // Use Date (RFC822 Date: header) if present; fall back to InternalDate (server receipt time)
            Date       = summary.Date != default ? summary.Date : (summary.InternalDate ?? DateTimeOffset.UtcNow),
            Snippet    = "", // PreviewText disabled to reduce memory pressure on large inboxes
            Folder     = folder,
            IsRead     = (summary.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Seen),
            IsStarred  = (summary.Flags ?? MessageFlags.None).HasFlag(MessageFlags.Flagged),
            HasAttachments = attachments.Count > 0,
            Attachments = attachments,
            InReplyTo  = summary.Envelope.InReplyTo,
            References = summary.References is not null
                ? string.Join(" ", summary.References.Select(r => r.ToString()))
                : null
        };
    }

    /// <summary>
    /// Maps a fully downloaded message. Missing bodies become empty strings, and Date is taken from
    /// the header with no fallback. HasAttachments is set from MimeKit's view here but replaced by
    /// FetchEmailAsync after the MIME walk.
    /// </summary>
    private static EmailMessage MapMimeToEmail(MimeMessage message, string folder, uint uid)
    {
        var bodyText   = message.TextBody ?? "";
        var bodyHtml   = message.HtmlBody ?? "";
        var from       = message.From.Mailboxes.FirstOrDefault();
        var hasAttach  = message.Attachments.Any();

        return new EmailMessage
        {
            Uid          = uid,
            MessageId    = message.MessageId ?? "",
            Subject      = message.Subject ?? "(No Subject)",
            FromName     = from?.Name ?? from?.Address ?? "Unknown",
            FromAddress  = from?.Address ?? "",
            ToAddresses  = string.Join(", ", message.To.Mailboxes.Select(m => m.Address)),
            CcAddresses  = string.Join(", ", message.Cc.Mailboxes.Select(m => m.Address)),
            BccAddresses = string.Join(", ", message.Bcc.Mailboxes.Select(m => m.Address)),
            Date         = message.Date,
            BodyHtml     = bodyHtml,
            BodyText     = bodyText,
            Snippet      = BuildSnippet(bodyText, bodyHtml),
            Folder       = folder,
            HasAttachments = hasAttach,
            InReplyTo    = message.InReplyTo,
            References   = message.References is not null
                ? string.Join(" ", message.References.Select(r => r.ToString()))
                : null
        };
    }

    /// <summary>
    /// Prefers the plain-text body. Otherwise it replaces HTML tags with spaces and decodes
    /// entities. It then takes the first two non-blank lines, collapses whitespace inside them and
    /// joins them with a space. For example, "Hello,\r\n\r\n  Lunch   at 1?\nThanks" gives "Hello,
    /// Lunch at 1?". HTML "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt;" has no newlines, so it becomes
    /// one line, "A B".
    /// </summary>
    private static string BuildSnippet(string? bodyText, string? bodyHtml)
    {
        const int maxSnippetLines = 2;

        var source = !string.IsNullOrWhiteSpace(bodyText)
            ? bodyText
            : System.Net.WebUtility.HtmlDecode(Regex.Replace(bodyHtml ?? string.Empty, "<[^>]+>", " "));

        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        var normalizedLines = source
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => Regex.Replace(line, @"\s+", " ").Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Take(maxSnippetLines)
            .ToList();

        return normalizedLines.Count > 0
            ? string.Join(" ", normalizedLines)
            : string.Empty;
    }

    // Dispose ImapClient and SemaphoreSlim on app exit
    public void Dispose()
    {
        // After the first call, the semaphores are disposed, so any later operation on this
        // instance throws ObjectDisposedException. The client is disposed without a LOGOUT.
        if (_disposed) return;
        _disposed = true;
        _client?.Dispose();
        _lock.Dispose();
        _reconnectLock.Dispose();
    }

    /// <summary>
    /// Timeout is in milliseconds and applies to each command. A certificate with any policy error
    /// is rejected and logged, which fails the TLS handshake; ConnectAsync then moves on to the
    /// next host candidate.
    /// </summary>
    private static ImapClient CreateClient(string host)
    {
        return new ImapClient
        {
            Timeout = 20000,  // 20 seconds per IMAP command
            ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    return true;

                Log.Warning("IMAP SSL policy errors for {Host}: {Errors}", host, sslPolicyErrors);
                return false;
            }
        };
    }

    /// <summary>
    /// Removes the token-based and integrated mechanisms from this client's advertised list, so a
    /// password login can select only from what remains.
    /// </summary>
    private static void PrepareBasicAuthentication(ImapClient client)
    {
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        client.AuthenticationMechanisms.Remove("OAUTHBEARER");
        client.AuthenticationMechanisms.Remove("NTLM");
        client.AuthenticationMechanisms.Remove("GSSAPI");
    }

    /// <summary>
    /// Removes only NTLM and GSSAPI; the XOAUTH2 and OAUTHBEARER entries stay in the list.
    /// </summary>
    private static void PrepareOAuthAuthentication(ImapClient client)
    {
        client.AuthenticationMechanisms.Remove("NTLM");
        client.AuthenticationMechanisms.Remove("GSSAPI");
    }
}
