/*
 * Keeps the Blazor authentication state in step with Baserow tokens held in TokenStorage.
 * LoginAsync posts credentials, stores the access token, an optional refresh token and a computed
 * expiry, and sets the shared HttpClient's default Authorization header. It then requires access
 * to the configured workspace and builds a claims principal from the user-info endpoint.
 * GetAuthenticationStateAsync and a one-minute timer both refresh a token that is near expiry, and
 * RefreshTokenAsync runs these one at a time under a semaphore. A failed refresh or a missing
 * workspace access ends in LogoutAsync, and the cached _currentUser is what these paths return or
 * announce.
 */
using Baserow.Net.Blazor.Storage;
using Baserow.Net.Models;
using Baserow.Net.Utils;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;

namespace RenleLio.Client.Authentication;

public class BaserowAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly TokenStorage _tokenStorage;
    private readonly BaserowOptions _options;
    private readonly IConfiguration _configuration;
    private readonly ILogger<BaserowAuthenticationStateProvider> _logger;
    /// <summary>
    /// Fires CheckTokenExpiration on a thread-pool thread, independent of UI calls, until Dispose
    /// runs.
    /// </summary>
    private readonly Timer _tokenRefreshTimer;
    /// <summary>
    /// A single slot, so at most one refresh request is in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);
    /// <summary>
    /// Starts as an identity with no authentication type, which ClaimsIdentity reports as not
    /// authenticated. It stays anonymous until a login or a state check replaces it.
    /// </summary>
    private ClaimsPrincipal _currentUser = new(new ClaimsIdentity());

    public BaserowAuthenticationStateProvider(
        HttpClient httpClient,
        TokenStorage tokenStorage,
        IOptions<BaserowOptions> options,
        IConfiguration configuration,
        ILogger<BaserowAuthenticationStateProvider> logger)
    {
        _httpClient = httpClient;
        _tokenStorage = tokenStorage;
        _options = options.Value;
        _configuration = configuration;
        _logger = logger;

        // Start token refresh timer (check every minute)
        _tokenRefreshTimer = new Timer(CheckTokenExpiration,
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Returns the cached principal unchanged when no access token is stored. Otherwise it
    /// refreshes an expired token, re-applies the token as the default header, re-checks workspace
    /// access and rebuilds the principal. A query that reaches the end makes three HTTP requests,
    /// or four with a refresh.
    /// </summary>
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var token = await _tokenStorage.GetTokenAsync("access_token");

        if (string.IsNullOrEmpty(token))
        {
            return new AuthenticationState(_currentUser);
        }

        // Check if token is expired
        if (await IsTokenExpiredAsync())
        {
            // A failed refresh clears every stored token and notifies listeners before the
            // anonymous state is returned.
            if (!await RefreshTokenAsync())
            {
                await LogoutAsync();
                return new AuthenticationState(_currentUser);
            }
            // Re-read so that the header and checks below use the newly stored token instead of
            // the expired one.
            token = await _tokenStorage.GetTokenAsync("access_token");
        }

        if (!string.IsNullOrEmpty(token))
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Token", token);

            // First check if user has access to configured workspace. Without it the check logs
            // the user out and throws, and the caller gets the anonymous state.
            bool hasAdminAccess;
            try
            {
                hasAdminAccess = await CheckWorkspaceExistsAndIsAdminAsync(token);
            }
            catch (UnauthorizedAccessException)
            {
                return new AuthenticationState(_currentUser);
            }

            // If the user-info call fails, GetUserFromTokenAsync yields an anonymous principal,
            // which then replaces the cached one.
            _currentUser = await GetUserFromTokenAsync(token, hasAdminAccess);
        }

        return new AuthenticationState(_currentUser);
    }

    // Combine both workspace existence check and admin check
    private async Task<bool> CheckWorkspaceExistsAndIsAdminAsync(string token)
    {
        // GetValue<int> gives 0 when the key is missing, and that 0 is then looked up like any
        // other workspace id.
        int workspaceId = _configuration.GetValue<int>("Baserow:WorkspaceId");

        if (!await ValidateWorkspaceAccessAsync(token, workspaceId))
        {
            _logger.LogWarning("User does not have access to configured workspace {WorkspaceId}", workspaceId);
            // Logout runs before the throw, so tokens and header are already cleared when a caller
            // catches the exception.
            await LogoutAsync();
            throw new UnauthorizedAccessException("Der konfigurierte Arbeitsbereich steht für den angemeldeten Nutzer nicht zur Verfügung.");
        }

        return await CheckWorkspaceAdminPermissionAsync(token, workspaceId);
    }

    /// <summary>
    /// Returns true only after the tokens are stored, workspace access is confirmed and the
    /// principal is built and announced. A non-success status, a response without an access token
    /// or any other exception yields false. A workspace denial instead propagates, after its logout
    /// has cleared the tokens that were just stored.
    /// </summary>
    public async Task<bool> LoginAsync(string email, string password)
    {
        try
        {
            var loginData = new { email, password };
            var json = JsonSerializer.Serialize(loginData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(_options.BaseUrl + _options.TokenEndpoint, content);

            if (response.IsSuccessStatusCode)
            {
                var responseJson = await response.Content.ReadAsStringAsync();

                var tokenResponse = JsonSerializer.Deserialize<BaserowTokenResponse>(responseJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (tokenResponse?.Access_token != null)
                {
                    await _tokenStorage.SetTokenAsync("access_token", tokenResponse.Access_token);
                    // If the response has no new refresh token, any refresh token stored earlier
                    // is kept.
                    if (!string.IsNullOrEmpty(tokenResponse.Refresh_token))
                    {
                        await _tokenStorage.SetTokenAsync("refresh_token", tokenResponse.Refresh_token);
                    }
                    // Expires_in is in seconds. A value of 3600 at 09:00:00 UTC stores 10:00:00
                    // UTC in round-trip "O" format, which IsTokenExpiredAsync parses back exactly.
                    DateTime tokenExpiryDateTime = DateTime.UtcNow.AddSeconds(tokenResponse.Expires_in);
                    await _tokenStorage.SetTokenAsync("token_expiry", tokenExpiryDateTime.ToString("O"));

                    // This is the default header for later requests through this client. The
                    // workspace and user-info calls below set their own JWT header on each request
                    // instead.
                    _httpClient.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Token", tokenResponse.Access_token);

                    bool isWorkspaceAdmin = await CheckWorkspaceExistsAndIsAdminAsync(tokenResponse.Access_token);

                    ClaimsPrincipal user = await GetUserFromTokenAsync(tokenResponse.Access_token, isWorkspaceAdmin);
                    _currentUser = user;

                    NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(_currentUser)));

                    _logger.LogInformation("User {Email} logged in successfully with workspace access (Admin: {IsAdmin})",
                        email, isWorkspaceAdmin);
                    return true;
                }
            }
            else
            {
                _logger.LogWarning("Login failed for user {Email}. Status: {StatusCode}", email, response.StatusCode);
            }
        }
        catch (UnauthorizedAccessException)
        {
            throw; // Re-throw workspace access denials
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during login for user {Email}", email);
        }

        return false;
    }

    /// <summary>
    /// Also reached from the timer and from workspace denials, so it can run when no one is logged
    /// in. In that case it announces the anonymous state again.
    /// </summary>
    public async Task LogoutAsync()
    {
        await _tokenStorage.ClearAllTokensAsync();
        _httpClient.DefaultRequestHeaders.Authorization = null;
        _currentUser = new ClaimsPrincipal(new ClaimsIdentity());

        NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(_currentUser)));

        _logger.LogInformation("User logged out");
    }

    /// <summary>
    /// Waits up to 30 seconds for the semaphore and returns false on timeout, which the callers in
    /// this class treat as a failed refresh and answer with a logout. A caller that waited runs its
    /// own refresh afterwards, using whatever refresh token is stored by then. A successful refresh
    /// neither rebuilds the principal nor notifies listeners.
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        if (!await _refreshSemaphore.WaitAsync(TimeSpan.FromSeconds(30)))
        {
            _logger.LogWarning("Token refresh timeout");
            return false;
        }

        // The try begins only after a successful wait, so the finally never releases a slot that
        // this call did not take.
        try
        {
            var refreshToken = await _tokenStorage.GetTokenAsync("refresh_token");
            if (string.IsNullOrEmpty(refreshToken))
            {
                _logger.LogWarning("No refresh token available");
                return false;
            }

            var refreshData = new { refresh_token = refreshToken };
            var json = JsonSerializer.Serialize(refreshData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(_options.BaseUrl + _options.RefreshEndpoint, content);

            if (response.IsSuccessStatusCode)
            {
                var responseJson = await response.Content.ReadAsStringAsync();

                var tokenResponse = JsonSerializer.Deserialize<BaserowTokenResponse>(responseJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (tokenResponse?.Access_token != null)
                {
                    await _tokenStorage.SetTokenAsync("access_token", tokenResponse.Access_token);
                    if (!string.IsNullOrEmpty(tokenResponse.Refresh_token))
                    {
                        await _tokenStorage.SetTokenAsync("refresh_token", tokenResponse.Refresh_token);
                    }
                    DateTime tokenExpiryDateTime = DateTime.UtcNow.AddSeconds(tokenResponse.Expires_in);
                    await _tokenStorage.SetTokenAsync("token_expiry", tokenExpiryDateTime.ToString("O"));

                    _httpClient.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Token", tokenResponse.Access_token);

                    _logger.LogInformation("Token refreshed successfully");
                    return true;
                }
            }
            else
            {
                _logger.LogWarning("Token refresh failed. Status: {StatusCode}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during token refresh");
        }
        finally
        {
            _refreshSemaphore.Release();
        }

        return false;
    }

    /// <summary>
    /// Sends the token as a JWT header to the user-info endpoint and maps the profile to claims,
    /// adding Baserow ids read fresh from configuration, where a missing id becomes "0". A failure,
    /// a non-success status or a null body returns an anonymous principal rather than throwing.
    /// </summary>
    private async Task<ClaimsPrincipal> GetUserFromTokenAsync(string token, bool isWorkspaceAdmin = false)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _options.BaseUrl + _options.UserInfoEndpoint);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", token);

            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var userInfo = JsonSerializer.Deserialize<BaserowUserInfo>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (userInfo != null)
                {
                    // The Name claim falls back from username to email and then to an empty
                    // string.
                    var claims = new List<Claim>
                    {
                        new(ClaimTypes.NameIdentifier, userInfo.Id.ToString()),
                        new(ClaimTypes.Name, userInfo.Username ?? userInfo.Email ?? ""),
                        new(ClaimTypes.Email, userInfo.Email ?? ""),
                        new(ClaimTypes.GivenName, userInfo.First_name ?? ""),
                        new(ClaimTypes.Surname, userInfo.Last_name ?? ""),
                        new("is_active", userInfo.Is_active.ToString()),
                        new("is_staff", userInfo.Is_staff.ToString()),
                        new("api_token", token),
                        // Add database configuration claims
                        new("baserow_workspace_id", _configuration.GetValue<int>("Baserow:WorkspaceId").ToString()),
                        new("baserow_database_id", _configuration.GetValue<int>("Baserow:DatabaseId").ToString()),
                        new("baserow_customer_table_id", _configuration.GetValue<int>("Baserow:CustomerTableId").ToString()),
                        new("baserow_project_table_id", _configuration.GetValue<int>("Baserow:ProjectTableId").ToString()),
                        new("baserow_project_task_table_id", _configuration.GetValue<int>("Baserow:ProjectTaskTableId").ToString()),
                        new("baserow_trigger_table_id", _configuration.GetValue<int>("Baserow:TriggerTableId").ToString()),
                        new("baserow_base_url", _configuration.GetValue<string>("Baserow:BaseUrl") ?? "")
                    };

                    // Add system role claim if user is Django staff
                    if (userInfo.Is_staff)
                    {
                        // For example, a staff user who is also a workspace admin gets two role
                        // claims, Staff and WorkspaceAdmin.
                        claims.Add(new Claim(ClaimTypes.Role, "Staff"));
                    }

                    // Add Workspace Admin role claim if user is workspace admin
                    if (isWorkspaceAdmin)
                    {
                        claims.Add(new Claim(ClaimTypes.Role, "WorkspaceAdmin"));
                        claims.Add(new Claim("is_workspace_admin", "true"));
                    }

                    // The non-empty authentication type is what makes this identity count as
                    // authenticated.
                    var identity = new ClaimsIdentity(claims, "baserow");
                    return new ClaimsPrincipal(identity);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting user info from token");
        }

        return new ClaimsPrincipal(new ClaimsIdentity());
    }

    /// <summary>
    /// Returns true only for a success status whose workspace list contains the id. Every other
    /// outcome is false, including a body that cannot be read as a list, since the body is read
    /// before the status is checked. The URL comes from the Baserow:BaseUrl configuration value,
    /// not from the options used for login.
    /// </summary>
    private async Task<bool> ValidateWorkspaceAccessAsync(string token, int workspaceId)
    {
        try
        {
            string apiUrl = _configuration.GetValue<string>("Baserow:BaseUrl");

            var workspacesRequest = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/api/workspaces/");
            workspacesRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", token);

            var response = await _httpClient.SendAsync(workspacesRequest);
            var workspaces = await response.Content.ReadFromJsonAsync<List<BaserowWorkspace>>() ?? [];
            
            if (response.IsSuccessStatusCode && workspaces.Any(x => x.Id == workspaceId))
            {
                _logger.LogDebug("User has access to workspace {WorkspaceId}", workspaceId);
                return true;
            }
            
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
                response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                _logger.LogWarning("User does not have access to workspace {WorkspaceId}. Status: {StatusCode}",
                    workspaceId, response.StatusCode);
                return false;
            }

            _logger.LogWarning("Unexpected response when validating workspace access. Status: {StatusCode}", response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating workspace access for workspace {WorkspaceId}", workspaceId);
            return false;
        }
    }

    /// <summary>
    /// Returns false on a non-success status or any exception. The admin decision on the parsed
    /// list is left to BaserowPermissionParser, and a null JSON body becomes an empty list before
    /// that call.
    /// </summary>
    public async Task<bool> CheckWorkspaceAdminPermissionAsync(string token, int workspaceId)
    {
        try
        {
            string apiUrl = _configuration.GetValue<string>("Baserow:BaseUrl");
            string permissionsUrl = $"{apiUrl}/api/workspaces/{workspaceId}/permissions/";

            var request = new HttpRequestMessage(HttpMethod.Get, permissionsUrl);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", token);
            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var permissions = JsonSerializer.Deserialize<List<BaserowPermission>>(json,
                    new JsonSerializerOptions() { PropertyNameCaseInsensitive = true }) ?? [];

                bool isWorkspaceAdmin = BaserowPermissionParser.IsWorkspaceAdmin(permissions, _logger);  // Use extracted logic

                _logger.LogDebug("User has admin permissions for workspace {WorkspaceId}: {IsAdmin}",
                    workspaceId, isWorkspaceAdmin);

                return isWorkspaceAdmin;
            }
            else
            {
                _logger.LogWarning("Failed to check admin permissions for workspace {WorkspaceId}. Status: {StatusCode}",
                    workspaceId, response.StatusCode);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking admin permissions for workspace {WorkspaceId}", workspaceId);
            return false;
        }
    }

    /// <summary>
    /// A missing or unparsable expiry counts as expired. The buffer moves the check earlier: with a
    /// buffer of 5 minutes and an expiry at 10:00:00, the token counts as expired from 09:55:00 on.
    /// </summary>
    private async Task<bool> IsTokenExpiredAsync()
    {
        var expiryString = await _tokenStorage.GetTokenAsync("token_expiry");

        if (string.IsNullOrEmpty(expiryString))
            return true;

        if (!DateTime.TryParseExact(
            expiryString,
            "O",
            null,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out DateTime expiry))
        {
            return true;
        }

        return DateTime.UtcNow.AddMinutes(_options.TokenExpirationBufferMinutes) >= expiry;
    }

    /// <summary>
    /// Timer callbacks must return void, so this is async void and nothing awaits it; every
    /// exception is caught and logged here. A failed refresh ends a session; without a stored
    /// access token there is none to end.
    /// </summary>
    private async void CheckTokenExpiration(object? state)
    {
        try
        {
            // Runs on a timer thread and may overlap a state query. The semaphore in
            // RefreshTokenAsync keeps their two refreshes from running together.
            if (!string.IsNullOrEmpty(await _tokenStorage.GetTokenAsync("access_token")) && await IsTokenExpiredAsync())
            {
                if (!await RefreshTokenAsync())
                {
                    await LogoutAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Token expiration check failed");
        }
    }

    /// <summary>
    /// Disposing the timer stops any further ticks.
    /// </summary>
    public void Dispose()
    {
        _tokenRefreshTimer?.Dispose();
        _refreshSemaphore?.Dispose();
    }
}
