namespace Baserow.Net.Blazor.Storage.Interface;

/// <summary>
/// Keeps the authentication tokens (and other per-user values such as the theme) by type.
/// </summary>
public interface ITokenStorage
{
    /// <summary>
    /// Retrieves the token of the given type, or null when none is stored.
    /// </summary>
    Task<string?> GetTokenAsync(string tokenType);

    /// <summary>
    /// Stores a token under the given type.
    /// </summary>
    Task SetTokenAsync(string tokenType, string token);

    /// <summary>
    /// Removes the token of the given type.
    /// </summary>
    Task RemoveTokenAsync(string tokenType);

    /// <summary>
    /// Clears all authentication tokens.
    /// </summary>
    Task ClearAllTokensAsync();
}
