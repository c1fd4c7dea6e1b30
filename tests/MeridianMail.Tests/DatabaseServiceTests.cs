/*
 * Tests DatabaseService directly. The cases are upserts that merge fields, folder order by real
 * instant, recovery from a corrupt file, full-text search, contacts learned from signatures, and
 * the due queues for snoozes and scheduled mail. Each test gets a freshly initialized database in
 * its own data folder. The Email helper builds INBOX messages dated uid minutes in the past.
 */
using MeridianMail.Models;
using MeridianMail.Services.Storage;

namespace MeridianMail.Tests;

public class DatabaseServiceTests : TestEnvironment
{
    private readonly DatabaseService _db;

    public DatabaseServiceTests()
    {
        _db = new DatabaseService();
        _db.Initialize();
    }

    private static EmailMessage Email(uint uid, string subject, string body = "", string snippet = "") => new()
    {
        Uid = uid, Folder = "INBOX", MessageId = $"<{uid}@example.test>", Subject = subject,
        FromName = "Carol Jones", FromAddress = "carol@example.test", Date = DateTimeOffset.Now.AddMinutes(-uid),
        BodyText = body, Snippet = snippet
    };

    [Fact]
    public void Upsert_keeps_a_known_snippet_when_the_server_sends_none()
    {
        _db.UpsertEmail(Email(1, "Budget", snippet: "First lines"));
        // The second upsert has an empty snippet: the stored snippet must survive while fields
        // such as the subject are overwritten.
        _db.UpsertEmail(Email(1, "Budget v2"));

        var stored = _db.GetEmail(1, "INBOX")!;
        Assert.Equal("First lines", stored.Snippet);
        Assert.Equal("Budget v2", stored.Subject);
    }

    [Fact]
    public void A_folder_lists_mail_newest_first_whatever_the_senders_time_zones()
    {
        var early = Email(1, "Early");
        early.Date = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.FromHours(2));
        var late = Email(2, "Late");
        // 10:00 at +02:00 is 08:00 UTC, an hour before 09:00 UTC, so "Late" must list first even
        // though its local clock reads earlier.
        late.Date = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);
        _db.UpsertEmail(early);
        _db.UpsertEmail(late);

        Assert.Equal(["Late", "Early"], _db.GetEmailsByFolder("INBOX").Select(e => e.Subject));
    }

    [Fact]
    public void A_corrupt_database_file_is_replaced_by_a_working_one()
    {
        // Another data folder, so that no connection to the file is open or pooled yet.
        var home = Path.Combine(DataHome, "corrupt");
        // Moving XDG_DATA_HOME changes where the new DatabaseService finds its file.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.CreateDirectory(Path.Combine(home, "MeridianMail"));
        // 4096 bytes of "x" are not a valid database, so Initialize has to replace the file.
        File.WriteAllText(Path.Combine(home, "MeridianMail", "meridian.db"), new string('x', 4096));

        using var db = new DatabaseService();
        db.Initialize();
        db.UpsertEmail(Email(1, "After recovery"));
        Assert.Equal("After recovery", db.GetEmail(1, "INBOX")!.Subject);
    }

    [Fact]
    public void Full_text_search_drops_stop_words_and_matches_prefixes()
    {
        _db.UpdateEmailContent(Email(1, "Quarterly budget review", "Numbers attached"));
        _db.UpdateEmailContent(Email(2, "Lunch", "See you at noon"));

        // "the" is dropped and "budg" matches "budget" as a prefix. "the email" matches neither
        // message, and a Sent filter excludes the INBOX hit.
        Assert.Equal([1u], _db.SearchEmails("the budg").Select(e => e.Uid));
        Assert.Empty(_db.SearchEmails("the email"));
        Assert.Empty(_db.SearchEmails("budget", folder: "Sent"));
    }

    [Fact]
    public void Contacts_are_learned_from_a_signature_and_counted()
    {
        // UpdateEmailContent learns a contact from the lines after the sign-off: name, then title,
        // then company.
        _db.UpdateEmailContent(Email(1, "Intro", "Hi,\nnice to meet you.\n\nBest regards,\nCarol Jones\nHead of Sales\nNorthwind Traders\n"));

        // The lookup must ignore the case of the address.
        var contact = _db.GetContactByEmail("CAROL@example.test")!;
        Assert.Equal("Head of Sales", contact.JobTitle);
        Assert.Equal("Northwind Traders", contact.Company);
        Assert.Contains("Northwind Traders", contact.Signature);
        Assert.Single(_db.SearchContacts("carol"));
    }

    [Fact]
    public void Due_snoozes_and_scheduled_mail_are_returned_and_removed()
    {
        _db.AddSnooze(new SnoozeEntry { EmailUid = 7, Folder = "INBOX", WakeUpTime = DateTimeOffset.Now.AddMinutes(-1) });
        _db.AddSnooze(new SnoozeEntry { EmailUid = 8, Folder = "INBOX", WakeUpTime = DateTimeOffset.Now.AddHours(1) });
        _db.AddSendLater(new SendLaterEntry { To = "bob@example.test", Subject = "Due", Body = "x", ScheduledTime = DateTimeOffset.Now.AddMinutes(-1), AttachmentPaths = ["/tmp/a.txt", "/tmp/b.txt"] });
        _db.AddSendLater(new SendLaterEntry { To = "bob@example.test", Subject = "Later", Body = "x", ScheduledTime = DateTimeOffset.Now.AddHours(1) });

        Assert.Equal([7u], _db.GetDueSnoozes().Select(s => s.EmailUid));
        var due = Assert.Single(_db.GetDueSendLaters());
        Assert.Equal("Due", due.Subject);
        // The attachment path list must round-trip in order.
        Assert.Equal(["/tmp/a.txt", "/tmp/b.txt"], due.AttachmentPaths);

        _db.RemoveSnooze(7, "INBOX");
        // Snoozes are removed by uid and folder, scheduled mail by its entry Id.
        _db.RemoveSendLater(due.Id);
        Assert.Empty(_db.GetDueSnoozes());
        Assert.Empty(_db.GetDueSendLaters());
    }

    public override void Dispose()
    {
        _db.Dispose();
        base.Dispose();
    }
}
