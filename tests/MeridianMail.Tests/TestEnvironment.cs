using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MeridianMail.Models;
using MimeKit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeridianMail.Tests;

/// <summary>
/// Each test gets its own LocalApplicationData (XDG_DATA_HOME on Linux), so the database,
/// settings, keys and memory files of one test never reach another.
/// </summary>
public abstract class TestEnvironment : IDisposable
{
    protected string DataHome { get; }

    protected TestEnvironment()
    {
        DataHome = Path.Combine(Path.GetTempPath(), "meridian-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(DataHome, recursive: true); } catch { }
    }
}

/// <summary>The local dovecot and postfix started by tests/mailserver/start.sh.</summary>
public static class MailServer
{
    public const string Host = "localhost";
    public const int ImapPort = 143;
    public const int SmtpPort = 587;

    public static string Address(string user) => $"{user}@example.test";

    public static string Password(string user) => $"{user}-secret";

    /// <summary>An account as the setup page saves it, pointed at the local servers.</summary>
    public static EmailAccount Account(string user) => new()
    {
        Email = Address(user),
        Password = Password(user),
        DisplayName = user,
        ImapHost = Host,
        ImapPort = ImapPort,
        SmtpHost = Host,
        SmtpPort = SmtpPort,
        UseSsl = false
    };

    /// <summary>The setup page filled in for the local servers: address first, then host, port and SSL.</summary>
    public static void Fill(ViewModels.AccountSetupViewModel setup, string user, string password)
    {
        setup.Email = Address(user);
        setup.ImapHost = Host;
        setup.ImapPort = ImapPort;
        setup.SmtpHost = Host;
        setup.SmtpPort = SmtpPort;
        setup.UseSsl = false;
        setup.Password = password;
    }

    public static async Task<ImapClient> ConnectAsync(string user)
    {
        var client = new ImapClient();
        await client.ConnectAsync(Host, ImapPort, MailKit.Security.SecureSocketOptions.None);
        await client.AuthenticateAsync(Address(user), Password(user));
        return client;
    }

    public static async Task<UniqueId?> AppendAsync(string user, MimeMessage message, string folder = "INBOX", MessageFlags flags = MessageFlags.None)
    {
        using var client = await ConnectAsync(user);
        var target = folder == "INBOX" ? client.Inbox : await client.GetFolderAsync(folder);
        var uid = await target.AppendAsync(message, flags);
        await client.DisconnectAsync(true);
        return uid;
    }

    /// <summary>Waits up to 20 seconds for a message in the folder whose subject holds the text.</summary>
    public static async Task<MimeMessage?> WaitForMessageAsync(string user, string subjectPart, string folder = "INBOX")
    {
        for (var i = 0; i < 40; i++)
        {
            using var client = await ConnectAsync(user);
            var target = folder == "INBOX" ? client.Inbox : await client.GetFolderAsync(folder);
            await target.OpenAsync(FolderAccess.ReadOnly);
            var uids = await target.SearchAsync(SearchQuery.SubjectContains(subjectPart));
            if (uids.Count > 0)
                return await target.GetMessageAsync(uids[^1]);
            await client.DisconnectAsync(true);
            await Task.Delay(500);
        }
        return null;
    }

    public static MimeMessage Message(string from, string to, string subject, string body)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Date = DateTimeOffset.Now;
        message.Body = new TextPart("plain") { Text = body };
        return message;
    }
}
