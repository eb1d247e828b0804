/*
 * Holds login form input, an optional error message and a loading flag.
 */
namespace Baserow.Net.Blazor.Models;

public class LoginViewModel
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public bool IsLoading { get; set; } = false;
}
