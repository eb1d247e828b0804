using System.Text.Json;
using Baserow.Net.Blazor.Storage.Interface;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Baserow.Net.Blazor.Storage;

public class TokenStorage : ITokenStorage
{
    private readonly IJSRuntime _jsRuntime;
    private readonly ILogger<TokenStorage> _logger;
    private readonly string _keyPrefix;

    /// <summary>
    /// Every key is this prefix plus the token type, e.g. "baserow_auth_" + "access_token" gives
    /// "baserow_auth_access_token".
    /// </summary>
    public TokenStorage(IJSRuntime jsRuntime, ILogger<TokenStorage> logger, string keyPrefix = "baserow_auth_")
    {
        _jsRuntime = jsRuntime;
        _logger = logger;
        _keyPrefix = keyPrefix;
    }

    /// <summary>
    /// Retrieves a token from localStorage based on the specified token type.
    /// </summary>
    public async Task<string?> GetTokenAsync(string tokenType)
    {
        try
        {
            var key = _keyPrefix + tokenType;
            var encryptedToken = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", key);
            
            // A missing key and an empty stored value both come back as null.
            if (string.IsNullOrEmpty(encryptedToken))
            {
                return null;
            }

            // Simple decryption - in production, use proper encryption/decryption
            return DecryptToken(encryptedToken);
        }
        catch (Exception)
        {
            // Silently handle error
            return null;
        }
    }

    /// <summary>
    /// Stores a token in localStorage under the specified token type.
    /// </summary>
    public async Task SetTokenAsync(string tokenType, string token)
    {
        try
        {
            var key = _keyPrefix + tokenType;
            var encryptedToken = EncryptToken(token);
            
            // The stored value is only Base64 of the UTF-8 bytes, readable by anyone with access
            // to localStorage.
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", key, encryptedToken);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so callers cannot tell whether the write
            // happened.
            _logger.LogError(ex, "Failed to store token of type: {TokenType}", tokenType);
        }
    }

    /// <summary>
    /// Removes a specific token from localStorage by its token type.
    /// </summary>
    public async Task RemoveTokenAsync(string tokenType)
    {
        try
        {
            var key = _keyPrefix + tokenType;
            await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove token of type: {TokenType}", tokenType);
        }
    }

    /// <summary>
    /// Clears all authentication tokens from localStorage.
    /// </summary>
    public async Task ClearAllTokensAsync()
    {
        try
        {
            // Only these five types are removed; other keys under the same prefix, such as the
            // theme, stay.
            await RemoveTokenAsync("access_token");
            await RemoveTokenAsync("refresh_token");
            await RemoveTokenAsync("token_expiry");
            await RemoveTokenAsync("user_display_name");
            await RemoveTokenAsync("dynamic_claims");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear all tokens");
        }
    }

    private string EncryptToken(string token)
    {
        // Simple encryption for demo purposes
        // In production, use proper encryption library
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token));
    }

    private string DecryptToken(string encryptedToken)
    {
        try
        {
            // Simple decryption for demo purposes
            // In production, use proper decryption library
            var bytes = Convert.FromBase64String(encryptedToken);
            // Malformed Base64 yields an empty string rather than null, unlike a missing key.
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }
}
