/*
 * Drives ComposeViewModel through sending, replying, forwarding, scheduling, contact suggestions,
 * adaptive templates and AI drafts. Results are checked in the recipient's mailbox on the local
 * server, in the database and in settings. All tests share one SettingsService and one initialized
 * DatabaseService built in the constructor. NewViewModel wires both into a fresh SMTP service and
 * AI service, so whatever a test puts in settings (signature, account, license, draft profile)
 * reaches the view model. A random token in subjects and prompts lets each test pick out its own
 * delivery among earlier ones.
 */
using System.Text.Json;
using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.Auth;
using MeridianMail.Services.Email;
using MeridianMail.Services.License;
using MeridianMail.Services.Storage;
using MeridianMail.ViewModels;

namespace MeridianMail.Tests;

/// <summary>Jobs 11 and 12: compose, reply, forward, send, schedule, suggestions, AI draft, templates.</summary>
public class ComposeViewModelTests : AiTestEnvironment
{
    private readonly SettingsService _settings;
    private readonly DatabaseService _db;
    /// <summary>
    /// Random per test instance, so WaitForMessageAsync can find this run's message.
    /// </summary>
    private readonly string _token = Guid.NewGuid().ToString("N");

    // Built here, not in field initializers, which would run before the base class points
    // LocalApplicationData at this test's folder.
    public ComposeViewModelTests()
    {
        _settings = new SettingsService();
        _db = new DatabaseService();
        _db.Initialize();
    }

    public override void Dispose()
    {
        _db.Dispose();
        base.Dispose();
    }

    private ComposeViewModel NewViewModel(bool signedIn = true)
        => new(new SmtpService(new GoogleOAuthStandIn()), _db, _settings, new ClaudeAiService(new LicenseService(_settings)))
        {
            Account = signedIn ? MailServer.Account("alice") : null
        };

    [Fact]
    public async Task Send_DeliversBodyAttachmentAndSavedSignatureToBob()
    {
        // Two-line signature; in the HTML body its line break must appear as <br>.
        _settings.Set("signature", "Alice Example\nEngineer at Example Corp");
        var file = Path.Combine(DataHome, "notes.txt");
        await File.WriteAllTextAsync(file, "attached notes");
        var vm = NewViewModel();
        vm.To = MailServer.Address("bob");
        vm.Subject = $"Hello {_token}";
        vm.Body = "First line\nSecond <line>";
        // The command takes the file path as its parameter.
        vm.AddAttachmentCommand.Execute(file);

        await vm.SendCommand.ExecuteAsync(null);

        Assert.Equal("Message sent", vm.StatusMessage);
        var received = await MailServer.WaitForMessageAsync("bob", _token);
        Assert.NotNull(received);
        Assert.Equal("notes.txt", Assert.Single(received.Attachments).ContentDisposition?.FileName);
        // The plain-text body must keep the angle brackets as typed.
        Assert.Contains("Second <line>", received.TextBody);
        Assert.Contains("Alice Example<br>Engineer at Example Corp", received.HtmlBody);
    }

