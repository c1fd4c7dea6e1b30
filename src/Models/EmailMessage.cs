namespace MeridianMail.Models;

/// <summary>
/// One message of a folder: its envelope from the server, and its body, attachments and inline
/// images once fetched or read from the local cache.
/// </summary>
public class EmailMessage
{
    public uint Uid { get; set; }
    public string MessageId { get; set; } = "";
    public string Subject { get; set; } = "";
    public string FromName { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string ToAddresses { get; set; } = "";
    public string CcAddresses { get; set; } = "";
    public string BccAddresses { get; set; } = "";
    public DateTimeOffset Date { get; set; }
    public string BodyHtml { get; set; } = "";
    public string BodyText { get; set; } = "";
    public string Snippet { get; set; } = "";
    public string Folder { get; set; } = "INBOX";
    public bool IsRead { get; set; }
    public bool IsStarred { get; set; }
    public bool HasAttachments { get; set; }
    /// <summary>primary, updates, transactions or newsletters.</summary>
    public string Category { get; set; } = "primary";
    public string? InReplyTo { get; set; }
    public string? References { get; set; }
    public string? ThreadId { get; set; }
    public List<EmailAttachment> Attachments { get; set; } = [];
    public List<EmailAttachment> InlineResources { get; set; } = [];

    public string DisplaySender => string.IsNullOrWhiteSpace(FromName) ? FromAddress : FromName;

    /// <summary>Time alone for today's mail, else the date.</summary>
    public string DetailDate
    {
        get
        {
            var local = Date.ToLocalTime();
            return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("MMM d, yyyy HH:mm");
        }
    }

    public string PreviewText => !string.IsNullOrWhiteSpace(Snippet) ? Snippet : BodyText.Length > 160 ? BodyText[..160] : BodyText;
}
