/*
 * A mailbox folder: its display name and server path, its kind and its message counts; any folder
 * that is not one of the listed special kinds is Other.
 */
namespace MeridianMail.Models;

public enum MailFolderType { Inbox, Sent, Drafts, Trash, Spam, Archive, Starred, Other }

public class MailFolder
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public MailFolderType FolderType { get; set; } = MailFolderType.Other;
    public int TotalCount { get; set; }
    public int UnreadCount { get; set; }
    public bool IsSpecial { get; set; }
}
