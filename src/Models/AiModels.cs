/*
 * Plain data for the AI assistant: chat turns, a saved snapshot of a chat session with the folder
 * and emails in view, and the signature the user wrote for drafts.
 */
namespace MeridianMail.Models;

public class AiChatMessage
{
    /// <summary>"user" or "assistant".</summary>
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
    /// <summary>
    /// Defaults to local time, with its offset, when the message object is created.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
}

public class SessionSnapshot
{
    public string SessionId { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset LastUpdatedAt { get; set; }
    public string Folder { get; set; } = "";
    public string SelectedEmailKey { get; set; } = "";
    public List<string> VisibleEmailKeys { get; set; } = [];
    public List<AiChatMessage> Messages { get; set; } = [];
}

/// <summary>What the user wrote about themselves for drafts, kept under "draft.userProfile".</summary>
public class UserDraftProfile
{
    public string Signature { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
