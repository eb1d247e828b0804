namespace Baserow.Net.Models;

/// <summary>
/// A workspace user or a signed-up user. The e-mail property is lower case as its callers read it;
/// a second property differing only in case would make case-insensitive reading throw.
/// </summary>
public class BaserowUser
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string email { get; set; } = string.Empty;
}