    [Fact]
    public async Task Reply_CarriesReSubjectAndThreadHeaders_ReplyAllDropsOwnAddress_ForwardQuotesAndCarriesAttachments()
    {
        // The source carries a reference chain, the own address in a different case in Cc, one
        // attachment and one inline image, so the reply-all and forward rules each have something
        // to act on.
        var source = new EmailMessage
        {
            MessageId = $"orig-{_token}@example.test",
            References = $"root-{_token}@example.test",
            Subject = $"Plans {_token}",
            FromName = "Bob",
            FromAddress = MailServer.Address("bob"),
            ToAddresses = "alice@example.test, Carol <carol@example.test>",
            CcAddresses = "Alice <ALICE@example.test>, dave@example.test",
            Date = DateTimeOffset.Now,
            BodyText = "Shall we meet?\nThursday works.",
            Attachments = [new() { FileName = "agenda.txt", ContentType = "text/plain", Data = "1. Budget"u8.ToArray() }],
            InlineResources = [new() { FileName = "logo.png", ContentType = "image/png", ContentId = "logo", Data = [137, 80, 78, 71] }]
        };
        // Opened in the reading pane: the cache keeps its parts at each LocalPath.
        _db.UpdateEmailContent(source);
        var reply = NewViewModel();
        reply.PrepareReply(source);
        // A reply adds "Re: ", addresses the sender as "name <address>" and quotes each body line
        // with "> ".
        Assert.Equal($"Re: Plans {_token}", reply.Subject);
        Assert.Equal("Bob <bob@example.test>", reply.To);
        Assert.Contains("> Shall we meet?\n> Thursday works.", reply.Body);

        await reply.SendCommand.ExecuteAsync(null);
        var received = await MailServer.WaitForMessageAsync("bob", _token);
        Assert.NotNull(received);
        Assert.Equal($"Re: Plans {_token}", received.Subject);
        Assert.Equal(source.MessageId, received.InReplyTo);
        // References must be the original chain followed by the ID of the message being replied
        // to.
        Assert.Equal(new[] { $"root-{_token}@example.test", source.MessageId }, received.References);

        // The view prepares the reply before it sets Account: the saved account names the own address.
        _settings.Set("account", JsonSerializer.Serialize(MailServer.Account("alice")));
        var replyAll = NewViewModel(signedIn: false);
        replyAll.PrepareReply(new EmailMessage
        {
            Subject = "RE: Plans", FromAddress = source.FromAddress, ToAddresses = source.ToAddresses,
            CcAddresses = source.CcAddresses, BodyText = source.BodyText
        }, replyAll: true);
        // The subject already starts with "RE:", so no second prefix may be added.
        Assert.Equal("RE: Plans", replyAll.Subject);
        // The own address is dropped even though its case differs, the sender joins the remaining
        // To addresses, and only the other Cc address is kept.
        Assert.Equal("bob@example.test, Carol <carol@example.test>", replyAll.To);
        Assert.Equal("dave@example.test", replyAll.Cc);
        Assert.True(replyAll.ShowCcBcc);

        var forward = NewViewModel();
        forward.PrepareForward(source);
        Assert.Equal($"Fwd: Plans {_token}", forward.Subject);
        // A forward starts with no recipients.
        Assert.Equal("", forward.To);
        Assert.Contains("From: Bob <bob@example.test>", forward.Body);
        Assert.Contains("Shall we meet?\nThursday works.", forward.Body);
        forward.To = MailServer.Address("bob");
        await forward.SendCommand.ExecuteAsync(null);
        var forwarded = await MailServer.WaitForMessageAsync("bob", $"Fwd: Plans {_token}");
        Assert.NotNull(forwarded);
        // The attachment must arrive as a single text part with its original name and content,
        // taken from the parts that UpdateEmailContent cached.
        var attachment = Assert.IsType<MimeKit.TextPart>(Assert.Single(forwarded.Attachments));
        Assert.Equal(("agenda.txt", "1. Budget"), (attachment.FileName, attachment.Text));
    }

    [Fact]
    public async Task ScheduleSend_StoresEntryThatBecomesDue()
    {
        var vm = NewViewModel();
        // The trailing "; " must be gone from the stored entry.
        vm.To = "Bob <bob@example.test>; ";
        vm.Cc = "carol@example.test";
        vm.Subject = $"Later {_token}";
        vm.Body = "See you";
        vm.AddAttachmentCommand.Execute("/tmp/report.pdf");
        // Without a ScheduledTime, the command only asks for a time and stores nothing.
        vm.ScheduleSendCommand.Execute(null);
        Assert.Equal("Choose a send time", vm.StatusMessage);

        vm.ScheduledTime = DateTimeOffset.Now.AddSeconds(1);
        vm.ScheduleSendCommand.Execute(null);
        Assert.StartsWith("Scheduled for", vm.StatusMessage);
        // One second ahead is not yet due.
        Assert.Empty(_db.GetDueSendLaters());

        // Waiting 1.5 s passes the 1 s send time, so the entry becomes due.
        await Task.Delay(1500);
        var entry = Assert.Single(_db.GetDueSendLaters());
        Assert.Equal("Bob <bob@example.test>", entry.To);
        Assert.Equal("carol@example.test", entry.Cc);
        Assert.Equal($"Later {_token}", entry.Subject);
        Assert.Equal("See you", entry.Body);
        Assert.Equal(new[] { "/tmp/report.pdf" }, entry.AttachmentPaths);
    }

    [Fact]
    public void ContactSuggestions_ComeFromLearnedContacts_EmptyQueryClears()
    {
        _db.UpsertContact(new Contact { Name = "Dana Lee", Email = "dana@example.test", LastContacted = DateTimeOffset.Now });
        _db.UpsertContact(new Contact { Name = "Erin Moss", Email = "erin@example.test", LastContacted = DateTimeOffset.Now });
        var vm = NewViewModel();

        // "dan" must match only one of the two learned contacts, and a whitespace-only query must
        // clear the list.
        vm.SearchContactsCommand.Execute("dan");
        Assert.Equal("dana@example.test", Assert.Single(vm.ContactSuggestions).Email);

        vm.SearchContactsCommand.Execute(" ");
        Assert.Empty(vm.ContactSuggestions);
    }

