/*
 * Holds one compose form and turns it into either an immediate SMTP send or a stored send-later
 * entry. PrepareReply or PrepareForward fills the fields first and sets _quotedOriginal, which
 * every later body rewrite (AI draft or template) keeps at the end of Body. Recipient fields stay
 * free text and are normalized through EmailAddressParser at each use, and the plain-text body
 * goes through ToHtml before it leaves.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MeridianMail.Helpers;
using MeridianMail.Models;
using MeridianMail.Services.AI;
using MeridianMail.Services.Email;
using MeridianMail.Services.Storage;
using Serilog;

namespace MeridianMail.ViewModels;

/// <summary>
/// One compose page: new mail, reply, reply all and forward; contact suggestions, attachments,
/// send and schedule send; an AI draft from a prompt and the adaptive templates.
/// </summary>
public partial class ComposeViewModel : ObservableObject
{
    /// <summary>
    /// Settings key of the UserDraftProfile; ApplyAdaptiveTemplate creates and stores it from the
    /// saved signature when absent.
    /// </summary>
    private const string DraftProfileKey = "draft.userProfile";

    private readonly ISmtpService _smtp;
    private readonly IDatabaseService _db;
    private readonly ISettingsService _settings;
    private readonly IClaudeAiService _ai;
    /// <summary>
    /// Grows through AddAttachment, including the calls from PrepareForward, and nothing here
    /// removes entries; send and schedule each take a copy as an array.
    /// </summary>
    private readonly List<string> _attachmentPaths = [];
    private string? _inReplyTo;
    private string? _references;
    // The quoted original of a reply or forward; it follows an AI draft and is its context.
    private string _quotedOriginal = "";

    [ObservableProperty] private EmailAccount? _account;
    [ObservableProperty] private string _to = string.Empty;
    [ObservableProperty] private string _cc = string.Empty;
    [ObservableProperty] private string _bcc = string.Empty;
    [ObservableProperty] private string _subject = string.Empty;
    [ObservableProperty] private string _body = string.Empty;
    [ObservableProperty] private bool _showCcBcc;
    [ObservableProperty] private DateTimeOffset? _scheduledTime;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _aiPrompt = string.Empty;
    [ObservableProperty] private string _selectedTemplate = string.Empty;

    public ObservableCollection<Contact> ContactSuggestions { get; } = [];

    public ComposeViewModel(ISmtpService smtp, IDatabaseService db, ISettingsService settings, IClaudeAiService ai)
    {
        _smtp = smtp;
        _db = db;
        _settings = settings;
        _ai = ai;
    }

    public void PrepareReply(EmailMessage email, bool replyAll = false)
    {
        // Adds Re: unless the subject already starts with it, in any case and after optional
        // spaces: "RE: Plan" is kept, and "Fwd: Plan" becomes "Re: Fwd: Plan".
        Subject = Regex.IsMatch(email.Subject, @"^\s*re:", RegexOptions.IgnoreCase) ? email.Subject : $"Re: {email.Subject}";
        // With no display name the sender is the bare address, otherwise "Name <address>"; the
        // same string opens the quote header below.
        var sender = string.IsNullOrWhiteSpace(email.FromName) ? email.FromAddress : $"{email.FromName} <{email.FromAddress}>";
        To = EmailAddressParser.NormalizeMailboxAddressesForCompose(sender);

        if (replyAll)
        {
            // The view prepares the reply before it sets Account, so the own address may come
            // from the saved account.
            var own = OwnAddress();
            // Drops the own address and the original sender, who is already in To. When no own
            // address is found, own is null and only the sender is dropped.
            string Others(string list) => string.Join(", ", EmailAddressParser.ParseMailboxAddresses(list)
                .Where(m => !m.Address.Equals(own, StringComparison.OrdinalIgnoreCase)
                            && !m.Address.Equals(email.FromAddress, StringComparison.OrdinalIgnoreCase))
                .Select(m => m.ToString()));
            To = EmailAddressParser.NormalizeMailboxAddressesForCompose($"{To}, {Others(email.ToAddresses)}");
            Cc = EmailAddressParser.NormalizeMailboxAddressesForCompose(Others(email.CcAddresses));
            ShowCcBcc = Cc.Length > 0;
        }

        _inReplyTo = string.IsNullOrWhiteSpace(email.MessageId) ? null : email.MessageId;
        // Appends the replied message's id to its References chain: "<a>" and "<b>" give "<a>
        // <b>", and both blank give an empty string.
        _references = $"{email.References} {email.MessageId}".Trim();
        // Every line of the original, blank ones included, gets the "> " prefix, so "Hi\n\nBye"
        // becomes "> Hi\n> \n> Bye".
        var quoted = string.Join("\n", OriginalText(email).Split('\n').Select(line => "> " + line));
        _quotedOriginal = $"On {email.Date.ToLocalTime():g}, {sender} wrote:\n{quoted}";
        Body = "\n\n" + _quotedOriginal;
    }

    public void PrepareForward(EmailMessage email)
    {
        Subject = Regex.IsMatch(email.Subject, @"^\s*fwd?:", RegexOptions.IgnoreCase) ? email.Subject : $"Fwd: {email.Subject}";
        _quotedOriginal = "---------- Forwarded message ----------\n"
            + $"From: {email.FromName} <{email.FromAddress}>\n"
            + $"Date: {email.Date.ToLocalTime():g}\n"
            + $"Subject: {email.Subject}\n"
            + $"To: {email.ToAddresses}\n"
            + (string.IsNullOrWhiteSpace(email.CcAddresses) ? "" : $"Cc: {email.CcAddresses}\n")
            + "\n" + OriginalText(email);
        Body = "\n\n" + _quotedOriginal;
        // The original's attachments go along from where the reading pane cached them; its
        // inline images are not attachments, and its text is quoted above.
        foreach (var attachment in email.Attachments.Where(a => File.Exists(a.LocalPath)))
            AddAttachment(attachment.LocalPath);
    }

    [RelayCommand]
    private void SearchContacts(string? query)
    {
        // Synchronous on purpose: the view reads ContactSuggestions right after Execute.
        ContactSuggestions.Clear();
        if (string.IsNullOrWhiteSpace(query))
            return;

        // The query is trimmed before the search; the suggestions are whatever the database
        // returns, at most ten with the interface's default limit.
        foreach (var contact in _db.SearchContacts(query.Trim()))
            ContactSuggestions.Add(contact);
    }

    [RelayCommand]
    private void AddAttachment(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        // The same path added twice is sent twice. The status counts all files: after a second
        // file it reads "Attached b.pdf (2 files)".
        _attachmentPaths.Add(path);
        StatusMessage = $"Attached {Path.GetFileName(path)} ({_attachmentPaths.Count} file{(_attachmentPaths.Count != 1 ? "s" : "")})";
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        if (!HasRecipient())
        {
            StatusMessage = "Add at least one recipient";
            return;
        }
        if (Account is null)
        {
            StatusMessage = "No account is signed in";
            return;
        }

        // SmtpService appends EmailAccount.Signature; the saved signature is its only source.
        Account.Signature = ToHtml(_settings.Get<string>("signature") ?? "");
        StatusMessage = "Sending...";
        try
        {
            // To may go as "" only when Cc or Bcc holds a recipient, because HasRecipient passed
            // above; empty Cc and Bcc go as null.
            await _smtp.SendAsync(Account, Recipients(To) ?? "", Subject, ToHtml(Body), Recipients(Cc), Recipients(Bcc),
                _inReplyTo, _references, [.. _attachmentPaths]);
            StatusMessage = "Message sent";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Sending mail failed");
            StatusMessage = $"Send failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ScheduleSend()
    {
        if (!HasRecipient())
        {
            StatusMessage = "Add at least one recipient";
            return;
        }
        if (ScheduledTime is not { } time)
        {
            StatusMessage = "Choose a send time";
            return;
        }

        // The inbox's background step sends the entry when due, with the saved signature.
        _db.AddSendLater(new SendLaterEntry
        {
            To = Recipients(To) ?? "",
            Cc = Recipients(Cc),
            Bcc = Recipients(Bcc),
            Subject = Subject,
            Body = ToHtml(Body),
            ScheduledTime = time,
            AttachmentPaths = [.. _attachmentPaths]
        });
        StatusMessage = $"Scheduled for {time.ToLocalTime():g}";
    }

    [RelayCommand]
    private async Task AiGenerateDraftAsync()
    {
        if (string.IsNullOrWhiteSpace(AiPrompt))
        {
            StatusMessage = "Add a short draft prompt first";
            return;
        }

        StatusMessage = "Drafting...";
        try
        {
            // Joins only the non-empty parts. With To "a@x", no subject and no quote, the context
            // is just "To: a@x"; when all three are empty, null is passed instead.
            var context = string.Join("\n", new[]
            {
                string.IsNullOrWhiteSpace(To) ? "" : $"To: {To}",
                string.IsNullOrWhiteSpace(Subject) ? "" : $"Subject: {Subject}",
                _quotedOriginal
            }.Where(part => part.Length > 0));
            var draft = await _ai.GenerateDraftAsync(AiPrompt, context.Length > 0 ? context : null);
            // The draft replaces the whole Body, including anything typed, and the quote is
            // appended again after it.
            Body = _quotedOriginal.Length > 0 ? $"{draft}\n\n{_quotedOriginal}" : draft;
            StatusMessage = "Draft ready";
        }
        catch (Exception ex)
        {
            // A refused trial quota arrives here as InvalidOperationException with its message.
            Log.Warning(ex, "AI draft failed");
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void ApplyAdaptiveTemplate()
    {
        // Only these two exact names are handled; any other value, the empty default included,
        // stops here.
        if (SelectedTemplate is not ("Meeting Request" or "Introduction"))
        {
            StatusMessage = "Choose Meeting Request or Introduction";
            return;
        }

        // The profile that SettingsViewModel keeps up to date; created from the saved signature
        // the first time a template needs it.
        var profile = _settings.Get<UserDraftProfile>(DraftProfileKey);
        if (profile is null)
        {
            profile = new UserDraftProfile { Signature = _settings.Get<string>("signature") ?? "", UpdatedAt = DateTimeOffset.UtcNow };
            _settings.Set(DraftProfileKey, profile);
        }

        // The signature is read as a closing block, so its name, title and company adapt the text.
        var me = SignatureProfileExtractor.ExtractContactProfile($"Best regards,\n{profile.Signature}", null, Account?.Email ?? "");
        // Name falls back to the account's display name and then to an empty string, which drops
        // the self-introduction sentence.
        var name = string.IsNullOrWhiteSpace(me.Name) ? Account?.DisplayName ?? "" : me.Name;
        // For example, title "CTO" and company "Acme" give ", CTO at Acme", a company alone gives
        // " from Acme", and neither gives nothing.
        var role = (me.JobTitle, me.Company) switch
        {
            ({ Length: > 0 } title, { Length: > 0 } company) => $", {title} at {company}",
            ({ Length: > 0 } title, _) => $", {title}",
            (_, { Length: > 0 } company) => $" from {company}",
            _ => ""
        };
        var first = EmailAddressParser.ParseMailboxAddresses(To).FirstOrDefault();
        // Greets the first recipient by the first word of the display name, so "Jane Doe <j@x>"
        // gives "Jane"; with no display name it falls back to "there".
        var greeting = string.IsNullOrWhiteSpace(first?.Name) ? "there" : first.Name.Split(' ')[0];
        var topic = AiPrompt.Trim();

        // The template ends with the closing; the signature follows it when the mail is sent.
        var text = SelectedTemplate == "Meeting Request"
            ? $"Hi {greeting},\n\nI'd like to set up a meeting to discuss {topic}. Would you have 30 minutes in the coming days? "
              + "Please let me know a time that suits you, or send an invitation.\n\nBest regards,"
            : $"Hi {greeting},\n\n{(name.Length > 0 ? $"My name is {name}{role}. " : "")}I'm reaching out about {topic}. "
              + "I'd be glad to tell you more and to hear your thoughts.\n\nBest regards,";
        // As with the AI draft, the template replaces the whole Body and keeps the quote at the
        // end.
        Body = _quotedOriginal.Length > 0 ? $"{text}\n\n{_quotedOriginal}" : text;
        if (string.IsNullOrWhiteSpace(Subject))
            Subject = SelectedTemplate == "Meeting Request" ? $"Meeting request: {topic}" : $"Introduction: {(name.Length > 0 ? name : topic)}";
        StatusMessage = $"{SelectedTemplate} template applied";
    }

    private bool HasRecipient() => Recipients(To) is not null || Recipients(Cc) is not null || Recipients(Bcc) is not null;

    /// <summary>
    /// Turns an empty normalized list into null, the value SendAsync and ScheduleSend pass for an
    /// absent Cc or Bcc.
    /// </summary>
    private static string? Recipients(string text)
    {
        var normalized = EmailAddressParser.NormalizeMailboxAddressesForCompose(text);
        return normalized.Length > 0 ? normalized : null;
    }

    /// <summary>The body box holds plain text; SmtpService sends HTML and derives the text part from it.</summary>
    internal static string ToHtml(string text)
        => WebUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>");

    private static string OriginalText(EmailMessage email)
    {
        // Prefers the text part. Otherwise it turns <br>, <br/> and </p> into line breaks and
        // removes every other tag. Entities are decoded only after that, so an escaped "&lt;b&gt;"
        // survives as "<b>" instead of being stripped.
        var text = !string.IsNullOrWhiteSpace(email.BodyText)
            ? email.BodyText
            : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(email.BodyHtml, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", ""));
        // CRLF becomes LF so the quote's Split('\n') leaves no stray \r at line ends.
        return text.Replace("\r\n", "\n").Trim();
    }

    /// <summary>
    /// Returns null when neither Account nor a readable saved account gives an address; reply all
    /// then drops only the sender.
    /// </summary>
    private string? OwnAddress()
    {
        if (Account is not null)
            return Account.Email;
        try
        {
            var json = _settings.Get<string>("account");
            // Only malformed JSON is caught; a blank setting means no saved account.
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<EmailAccount>(json)?.Email;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
