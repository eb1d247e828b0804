/*
 * Client settings with defaults: relative endpoint paths for token fetch, refresh and user info, a
 * five-minute expiry buffer, three retry attempts and a storage key prefix.
 */
namespace Baserow.Net.Models;

public class BaserowOptions
{
    public string BaseUrl { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = "/api/user/token-auth/";
    public string RefreshEndpoint { get; set; } = "/api/user/token-refresh/";
    public string UserInfoEndpoint { get; set; } = "/api/user/dashboard/";
    public int TokenExpirationBufferMinutes { get; set; } = 5;
    public int MaxRetryAttempts { get; set; } = 3;
    public string StorageKeyPrefix { get; set; } = "baserow_auth_";
}
