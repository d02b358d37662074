/*
 * Holds an organization's web and mail addresses and its contact people, each with a title,
 * details and any number of social media accounts. Every list starts empty, so items can be added
 * at once.
 */
using Velvimex.Licensing.Api.Models.Enums;

namespace Velvimex.Licensing.Api.Models.Entities.Owned;

public class Contacts
{
    public string WebSiteUrl { get; set; }
    public string EMail { get; set; }
    public IList<Contact> ContactList { get; set; } = new List<Contact>();
}

public class Contact
{
    public int Id { get; set; }
    public TitleKind Title { get; set; }
    public string Name { get; set; }
    public string EMail { get; set; }
    public string Phone { get; set; }
    public string Position { get; set; }
    public IList<SocialMedia> SocialMedias { get; set; } = new List<SocialMedia>();
}

public class SocialMedia
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Account { get; set; }
}
