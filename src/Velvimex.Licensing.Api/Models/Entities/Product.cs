/*
 * A product whose names and descriptions are kept per culture, each text tagged with a culture
 * name.
 */
using System.Globalization;

namespace Velvimex.Licensing.Api.Models.Entities;

public class Product : BaseEntity
{
    public IList<LocalizedString> Names { get; set; } = new List<LocalizedString>();
    public IList<LocalizedString> Descriptions { get; set; } = new List<LocalizedString>();

    /// <summary>
    /// The name in the current UI culture.
    /// </summary>
    public string Name => Names.FirstOrDefault(n => n.LanguageCountryCode == CultureInfo.CurrentUICulture.Name)?.String;
}

public class LocalizedString
{
    /// <summary>
    /// Product.Name compares this exactly with CurrentUICulture.Name, so "de" does not match a
    /// "de-DE" UI culture.
    /// </summary>
    public string LanguageCountryCode { get; set; }
    public string String { get; set; }
}
