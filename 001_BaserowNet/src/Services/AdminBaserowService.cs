/*
 * Wraps Baserow's REST API for user, workspace, database, dashboard and invitation administration,
 * on behalf of the currently signed-in user. Nearly every public method first calls
 * EnsureAuthenticationAsync. That copies the user's "api_token" claim into the Authorization
 * header of the shared HttpClient, then sends one request to a URL built from the configured base
 * URL. Most bodies are serialized and read back as snake_case JSON, so a property such as IsActive
 * travels as "is_active". A failed status code becomes an HttpRequestException, and an empty or
 * "null" response body becomes an InvalidOperationException. CreateUserAndAddToWorkspaceAsync
 * chains several calls: it checks admin rights, creates the user, invites the user, then accepts
 * the invitation with the new user's own token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Baserow.Net.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Baserow.Net.Services;

public class AdminBaserowService
{
    /// <summary>
    /// Shared by every call; its default Authorization header is overwritten by
    /// EnsureAuthenticationAsync and swapped temporarily in AcceptUserByInvitedWorkspoce, so the
    /// header in effect is whichever was set last.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies the current ClaimsPrincipal, whose authentication state, roles and claims gate
    /// every admin call.
    /// </summary>
    private readonly AuthenticationStateProvider _authStateProvider;
    /// <summary>
    /// Holds BaseUrl, the prefix of every request URL this class sends.
    /// </summary>
    private readonly BaserowOptions _options;
    /// <summary>
    /// Read directly for "Baserow:WorkspaceId" and "Baserow:BaseUrl"; GetValue&lt;int&gt; yields 0
    /// when the workspace key is absent.
    /// </summary>
    private readonly IConfiguration _configuration;

    public AdminBaserowService(
        HttpClient httpClient, 
        AuthenticationStateProvider authStateProvider,
        IOptions<BaserowOptions> options,
        IConfiguration configuration)
    {
        _httpClient = httpClient;
        _authStateProvider = authStateProvider;
        // The options value is read once here, so later changes to the bound options are not seen
        // by this instance.
        _options = options.Value;
        _configuration = configuration;
    }

    /// <summary>
    /// POSTs the snake_case request to /api/user/ and returns the deserialized response;
    /// CreateUserAndAddToWorkspaceAsync relies on its Token and User members.
    /// </summary>
    public async Task<BaserowCreatedUser> CreateUserAsync(CreateUserRequest request)
    {
        await EnsureAuthenticationAsync();

        // Snake-case lowering turns a property named BaseUrl into "base_url", matching the API's
        // field names.
        var json = JsonSerializer.Serialize(request, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_options.BaseUrl}/api/user/", content);

        // Error bodies are read and included in the message, so the server's validation text
        // reaches the caller.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Erstellen des Benutzers: {response.StatusCode} - {error}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowCreatedUser>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        // A literal JSON "null" body deserializes to null and is turned into an exception rather
        // than returned.
        return result ?? throw new InvalidOperationException("Benutzer konnte nicht erstellt werden");
    }

    /// <summary>
    /// page and size go straight into the query string; for example page 2, size 50 requests
    /// "?page=2&amp;size=50". Only the Results list of that one page is returned, so callers must
    /// loop pages themselves.
    /// </summary>
    public async Task<List<BaserowUserInfo>> GetUsersAsync(int page = 1, int size = 100)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/admin/users/?page={page}&size={size}");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen der Benutzer: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowUsersInfoResponse>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        // A null envelope or null Results yields an empty list instead of null.
        return result?.Results ?? [];
    }
    
    public async Task SendResetPasswordEmailAsync(string email)
    {
        var request = new
        {
            email = email.Trim().ToLowerInvariant()            
        };

        // The anonymous object is serialized without a naming policy; its lowercase property name
        // already matches the API field.
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_options.BaseUrl}/api/user/send-reset-password-email/", content);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Senden der Passwort-Zurücksetzen-E-Mail: {response.StatusCode} - {error}");
        }
    }
    

    /// <summary>
    /// Fetches one user through the admin endpoint; a non-success status, such as a missing id,
    /// throws HttpRequestException before any deserialization.
    /// </summary>
    public async Task<BaserowUserInfo> GetUserAsync(int userId)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/admin/users/{userId}/");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen des Benutzers: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowUserInfo>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? throw new InvalidOperationException($"Benutzer mit ID {userId} konnte nicht gefunden werden");
    }

    /// <summary>
    /// PATCHes the snake_case request to the admin user endpoint and returns the server's updated
    /// view of the user.
    /// </summary>
    public async Task<BaserowUserInfo> UpdateUserAsync(int userId, UpdateUserRequest request)
    {
        await EnsureAuthenticationAsync();

        var json = JsonSerializer.Serialize(request, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PatchAsync($"{_options.BaseUrl}/api/admin/users/{userId}/", content);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Aktualisieren des Benutzers: {response.StatusCode} - {error}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowUserInfo>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? throw new InvalidOperationException("Benutzer konnte nicht aktualisiert werden");
    }

    /// <summary>
    /// Deletes through the admin endpoint; success returns nothing and no body is read.
    /// </summary>
    public async Task DeleteUserAsync(int userId)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.DeleteAsync($"{_options.BaseUrl}/api/admin/users/{userId}/");

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Löschen des Benutzers: {response.StatusCode} - {error}");
        }
    }
    
    /// <summary>
    /// userId picks the endpoint, while user only supplies the unchanged field values that
    /// accompany the new password.
    /// </summary>
    public async Task ChangeUserPasswordAsync(int userId, BaserowUserInfo user, string newPassword)
    {
        await EnsureAuthenticationAsync();

        // Baserow API erfordert alle Felder beim Update, auch wenn sie sich nicht ändern
        var request = new
        {
            username = user.Username ?? user.Email,
            name = user.Name ?? string.Empty,
            is_active = user.Is_active,
            is_staff = user.Is_staff,
            password = newPassword
        };

        // Field names are already snake_case literals, so the default serializer options are
        // enough here.
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PatchAsync($"{_options.BaseUrl}/api/admin/users/{userId}/", content);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Ändern des Passworts: {response.StatusCode} - {error}");
        }
    }

    /// <summary>
    /// Posts {"user_id": id} and returns just the token string from the response.
    /// </summary>
    public async Task<string> ImpersonateUserAsync(int userId)
    {
        await EnsureAuthenticationAsync();

        var request = new
        {
            user_id = userId
        };

        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync($"{_options.BaseUrl}/api/admin/users/impersonate/", content);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Impersonieren des Benutzers: {response.StatusCode} - {error}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        // No naming policy is passed here, so ImpersonateUserInfo's members are matched against
        // the JSON names as declared, with the default case-sensitive matching.
        var result = JsonSerializer.Deserialize<ImpersonateUserInfo>(responseContent);

        return result?.Token ?? throw new InvalidOperationException("Kein Token erhalten");
    }
    /// <summary>
    /// Creates a workspace invitation and returns it; request.BaseUrl is mutated on the caller's
    /// object when it is blank.
    /// </summary>
    public async Task<BaserowWorkspaceInvitation> InviteUserToWorkspaceAsync(int workspaceId, InviteUserRequest request)
    {
        await EnsureAuthenticationAsync();

        // An empty or null BaseUrl falls back to the "Baserow:BaseUrl" setting, and to an empty
        // string when that is also missing.
        if (string.IsNullOrEmpty(request.BaseUrl))
        {
            request.BaseUrl = _configuration.GetValue<string>("Baserow:BaseUrl") ?? string.Empty;
        }

        var json = JsonSerializer.Serialize(request, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        var content = new StringContent(json, Encoding.UTF8, "application/json");
        // workspaceId goes only into the URL; the body holds email, permissions, message and base
        // URL.
        var response = await _httpClient.PostAsync($"{_options.BaseUrl}/api/workspaces/invitations/workspace/{workspaceId}/", content);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Einladen des Benutzers: {response.StatusCode} - {error}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowWorkspaceInvitation>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? throw new InvalidOperationException("Einladung konnte nicht erstellt werden");
    }

    /// <summary>
    /// Lists the workspaces visible to the token's user (non-admin endpoint); the response is a
    /// bare JSON array, not a paged envelope.
    /// </summary>
    public async Task<List<BaserowWorkspace>> GetWorkspacesAsync()
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/workspaces/");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen der Workspaces: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<List<BaserowWorkspace>>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? [];
    }
    
    /// <summary>
    /// Authentication happens inside GetWorkspacesAsync; the result is null when no listed
    /// workspace has the configured id.
    /// </summary>
    public async Task<BaserowWorkspace> GetDefaultWorkspaceAsync()
    {
        // With the key absent this reads 0, which then only matches a workspace whose Id is 0.
        var workspaceId = _configuration.GetValue<int>("Baserow:WorkspaceId");
        var workspaces = await GetWorkspacesAsync();

        return workspaces.FirstOrDefault(w => w.Id == workspaceId);
    }

    /// <summary>
    /// Returns the member records of one workspace; their ids are what RemoveUserFromWorkspaceAsync
    /// and UpdateWorkspaceMemberPermissionsAsync take.
    /// </summary>
    public async Task<List<BaserowWorkspaceMember>> GetWorkspaceMembersAsync(int workspaceId)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/workspaces/users/workspace/{workspaceId}/");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen der Workspace-Mitglieder: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<List<BaserowWorkspaceMember>>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? [];
    }

    /// <summary>
    /// workspace_user_id is a membership record id, not a user id, since it addresses
    /// /api/workspaces/users/{id}/.
    /// </summary>
    public async Task RemoveUserFromWorkspaceAsync(int workspace_user_id)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.DeleteAsync($"{_options.BaseUrl}/api/workspaces/users/{workspace_user_id}/");

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Entfernen des Benutzers aus dem Workspace: {response.StatusCode} - {error}");
        }
    }

    /// <summary>
    /// Admin listing across all workspaces, one page at a time, same paging rules as GetUsersAsync.
    /// </summary>
    public async Task<List<BaserowWorkspace>> GetAllWorkspacesAsync(int page = 1, int size = 100)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/admin/workspaces/?page={page}&size={size}");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen aller Workspaces: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowWorkspacesResponse>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result?.Results ?? new List<BaserowWorkspace>();
    }

    /// <summary>
    /// Reads one workspace through the admin endpoint; a null body throws with the requested id in
    /// the message.
    /// </summary>
    public async Task<BaserowWorkspace> GetWorkspaceByIdAsync(int workspaceId)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/admin/workspaces/{workspaceId}/");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen des Workspace: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowWorkspace>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? throw new InvalidOperationException($"Workspace mit ID {workspaceId} konnte nicht gefunden werden");
    }

    /// <summary>
    /// Deletes the whole workspace through the admin endpoint and returns nothing on success.
    /// </summary>
    public async Task DeleteWorkspaceAsync(int workspaceId)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.DeleteAsync($"{_options.BaseUrl}/api/admin/workspaces/{workspaceId}/");

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Löschen des Workspace: {response.StatusCode} - {error}");
        }
    }

    /// <summary>
    /// PATCHes only the permissions field of one membership record and returns the updated member.
    /// </summary>
    public async Task<BaserowWorkspaceMember> UpdateWorkspaceMemberPermissionsAsync(int workspaceUserId, string permissions)
    {
        await EnsureAuthenticationAsync();

        // The permission string is passed through unchecked, for example "MEMBER" as used by the
        // create-and-invite methods.
        var request = new { permissions = permissions };
        var json = JsonSerializer.Serialize(request);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.PatchAsync($"{_options.BaseUrl}/api/workspaces/users/{workspaceUserId}/", content);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Aktualisieren der Berechtigungen: {response.StatusCode} - {error}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowWorkspaceMember>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? throw new InvalidOperationException("Berechtigungen konnten nicht aktualisiert werden");
    }

    /// <summary>
    /// Loads the admin dashboard object in one request.
    /// </summary>
    public async Task<BaserowDashboard> GetDashboardAsync()
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/admin/dashboard/");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen des Dashboards: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowDashboard>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? throw new InvalidOperationException("Dashboard konnte nicht geladen werden");
    }

    public async Task<List<BaserowDatabase>> GetAllDatabasesAsync(int page = 1, int size = 100)
    {
        await EnsureAuthenticationAsync();

        // The fixed type=database filter restricts the admin applications listing to databases;
        // paging works as in GetUsersAsync.
        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/admin/applications/?page={page}&size={size}&type=database");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen aller Datenbanken: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowDatabasesResponse>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result?.Results ?? new List<BaserowDatabase>();
    }

    /// <summary>
    /// Database ids share the admin applications endpoint with other application kinds.
    /// </summary>
    public async Task<BaserowDatabase> GetDatabaseByIdAsync(int databaseId)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.GetAsync($"{_options.BaseUrl}/api/admin/applications/{databaseId}/");

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Fehler beim Abrufen der Datenbank: {response.StatusCode}");
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<BaserowDatabase>(responseContent, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        });

        return result ?? throw new InvalidOperationException($"Datenbank mit ID {databaseId} konnte nicht gefunden werden");
    }

    /// <summary>
    /// Deletes through /api/admin/applications/{id}/, the same path GetDatabaseByIdAsync reads.
    /// </summary>
    public async Task DeleteDatabaseAsync(int databaseId)
    {
        await EnsureAuthenticationAsync();

        var response = await _httpClient.DeleteAsync($"{_options.BaseUrl}/api/admin/applications/{databaseId}/");

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Fehler beim Löschen der Datenbank: {response.StatusCode} - {error}");
        }
    }

    /// <summary>
    /// Erstellt einen Benutzer in Baserow.
    /// </summary>
    public async Task<(BaserowUser User, BaserowWorkspaceInvitation Invitation)> CreateUserAndAddToDefaultWorkspaceAsync(
        CreateUserRequest userRequest, 
        string welcomeMessage, 
        string permissions = "MEMBER")
    {
        // Missing configuration gives workspace id 0, which is passed on unchanged.
        var workspaceId = _configuration.GetValue<int>("Baserow:WorkspaceId");
        return await CreateUserAndAddToWorkspaceAsync(userRequest, workspaceId, welcomeMessage, permissions);
    }

    /// <summary>
    /// Erstellt einen Benutzer in Baserow.
    /// </summary>
    /// <param name="userRequest">Informationen zum Userprofil</param>
    /// <param name="workspaceId">Workspace-Id an den die Einladung geht.</param>
    public async Task<(BaserowUser User, BaserowWorkspaceInvitation Invitation)> CreateUserAndAddToWorkspaceAsync(
        CreateUserRequest userRequest, 
        int workspaceId, 
        string welcomMessage, 
        string permissions = "MEMBER")
    {
        // Runs before the user is created, so a caller without admin rights leaves nothing behind.
        await EnsureWorkspaceAdminAsync(workspaceId);

        // Errors from creating the user propagate unwrapped, because this call sits outside the
        // try block.
        var user = await CreateUserAsync(userRequest);

        // Anything failing from here on leaves the new user in place; the catch rewraps the error
        // so the message states that the user exists.
        try
        {
            var inviteRequest = new InviteUserRequest
            {
                Email = userRequest.Email,
                Permissions = permissions,
                Message = welcomMessage,
                BaseUrl = _configuration.GetValue<string>("Baserow:BaseUrl") ?? string.Empty
            };

            var invitation = await InviteUserToWorkspaceAsync(workspaceId, inviteRequest);

            // The invitation is accepted with the new user's own token, which the admin token
            // cannot do on that user's behalf.
            await AcceptUserByInvitedWorkspoce(user.Token, invitation.Id);

            return (user.User, invitation);
        }
        catch (Exception ex)
        {
            // The original exception is kept as InnerException, so the status code and server text
            // stay available.
            throw new InvalidOperationException($"Benutzer wurde erstellt, konnte aber nicht zum Workspace hinzugefügt werden: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns the workspace joined; the nullable return type never yields null here, because null
    /// results throw.
    /// </summary>
    public async Task<BaserowWorkspace?> AcceptUserByInvitedWorkspoce(string userToken, int invitationId)
    {
        // An empty token throws before any request is sent or any header is changed.
        if (!string.IsNullOrEmpty(userToken))
        {
            // The admin header set by EnsureAuthenticationAsync is saved so it can be put back
            // whatever happens.
            var originalAuthHeader = _httpClient.DefaultRequestHeaders.Authorization;
            try
            {
                // For the duration of this request, and any other request made on the same client
                // meanwhile, the client speaks as the new user.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("JWT", userToken);
                var response = await _httpClient.PostAsync($"{_options.BaseUrl}/api/workspaces/invitations/{invitationId}/accept/", null);
                
                // The body is read before the status check so that it can appear in both the
                // failure and deserialization messages.
                var responseContent = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Fehler beim Akzeptieren der Einladung: {response.StatusCode} - {responseContent}");
                }
                var result = JsonSerializer.Deserialize<BaserowWorkspace>(responseContent, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                });

                // A literal "null" body reaches this check and is reported together with the raw
                // text.
                if (result == null)
                {
                    throw new InvalidOperationException("Workspace konnte nicht deserialisiert werden: " + responseContent);
                }

                return result;
            }
            finally
            {
                // Runs on success and on every exception, so later calls on this service see the
                // original header again.
                _httpClient.DefaultRequestHeaders.Authorization = originalAuthHeader;
            }
        }
        else
        {
            throw new HttpRequestException($"Fehler beim Abrufen des Tokens vom neuen User");
        }
    }

    /// <summary>
    /// Checks the current principal is signed in and carries a non-empty "api_token" claim, then
    /// installs it as a "JWT" scheme header on the shared client.
    /// </summary>
    private async Task EnsureAuthenticationAsync()
    {
        var authState = await _authStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;

        // A null Identity counts the same as an unauthenticated one.
        if (user.Identity?.IsAuthenticated != true)
        {
            throw new UnauthorizedAccessException("Benutzer ist nicht authentifiziert");
        }

        var apiToken = user.FindFirst("api_token")?.Value;
        if (string.IsNullOrEmpty(apiToken))
        {
            throw new UnauthorizedAccessException("Kein API-Token verfügbar");
        }

        // Replaces any earlier header, including one left by a different user's call on the same
        // client.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("JWT", apiToken);
    }

    /// <summary>
    /// Requires either the "WorkspaceAdmin" role or an "is_workspace_admin" claim of exactly
    /// "true"; workspaceId does not change the outcome.
    /// </summary>
    private async Task EnsureWorkspaceAdminAsync(int? workspaceId = null)
    {
        await EnsureAuthenticationAsync();
        
        // The state is fetched a second time after EnsureAuthenticationAsync, which has already
        // rejected unauthenticated users.
        var authState = await _authStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;

        // Prüfen, ob er Workspace-Admin ist
        var isWorkspaceAdmin = user.IsInRole("WorkspaceAdmin") || user.FindFirst("is_workspace_admin")?.Value == "true";

        // Only the flag decides; there is no per-workspace check against the target id.
        if (!isWorkspaceAdmin)
        {
            var targetWorkspaceId = workspaceId ?? _configuration.GetValue<int>("Baserow:WorkspaceId");
            throw new UnauthorizedAccessException($"Workspace-Admin-Berechtigung erforderlich");
        }
    }

    public async Task<bool> IsCurrentUserStaffAsync()
    {
        var authState = await _authStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        // Does not require authentication. A principal with neither the role nor a "true" claim
        // (in any case, as bool.ToString() writes "True") gives false.
        return user.IsInRole("Staff") || string.Equals(user.FindFirst("is_staff")?.Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Performs the same test as EnsureWorkspaceAdminAsync without requiring authentication,
    /// returning false instead of throwing.
    /// </summary>
    public async Task<bool> IsCurrentUserWorkspaceAdminAsync()
    {
        var authState = await _authStateProvider.GetAuthenticationStateAsync();
        var user = authState.User;
        // The claim comparison is exact and case-sensitive, so a value of "True" counts only if
        // the role is also present.
        return user.IsInRole("WorkspaceAdmin") || user.FindFirst("is_workspace_admin")?.Value == "true";
    }
}
