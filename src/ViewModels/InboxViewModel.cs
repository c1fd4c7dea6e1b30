using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit.Security;
using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.AI.Memory;
using MeridianMail.Services.Email;
using MeridianMail.Services.Storage;
using Serilog;

namespace MeridianMail.ViewModels;

/// <summary>
/// The mailbox page: folders, the current folder's newest page (cached locally), reading,
/// search, delete, spam, snooze, AI on the selected message, and the background step that checks
/// for new mail, wakes snoozes and sends scheduled mail.
/// </summary>
public partial class InboxViewModel : ObservableObject
{
    private const string AutoSummaryKey = "ai.autoSummarySenders";
    private static readonly TimeSpan BackgroundInterval = TimeSpan.FromMinutes(1);

    // Sender and subject rules for the category chips, tried in this order; anything else is
    // primary.
    private static readonly (string Category, Regex Sender, Regex Subject)[] CategoryRules =
    [
        ("newsletters", new(@"newsletter|digest|news@|marketing|promo", RegexOptions.IgnoreCase),
            new(@"\b(newsletter|digest|weekly|unsubscribe)\b", RegexOptions.IgnoreCase)),
        ("transactions", new(@"^(billing|invoices?|payments?|receipts?|orders?)@", RegexOptions.IgnoreCase),
            new(@"\b(receipt|invoice|order|payment|purchase|refund)\b", RegexOptions.IgnoreCase)),
        ("updates", new(@"no-?reply|notifications?@|alerts?@|updates?@|mailer-daemon", RegexOptions.IgnoreCase),
            new(@"\b(notification|alert)s?\b", RegexOptions.IgnoreCase)),
    ];

    private readonly IImapService _imap;
    private readonly ISmtpService _smtp;
    private readonly IDatabaseService _db;
    private readonly ISettingsService _settings;
    private readonly IClaudeAiService _ai;
    private readonly EmailIngestionWorker _ingestion;
    private readonly AccountSetupViewModel _accountSetup;

    // The loaded page (or search result) before the category filter.
    private List<EmailMessage> _loaded = [];
    private EmailCategory _category = EmailCategory.All;
    // Snoozed messages stay out of the list until the background step wakes them.
    private readonly HashSet<(uint Uid, string Folder)> _snoozed = [];
    private CancellationTokenSource? _fetchCts;
    private CancellationTokenSource? _backgroundCts;
    // Unread count of the current folder at the last check; -1 until the first check.
    private int _lastUnread = -1;

    [ObservableProperty] private ObservableCollection<MailFolder> _folders = [];
    [ObservableProperty] private ObservableCollection<EmailMessage> _emails = [];
    [ObservableProperty] private EmailMessage? _selectedEmail;
    [ObservableProperty] private bool _isLoadingEmail;
    [ObservableProperty] private string _currentFolder = "INBOX";
    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _aiSummary = string.Empty;

    /// <summary>The server refused the saved credentials; the message says so.</summary>
    public event Action<string>? ReconnectRequired;

    /// <summary>New mail in a folder: count and folder path.</summary>
    public event Action<int, string>? NewMailArrived;

    public InboxViewModel(
        IImapService imap,
        ISmtpService smtp,
        IDatabaseService db,
        ISettingsService settings,
        IClaudeAiService ai,
        EmailIngestionWorker ingestion,
        AccountSetupViewModel accountSetup)
    {
        _imap = imap;
        _smtp = smtp;
        _db = db;
        _settings = settings;
        _ai = ai;
        _ingestion = ingestion;
        _accountSetup = accountSetup;
    }

    [RelayCommand]
    private async Task LoadFoldersAsync()
    {
        try
        {
            Folders = new ObservableCollection<MailFolder>(await _imap.GetFoldersAsync());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Loading folders failed");
            StatusMessage = $"Could not load folders: {ex.Message}";
            if (ex is AuthenticationException) RaiseReconnectRequired(ex);
        }
    }