    [Fact]
    public async Task NoRecipient_SendsAndStoresNothing()
    {
        var vm = NewViewModel();
        // A send attempt would fail against this port and say so.
        vm.Account!.SmtpPort = 1;
        // Only separators and a word without @, so no recipient can be parsed.
        vm.To = " ; not-an-address ";
        vm.Subject = $"Nobody {_token}";
        // The send time is in the past, so time alone would not block scheduling; the refusal has
        // to come from the missing recipient.
        vm.ScheduledTime = DateTimeOffset.Now.AddMinutes(-1);

        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal("Add at least one recipient", vm.StatusMessage);

        vm.ScheduleSendCommand.Execute(null);
        Assert.Equal("Add at least one recipient", vm.StatusMessage);
        // The refused schedule must leave the queue empty.
        Assert.Empty(_db.GetDueSendLaters());
    }

    [Fact]
    public void Template_AdaptsToTheKeptDraftProfile()
    {
        _settings.Set("signature", "Alice Example\nProduct Manager at Example Corp");
        var vm = NewViewModel();
        vm.To = "Bob Builder <bob@example.test>";
        vm.AiPrompt = "the new API";
        vm.SelectedTemplate = "Introduction";
        vm.ApplyAdaptiveTemplateCommand.Execute(null);

        // The greeting uses the first name from the recipient's display name. The signature's
        // first line becomes the name and its second line the role, and the prompt becomes the
        // topic.
        Assert.StartsWith("Hi Bob,\n\nMy name is Alice Example, Product Manager at Example Corp. I'm reaching out about the new API.", vm.Body);
        Assert.Equal("Introduction: Alice Example", vm.Subject);
        // Applying the template saves the signature as the draft profile under draft.userProfile.
        Assert.Equal("Alice Example\nProduct Manager at Example Corp", _settings.Get<UserDraftProfile>("draft.userProfile")?.Signature);

        // The kept profile (which SettingsViewModel updates) wins over the raw setting.
        _settings.Set("draft.userProfile", new UserDraftProfile { Signature = "Zoe Park\nDirector" });
        vm.ApplyAdaptiveTemplateCommand.Execute(null);
        Assert.Contains("My name is Zoe Park, Director.", vm.Body);

        vm.SelectedTemplate = "Meeting Request";
        vm.ApplyAdaptiveTemplateCommand.Execute(null);
        Assert.StartsWith("Hi Bob,\n\nI'd like to set up a meeting to discuss the new API.", vm.Body);

        vm.SelectedTemplate = "Poem";
        vm.ApplyAdaptiveTemplateCommand.Execute(null);
        // Any template other than the two supported ones leaves a hint and no new body.
        Assert.Equal("Choose Meeting Request or Introduction", vm.StatusMessage);
    }

    [Fact]
    public async Task AiDraft_FillsBodyFromTheReply_RefusedQuotaIsShown()
    {
        var vm = NewViewModel();
        vm.PrepareReply(new EmailMessage { Subject = "Lunch", FromAddress = "bob@example.test", BodyText = "Lunch on Friday?" });
        vm.AiPrompt = $"accept politely {_token}";
        // After PrepareReply, the quoted original must be sent to the AI service and kept below
        // the generated text.
        await vm.AiGenerateDraftCommand.ExecuteAsync(null);

        // The generated text comes first, then a blank line, then the "On ..." quote header that
        // PrepareReply wrote.
        Assert.StartsWith($"Stand-in reply to: accept politely {_token}\n\nOn ", vm.Body);
        Assert.EndsWith("> Lunch on Friday?", vm.Body);
        Assert.Contains("Lunch on Friday?", Server.LastRequestBody);
        Assert.Equal(1, Server.RequestCount);

        // A trial that started six days ago must be reported as ended.
        _settings.Set("license", new LicenseInfo { FreeTrialStart = DateTimeOffset.UtcNow.AddDays(-6).ToUnixTimeMilliseconds() });
        var refused = NewViewModel();
        refused.AiPrompt = "anything";
        await refused.AiGenerateDraftCommand.ExecuteAsync(null);
        Assert.Contains("free trial has ended", refused.StatusMessage);
        Assert.Equal("", refused.Body);
        // The count is still 1, because the refused draft never reached the server.
        Assert.Equal(1, Server.RequestCount);
    }
}
