/*
 * Backs a Blazor page at /baserow-users where workspace admins manage the members of their Baserow
 * workspace and where staff users also see the wider user list. Initialization checks admin and
 * staff status through AdminBaserowService, reads the workspace id from the signed-in user's
 * claims and then calls LoadData. Each action method opens a Radzen dialog or confirmation, passes
 * the result to the admin service, reports the outcome as a notification and, in most cases,
 * reloads both lists through LoadData. The fields workspaceId and isStaff and the two lists are
 * set during initialization and loading, and the later actions read them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Radzen;
using Baserow.Net.Services;
using Baserow.Net.Models;
using Radzen.Blazor;
using System.Security.Claims;

namespace Baserow.Net.Blazor.Components.Pages;

[Authorize] // Requires authentication to access this page
[Route("/baserow-users")]
public partial class UserManagementPage : ComponentBase
{
    [Inject] private ILogger<UserManagementPage> Logger { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    /// <summary>
    /// Every Baserow call on this page, whether a read, an update or an impersonation, goes through
    /// this service.
    /// </summary>
    [Inject] private AdminBaserowService AdminService { get; set; } = null!;

    /// <summary>
    /// Starts true. The finally blocks of OnInitializedAsync and LoadData reset it, so it is
    /// cleared even when the permission check fails or loading throws.
    /// </summary>
    private bool isLoading = true;
    private bool isAuthorized = false;
    /// <summary>
    /// Decides whether LoadData fetches the user list at all. Non-staff admins only ever see
    /// workspace members.
    /// </summary>
    private bool isStaff = false;
    /// <summary>
    /// Stays 0 until it is parsed from the claim. The member load and the workspace invitation both
    /// use this value.
    /// </summary>
    private int workspaceId = 0;

    private List<BaserowWorkspaceMember> workspaceMembers = new();
    /// <summary>
    /// After LoadData this list holds only users who are not yet workspace members. Example: 10
    /// users returned and 3 of them match a member email gives allUsersCount 10 and allUsers 7.
    /// </summary>
    private List<BaserowUserInfo> allUsers = new();
    private int allUsersCount = 0;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Check authorization
            isAuthorized = await AdminService.IsCurrentUserWorkspaceAdminAsync();
            // Both checks run before the gate, so isStaff is set even when the user is rejected.
            isStaff = await AdminService.IsCurrentUserStaffAsync();

            // Returning here leaves both lists empty and skips loading. The finally block still
            // clears isLoading and re-renders.
            if (!isAuthorized)
            {
                Logger.LogWarning("User tried to access UserManagement without proper permissions");
                return;
            }

            // Get workspace ID from claims (should be set during login)
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // The null-conditional chain yields null when there is no user or no claim of this
            // type.
            var workspaceIdClaim = authState.User?.Claims.FirstOrDefault(c => c.Type == "baserow_workspace_id")?.Value;

            // TryParse returns false for a null or non-numeric value and then sets workspaceId to
            // 0. Loading is skipped in that case.
            if (!int.TryParse(workspaceIdClaim, out workspaceId))
            {
                Logger.LogError("Workspace ID not found in claims");
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Konfigurationsfehler",
                    Detail = "Workspace-ID konnte nicht geladen werden",
                    Duration = 5000
                });
                return;
            }

            // Load data
            await LoadData();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error initializing UserManagementPage");
            NotificationService.Notify(new Radzen.NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Fehler",
                Detail = $"Fehler beim Laden: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
            // An explicit re-render is needed so the page reflects the loading flag and any data
            // set above.
            StateHasChanged();
        }
    }

    private async Task LoadData()
    {
        try
        {
            // Setting the flag and re-rendering before the awaits lets the page show its loading
            // state while the calls run.
            isLoading = true;
            StateHasChanged();

            // Load workspace members
            workspaceMembers = await AdminService.GetWorkspaceMembersAsync(workspaceId);
            Logger.LogInformation($"Loaded {workspaceMembers.Count} workspace members");

            // Load all users (for admin tasks); the admin user list is for staff only
            if (isStaff)
            {
                // Only staff fetch the global user list. For other users, allUsers keeps whatever
                // value it had before.
                allUsers = await AdminService.GetUsersAsync(1, 100);
                // The count is taken before filtering, so it reflects every user returned, not
                // just the non-members.
                allUsersCount = allUsers.Count;
                // Removes users who are already workspace members by comparing each user's
                // Username with the members' Email values. Each user is checked against the whole
                // member list.
                allUsers= allUsers.Where(u => workspaceMembers.FirstOrDefault(wm => wm.Email == u.Username) == null).ToList();
                Logger.LogInformation($"Loaded {allUsers.Count} total users");
            }

            NotificationService.Notify(new Radzen.NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Daten geladen",
                Detail = $"{workspaceMembers.Count} Workspace-Mitglied(er) geladen",
                Duration = 3000
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error loading user data");
            NotificationService.Notify(new Radzen.NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Ladefehler",
                Detail = $"Daten konnten nicht geladen werden: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }
    private async Task CreateNewUser()
    {
        // The dialog result is ignored, so the lists reload even when the dialog is cancelled.
        await DialogService.OpenAsync<Dialogs.CreateUserDialog>(
            "Neuen Benutzer anlegen",
            options: new DialogOptions { Width = "500px" });

        // Reload data after user creation
        await LoadData();
    }

    private async Task ChangePermissions(BaserowWorkspaceMember member)
    {
        var result = await DialogService.OpenAsync<Dialogs.ChangePermissionsDialog>(
            "Berechtigungen ändern",
            new Dictionary<string, object>
            {
                { "UserEmail", member.Email},
                { "CurrentPermission", member.Permissions }
            },
            new DialogOptions { Width = "500px" });

        // The dialog result is used as the new permission string.
        var newPermission = result;
        // The service is called only for a non-empty value that differs from the current
        // permission. A cancel or an unchanged choice does nothing.
        if (!string.IsNullOrEmpty(newPermission) && newPermission != member.Permissions)
        {
            try
            {
                await AdminService.UpdateWorkspaceMemberPermissionsAsync(member.Id, newPermission);
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Berechtigungen geändert",
                    Detail = $"Berechtigungen für {member.Email} wurden auf {newPermission} gesetzt",
                    Duration = 4000
                });
                await LoadData();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error changing permissions for {member.Email}");
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Fehler",
                    Detail = $"Berechtigungen konnten nicht geändert werden: {ex.Message}",
                    Duration = 5000
                });
            }
        }
    }

    private async Task ResetUserPassword(BaserowWorkspaceMember member)
    {
        var result = await DialogService.OpenAsync<Dialogs.ResetPasswordDialog>(
            "Passwort zurücksetzen",
            new Dictionary<string, object> { { "UserIdentifier", member.Email} },
            new DialogOptions { Width = "500px" });

        // This method makes no service call itself. A non-null dialog result only triggers a
        // reload.
        if (result != null)
        {
            await LoadData();
        }
    }

    private async Task RemoveMemberFromWorkspace(BaserowWorkspaceMember member)
    {
        // Removal uses the workspace member id, not the user id.
        var confirmed = await DialogService.Confirm(
            $"Möchten Sie {member.Email} wirklich aus dem Workspace entfernen?",
            "Mitglied entfernen",
            new ConfirmOptions
            {
                OkButtonText = "Entfernen",
                CancelButtonText = "Abbrechen"
            });

        // Confirm yields a nullable bool. Comparing with true treats a dismissed dialog (null) the
        // same as Cancel.
        if (confirmed == true)
        {
            try
            {
                await AdminService.RemoveUserFromWorkspaceAsync(member.Id);
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Mitglied entfernt",
                    Detail = $"{member.Email} wurde aus dem Workspace entfernt",
                    Duration = 4000
                });
                await LoadData();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error removing member {member.Email}");
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Fehler",
                    Detail = $"Mitglied konnte nicht entfernt werden: {ex.Message}",
                    Duration = 5000
                });
            }
        }
    }

    private async Task EditUser(BaserowUserInfo user)
    {
        // Null name fields are passed as empty strings so the dialog always receives string
        // values.
        var result = await DialogService.OpenAsync<Dialogs.EditUserDialog>(
            "Benutzer bearbeiten",
            new Dictionary<string, object>
            {
                {"FirstName", user.First_name ?? string.Empty},
                {"LastName", user.Last_name ?? string.Empty},
                {"Username", user.Username ?? string.Empty},
                {"IsActive", user.Is_active},
                {"IsStaff", user.Is_staff}
            },
            new DialogOptions { Width = "500px" });

        if (result != null)
        {
            try
            {
                // The dialog result is handed to UpdateUserAsync unchanged, together with the
                // user's id.
                await AdminService.UpdateUserAsync(user.Id, result);
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Benutzer aktualisiert",
                    Detail = $"{user.Email} wurde erfolgreich aktualisiert",
                    Duration = 4000
                });
                await LoadData();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error updating user {user.Email}");
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Fehler",
                    Detail = $"Benutzer konnte nicht aktualisiert werden: {ex.Message}",
                    Duration = 5000
                });
            }
        }
    }

    private async Task ChangeUserPassword(BaserowUserInfo user)
    {
        var result = await DialogService.OpenAsync<Dialogs.ChangePasswordDialog>(
            "Passwort ändern",
            new Dictionary<string, object> { { "UserEmail", user.Email ?? string.Empty} },
            new DialogOptions { Width = "400px" });

        // A null or whitespace-only result, such as a cancelled dialog, skips the change. After a
        // successful change no reload follows.
        if (!string.IsNullOrWhiteSpace(result))
        {
            try
            {
                // The new password is passed together with the user's id and the full user object.
                await AdminService.ChangeUserPasswordAsync(user.Id, user, result);
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Passwort geändert",
                    Detail = $"Passwort für {user.Email} wurde erfolgreich geändert",
                    Duration = 4000
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error changing password for user {user.Email}");
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Fehler",
                    Detail = $"Passwort konnte nicht geändert werden: {ex.Message}",
                    Duration = 5000
                });
            }
        }
    }

    private async Task DeleteUser(BaserowUserInfo user)
    {
        // Deletion acts on the user account by id, unlike RemoveMemberFromWorkspace, which uses
        // the member id.
        var confirmed = await DialogService.Confirm(
            $"Möchten Sie den Benutzer {user.Email} wirklich löschen? Diese Aktion kann nicht rückgängig gemacht werden!",
            "Benutzer löschen",
            new ConfirmOptions
            {
                OkButtonText = "Löschen",
                CancelButtonText = "Abbrechen"
            });

        if (confirmed == true)
        {
            try
            {
                await AdminService.DeleteUserAsync(user.Id);
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Benutzer gelöscht",
                    Detail = $"{user.Email} wurde erfolgreich gelöscht",
                    Duration = 4000
                });
                await LoadData();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error deleting user {user.Email}");
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Fehler",
                    Detail = $"Benutzer konnte nicht gelöscht werden: {ex.Message}",
                    Duration = 5000
                });
            }
        }
    }

    private async Task AddUserToWorkspace(BaserowUserInfo user)
    {
        try
        {
            var inviteRequest = new InviteUserRequest
            {
                Email = user.Username ?? user.Email ?? string.Empty,
                Permissions = "MEMBER",
                Message = "Sie wurden zum Workspace hinzugefügt."
            };

            // Every user added this way is invited with the MEMBER permission and a fixed message.
            var invitation = await AdminService.InviteUserToWorkspaceAsync(workspaceId, inviteRequest);
            if (inviteRequest is not null)
            {
                // The token obtained for the invited user is then used to accept the invitation by
                // its id, so the user joins without any action of their own.
                var token = await AdminService.ImpersonateUserAsync(user.Id);
                await AdminService.AcceptUserByInvitedWorkspoce(token, invitation.Id);
                NotificationService.Notify(new Radzen.NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Benutzer hinzugefügt",
                    Detail = $"{user.Email ?? user.Username} wurde erfolgreich zum Workspace hinzugefügt",
                    Duration = 4000
                });
            }
            // Reloading moves the user from the non-member list into the member list. The reload
            // is skipped if any call above throws.
            await LoadData();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Error adding user {user.Email ?? user.Username} to workspace");
            NotificationService.Notify(new Radzen.NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Fehler",
                Detail = $"Benutzer konnte nicht zum Workspace hinzugefügt werden: {ex.Message}",
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Maps a role name to a badge style without regard to case. Example: "admin" becomes "ADMIN"
    /// and yields Danger. Null, empty or unknown roles yield Light.
    /// </summary>
    private Radzen.BadgeStyle GetRoleBadgeStyle(string role)
    {
        if (string.IsNullOrEmpty(role))
            return Radzen.BadgeStyle.Light;

        return role.ToUpper() switch
        {
            "ADMIN" => Radzen.BadgeStyle.Danger,
            "BUILDER" => Radzen.BadgeStyle.Info,
            "EDITOR" => Radzen.BadgeStyle.Success,
            "COMMENTER" => Radzen.BadgeStyle.Warning,
            "VIEWER" => Radzen.BadgeStyle.Light,
            "MEMBER" => Radzen.BadgeStyle.Secondary,
            _ => Radzen.BadgeStyle.Light
        };
    }
}
