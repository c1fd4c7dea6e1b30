/*
 * Exercises InboxViewModel end to end: each test signs in through the shared
 * AccountSetupViewModel, loads folders and the first page, then drives commands and checks the
 * view model, the local database cache and the server's own folders. A fresh random token goes
 * into every subject a test creates, and Mine filters on it, so messages other tests left in the
 * same mailbox never match. The IMAP, SMTP, database, settings and ingestion worker are built once
 * per test instance and shared by every InboxViewModel that NewInbox makes. Because of that
 * sharing, the rows one view model caches are what another reads when it cannot reach the server.
 * Dispose releases these services before the base environment.
 */
using MailKit;
using MailKit.Search;
using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.AI.Memory;
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;
using MimeKit;

namespace MeridianMail.Tests;

/// <summary>
/// The inbox as the program joins it: alice signed in through AccountSetupViewModel against the
/// local servers, the real IMAP, SMTP, database, settings, memory worker, and ClaudeAiService
/// against the stand-in server.
/// </summary>
public class InboxViewModelTests : AiTestEnvironment
{
    /// <summary>
    /// Thirty-two hex digits with no dashes (format N), new for each test instance, so the Single
    /// in Mine finds only the messages this test appended.
    /// </summary>
    private readonly string _token = Guid.NewGuid().ToString("N");
    private readonly ImapService _imap;
    private readonly SmtpService _smtp;
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    private readonly EmailIngestionWorker _worker;
    private readonly AccountSetupViewModel _setup;

    public InboxViewModelTests()
    {
        // Each service gets its own GoogleOAuthStandIn. The setup view model receives these same
        // IMAP and SMTP instances, and NewInbox passes them on as well.
        _imap = new ImapService(new GoogleOAuthStandIn());
        _smtp = new SmtpService(new GoogleOAuthStandIn());
        _db = new DatabaseService();
        _settings = new SettingsService();
        _worker = new EmailIngestionWorker(new HashedEmbeddingService(), new VectorMemoryStore());
        _setup = new AccountSetupViewModel(_imap, _smtp, new GoogleOAuthStandIn(), _settings, _db);
    }

