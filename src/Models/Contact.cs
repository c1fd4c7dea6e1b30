/*
 * A person known from mail: name and address, job title and company, signature, and how often and
 * when they were last in contact.
 */
namespace MeridianMail.Models;

public class Contact
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string JobTitle { get; set; } = "";
    public string Company { get; set; } = "";
    public string Signature { get; set; } = "";
    public int Frequency { get; set; }
    public DateTimeOffset LastContacted { get; set; }
}
