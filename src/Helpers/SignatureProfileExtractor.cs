/*
 * Builds a Contact from a message body and its From header by reading the signature block. The
 * block is the trimmed, non-empty lines between a "--" separator or a closing such as "Best
 * regards," and the start of the quoted reply, capped at six lines. The whole block becomes the
 * contact's Signature. A first line shaped like a capitalised name replaces a missing display
 * name. Of the other lines, contact details are skipped, the first line containing a title word
 * becomes JobTitle, and the next plain line becomes Company. A body with no separator or closing
 * yields only the name and address.
 */
using System.Text.RegularExpressions;
using MeridianMail.Models;

namespace MeridianMail.Helpers;

/// <summary>
/// Learns who a sender is from the signature at the end of a message: name, job title, company
/// and the signature block itself.
/// </summary>
public static partial class SignatureProfileExtractor
{
    /// <summary>
    /// Lines after the sixth non-empty one in the block are ignored.
    /// </summary>
    private const int MaxSignatureLines = 6;

    /// <summary>
    /// IsTitle matches these as whole lowercase words, so "Team Lead" counts but "Leader" does not;
    /// "head of" must appear with its space.
    /// </summary>
    private static readonly string[] TitleWords =
    [
        "manager", "director", "engineer", "developer", "designer", "officer", "president", "founder",
        "head of", "lead", "consultant", "analyst", "specialist", "coordinator", "assistant", "architect",
        "administrator", "executive", "partner", "owner", "ceo", "cto", "cfo", "coo", "vp", "intern", "professor"
    ];

    public static Contact ExtractContactProfile(string body, string? fromName, string fromAddress)
    {
        var contact = new Contact { Name = fromName?.Trim() ?? "", Email = fromAddress.Trim() };
        var block = FindSignatureBlock(body);
        // With no signature found, JobTitle, Company and Signature keep their empty defaults.
        if (block.Count == 0)
            return contact;

        contact.Signature = string.Join("\n", block);

        var rest = block;
        // For example, in the block ["Jane Doe", "Product Manager", "Acme Corp", "+1 555 123
        // 4567"], "Jane Doe" is a name with no title word, so it is dropped from the lines scanned
        // below. It replaces contact.Name only when the From name is empty or is just the address.
        if (LooksLikeName(block[0]))
        {
            if (string.IsNullOrWhiteSpace(contact.Name) || contact.Name.Equals(fromAddress, StringComparison.OrdinalIgnoreCase))
                contact.Name = block[0];
            rest = block.Skip(1).ToList();
        }

        // Tracing the example: "Product Manager" holds "manager" and has no separator, so it
        // becomes JobTitle. "Acme Corp" then becomes Company, and the phone line is filtered out.
        foreach (var line in rest.Where(l => !IsContactDetail(l)))
        {
            // Only the first title line is parsed as a title. A later title line goes to the
            // company branch and can become Company if none is set yet.
            if (string.IsNullOrEmpty(contact.JobTitle) && IsTitle(line))
            {
                // "Title at Company", "Title, Company" and "Title | Company" carry both.
                var split = TitleCompanyRegex().Match(line);
                // The title half is checked again, so "Acme, Lead Engineer" (title half "Acme") is
                // not split and the whole line becomes JobTitle.
                if (split.Success && IsTitle(split.Groups["title"].Value))
                {
                    contact.JobTitle = split.Groups["title"].Value.Trim();
                    contact.Company = split.Groups["company"].Value.Trim();
                }
                else
                {
                    contact.JobTitle = line;
                }
            }
            else if (string.IsNullOrEmpty(contact.Company) && !string.IsNullOrEmpty(contact.JobTitle))
            {
                contact.Company = line;
            }
        }

        return contact;
    }

    /// <summary>
    /// The lines after a "-- " separator, or after a closing such as "Best regards,", up to the
    /// quoted reply; empty when the body has neither.
    /// </summary>
    private static List<string> FindSignatureBlock(string body)
    {
        // CRLF is reduced to LF first, so no line keeps a trailing carriage return.
        var lines = body.Replace("\r\n", "\n").Split('\n');
        // Searched from the top, so the first quoted line or "On … wrote:" header ends the block;
        // with neither, the block runs to the end of the body.
        var end = Array.FindIndex(lines, l => l.TrimStart().StartsWith('>') || QuoteHeaderRegex().IsMatch(l));
        if (end < 0) end = lines.Length;

        var start = -1;
        // Scans upward from the end, so the last separator or closing before the quote wins;
        // "Thanks," in the text followed by a later "Best regards," starts the block after "Best
        // regards,".
        for (var i = end - 1; i >= 0 && start < 0; i--)
        {
            var line = lines[i].Trim();
            // The separator is compared after TrimEnd only, so "-- " matches but an indented "--"
            // does not. A closing must fill the whole trimmed line and may end with one ",", "."
            // or "!".
            if (lines[i].TrimEnd() == "--" || ClosingRegex().IsMatch(line))
                start = i + 1;
        }
        // No separator or closing gives an empty block; a closing on the last line before the
        // quote also gives an empty range.
        if (start < 0)
            return [];

        return lines[start..end]
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Take(MaxSignatureLines)
            .ToList();
    }

    /// <summary>
    /// A name is one to four words, each starting with a capital and made of letters, apostrophes,
    /// hyphens or dots, as in "Mary-Jane O'Neil"; a title word rules the line out.
    /// </summary>
    private static bool LooksLikeName(string line)
        => NameRegex().IsMatch(line) && !IsTitle(line);

    private static bool IsTitle(string line)
    {
        var lower = line.ToLowerInvariant();
        // ToLowerInvariant plus word boundaries makes each check case-insensitive; a fresh regex
        // runs for every word on every call.
        return TitleWords.Any(word => Regex.IsMatch(lower, $@"\b{Regex.Escape(word)}\b"));
    }

    private static bool IsContactDetail(string line)
        => line.Contains('@') || line.Contains("http", StringComparison.OrdinalIgnoreCase) || line.Contains("www.", StringComparison.OrdinalIgnoreCase)
           || PhoneRegex().IsMatch(line);

    [GeneratedRegex(@"^(best( regards)?|kind regards|warm regards|regards|cheers|thanks|thank you|many thanks|sincerely|yours( truly| sincerely)?|all the best|best wishes)[,.!]?$", RegexOptions.IgnoreCase)]
    private static partial Regex ClosingRegex();

    [GeneratedRegex(@"^On .+ wrote:\s*$")]
    private static partial Regex QuoteHeaderRegex();

    [GeneratedRegex(@"^\p{Lu}[\p{L}'\-.]*( \p{Lu}[\p{L}'\-.]*){0,3}$")]
    private static partial Regex NameRegex();

    /// <summary>
    /// The separator is " at " (any case) or one of , | @ · – - followed by whitespace; the lazy
    /// title group takes the shortest prefix before it.
    /// </summary>
    [GeneratedRegex(@"^(?<title>.+?)(\s+at\s+|\s*[,|@·–-]\s+)(?<company>.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex TitleCompanyRegex();

    [GeneratedRegex(@"(\+?\d[\d\s().-]{6,}\d)")]
    private static partial Regex PhoneRegex();
}
