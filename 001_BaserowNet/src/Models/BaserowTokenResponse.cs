namespace Baserow.Net.Models;

/// <summary>
/// Answer of the token and refresh endpoints, read case-insensitively. Expires_in is in seconds.
/// </summary>
public class BaserowTokenResponse
{
    public string? Access_token { get; set; }
    public string? Refresh_token { get; set; }
    public int Expires_in { get; set; }
    public BaserowTokenUser? user { get; set; }
}

public class BaserowTokenUser
{
    public string? First_name { get; set; }
    public string? Username { get; set; }
}
