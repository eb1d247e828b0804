/*
 * Keeps a Blazor app's sign-in state for a Baserow server. LoginAsync posts credentials to the
 * token endpoint and stores the access token, refresh token, expiry and display name in
 * ITokenStorage. It then checks that the configured workspace is in the user's workspace list,
 * asks that workspace's permissions endpoint whether the user is admin, and builds a
 * ClaimsPrincipal from the user-info endpoint plus any table claims saved under "dynamic_claims".
 * GetAuthenticationStateAsync and a one-minute timer both compare the stored expiry against a
 * buffer and call RefreshTokenAsync, which a semaphore serialises; a failed refresh ends in
 * LogoutAsync. _currentUser is the shared state that these paths replace and that the claim and
 * table-id methods read and rebuild.
 */
using Baserow.Net.Blazor.Storage.Interface;
using Baserow.Net.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Baserow.Net.Utils;
using Microsoft.Extensions.Configuration;

namespace Baserow.Net.Blazor.Auth
{
    /// <summary>
    /// Custom AuthenticationStateProvider for Baserow JWT authentication
    /// </summary>
    public class BaserowAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
    {
        /// <summary>
        /// Shared client. Its DefaultRequestHeaders.Authorization is set with the "Token" scheme on
        /// login, on refresh and on each state read, and cleared on logout. The user-info,
        /// workspace and permission requests set their own "JWT" header on the single request
        /// instead.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ITokenStorage _tokenStorage;
        private readonly BaserowOptions _options;
        private readonly IConfiguration _configuration;
        private readonly ILogger<BaserowAuthenticationStateProvider> _logger;
        /// <summary>
        /// Created in the constructor and disposed in Dispose; each tick runs CheckTokenExpiration
        /// on a thread-pool thread.
        /// </summary>
        private readonly Timer _tokenRefreshTimer;
        /// <summary>
        /// Count of one, so only one refresh runs at a time across timer ticks and callers;
        /// RefreshTokenAsync waits at most 30 seconds for it.
        /// </summary>
        private readonly SemaphoreSlim _refreshSemaphore = new(1, 1);
        
        /// <summary>
        /// The identity has no authentication type, so IsAuthenticated is false. Every state change
        /// assigns a new principal here rather than mutating the old one.
        /// </summary>
        private ClaimsPrincipal _currentUser = new(new ClaimsIdentity());

