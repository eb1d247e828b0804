/*
 * Pairs a user, which initializers must set, with a token defaulting to empty.
 */
namespace Baserow.Net.Models;

public class BaserowCreatedUser
{
    public required BaserowUser User { get; set; }
    public string Token { get; set; } = string.Empty;
}
