/*
 * Scheduled mail work: an email identified by its UID and folder (INBOX by default) with a wake-up
 * time, and a message to send at a set time with its recipients, body and attachment file paths.
 */
namespace MeridianMail.Models;

public class SnoozeEntry
{
    public uint EmailUid { get; set; }
    public string Folder { get; set; } = "INBOX";
    public DateTimeOffset WakeUpTime { get; set; }
}

public class SendLaterEntry
{
    public int Id { get; set; }
    public string To { get; set; } = "";
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset ScheduledTime { get; set; }
    public List<string> AttachmentPaths { get; set; } = [];
}