        public BaserowAuthenticationStateProvider(
            HttpClient httpClient,
            ITokenStorage tokenStorage,
            IOptions<BaserowOptions> options,
            IConfiguration configuration,
            ILogger<BaserowAuthenticationStateProvider> logger)
        {
            _httpClient = httpClient;
            _tokenStorage = tokenStorage;
            // Only the resolved options value is kept. BaseUrl and the endpoint paths from it
            // build the token, refresh and user-info URLs, while the workspace and permission URLs
            // use the "Baserow:BaseUrl" configuration key instead.
            _options = options.Value;
            _configuration = configuration;
            _logger = logger;
            
            // Initialisiere den statischen Logger für BaserowPermissionParser
            BaserowPermissionParser.SetLogger(logger);
            
            // The first tick comes one minute after construction and then every minute, so a token
            // already inside the buffer at startup is first handled by GetAuthenticationStateAsync
            // rather than by the timer.
            _tokenRefreshTimer = new Timer(
                CheckTokenExpiration,
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Gets the current authentication state
        /// </summary>
        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            _logger.LogDebug("Getting authentication state");
            // With no stored access token the current principal is returned as it stands and no
            // server call is made; after LogoutAsync that is the anonymous principal.
            var token = await _tokenStorage.GetTokenAsync("access_token");
            if (string.IsNullOrEmpty(token))
            {
                _logger.LogDebug("No access token found, returning unauthenticated state");
                return new AuthenticationState(_currentUser);
            }

            // Check if token is expired and try to refresh
            if (await IsTokenExpiredAsync())
            {
                // Expiry is judged only from the stored "token_expiry" string, not from the token
                // itself; a missing or unparsable value also counts as expired, so this branch
                // runs then too.
                _logger.LogInformation("Token expired, attempting refresh");
                
                if (!await RefreshTokenAsync())
                {
                    // A failed refresh clears storage and raises the state-changed event through
                    // LogoutAsync, so the principal returned next is the anonymous one.
                    _logger.LogWarning("Token refresh failed, logging out user");
                    // If refresh fails, logout
                    await LogoutAsync();
                    return new AuthenticationState(_currentUser);
                }
                
                // Read again because RefreshTokenAsync writes the new token only to storage and to
                // the client header, not to this local variable.
                token = await _tokenStorage.GetTokenAsync("access_token");
                _logger.LogInformation("Token successfully refreshed");
            }

            if (!string.IsNullOrEmpty(token))
            {
                // Set on every state read so that later calls through the shared client carry the
                // current token under the "Token" scheme.
                _httpClient.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Token", token);
                
                // Throws UnauthorizedAccessException after logging out when the configured
                // workspace is not in the user's list. The caller then gets the anonymous state.
                bool isWorkspaceAdmin;
                try
                {
                    // Each successful state read makes three HTTP requests: the workspace list,
                    // the workspace permissions and, in GetUserFromTokenAsync, the user info.
                    isWorkspaceAdmin = await CheckWorkspaceExistsAndIsAdminAsync(token);
                }
                catch (UnauthorizedAccessException)
                {
                    // LogoutAsync has already run inside the check, so _currentUser is the
                    // anonymous principal here.
                    return new AuthenticationState(_currentUser);
                }
                // If the user-info request fails, the new principal is anonymous, but the stored
                // tokens are left in place, so the next state read tries again.
                _currentUser = await GetUserFromTokenAsync(token, isWorkspaceAdmin);
                _logger.LogDebug("Authentication state updated for user: {UserName}", _currentUser.Identity?.Name ?? "Unknown");
            }

            // Unlike LoginAsync and LogoutAsync, this path does not raise
            // NotifyAuthenticationStateChanged; it only returns the rebuilt principal.
            return new AuthenticationState(_currentUser);
        }

        private async Task<bool> CheckWorkspaceExistsAndIsAdminAsync(string token)
        {
            // When the "Baserow:WorkspaceId" key is absent the id is 0, and access then depends on
            // the workspace list containing an entry with id 0.
            var workspaceId = _configuration.GetValue("Baserow:WorkspaceId", 0);
            
            _logger.LogDebug("Checking workspace access for workspace ID: {WorkspaceId}", workspaceId);

            var hasWorkspaceAccess = await ValidateWorkspaceAccessAsync(token, workspaceId);
            // A denied workspace logs the user out, which clears tokens and notifies listeners,
            // before throwing, so callers only need to catch the exception.
            if (!hasWorkspaceAccess)
            {
                _logger.LogWarning("User does not have access to configured workspace {WorkspaceId}", workspaceId);
                await LogoutAsync();
                throw new UnauthorizedAccessException("Der konfigurierte Arbeitsbereich steht für den angemeldeten Nutzer nicht zur Verfügung.");
            }

            _logger.LogDebug("Workspace access validated, checking admin permissions");

            // Only reached after access is confirmed; any failure in the permission request yields
            // false, that is non-admin, rather than an exception.
            var isWorkspaceAdmin = await CheckWorkspaceAdminPermissionAsync(token, workspaceId);
            _logger.LogDebug("Admin permission check result: {IsAdmin}", isWorkspaceAdmin);

            return isWorkspaceAdmin;
        }

        /// <summary>
        /// Attempts to log in a user with email and password
        /// </summary>
        public async Task<bool> LoginAsync(string email, string password)
        {
            // Returns true only after tokens are stored, the workspace check passes and the
            // principal is built. HTTP errors, a body without an access token and other exceptions
            // give false, while UnauthorizedAccessException from the workspace check is rethrown.
            LogAsync(LogLevel.Information, "BaserowAuth", $"Login-Versuch für Benutzer: {email}");
            
            try
            {
                // The anonymous object serialises with the property names as written, giving the
                // JSON fields "email" and "password".
                var loginData = new { email, password };
                var content = new StringContent(JsonSerializer.Serialize(loginData), Encoding.UTF8, "application/json");
                
                // The URL is joined by plain concatenation, so BaseUrl and TokenEndpoint together
                // must supply exactly one slash between them.
                var response = await _httpClient.PostAsync(_options.BaseUrl + _options.TokenEndpoint, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // Case-insensitive matching lets JSON names such as "access_token" bind to the
                    // Access_token property.
                    var tokenResponse = JsonSerializer.Deserialize<BaserowTokenResponse>(responseContent, 
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A success response without an access token stores nothing and falls through
                    // to the failure log and false.
                    if (tokenResponse?.Access_token != null)
                    {
                        await _tokenStorage.SetTokenAsync("access_token", tokenResponse.Access_token);

                        // The stored refresh token is only overwritten when the response carries
                        // one, so an earlier value otherwise stays in storage.
                        if (!string.IsNullOrEmpty(tokenResponse.Refresh_token))
                        {
                            await _tokenStorage.SetTokenAsync("refresh_token", tokenResponse.Refresh_token);
                        }

                        // The expiry is computed on the client clock when the response arrives:
                        // Expires_in 600 received at 12:00:00 UTC stores 12:10:00 in round-trip
                        // "O" format, which IsTokenExpiredAsync parses back. A value of 0 stores
                        // the current time, so the next check treats the token as expired.
                        var tokenExpiry = DateTime.UtcNow.AddSeconds(tokenResponse.Expires_in);
                        await _tokenStorage.SetTokenAsync("token_expiry", tokenExpiry.ToString("O"));
                        
                        // Zusätzlich den Vornamen des Benutzers speichern, wenn vorhanden
                        if (tokenResponse.user is { First_name: { } firstName and not "" })
                        {
                            // The pattern matches only a non-null, non-empty first name, so no
                            // entry is written otherwise.
                            await _tokenStorage.SetTokenAsync("user_display_name", firstName);
                        }

                        // Set before the workspace check; if that check fails, LogoutAsync clears
                        // the header again before the exception reaches the catch below.
                        _httpClient.DefaultRequestHeaders.Authorization = 
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Token", tokenResponse.Access_token);

                        // May throw UnauthorizedAccessException after having already logged the
                        // user out.
                        var isWorkspaceAdmin = await CheckWorkspaceExistsAndIsAdminAsync(tokenResponse.Access_token);
                        
                        _currentUser = await GetUserFromTokenAsync(tokenResponse.Access_token, isWorkspaceAdmin);
                        // Announces the new principal so that components listening for the state
                        // change re-render without another state read.
                        NotifyAuthenticationStateChanged(
                            Task.FromResult(new AuthenticationState(_currentUser)));
                            
                        LogAsync(LogLevel.Information, "BaserowAuth", $"Erfolgreiche Anmeldung für Benutzer: {email}");
                        return true;
                    }
                }
                else
                {
                    LogAsync(LogLevel.Warning, "BaserowAuth", $"Login fehlgeschlagen für Benutzer: {email} - HTTP Status: {response.StatusCode}");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                LogAsync(LogLevel.Error, "BaserowAuth", $"Autorisierungsfehler beim Login für Benutzer: {email}", ex);
                // Rethrown so the caller can tell a missing workspace apart from wrong
                // credentials, which return false.
                throw; // Re-throw to allow UI to handle the authorization error
            }
            catch (Exception ex)
            {
                // Network errors, JSON errors and storage errors all end here and lead to the
                // false return below.
                LogAsync(LogLevel.Error, "BaserowAuth", $"Unbekannter Fehler beim Login für Benutzer: {email}", ex);
            }

            LogAsync(LogLevel.Warning, "BaserowAuth", $"Login-Versuch für Benutzer {email} war nicht erfolgreich");
            return false;
        }

        /// <summary>
        /// Logs out the current user
        /// </summary>
        public async Task LogoutAsync()
        {
            // Read before _currentUser is replaced so that both log messages can name the user
            // being logged out.
            var userEmail = _currentUser?.Identity?.Name ?? "Unbekannter Benutzer";
            LogAsync(LogLevel.Information, "BaserowAuth", $"Benutzer wird abgemeldet: {userEmail}");
            
            // Storage is cleared first, so a state read running at the same time finds no token
            // and returns without calling the server.
            await _tokenStorage.ClearAllTokensAsync();
            // Without this reset, later requests through the shared client would still carry the
            // old token.
            _httpClient.DefaultRequestHeaders.Authorization = null;
            _currentUser = new ClaimsPrincipal(new ClaimsIdentity());
            NotifyAuthenticationStateChanged(
                Task.FromResult(new AuthenticationState(_currentUser)));
                
            LogAsync(LogLevel.Information, "BaserowAuth", $"Benutzer erfolgreich abgemeldet: {userEmail}");
        }

        /// <summary>
        /// Attempts to refresh the access token
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            // The wait comes before the try block, so the finally below only releases a semaphore
            // this call actually holds. On a timeout callers see false and log the user out. A
            // call that waited for another refresh then performs its own refresh with the refresh
            // token stored by that other call.
            if (!await _refreshSemaphore.WaitAsync(TimeSpan.FromSeconds(30)))
            {
                _logger.LogWarning("Token refresh timeout: Another refresh operation is already in progress and did not complete within 30 seconds");
                return false;
            }

            try
            {
                // Read once and reused for every retry below.
                var refreshToken = await _tokenStorage.GetTokenAsync("refresh_token");
                if (string.IsNullOrEmpty(refreshToken))
                {
                    _logger.LogWarning("Token refresh failed: No refresh token available in storage");
                    return false;
                }

                // At most three POSTs. Only non-401/403 error statuses, timeouts and
                // HttpRequestException lead to another attempt; any other outcome returns at once.
                const int maxRetries = 3;
                
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        if (attempt > 1)
                        {
                            _logger.LogInformation("Token refresh retry attempt {Attempt} of {MaxRetries}", attempt, maxRetries);
                            // The two-second pause comes before attempts 2 and 3, so a run of
                            // three failed attempts adds four seconds of waiting on top of the
                            // request times.
                            await Task.Delay(TimeSpan.FromSeconds(2));
                        }

                        var refreshData = new { refresh_token = refreshToken };
                        var content = new StringContent(JsonSerializer.Serialize(refreshData), Encoding.UTF8, "application/json");
                        
                        // Joined by concatenation like the token URL, so BaseUrl and
                        // RefreshEndpoint must fit together the same way.
                        var response = await _httpClient.PostAsync(_options.BaseUrl + _options.RefreshEndpoint, content);

                        if (response.IsSuccessStatusCode)
                        {
                            var responseContent = await response.Content.ReadAsStringAsync();
                            var tokenResponse = JsonSerializer.Deserialize<BaserowTokenResponse>(responseContent, 
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            // A success response without an access token is not retried; the
                            // method returns false straight away.
                            if (tokenResponse?.Access_token != null)
                            {
                                await _tokenStorage.SetTokenAsync("access_token", tokenResponse.Access_token);

                                if (!string.IsNullOrEmpty(tokenResponse.Refresh_token))
                                {
                                    await _tokenStorage.SetTokenAsync("refresh_token", tokenResponse.Refresh_token);
                                }

                                // Same expiry computation as in LoginAsync, based on the local UTC
                                // clock at the time of the response.
                                var tokenExpiry = DateTime.UtcNow.AddSeconds(tokenResponse.Expires_in);
                                await _tokenStorage.SetTokenAsync("token_expiry", tokenExpiry.ToString("O"));

                                // The principal is not rebuilt and no state change is raised here.
                                // After a timer-driven refresh, _currentUser, including its
                                // "api_token" claim, keeps the previous token until the next state
                                // read rebuilds it.
                                _httpClient.DefaultRequestHeaders.Authorization = 
                                    new System.Net.Http.Headers.AuthenticationHeaderValue("Token", tokenResponse.Access_token);
                                    
                                // On the first attempt the template has no placeholder, so the
                                // attempt argument does not appear in the message.
                                _logger.LogInformation("Token successfully refreshed" + (attempt > 1 ? " after {Attempt} attempts" : ""), attempt);
                                return true;
                            }
                            else
                            {
                                _logger.LogWarning("Token refresh failed: Response did not contain a valid access token");
                                return false;
                            }
                        }
                        else
                        {
                            _logger.LogWarning("Token refresh failed: HTTP {StatusCode} - {ReasonPhrase}", 
                                response.StatusCode, response.ReasonPhrase);
                            
                            // 401 and 403 mean the server rejected the refresh token, so another
                            // attempt with the same token is skipped.
                            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                            {
                                return false;
                            }
                            
                            // Other error statuses, for example 500, are retried until the third
                            // attempt returns false.
                            if (attempt >= maxRetries) return false;
                        }
                    }
                    catch (TaskCanceledException ex)
                    {
                        // HttpClient reports a request timeout as TaskCanceledException, so a
                        // timeout counts as a retryable failure here.
                        _logger.LogWarning(ex, "Token refresh timeout on attempt {Attempt} of {MaxRetries}", attempt, maxRetries);
                        if (attempt >= maxRetries)
                        {
                            _logger.LogError(ex, "Token refresh failed after {MaxRetries} attempts due to timeout", maxRetries);
                            return false;
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        _logger.LogWarning(ex, "Token refresh network error on attempt {Attempt} of {MaxRetries}", attempt, maxRetries);
                        if (attempt >= maxRetries)
                        {
                            _logger.LogError(ex, "Token refresh failed after {MaxRetries} attempts due to network error", maxRetries);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as a storage or JSON error, skips the remaining
                // retries.
                _logger.LogError(ex, "Token refresh failed unexpectedly");
            }
            finally
            {
                _refreshSemaphore.Release();
            }
            
            // Each loop iteration returns on its last attempt, so this line is reached only
            // through the outer catch.
            return false;
        }

        /// <summary>
        /// Builds the principal from the user-info response, calling it with the "JWT" scheme on
        /// this request only. A failed status, a null body or any exception gives an anonymous
        /// principal.
        /// </summary>
        private async Task<ClaimsPrincipal> GetUserFromTokenAsync(string token, bool isWorkspaceAdmin = false)
        {
            try
            {
                // Joined by concatenation, so BaseUrl and UserInfoEndpoint must fit together the
                // same way as the token URL.
                var request = new HttpRequestMessage(HttpMethod.Get, _options.BaseUrl + _options.UserInfoEndpoint);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", token);

                var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var userInfo = JsonSerializer.Deserialize<BaserowUserInfo>(content, 
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (userInfo != null)
                    {
                        // The standard ClaimTypes URIs are used, so Identity.Name reads the name
                        // claim, which falls back from Username to Email and then to "". The raw
                        // access token is kept as "api_token". The workspace and database ids
                        // default to "0", and the base URL defaults to "".
                        var claims = new List<Claim>
                        {
                            new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", 
                                userInfo.Id.ToString()),
                            new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", 
                                userInfo.Username ?? userInfo.Email ?? ""),
                            new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", 
                                userInfo.Email ?? ""),
                            new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname", 
                                userInfo.First_name ?? ""),
                            new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname", 
                                userInfo.Last_name ?? ""),
                            new("is_active", userInfo.Is_active.ToString()),
                            new("is_staff", userInfo.Is_staff.ToString()),
                            new("api_token", token),
                            new("baserow_workspace_id", _configuration.GetValue("Baserow:WorkspaceId", 0).ToString()),
                            new("baserow_database_id", _configuration.GetValue("Baserow:DatabaseId", 0).ToString()),
                            new("baserow_base_url", _configuration.GetValue("Baserow:BaseUrl", "") ?? "")
                        };

                        // Table-id claims saved by ExtendUserClaimsAsync are added back here,
                        // because every state read rebuilds the principal from scratch.
                        var savedClaims = await LoadSavedClaimsAsync();
                        if (savedClaims != null && savedClaims.Any())
                        {
                            claims.AddRange(savedClaims);
                        }

                        if (userInfo.Is_staff)
                        {
                            // The role claim type is the default RoleClaimType of ClaimsIdentity,
                            // so IsInRole("Staff") and role-based authorization see it.
                            claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "Staff"));
                        }

                        if (isWorkspaceAdmin)
                        {
                            // The "is_workspace_admin" claim is only ever added with the value
                            // "true"; non-admins simply have no such claim.
                            claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "WorkspaceAdmin"));
                            claims.Add(new Claim("is_workspace_admin", "true"));
                        }