    public override void Dispose()
    {
        _worker.Dispose();
        _imap.Dispose();
        _db.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Fills the setup form with the alice account and its password and connects; a failed
    /// connection fails the test with the setup's status text. Folders are loaded before the first
    /// INBOX page, and tests that look up Trash or the spam folder read them from inbox.Folders.
    /// </summary>
    private async Task<InboxViewModel> SignInAsync()
    {
        MailServer.Fill(_setup, "alice", MailServer.Password("alice"));
        await _setup.ConnectCommand.ExecuteAsync(null);
        Assert.True(_setup.IsConnected, _setup.StatusMessage);
        var inbox = NewInbox(_imap);
        await inbox.LoadFoldersCommand.ExecuteAsync(null);
        await inbox.LoadEmailsCommand.ExecuteAsync(null);
        return inbox;
    }

    /// <summary>
    /// Every inbox shares this test's SMTP, database, settings, worker and setup view model; only
    /// the IMAP service varies, so a test can pass an ImapService that was never connected and
    /// reach the offline path. ClaudeAiService checks its quota through a LicenseService over the
    /// same settings the tests change.
    /// </summary>
    private InboxViewModel NewInbox(IImapService imap)
        => new(imap, _smtp, _db, _settings, new ClaudeAiService(new LicenseService(_settings)), _worker, _setup);

    /// <summary>
    /// Appends straight into the mailbox on the server rather than sending through SMTP, so the
    /// inbox sees the message only after its next load or background step.
    /// </summary>
    private Task AppendAsync(string subject, string from = "carol@example.test", string body = "Hello there")
        => MailServer.AppendAsync("alice", MailServer.Message(from, MailServer.Address("alice"), subject, body));

    /// <summary>
    /// Throws unless exactly one loaded message has both the token and the given part in its
    /// subject; the empty default matches any subject, for tests that append only one message.
    /// </summary>
    private EmailMessage Mine(InboxViewModel inbox, string subjectPart = "")
        => inbox.Emails.Single(e => e.Subject.Contains(_token) && e.Subject.Contains(subjectPart));

    /// <summary>
    /// Counts on the server through a separate read-only connection, so the result does not depend
    /// on the view model or its cache. INBOX is taken from client.Inbox, and every other folder is
    /// looked up by its path.
    /// </summary>
    private static async Task<int> CountOnServerAsync(string folder, string subjectPart)
    {
        using var client = await MailServer.ConnectAsync("alice");
        var target = folder == "INBOX" ? client.Inbox : await client.GetFolderAsync(folder);
        await target.OpenAsync(FolderAccess.ReadOnly);
        return (await target.SearchAsync(SearchQuery.SubjectContains(subjectPart))).Count;
    }

    [Fact]
    public async Task Browse_CachesThePage_ShowsTheCacheOffline_AndFiltersByCategory()
    {
        // Four senders and subjects, one meant for each of the primary, updates, transactions and
        // newsletters categories checked below.
        await AppendAsync($"Lunch {_token}");
        await AppendAsync($"Your account {_token}", "noreply@service.test");
        await AppendAsync($"Receipt for your order {_token}", "shop@store.test");
        await AppendAsync($"Weekly digest {_token}", "newsletter@blog.test");

        var inbox = await SignInAsync();
        Assert.Contains(inbox.Folders, f => f.FolderType == MailFolderType.Trash);
        // The page after the last one is empty, not the oldest message again.
        var (_, total) = await _imap.FetchEmailsAsync("INBOX", 1);
        // FetchEmailsAsync returns a page together with the folder's total. That total is passed
        // back when asking for page 2, which must come back empty.
        Assert.Empty((await _imap.FetchEmailsAsync("INBOX", 2, total)).messages);
        Assert.Equal("primary", Mine(inbox, "Lunch").Category);
        Assert.Equal("updates", Mine(inbox, "account").Category);
        Assert.Equal("transactions", Mine(inbox, "Receipt").Category);
        Assert.Equal("newsletters", Mine(inbox, "digest").Category);

        // Filtering works on the list already loaded, so the command runs synchronously. With
        // Transactions, only the receipt remains among this test's four messages.
        inbox.ChangeCategoryCommand.Execute(EmailCategory.Transactions);
        Assert.Equal("Receipt", Assert.Single(inbox.Emails, e => e.Subject.Contains(_token)).Subject.Split(' ')[0]);
        Assert.All(inbox.Emails, e => Assert.Equal("transactions", e.Category));
        // All restores the full list, and all four token messages are back.
        inbox.ChangeCategoryCommand.Execute(EmailCategory.All);
        Assert.Equal(4, inbox.Emails.Count(e => e.Subject.Contains(_token)));

        // A mailbox whose server cannot be reached shows the cached page.
        var offline = NewInbox(new ImapService(new GoogleOAuthStandIn()));
        // This ImapService was never connected, so the load falls back to the rows the first inbox
        // cached, categories included, and the status message starts with Offline.
        await offline.LoadEmailsCommand.ExecuteAsync(null);
        Assert.StartsWith("Offline", offline.StatusMessage);
        Assert.Equal(4, offline.Emails.Count(e => e.Subject.Contains(_token)));
        Assert.Equal("newsletters", Mine(offline, "digest").Category);
    }

    [Fact]
    public async Task ReconnectRequired_WhenTheServerRefusesTheSavedCredentials()
    {
        // Connects with good credentials, then changes the saved account's password and closes the
        // session, so the next load must connect again and is refused.
        var account = MailServer.Account("alice");
        var imap = new ImapService(new GoogleOAuthStandIn());
        await imap.ConnectAsync(account);
        account.Password = "no-longer-valid";
        await imap.DisconnectAsync();
        // No sign-in runs in this test, so the database is initialised here before the view model
        // uses it.
        _db.Initialize();

        var inbox = NewInbox(imap);
        string? message = null;
        // The handler keeps the last message raised, and the assertion expects it to ask the user
        // to sign in again.
        inbox.ReconnectRequired += m => message = m;
        await inbox.LoadEmailsCommand.ExecuteAsync(null);
        Assert.Contains("sign in again", message);
    }

    [Fact]
    public async Task Read_BringsBodyAttachmentAndInlineImage_MarksReadAndCaches()
    {
        // The HTML points at the image through its Content-ID. The image and HTML go in a related
        // multipart, with the PDF as a separate attachment in the outer mixed multipart.
        var html = new TextPart("html") { Text = $"<p>Report {_token}</p><img src=\"cid:logo@{_token}\">" };
        var image = new MimePart("image", "png") { Content = new MimeContent(new MemoryStream([137, 80, 78, 71, 1, 2, 3])), ContentId = $"logo@{_token}" };
        var pdf = new MimePart("application", "pdf")
        {
            Content = new MimeContent(new MemoryStream("%PDF-1.4 test"u8.ToArray())),
            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
            FileName = "report.pdf"
        };
        var message = MailServer.Message("carol@example.test", MailServer.Address("alice"), $"Report {_token}", "");
        message.Body = new Multipart("mixed") { new MultipartRelated { html, image }, pdf };
        await MailServer.AppendAsync("alice", message);
        await AppendAsync($"Other {_token}");

        var inbox = await SignInAsync();
        var email = Mine(inbox, "Report");
        // A newer selection cancels the older fetch.
        var older = inbox.SelectEmailCommand.ExecuteAsync(Mine(inbox, "Other"));
        await inbox.SelectEmailCommand.ExecuteAsync(email);
        // The older task is awaited only after the newer one finishes, so the checks below see the
        // state once both are done. The selection must be the newer message, and the loading flag
        // must be off.
        await older;

        Assert.Same(email, inbox.SelectedEmail);
        Assert.False(inbox.IsLoadingEmail);
        Assert.Contains(_token, email.BodyHtml);
        Assert.True(email.IsRead);
        Assert.Equal($"logo@{_token}", Assert.Single(email.InlineResources).ContentId);
        Assert.Equal("report.pdf", Assert.Single(email.Attachments).FileName);

        // The cache keeps the body, the read flag, the inline resource and the attachment. The
        // attachment is written to a local file, whose path is stored with the row.
        var cached = _db.GetEmail(email.Uid, "INBOX")!;
        Assert.Contains(_token, cached.BodyHtml);
        Assert.True(cached.IsRead);
        Assert.True(File.Exists(Assert.Single(cached.Attachments).LocalPath));
        Assert.Single(cached.InlineResources);
    }

    [Fact]
    public async Task Search_MergesServerAndCache_AndAnEmptyQueryBringsTheFolderBack()
    {
        await AppendAsync($"Quarterly {_token}");
        await AppendAsync($"Unrelated {Guid.NewGuid():N}");
        var inbox = await SignInAsync();
        // Only in the local cache, as a message the server no longer reports would be.
        _db.UpsertEmail(new EmailMessage { Uid = 999_999, Folder = "INBOX", Subject = $"Cached {_token}", Date = DateTimeOffset.Now });

        // Searching on the token returns the server's match merged with the row found only in the
        // cache. Ordering the first words keeps the check independent of the merge order.
        inbox.SearchQuery = _token;
        await inbox.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["Cached", "Quarterly"], inbox.Emails.Select(e => e.Subject.Split(' ')[0]).Order());

        // An empty query leaves search and brings the folder's page back. The message without the
        // token is present again, and the row that exists only in the cache is not shown.
        inbox.SearchQuery = "";
        await inbox.SearchCommand.ExecuteAsync(null);
        Assert.Contains(inbox.Emails, e => e.Subject.StartsWith("Unrelated"));
        Assert.DoesNotContain(inbox.Emails, e => e.Subject.StartsWith("Cached"));
    }

