/*
 * Declares the storage contracts: a message database holding emails, contacts, snoozes and
 * send-later entries, and a typed key-value settings store that SettingsService implements.
 */
using MeridianMail.Models;

namespace MeridianMail.Services.Storage;

public interface IDatabaseService
{
    void Initialize();
    void ClearMailboxCache();
    /// <summary>
    /// Single emails are addressed throughout by UID together with folder name, never by UID alone.
    /// </summary>
    void UpsertEmail(EmailMessage email);
    void UpdateEmailBody(uint uid, string folder, string bodyHtml, string bodyText);
    void UpdateEmailContent(EmailMessage email);
    void UpdateEmailFlags(uint uid, string folder, bool isRead, bool isStarred);
    void DeleteEmail(uint uid, string folder);
    EmailMessage? GetEmail(uint uid, string folder);
    /// <summary>
    /// Pages through a folder; limit and offset default to the first 50 emails.
    /// </summary>
    List<EmailMessage> GetEmailsByFolder(string folder, int limit = 50, int offset = 0);
    List<EmailMessage> GetThread(string messageId);
    List<EmailMessage> SearchEmails(string query, string? folder = null, int limit = 50);
    List<EmailMessage> GetRecentEmails(int limit = 80);
    int GetEmailCount();
    int GetEmailCount(string folder);
    int GetUnreadCount(string folder);
    void UpsertContact(Contact contact);
    Contact? GetContactByEmail(string email);
    List<Contact> SearchContacts(string query, int limit = 10);
    List<Contact> GetAllContacts();
    void BuildContactsFromEmails();
    void AddSnooze(SnoozeEntry entry);
    List<SnoozeEntry> GetDueSnoozes();
    void RemoveSnooze(uint emailUid, string folder);
    void AddSendLater(SendLaterEntry entry);
    List<SendLaterEntry> GetDueSendLaters();
    /// <summary>
    /// Send-later entries are removed by an int id, unlike snoozes, which are removed by email UID
    /// and folder.
    /// </summary>
    void RemoveSendLater(int id);
}

public interface ISettingsService
{
    T? Get<T>(string key);
    void Set<T>(string key, T value);
    void Remove(string key);
}