                        // The non-empty authentication type "baserow" is what makes
                        // IsAuthenticated true; the anonymous principals in this class have none.
                        var identity = new ClaimsIdentity(claims, "baserow");
                        return new ClaimsPrincipal(identity);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to get user from token");
            }

            return new ClaimsPrincipal(new ClaimsIdentity());
        }

        /// <summary>
        /// Sends GET {Baserow:BaseUrl}/api/workspaces/ and returns true only when the status is a
        /// success and some entry's Id equals workspaceId; errors are logged and give false.
        /// </summary>
        private async Task<bool> ValidateWorkspaceAccessAsync(string token, int workspaceId)
        {
            try
            {
                var baseUrl = _configuration.GetValue<string>("Baserow:BaseUrl");
                var workspacesRequest = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/workspaces/");
                workspacesRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", token);

                var response = await _httpClient.SendAsync(workspacesRequest);
                // The body is parsed before the status is checked, so an error body that is not a
                // JSON array throws and ends in the catch, which returns false.
                var workspaces = await response.Content.ReadFromJsonAsync<List<BaserowWorkspace>>() 
                                 ?? new List<BaserowWorkspace>();

                if (response.IsSuccessStatusCode && workspaces.Any(x => x.Id == workspaceId))
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Workspace access validation failed unexpectedly");
                return false;
            }
        }
        
        /// <summary>
        /// Sends GET on the workspace's permissions path; a failed status or any exception gives
        /// false, and the decision on the parsed list is left to
        /// BaserowPermissionParser.IsWorkspaceAdmin.
        /// </summary>
        public async Task<bool> CheckWorkspaceAdminPermissionAsync(string token, int workspaceId)
        {
            try
            {
                var baseUrl = _configuration.GetValue<string>("Baserow:BaseUrl");
                var permissionsRequest = new HttpRequestMessage(
                    HttpMethod.Get, 
                    $"{baseUrl}/api/workspaces/{workspaceId}/permissions/");
                permissionsRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", token);

                var response = await _httpClient.SendAsync(permissionsRequest);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // A JSON null body becomes an empty list before it is handed to the parser.
                    var permissions = JsonSerializer.Deserialize<List<BaserowPermission>>(content, jsonOptions) 
                                      ?? new List<BaserowPermission>();

                    // Prüfen, ob der Benutzer als Arbeitsbereichsadmin berechtigt ist
                    return BaserowPermissionParser.IsWorkspaceAdmin(permissions);
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Workspace access validation failed unexpectedly");
                return false;
            }
        }

        /// <summary>
        /// Treats the token as expired once the current time plus the buffer reaches the stored
        /// expiry. With a 5-minute buffer and an expiry of 12:10:00, 12:05:00 counts as expired and
        /// 12:04:59 does not.
        /// </summary>
        private async Task<bool> IsTokenExpiredAsync()
        {
            var expiryString = await _tokenStorage.GetTokenAsync("token_expiry");
            if (string.IsNullOrEmpty(expiryString))
            {
                return true;
            }

            // The "O" format with RoundtripKind keeps the UTC kind written by the "Z" suffix, so
            // the comparison with DateTime.UtcNow below mixes no time zones.
            if (!DateTime.TryParseExact(expiryString, "O", null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime expiry))
            {
                return true;
            }

            var bufferTime = DateTime.UtcNow.AddMinutes(_options.TokenExpirationBufferMinutes);
            return bufferTime >= expiry;
        }

        /// <summary>
        /// This is async void because Timer needs a void callback, so every exception is caught
        /// and logged here; one escaping to the thread pool would end the process. Without a
        /// stored access token there is no session to refresh or end. A tick can overlap a
        /// GetAuthenticationStateAsync call; the semaphore serialises the refresh itself, but not
        /// the logout that follows.
        /// </summary>
        private async void CheckTokenExpiration(object? state)
        {
            try
            {
                // The expiry check runs only when an access token exists, because of short-circuit
                // evaluation.
                if (!string.IsNullOrEmpty(await _tokenStorage.GetTokenAsync("access_token")) && await IsTokenExpiredAsync())
                {
                    if (!await RefreshTokenAsync())
                    {
                        // Also reached when the 30-second wait for the refresh semaphore fails, so
                        // a stuck refresh ends the session.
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
        /// Hilfsmethode zum konsistenten Logging in die Datei
        /// </summary>
        private void LogAsync(LogLevel level, string source, string message, Exception? exception = null)
        {
            // Runs synchronously despite its name; the scope attaches a "Source" entry to each
            // message for logging providers that record scopes.
            using (_logger.BeginScope(new Dictionary<string, object> { { "Source", source } }))
            {
                if (exception != null)
                {
                    _logger.Log(level, exception, message);
                }
                else
                {
                    _logger.Log(level, message);
                }
            }
        }

        /// <summary>
        /// Merges claims into the signed-in principal and notifies listeners. For each new claim,
        /// the first existing claim of the same type is dropped and the new one added. If the user
        /// has roles "Staff" and "WorkspaceAdmin" and a role "X" is added, only "Staff" is
        /// replaced. Returns false when no user is signed in or on any exception.
        /// </summary>
        public async Task<bool> ExtendUserClaimsAsync(IEnumerable<Claim> additionalClaims)
        {
            if (_currentUser == null || _currentUser.Identity == null || !_currentUser.Identity.IsAuthenticated)
            {
                _logger.LogWarning("Versuch Claims zu erweitern, aber Benutzer ist nicht angemeldet. _currentUser ist {Status}", 
                    _currentUser == null ? "null" : (_currentUser.Identity == null ? "Identity null" : "nicht authentifiziert"));
                return false;
            }

            try
            {
                var existingClaims = _currentUser.Claims.ToList();

                foreach (var newClaim in additionalClaims)
                {
                    var existingClaim = existingClaims.FirstOrDefault(c => c.Type == newClaim.Type);
                    if (existingClaim != null)
                    {
                        existingClaims.Remove(existingClaim);
                        _logger.LogDebug("Überschreibe bestehenden Claim: {ClaimType}", newClaim.Type);
                    }

                    existingClaims.Add(newClaim);
                    _logger.LogDebug("Claim hinzugefügt: {ClaimType} = {ClaimValue}", newClaim.Type, newClaim.Value);
                }

                // The original authentication type is kept, so the rebuilt identity is still
                // authenticated.
                var claimsIdentity = new ClaimsIdentity(existingClaims, _currentUser.Identity.AuthenticationType);
                _currentUser = new ClaimsPrincipal(claimsIdentity);

                // Only claims whose type starts with "baserow_table_" are persisted. Each call
                // writes the whole "dynamic_claims" entry from all of the user's claims, so table
                // claims added by an earlier call stay in storage.
                await SaveDynamicClaimsAsync(_currentUser.Claims);

                if (_currentUser != null)
                {
                    NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(_currentUser)));
                }
                else
                {
                    _logger.LogError("_currentUser wurde null nach dem Erstellen der ClaimsIdentity");
                }

                // The count is the number of supplied claims, including any that replaced existing
                // ones.
                _logger.LogInformation("Claims erfolgreich erweitert. Anzahl neuer Claims: {Count}", additionalClaims.Count());
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Erweitern der Claims");
                return false;
            }
        }

        /// <summary>
        /// Wraps a single claim for ExtendUserClaimsAsync, so the same replace rule applies, and
        /// the claim is stored only when its type starts with "baserow_table_".
        /// </summary>
        public async Task<bool> AddClaimAsync(string claimType, string claimValue)
        {
            var newClaim = new Claim(claimType, claimValue);
            return await ExtendUserClaimsAsync(new[] { newClaim });
        }

        /// <summary>
        /// Runs synchronously despite its name and removes only the first claim of the given type.
        /// The change is not written to "dynamic_claims", so a removed table claim still saved
        /// there returns the next time GetUserFromTokenAsync rebuilds the principal.
        /// </summary>
        public bool RemoveClaimAsync(string claimType)
        {
            if (_currentUser == null || _currentUser.Identity == null || !_currentUser.Identity.IsAuthenticated)
            {
                return false;
            }

            try
            {
                var existingClaims = _currentUser.Claims.ToList();
                var claimToRemove = existingClaims.FirstOrDefault(c => c.Type == claimType);
                
                if (claimToRemove != null)
                {
                    existingClaims.Remove(claimToRemove);

                    // Keeps the authentication type, so the user stays authenticated after a claim
                    // is removed.
                    var claimsIdentity = new ClaimsIdentity(existingClaims, _currentUser?.Identity?.AuthenticationType);
                    _currentUser = new ClaimsPrincipal(claimsIdentity);
                    
                    NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(_currentUser)));
                    
                    _logger.LogDebug("Claim entfernt: {ClaimType}", claimType);
                    return true;
                }
                
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Entfernen des Claims: {ClaimType}", claimType);
                return false;
            }
        }

        /// <summary>
        /// Writes the table claims as an array of objects with "Type" and "Value" properties, the
        /// shape LoadSavedClaimsAsync reads back. With no matching claims nothing is written, so an
        /// earlier stored entry stays. Errors are only logged.
        /// </summary>
        private async Task SaveDynamicClaimsAsync(IEnumerable<Claim> claims)
        {
            try
            {
                var dynamicClaims = claims.Where(c => c.Type.StartsWith("baserow_table_")).ToList();
                if (dynamicClaims.Any())
                {
                    var claimsData = JsonSerializer.Serialize(dynamicClaims.Select(c => new { Type = c.Type, Value = c.Value }));
                    await _tokenStorage.SetTokenAsync("dynamic_claims", claimsData);
                    _logger.LogDebug("Dynamische Claims gespeichert: {Count}", dynamicClaims.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Speichern der dynamischen Claims");
            }
        }

        /// <summary>
        /// Rebuilds claims from the "dynamic_claims" entry. It returns null when the entry is
        /// missing or empty or on any error, and it may return an empty list.
        /// </summary>
        private async Task<IEnumerable<Claim>?> LoadSavedClaimsAsync()
        {
            try
            {
                var claimsData = await _tokenStorage.GetTokenAsync("dynamic_claims");
                if (!string.IsNullOrEmpty(claimsData))
                {
                    // Deserialising into dynamic[] with System.Text.Json yields a JsonElement for
                    // each item, which is why the cast below works.
                    var savedClaims = JsonSerializer.Deserialize<dynamic[]>(claimsData);
                    if (savedClaims != null)
                    {
                        var claims = new List<Claim>();
                        foreach (var savedClaim in savedClaims)
                        {
                            var savedClaimElement = (JsonElement)savedClaim;
                            // Items lacking either property are skipped. A non-string value makes
                            // GetString throw, and the catch then discards the whole list.
                            if (savedClaimElement.TryGetProperty("Type", out var typeElement) && 
                                savedClaimElement.TryGetProperty("Value", out var valueElement))
                            {
                                claims.Add(new Claim(typeElement.GetString() ?? "", valueElement.GetString() ?? ""));
                            }
                        }
                        
                        _logger.LogDebug("Gespeicherte dynamische Claims geladen: {Count}", claims.Count);
                        return claims;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der gespeicherten Claims");
            }

            return null;
        }

        /// <summary>
        /// Ruft die ID einer Tabelle anhand des Tabellennamens ab
        /// </summary>
        /// <param name="tableName">Der Name der Tabelle</param>
        /// <returns>Die Tabellen-ID oder null, wenn nicht gefunden</returns>
        public async Task<int?> GetTableIdAsync(string tableName)
        {
            // Null, empty and whitespace-only names are rejected before any server call.
            if (string.IsNullOrWhiteSpace(tableName))
            {
                _logger.LogWarning("GetTableIdAsync wurde mit leerem Tabellennamen aufgerufen");
                return null;
            }

            // This goes through the full state path, so it may refresh the token, call the
            // user-info and workspace APIs, or log out a user who lost the workspace.
            var authState = await GetAuthenticationStateAsync();
            if (authState.User == null || authState.User.Identity?.IsAuthenticated == false)
            {
                _logger.LogWarning("Benutzer ist nicht authentifiziert");
                return null;
            }

            // Normiere den Tabellennamen
            var normalizedTableName = NormalizeTableName(tableName);
            
            // Suche nach dem Claim, der die Tabellen-ID enthält
            var claimType = $"baserow_table_{normalizedTableName}_id";
            // For example, "Kunden-Liste" is looked up as the claim type
            // "baserow_table_kunden_liste_id"; a value that does not parse as an int also gives
            // null.
            var claim = authState.User.Claims.FirstOrDefault(c => c.Type == claimType);
            
            if (claim != null && int.TryParse(claim.Value, out var tableId))
            {
                _logger.LogDebug("Tabellen-ID für '{TableName}' gefunden: {TableId}", tableName, tableId);
                return tableId;
            }

            _logger.LogWarning("Tabellen-ID für '{TableName}' (Claim-Type: {ClaimType}) nicht in den Claims gefunden", tableName, claimType);
            return null;
        }

        /// <summary>
        /// Ruft die ID einer Tabelle anhand des Tabellennamens ab, mit Fehler bei Nicht-Existenz
        /// </summary>
        /// <param name="tableName">Der Name der Tabelle</param>
        /// <returns>Die Tabellen-ID</returns>
        /// <exception cref="InvalidOperationException">Wenn die Tabelle nicht gefunden wird</exception>
        public async Task<int> GetTableIdOrThrowAsync(string tableName)
        {
            // Goes through the same state read as GetTableIdAsync and turns its null result into
            // an exception.
            var tableId = await GetTableIdAsync(tableName);
            if (!tableId.HasValue)
            {
                var errorMessage = $"Tabellen-ID für '{tableName}' konnte nicht aus den Claims geladen werden. " +
                                 $"Stellen Sie sicher, dass eine Tabelle mit dem Namen '{tableName}' in der Baserow-Datenbank existiert " +
                                 $"und der Benutzer Zugriff darauf hat.";
                
                _logger.LogError(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }
            
            return tableId.Value;
        }

        /// <summary>
        /// Normiert Tabellennamen für konsistente Claim-Generierung. Every writer and reader of
        /// the baserow_table_ claims uses it. Lowercases first, so capital umlauts are covered by
        /// the lowercase replacements. For example, "Kunden-Liste Ä" becomes "kunden_liste_ae".
        /// ToLower uses the current culture, and other characters stay as they are.
        /// </summary>
        public static string NormalizeTableName(string tableName)
        {
            // A null name becomes an empty string, which would give the claim type
            // "baserow_table__id".
            return (tableName?.ToLower() ?? string.Empty)
                .Replace(" ", "_")
                .Replace("-", "_")
                .Replace("ä", "ae")
                .Replace("ö", "oe")
                .Replace("ü", "ue")
                .Replace("ß", "ss");
        }
        
        public void Dispose()
        {
            // Disposing the timer stops further ticks; the semaphore is disposed after it.
            _tokenRefreshTimer?.Dispose();
            _refreshSemaphore?.Dispose();
        }
    }
}