    [Fact]
    public async Task Delete_MovesToTrash_ThenDeletesThere()
    {
        await AppendAsync($"Delete {_token}");
        var inbox = await SignInAsync();
        var email = Mine(inbox);

        // Deleting from INBOX removes the message from the list and the cache, and moves it to
        // Trash on the server.
        await inbox.DeleteEmailCommand.ExecuteAsync(email);
        Assert.DoesNotContain(email, inbox.Emails);
        Assert.Null(_db.GetEmail(email.Uid, "INBOX"));
        Assert.Equal(0, await CountOnServerAsync("INBOX", _token));
        Assert.Equal(1, await CountOnServerAsync("Trash", _token));

        // A second delete while viewing Trash removes the message from the server rather than
        // moving it again.
        await inbox.ChangeFolderCommand.ExecuteAsync("Trash");
        await inbox.DeleteEmailCommand.ExecuteAsync(Mine(inbox));
        Assert.Equal(0, await CountOnServerAsync("Trash", _token));
    }

    [Fact]
    public async Task MarkAsSpam_MovesToJunk()
    {
        await AppendAsync($"Spam {_token}");
        var inbox = await SignInAsync();
        var email = Mine(inbox);
        // The spam folder's path is read from the loaded folders, since the check below counts
        // messages under that path on the server.
        var junk = inbox.Folders.Single(f => f.FolderType == MailFolderType.Spam).Path;

        // MoveEmailCommand takes the message and the destination path as one tuple.
        await inbox.MoveEmailCommand.ExecuteAsync((email, junk));
        Assert.DoesNotContain(email, inbox.Emails);
        Assert.Null(_db.GetEmail(email.Uid, "INBOX"));
        Assert.Equal(1, await CountOnServerAsync(junk, _token));
    }

