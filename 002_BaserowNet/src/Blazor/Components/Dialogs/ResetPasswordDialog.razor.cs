/*
 * Shows a dialog that asks the AdminBaserowService to send a password-reset email for the user
 * named by the UserIdentifier parameter. The identifier is displayed in a disabled text box, so it
 * comes from the opener and the user can only confirm or cancel. The IsResetting flag, shared
 * between rendering and both click handlers, disables the buttons and shows a busy state while the
 * request runs, and cancelling is refused during that time. On success a notification appears and
 * the dialog closes with true. On failure the error is logged and shown, and the dialog stays open
 * for another attempt.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using Baserow.Net.Services;

namespace Baserow.Net.Blazor.Components.Dialogs;

public class ResetPasswordDialog : ComponentBase
{
    [Inject]
    private ILogger<ResetPasswordDialog> Logger { get; set; } = null!;

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    [Inject]
    private NotificationService NotificationService { get; set; } = null!;

    [Inject]
    private AdminBaserowService AdminService { get; set; } = null!;

    [Parameter]
    public string UserIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// True only from just before the service call until its finally block; BuildRenderTree reads
    /// it to disable the buttons, and OnCancelClick reads it to refuse closing.
    /// </summary>
    private bool IsResetting = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 1rem;");
        builder.OpenComponent<RadzenStack>(2);
        builder.AddComponentParameter(3, "Gap", "1rem");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<RadzenAlert>(5);
            stack.AddComponentParameter(6, "AlertStyle", AlertStyle.Info);
            stack.AddComponentParameter(7, "Shade", Shade.Darker);
            stack.AddComponentParameter(8, "Variant", Variant.Flat);
            stack.AddAttribute(9, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<RadzenText>(10);
                alert.AddComponentParameter(11, "TextStyle", TextStyle.Body2);
                alert.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(13, "\r\n                Ein Link zum Zurücksetzen des Passworts wird an die E-Mail-Adresse des Benutzers gesendet.\r\n            ");
                }));
                alert.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(14, "\r\n\r\n        ");

            stack.OpenComponent<RadzenFormField>(15);
            stack.AddComponentParameter(16, "Text", "Benutzername oder E-Mail");
            stack.AddComponentParameter(17, "Variant", Variant.Outlined);
            stack.AddAttribute(18, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RadzenTextBox>(19);
                field.AddComponentParameter(20, "Style", "width: 100%;");
                // Read-only display: the shown value is the identifier supplied by the opener, not
                // something typed here.
                field.AddComponentParameter(21, "Disabled", true);
                field.AddComponentParameter(22, "Placeholder", "E-Mail-Adresse");
                field.AddComponentParameter(23, "Value", UserIdentifier);
                field.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { UserIdentifier = value; }));
                field.AddComponentParameter(25, "ValueExpression", (Expression<Func<string>>)(() => UserIdentifier));
                field.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(26, "\r\n\r\n        ");

            stack.OpenComponent<RadzenStack>(27);
            stack.AddComponentParameter(28, "Orientation", Orientation.Horizontal);
            stack.AddComponentParameter(29, "Gap", "0.5rem");
            stack.AddComponentParameter(30, "Style", "margin-top: 1rem;");
            stack.AddAttribute(31, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<RadzenButton>(32);
                buttons.AddComponentParameter(33, "Text", "Passwort zurücksetzen");
                buttons.AddComponentParameter(34, "ButtonStyle", ButtonStyle.Primary);
                buttons.AddComponentParameter(35, "Icon", "lock_reset");
                buttons.AddComponentParameter(36, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnResetClick));
                // Disabled and IsBusy both follow IsResetting, so a second click cannot start a
                // parallel request while one is pending.
                buttons.AddComponentParameter(37, "Disabled", IsResetting);
                buttons.AddComponentParameter(38, "IsBusy", IsResetting);
                buttons.AddComponentParameter(39, "BusyText", "Wird zurückgesetzt...");
                buttons.CloseComponent();
                buttons.AddMarkupContent(40, "\r\n            ");
                buttons.OpenComponent<RadzenButton>(41);
                buttons.AddComponentParameter(42, "Text", "Abbrechen");
                buttons.AddComponentParameter(43, "ButtonStyle", ButtonStyle.Secondary);
                buttons.AddComponentParameter(44, "Icon", "close");
                buttons.AddComponentParameter(45, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClick));
                buttons.AddComponentParameter(46, "Disabled", IsResetting);
                buttons.CloseComponent();
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Async click handler whose steps are: validate the identifier, mark busy and re-render, await
    /// the service, then either notify and close or notify and stay open.
    /// </summary>
    private async Task OnResetClick()
    {
        // Stops on a null, empty or whitespace identifier, for example when the parameter keeps
        // its default empty string; the service is not called and IsResetting is never set, so
        // nothing needs resetting.
        if (string.IsNullOrWhiteSpace(UserIdentifier))
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Warning,
                Summary = "Ungültige Eingabe",
                Detail = "Bitte geben Sie eine E-Mail-Adresse ein.",
                Duration = 4000
            });
            return;
        }

        IsResetting = true;
        // Renders before the await so the busy text and disabled buttons appear at once rather
        // than only after the call returns.
        StateHasChanged();

        try
        {
            await AdminService.SendResetPasswordEmailAsync(UserIdentifier);

            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "E-Mail gesendet",
                Detail = $"Ein Link zum Zurücksetzen des Passworts wurde an {UserIdentifier} gesendet.",
                Duration = 5000
            });

            // Closes with true so the opener can distinguish a sent email from a cancel, which
            // closes with null.
            DialogService.Close(true);
        }
        catch (Exception ex)
        {
            // Logs the identifier as a structured property alongside the exception; the exception
            // message is also passed to the user in the notification below.
            Logger.LogError(ex, "Error resetting password for {UserIdentifier}", UserIdentifier);
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Fehler",
                Detail = $"Passwort konnte nicht zurückgesetzt werden: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // Runs on success and failure alike, so after an error both buttons are enabled again
            // and the user can retry or cancel.
            IsResetting = false;
            StateHasChanged();
        }
    }

    private void OnCancelClick()
    {
        // Ignored while a reset is running, so the dialog cannot close with null while the service
        // call is still pending.
        if (IsResetting) return;
        DialogService.Close(null);
    }
}
