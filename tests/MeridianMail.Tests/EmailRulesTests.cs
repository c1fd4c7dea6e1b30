/*
 * Tests pure rules with no server or storage: detecting the provider from an address domain,
 * ordering host candidates, normalizing app passwords, tidying recipients for compose, and parsing
 * a signature into a contact profile.
 */
using MeridianMail.Helpers;
using MeridianMail.Models;
using MeridianMail.Services.Email;

namespace MeridianMail.Tests;

public class EmailRulesTests
{
    /// <summary>
    /// An unknown domain falls back to imap. and smtp. hosts of the domain itself on 993 and 587
    /// with SSL. The proton.me row maps to loopback ports without SSL.
    /// </summary>
    [Theory]
    [InlineData("me@gmail.com", "Gmail", "imap.gmail.com", 993, "smtp.gmail.com", 587, true)]
    [InlineData("me@Hotmail.com", "Outlook", "outlook.office365.com", 993, "smtp-mail.outlook.com", 587, true)]
    [InlineData("me@yahoo.com", "Yahoo Mail", "imap.mail.yahoo.com", 993, "smtp.mail.yahoo.com", 465, true)]
    [InlineData("me@icloud.com", "iCloud Mail", "imap.mail.me.com", 993, "smtp.mail.me.com", 587, true)]
    [InlineData("me@proton.me", "Proton Mail", "127.0.0.1", 1143, "127.0.0.1", 1025, false)]
    [InlineData("me@acme.example", "acme.example", "imap.acme.example", 993, "smtp.acme.example", 587, true)]
    public void Provider_is_detected_from_the_domain(string email, string name, string imap, int imapPort, string smtp, int smtpPort, bool ssl)
    {
        var detected = EmailAccount.DetectProvider(email);

        Assert.Equal(name, EmailProviderProfile.FromEmail(email).DisplayName);
        Assert.Equal((imap, imapPort, smtp, smtpPort, ssl), (detected.ImapHost, detected.ImapPort, detected.SmtpHost, detected.SmtpPort, detected.UseSsl));
    }

    [Fact]
    public void Host_candidates_put_the_stored_host_first()
    {
        var outlook = EmailProviderProfile.FromEmail("me@outlook.com");
        // A stored host that the provider does not know goes in front of the provider's own hosts.
        Assert.Equal(["mail.relay.test", "outlook.office365.com", "imap-mail.outlook.com"], outlook.GetImapHostCandidates("mail.relay.test"));
        // A stored host the provider already knows appears only once, moved to the front.
        Assert.Equal(["smtp.office365.com", "smtp-mail.outlook.com"], outlook.GetSmtpHostCandidates("SMTP.office365.com".ToLowerInvariant()));

        var custom = EmailProviderProfile.FromEmail("me@acme.example");
        // An empty stored host adds nothing, leaving the imap. and mail. guesses for a custom
        // domain.
        Assert.Equal(["imap.acme.example", "mail.acme.example"], custom.GetImapHostCandidates(""));
        // For a custom domain, a stored SMTP host is the only candidate returned.
        Assert.Equal(["localhost"], custom.GetSmtpHostCandidates("localhost"));
    }

    [Fact]
    public void App_passwords_lose_their_spaces_other_passwords_stay()
    {
        // Spaces are stripped only for the gmail profile. Other secrets keep even their leading
        // and trailing spaces, and null becomes empty.
        Assert.Equal("abcdefghijklmnop", EmailProviderProfile.FromEmail("me@gmail.com").NormalizeSecret("abcd efgh ijkl mnop"));
        Assert.Equal(" pass word ", EmailProviderProfile.FromEmail("me@acme.example").NormalizeSecret(" pass word "));
        Assert.Equal("", EmailProviderProfile.FromEmail("me@gmail.com").NormalizeSecret(null));
    }

    [Fact]
    public void Pasted_recipients_are_tidied_and_deduplicated()
    {
        Assert.Equal("Ann Lee <ann@a.test>, bob@b.test",
            EmailAddressParser.NormalizeMailboxAddressesForCompose("Ann Lee <ann@a.test>; bob@b.test\nBOB@b.test"));
        // Surrounding words are discarded and only the address is kept.
        Assert.Equal("x@y.test", EmailAddressParser.NormalizeMailboxAddressesForCompose("mail x@y.test please"));
        Assert.Equal("", EmailAddressParser.NormalizeMailboxAddressesForCompose("no address here"));
    }

    [Fact]
    public void Signature_gives_name_title_and_company()
    {
        var contact = SignatureProfileExtractor.ExtractContactProfile(
            "Sounds good.\n\n--\nDana Fox\nSenior Engineer at Contoso\n+1 555 010 0199\n\nOn Mon, Jan 5, Bob wrote:\n> Thanks,\n> Bob",
            "", "dana@contoso.test");

        Assert.Equal(("Dana Fox", "Senior Engineer", "Contoso"), (contact.Name, contact.JobTitle, contact.Company));
        Assert.Equal("Dana Fox\nSenior Engineer at Contoso\n+1 555 010 0199", contact.Signature);

        var none = SignatureProfileExtractor.ExtractContactProfile("Just a note with no sign-off", "Eve", "eve@x.test");
        // Without a sign-off, the display name passed in is used and the title and signature stay
        // empty.
        Assert.Equal(("Eve", "", ""), (none.Name, none.JobTitle, none.Signature));
    }
}
