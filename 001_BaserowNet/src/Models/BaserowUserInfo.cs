namespace Baserow.Net.Models;

/// <summary>
/// A user as the admin endpoints and the user info endpoint return it. The underscore names map to
/// the snake_case keys with SnakeCaseLower as well as case-insensitive reading.
/// </summary>
public class BaserowUserInfo
{
    public int Id { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? Name { get; set; }
    public string? First_name { get; set; }
    public string? Last_name { get; set; }
    public bool Is_active { get; set; }
    public bool Is_staff { get; set; }
    public DateTime? Date_joined { get; set; }
}
