namespace Velvimex.Licensing.Api.Models.Entities;

/// <summary>
/// A named setting; each one uses the value columns it needs.
/// </summary>
public class Settings : BaseEntity
{
    public string Name { get; set; }
    public string StringValue { get; set; }
    public byte[] BytesValue { get; set; }
    public DateTime? DateTimeValue { get; set; }
}
