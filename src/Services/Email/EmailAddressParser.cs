using System.Text.RegularExpressions;
using MimeKit;

namespace MeridianMail.Services.Email;

/// <summary>Reads recipient lists as people type or paste them: commas, semicolons or new lines between addresses.</summary>
public static partial class EmailAddressParser
{
    public static List<MailboxAddress> ParseMailboxAddresses(string? addresses)
    {
        var result = new List<MailboxAddress>();
        if (string.IsNullOrWhiteSpace(addresses))
            return result;

        var text = Regex.Replace(addresses, @"[;\r\n\t]+", ",");
        IEnumerable<MailboxAddress> parsed = InternetAddressList.TryParse(text, out var list)
            ? list.Mailboxes
            : AddressRegex().Matches(text).Select(match => new MailboxAddress(string.Empty, match.Value));

        foreach (var mailbox in parsed)
        {
            if (!mailbox.Address.Contains('@') || result.Any(m => m.Address.Equals(mailbox.Address, StringComparison.OrdinalIgnoreCase)))
                continue;
            result.Add(mailbox);
        }
        return result;
    }

    /// <summary>"Name &lt;address&gt;" or the bare address, joined by ", "; empty when nothing parses.</summary>
    public static string NormalizeMailboxAddressesForCompose(string? addresses)
        => string.Join(", ", ParseMailboxAddresses(addresses).Select(m =>
            string.IsNullOrWhiteSpace(m.Name) ? m.Address : $"{m.Name} <{m.Address}>"));

    [GeneratedRegex(@"[^\s<>,;""']+@[^\s<>,;""']+\.[^\s<>,;""']+")]
    private static partial Regex AddressRegex();
}