    [Fact]
    public async Task Snooze_HidesTheMessage_UntilTheBackgroundStepWakesIt()
    {
        await AppendAsync($"Snooze {_token}");
        var inbox = await SignInAsync();

        // Snoozes for two seconds. The reload and background step that follow must keep the
        // message hidden while it is not yet due.
        inbox.SnoozeEmailCommand.Execute((Mine(inbox), TimeSpan.FromSeconds(2)));
        await inbox.LoadEmailsCommand.ExecuteAsync(null);
        await inbox.RunBackgroundStepAsync();
        Assert.DoesNotContain(inbox.Emails, e => e.Subject.Contains(_token));

        // 2.5 seconds passes the two-second snooze. The next background step wakes the message,
        // puts it back in the list and clears the due snooze entry.
        await Task.Delay(2500);
        await inbox.RunBackgroundStepAsync();
        Assert.NotNull(Mine(inbox));
        Assert.Empty(_db.GetDueSnoozes());
    }

    [Fact]
    public async Task BackgroundStep_RaisesNewMail_AndSendsDueScheduledMail()
    {
        var inbox = await SignInAsync();
        var arrivals = new List<(int Count, string Folder)>();
        inbox.NewMailArrived += (count, folder) => arrivals.Add((count, folder));
        // With nothing new since sign-in, the first step raises no NewMailArrived event.
        await inbox.RunBackgroundStepAsync();
        Assert.Empty(arrivals);

        await AppendAsync($"New {_token}");
        // The signature is set after the entry is queued and appears in the delivered HTML body,
        // so it is added at send time.
        _settings.Set("signature", $"Alice {_token}");
        _db.AddSendLater(new SendLaterEntry
        {
            To = MailServer.Address("bob"),
            Subject = $"Later {_token}",
            Body = "Sent when due",
            ScheduledTime = DateTimeOffset.Now.AddSeconds(-1)
        });
        await inbox.RunBackgroundStepAsync();

        // One event is expected for the step, for INBOX; its count is checked only as at least
        // one.
        var (count, folder) = Assert.Single(arrivals);
        Assert.True(count >= 1);
        Assert.Equal("INBOX", folder);
        Assert.NotNull(Mine(inbox, "New"));
        Assert.Empty(_db.GetDueSendLaters());
        var delivered = await MailServer.WaitForMessageAsync("bob", $"Later {_token}");
        Assert.NotNull(delivered);
        Assert.Contains($"Alice {_token}", delivered.HtmlBody);
    }

