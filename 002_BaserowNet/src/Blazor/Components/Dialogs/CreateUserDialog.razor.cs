/*
 * Blazor dialog component that collects a name, email, optional password and permission level,
 * asks AdminBaserowService to create the user and add them to a workspace, and reports the outcome
 * through Radzen notifications. On init it copies a workspace id claim from the signed-in user
 * into workspaceId. OnCreateClick checks form validity and an in-progress flag, builds the
 * request, calls the service and closes the dialog only on success. Failures become German
 * messages chosen by exception type. OnCancelClick reads the same IsCreating flag, so the dialog
 * cannot be cancelled while a request is running.
 */
using Baserow.Net.Models;
using Baserow.Net.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using System.Net.Mail;
using System.Net.Http;

namespace Baserow.Net.Blazor.Components.Dialogs;
public partial class CreateUserDialog : ComponentBase
{
    [Inject]
    private ILogger<CreateUserDialog> Logger { get; set; } = default!;
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject]
    private DialogService DialogService { get; set; } = default!;
    [Inject]
    private NotificationService NotificationService { get; set; } = default!;
    [Inject]
    private AdminBaserowService AdminService { get; set; } = default!;

    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "MEMBER", which matches an entry in permissionOptions, and ResetForm restores this
    /// default.
    /// </summary>
    public string SelectedPermission { get; set; } = "MEMBER";
    public string workspaceId = string.Empty;
    private bool IsCreating = false;

    /// <summary>
    /// Value is the string sent to the service as the permission, and Text is the German label for
    /// display.
    /// </summary>
    private readonly List<PermissionOption> permissionOptions = new()
    {
        new PermissionOption { Value = "MEMBER", Text = "Mitglied" },
        new PermissionOption { Value = "ADMIN", Text = "Administrator" }
    };

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        // If there is no user or no such claim, the id falls back to an empty string rather than
        // null.
        workspaceId = authState.User?.Claims.FirstOrDefault(c => c.Type == "baserow_workspace_id")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Last name and password are optional, while a first name and a well-formed email are
    /// required.
    /// </summary>
    private bool IsFormValid => !string.IsNullOrWhiteSpace(FirstName) &&
                                !string.IsNullOrWhiteSpace(Email) &&
                                IsValidEmail(Email);

    private async Task OnCreateClick()
    {
        // Stops a second click from starting a duplicate request while the first is still awaiting
        // the service.
        if (!IsFormValid || IsCreating)
            return;

        IsCreating = true;
        // Re-renders before the first await so the busy state shows while the request runs.
        StateHasChanged();

        try
        {
            // A blank last name leaves a trailing space, e.g. "Max" + " " + "" becomes "Max ",
            // which Trim turns into "Max". A blank password is sent as null rather than an empty
            // string.
            var createUserRequest = new CreateUserRequest
            {
                Name = (FirstName + " " + LastName).Trim(),
                Email = Email.Trim().ToLowerInvariant(),
                Password = !string.IsNullOrWhiteSpace(Password) ? Password : null
            };

            // The service returns the created user and the workspace invitation as a tuple, and
            // the welcome text and chosen permission go along with the request.
            var (user, invitation) = await AdminService.CreateUserAndAddToDefaultWorkspaceAsync(
                createUserRequest,
                "Willkommen. Sie wurden zum Arbeitsbereich hinzugefügt.",
                SelectedPermission
            );

            var result = new CreateUserResult
            {
                Success = true,
                User = user,
                Invitation = invitation,
                Message = $"Benutzer {user.email} wurde erfolgreich erstellt und zum Workspace hinzugefügt."
            };
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Erfolg",
                Detail = result.Message,
                Duration = 5000
            });
            
            // Only the success path closes the dialog, so after an error the entered values stay
            // for correction.
            DialogService.Close();
        }
        catch (UnauthorizedAccessException ex)
        {
            Logger.LogError(ex, "Unauthorized access while creating user");
            var result = new CreateUserResult
            {
                Success = false,
                ErrorMessage = "Sie haben nicht die erforderlichen Berechtigungen für diese Aktion."
            };

            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Berechtigung fehlt",
                Detail = result.ErrorMessage,
                Duration = 8000
            });
        }
        catch (HttpRequestException httpEx)
        {
            // The status code is only found by searching the exception message text, which
            // ExtractErrorMessage does.
            Logger.LogError(httpEx, "HTTP request error while creating user");

            // Try to extract more specific error message
            var errorMessage = ExtractErrorMessage(httpEx.Message);

            var result = new CreateUserResult
            {
                Success = false,
                ErrorMessage = errorMessage
            };

            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Fehler beim Erstellen",
                Detail = errorMessage,
                Duration = 8000
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unexpected error while creating user");
            var result = new CreateUserResult
            {
                Success = false,
                ErrorMessage = $"Unerwarteter Fehler: {ex.Message}"
            };

            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Unerwarteter Fehler",
                Detail = result.ErrorMessage,
                Duration = 8000
            });
        }
        finally
        {
            // Runs on every path, so the create button is usable again after any failure.
            IsCreating = false;
            StateHasChanged();
        }
    }

    private void OnCancelClick()
    {
        // Ignored while a request is in flight, matching the guard in OnCreateClick.
        if (IsCreating)
            return;

        DialogService.Close();
    }

    /// <summary>
    /// Clears every input and restores the default permission.
    /// </summary>
    private void ResetForm()
    {
        FirstName = string.Empty;
        LastName = string.Empty;
        Email = string.Empty;
        Password = string.Empty;
        SelectedPermission = "MEMBER";
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        try
        {
            var addr = new MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks run in order and are case-sensitive substring matches, so "400" is tested before
    /// "409" and "Email" would not match "email". If nothing matches, text over 100 characters is
    /// cut, e.g. a 150-character message becomes its first 100 characters plus "...".
    /// </summary>
    private static string ExtractErrorMessage(string fullErrorMessage)
    {
        // Try to extract a cleaner error message from the HttpRequestException
        if (fullErrorMessage.Contains("400"))
        {
            if (fullErrorMessage.Contains("email"))
                return "Diese E-Mail-Adresse ist bereits vergeben oder ungültig.";
            if (fullErrorMessage.Contains("password"))
                return "Das Passwort entspricht nicht den Anforderungen.";

            return "Ungültige Eingabedaten. Bitte überprüfen Sie Ihre Angaben.";
        }

        if (fullErrorMessage.Contains("403"))
            return "Sie haben nicht die erforderlichen Berechtigungen.";

        if (fullErrorMessage.Contains("409"))
            return "Ein Benutzer mit dieser E-Mail-Adresse existiert bereits.";

        if (fullErrorMessage.Contains("500"))
            return "Serverfehler beim Erstellen des Benutzers. Bitte versuchen Sie es später erneut.";

        // Return original message if no specific pattern matches
        return fullErrorMessage.Length > 100
            ? fullErrorMessage[..100] + "..."
            : fullErrorMessage;
    }

    /// <summary>
    /// Only Message and ErrorMessage are read here, to fill the notification text.
    /// </summary>
    public class CreateUserResult
    {
        public bool Success { get; set; }
        public BaserowUser? User { get; set; }
        public BaserowWorkspaceInvitation? Invitation { get; set; }
        public string? Message { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class PermissionOption
    {
        public string Value { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }
}