    /// <summary>
    /// The newest page from the server, cached and handed to the memory worker; the cached copy
    /// of the folder when the server cannot be reached.
    /// </summary>
    [RelayCommand]
    private async Task LoadEmailsAsync()
    {
        var folder = CurrentFolder;
        List<EmailMessage> page;
        try
        {
            (page, var total) = await _imap.FetchEmailsAsync(folder, 1);
            foreach (var email in page)
            {
                email.Category = Categorize(email);
                _db.UpsertEmail(email);
                // The server's page has no body or snippet: a message cached with content is
                // shown and remembered with it.
                CopyCachedContent(email);
            }
            _ingestion.EnqueueSnapshot(page, folder, "folder-load");
            StatusMessage = $"{total} messages";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Loading {Folder} from the server failed; showing the cache", folder);
            page = _db.GetEmailsByFolder(folder);
            foreach (var email in page)
                email.Category = Categorize(email);
            StatusMessage = $"Offline: showing {page.Count} cached messages";
            if (ex is AuthenticationException) RaiseReconnectRequired(ex);
        }

        // A folder change while this load ran wins.
        if (folder != CurrentFolder) return;
        _loaded = page.Where(e => !_snoozed.Contains((e.Uid, e.Folder))).ToList();
        ApplyCategory();
    }

    [RelayCommand]
    private async Task ChangeFolderAsync(string path)
    {
        CancelInFlightEmailFetch();
        SelectedEmail = null;
        SearchQuery = string.Empty;
        CurrentFolder = path;
        _lastUnread = -1;
        await LoadEmailsAsync();
    }

    [RelayCommand]
    private void ChangeCategory(EmailCategory category)
    {
        _category = category;
        ApplyCategory();
    }

    /// <summary>
    /// Shows the cached body at once, then fetches body, attachments and inline images. A newer
    /// selection cancels this fetch.
    /// </summary>
    [RelayCommand]
    private async Task SelectEmailAsync(EmailMessage? email)
    {
        if (email is null) return;
        CancelInFlightEmailFetch();
        var cts = _fetchCts = new CancellationTokenSource();
        AiSummary = string.Empty;

        CopyCachedContent(email);
        SelectedEmail = email;
        IsLoadingEmail = true;
        try
        {
            var full = await _imap.FetchEmailAsync(email.Folder, email.Uid, cts.Token);
            if (full is null || cts.IsCancellationRequested) return;
            CopyContent(full, email);
            email.IsRead = true;
            _db.UpdateEmailContent(email);
            _ingestion.EnqueueSnapshot([email], email.Folder, "email-open");
            // EmailMessage raises no change of its own, so the reading pane is told here.
            OnPropertyChanged(nameof(SelectedEmail));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Fetching message {Uid} in {Folder} failed", email.Uid, email.Folder);
            StatusMessage = $"Could not load the message: {ex.Message}";
        }
        finally
        {
            if (ReferenceEquals(_fetchCts, cts)) IsLoadingEmail = false;
        }

        if (ReferenceEquals(SelectedEmail, email) && IsAutoSummarySender(email.FromAddress))
            await SummarizeAsync();
    }

    /// <summary>The server's search and the local full-text cache, merged; an empty query reloads the folder.</summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        var query = SearchQuery.Trim();
        if (query.Length == 0)
        {
            await LoadEmailsAsync();
            return;
        }

        var folder = CurrentFolder;
        var results = new List<EmailMessage>();
        try
        {
            results.AddRange(await _imap.SearchAsync(folder, query));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Server search failed for {Folder}", folder);
        }

        foreach (var cached in _db.SearchEmails(query, folder))
        {
            if (!results.Any(r => r.Uid == cached.Uid && r.Folder == cached.Folder))
                results.Add(cached);
        }
        foreach (var email in results)
            email.Category = Categorize(email);