    [Fact]
    public async Task AiCommands_AnswerAboutTheSelectedMessage_AutoSummaryForChosenSenders_WithinTheTrialQuota()
    {
        // Five of the trial's ten calls of the day already used.
        _settings.Set("license", new LicenseInfo
        {
            FreeTrialStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            FreeDailyCounts = { [DateTime.UtcNow.ToString("yyyy-MM-dd")] = 5 }
        });
        // HTML only: the text sent to Claude, and the list's preview line, have neither tags nor
        // character entities.
        var message = MailServer.Message("carol@example.test", MailServer.Address("alice"), $"Plan {_token}", "");
        // The &amp; entity must come out as a plain ampersand in both the summary and the list's
        // snippet.
        message.Body = new TextPart("html") { Text = $"<p>Please send the slides &amp; notes by Friday {_token}</p>" };
        await MailServer.AppendAsync("alice", message);
        var inbox = await SignInAsync();
        // Returns true when the sender is added. With the sender on the list, selecting the
        // message summarises it without a separate command.
        Assert.True(inbox.ToggleAutoSummarySender("carol@example.test"));

        await inbox.SelectEmailCommand.ExecuteAsync(Mine(inbox));
        // The server's reply begins with this prefix and then echoes the request text, so the
        // prefix and the contents show what was sent.
        var expected = $"Stand-in reply to: Subject: Plan {_token}";
        Assert.StartsWith(expected, inbox.AiSummary);
        Assert.Contains($"slides & notes by Friday {_token}", inbox.AiSummary);
        Assert.Equal($"Please send the slides & notes by Friday {_token}", inbox.SelectedEmail!.Snippet);
        Assert.Contains("Summarize this email", Server.LastRequestBody);

        foreach (var (run, instruction) in new (Func<Task>, string)[]
        {
            (() => inbox.GenerateSmartRepliesCommand.ExecuteAsync(null), "reply suggestions"),
            (() => inbox.AnalyzeToneCommand.ExecuteAsync(null), "tone and sentiment"),
            (() => inbox.ExtractActionsCommand.ExecuteAsync(null), "action items"),
            (() => inbox.TranslateCommand.ExecuteAsync("French"), "into French"),
        })
        {
            // Clearing first proves that each command writes a new result, and the request body
            // proves that each sends its own instruction.
            inbox.ClearAiResultCommand.Execute(null);
            Assert.Equal("", inbox.AiSummary);
            await run();
            Assert.StartsWith(expected, inbox.AiSummary);
            Assert.Contains(instruction, Server.LastRequestBody);
        }

        // The eleventh call of the day is refused with the quota's message and sends nothing.
        var requests = Server.RequestCount;
        // The automatic summary and the four commands used five more calls on top of the five
        // already recorded, making ten. This translation is the eleventh, so the refusal appears
        // in both the result and the status, and no request is sent.
        await inbox.TranslateCommand.ExecuteAsync("German");
        Assert.StartsWith("Daily free limit reached", inbox.AiSummary);
        Assert.Equal(inbox.AiSummary, inbox.StatusMessage);
        Assert.Equal(requests, Server.RequestCount);
    }

    [Theory]
    [InlineData("dave@example.test", "Re: the border crossing", "primary")]
    [InlineData("no-reply@bank.test", "Your payment receipt", "transactions")]
    [InlineData("billing@host.test", "March statement", "transactions")]
    [InlineData("notifications@code.test", "New comment", "updates")]
    [InlineData("dave@example.test", "Security alert", "updates")]
    [InlineData("noreply@blog.test", "The weekly digest", "newsletters")]
    public async Task Categories_FollowSenderAndSubject(string from, string subject, string expected)
    {
        // _imap is never connected here, so the load shows only this cached row and assigns its
        // category.
        _db.Initialize();
        _db.UpsertEmail(new EmailMessage { Uid = 1, Folder = "INBOX", FromAddress = from, Subject = subject, Date = DateTimeOffset.Now });
        var inbox = NewInbox(_imap);
        await inbox.LoadEmailsCommand.ExecuteAsync(null);
        Assert.Equal(expected, Assert.Single(inbox.Emails).Category);

        var category = Enum.Parse<EmailCategory>(expected, ignoreCase: true);
        // Switches to a category the row does not belong to (Updates when Primary is expected,
        // Primary otherwise), so the list is empty. Switching back to the expected category shows
        // the row again.
        inbox.ChangeCategoryCommand.Execute(category == EmailCategory.Primary ? EmailCategory.Updates : EmailCategory.Primary);
        Assert.Empty(inbox.Emails);
        inbox.ChangeCategoryCommand.Execute(category);
        Assert.Single(inbox.Emails);
    }

    [Fact]
    public void AutoSummarySenders_ToggleIgnoringCase_AndAreKeptInSettings()
    {
        var inbox = NewInbox(_imap);
        // The first toggle adds the address. A new SettingsService reads the list back, so each
        // change is saved at once, and the stored entry keeps the spelling first used.
        Assert.True(inbox.ToggleAutoSummarySender("Carol@Example.test"));
        Assert.Equal(["Carol@Example.test"], new SettingsService().Get<List<string>>("ai.autoSummarySenders"));
        // The same address in lower case counts as a match, so this toggle removes the entry and
        // returns false.
        Assert.False(inbox.ToggleAutoSummarySender("carol@example.test"));
        Assert.Empty(new SettingsService().Get<List<string>>("ai.autoSummarySenders")!);
    }
}