        _loaded = results.OrderByDescending(e => e.Date).ToList();
        ApplyCategory();
        StatusMessage = $"{results.Count} results for \"{query}\"";
    }

    /// <summary>Moves the message to the server's Trash folder, or deletes it there.</summary>
    [RelayCommand]
    private async Task DeleteEmailAsync(EmailMessage? email)
    {
        if (email is null) return;
        var trash = Folders.FirstOrDefault(f => f.FolderType == MailFolderType.Trash)?.Path ?? "Trash";
        try
        {
            if (string.Equals(email.Folder, trash, StringComparison.OrdinalIgnoreCase))
                await _imap.DeleteEmailAsync(email.Folder, email.Uid);
            else
                await _imap.MoveEmailAsync(email.Folder, email.Uid, trash);
            RemoveFromList(email);
            _db.DeleteEmail(email.Uid, email.Folder);
            StatusMessage = "Moved to Trash";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Deleting message {Uid} failed", email.Uid);
            StatusMessage = $"Delete failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task MoveEmailAsync((EmailMessage Email, string Folder) target)
    {
        var (email, destination) = target;
        try
        {
            await _imap.MoveEmailAsync(email.Folder, email.Uid, destination);
            RemoveFromList(email);
            _db.DeleteEmail(email.Uid, email.Folder);
            StatusMessage = $"Moved to {destination}";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Moving message {Uid} to {Folder} failed", email.Uid, destination);
            StatusMessage = $"Move failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void SnoozeEmail((EmailMessage Email, TimeSpan Duration) target)
    {
        var (email, duration) = target;
        var wakeUp = DateTimeOffset.Now + duration;
        _db.AddSnooze(new SnoozeEntry { EmailUid = email.Uid, Folder = email.Folder, WakeUpTime = wakeUp });
        _snoozed.Add((email.Uid, email.Folder));
        RemoveFromList(email);
        StatusMessage = $"Snoozed until {wakeUp.LocalDateTime:g}";
    }

    [RelayCommand]
    private void ClearAiResult() => AiSummary = string.Empty;

    [RelayCommand]
    private Task SummarizeAsync() => RunAiAsync("Summarizing...", (email, ct) => _ai.SummarizeAsync(email, ct));

    [RelayCommand]
    private Task GenerateSmartRepliesAsync() => RunAiAsync("Writing replies...", (email, ct) => _ai.GenerateSmartRepliesAsync(email, ct));

    [RelayCommand]
    private Task AnalyzeToneAsync() => RunAiAsync("Reading the tone...", (email, ct) => _ai.AnalyzeToneAsync(email, ct));

    [RelayCommand]
    private Task ExtractActionsAsync() => RunAiAsync("Finding action items...", (email, ct) => _ai.ExtractActionItemsAsync(email, ct));

    [RelayCommand]
    private Task TranslateAsync(string language) => RunAiAsync($"Translating to {language}...", (email, ct) => _ai.TranslateAsync(email, language, ct));

    /// <summary>Adds or removes the sender from the auto-summary list; true when now enabled.</summary>
    public bool ToggleAutoSummarySender(string address)
    {
        var senders = _settings.Get<List<string>>(AutoSummaryKey) ?? [];
        var enabled = senders.RemoveAll(s => s.Equals(address, StringComparison.OrdinalIgnoreCase)) == 0;
        if (enabled) senders.Add(address);
        _settings.Set(AutoSummaryKey, senders);
        return enabled;
    }

    /// <summary>
    /// Starts the background loop once. It runs on the caller's thread (the UI thread in the
    /// program), so its steps may touch the bound collections.
    /// </summary>
    public void ResumeMailboxBackgroundWorkIfNeeded()
    {
        if (_backgroundCts is not null) return;
        _backgroundCts = new CancellationTokenSource();
        _ = RunBackgroundLoopAsync(_backgroundCts.Token);
    }

    public void StopBackgroundCheck()
    {
        _backgroundCts?.Cancel();
        _backgroundCts?.Dispose();
        _backgroundCts = null;
    }

    public void CancelInFlightEmailFetch()
    {
        _fetchCts?.Cancel();
        _fetchCts?.Dispose();
        _fetchCts = null;
        IsLoadingEmail = false;
    }

    /// <summary>
    /// One background step: new mail in the current folder (reload and NewMailArrived), due
    /// snoozes back in the list, due scheduled mail sent. Each part fails on its own.
    /// </summary>
    public async Task RunBackgroundStepAsync()
    {
        var folder = CurrentFolder;
        try
        {
            var unread = await _imap.CheckNewAsync(folder);
            var previous = _lastUnread;
            _lastUnread = unread;
            if (previous >= 0 && unread > previous && folder == CurrentFolder)
            {
                await LoadEmailsAsync();
                NewMailArrived?.Invoke(unread - previous, folder);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "New-mail check failed for {Folder}", folder);
        }

        try
        {
            var due = _db.GetDueSnoozes();
            foreach (var entry in due)
            {
                _db.RemoveSnooze(entry.EmailUid, entry.Folder);
                _snoozed.Remove((entry.EmailUid, entry.Folder));
            }
            if (due.Any(e => e.Folder == CurrentFolder))
                await LoadEmailsAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Waking snoozed mail failed");
        }

        await SendDueScheduledMailAsync();
    }

    private async Task SendDueScheduledMailAsync()
    {
        try
        {
            var due = _db.GetDueSendLaters();
            if (due.Count == 0) return;
            var account = _accountSetup.TryLoadSavedAccount();
            if (account is null) return;
            account.Signature = ComposeViewModel.ToHtml(_settings.Get<string>("signature") ?? "");
            foreach (var entry in due)
            {
                // A failed send stays queued for the next step.
                try
                {
                    await _smtp.SendAsync(account, entry.To, entry.Subject, entry.Body, entry.Cc, entry.Bcc,
                        attachmentPaths: entry.AttachmentPaths);
                    _db.RemoveSendLater(entry.Id);
                    Log.Information("Scheduled message {Id} sent to {To}", entry.Id, entry.To);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Sending scheduled message {Id} failed", entry.Id);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reading scheduled mail failed");
        }
    }

    private async Task RunBackgroundLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(BackgroundInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                await RunBackgroundStepAsync();
        }
        catch (OperationCanceledException)
        {
            // Stopped by StopBackgroundCheck.
        }
    }

    /// <summary>A refused call (the trial quota among them) shows its message in place of the answer.</summary>
    private async Task RunAiAsync(string working, Func<EmailMessage, CancellationToken, Task<string>> call)
    {
        var email = SelectedEmail;
        if (email is null) return;
        StatusMessage = working;
        try
        {
            AiSummary = await call(email, CancellationToken.None);
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AI call failed");
            AiSummary = ex.Message;
            StatusMessage = ex.Message;
        }
    }

    private bool IsAutoSummarySender(string address)
        => (_settings.Get<List<string>>(AutoSummaryKey) ?? []).Contains(address, StringComparer.OrdinalIgnoreCase);

    private void ApplyCategory()
    {
        var name = _category.ToString().ToLowerInvariant();
        Emails = new ObservableCollection<EmailMessage>(
            _category == EmailCategory.All ? _loaded : _loaded.Where(e => e.Category == name));
    }

    private void RemoveFromList(EmailMessage email)
    {
        _loaded.Remove(email);
        Emails.Remove(email);
        if (ReferenceEquals(SelectedEmail, email))
        {
            CancelInFlightEmailFetch();
            SelectedEmail = null;
        }
    }

    private void RaiseReconnectRequired(Exception ex)
        => ReconnectRequired?.Invoke($"The mail server refused the saved sign-in ({ex.Message}). Please sign in again.");

    private void CopyCachedContent(EmailMessage email)
    {
        var cached = _db.GetEmail(email.Uid, email.Folder);
        if (cached is not null && (cached.BodyHtml.Length > 0 || cached.BodyText.Length > 0))
            CopyContent(cached, email);
    }

    private static void CopyContent(EmailMessage from, EmailMessage to)
    {
        to.BodyHtml = from.BodyHtml;
        to.BodyText = from.BodyText;
        if (from.Snippet.Length > 0) to.Snippet = from.Snippet;
        if (from.CcAddresses.Length > 0) to.CcAddresses = from.CcAddresses;
        to.Attachments = from.Attachments;
        to.InlineResources = from.InlineResources;
        to.HasAttachments = from.Attachments.Count > 0;
    }

    private static string Categorize(EmailMessage email)
    {
        foreach (var (category, sender, subject) in CategoryRules)
        {
            if (sender.IsMatch(email.FromAddress) || subject.IsMatch(email.Subject))
                return category;
        }
        return "primary";
    }
}
