/*
 * Radzen dialog that returns the typed new password through DialogService.Close, or null on
 * cancel, so the caller awaiting the dialog can tell the two outcomes apart.
 */
using Microsoft.AspNetCore.Components;
using Radzen;

namespace Baserow.Net.Blazor.Components.Dialogs;

public partial class ChangePasswordDialog : ComponentBase
{
    [Inject] private DialogService DialogService { get; set; } = default!;
    [Parameter] public string UserEmail { get; set; } = string.Empty;

    private string NewPassword { get; set; } = string.Empty;

    private void OnChangeClick()
    {
        DialogService.Close(NewPassword);
    }

    private void OnCancelClick()
    {
        DialogService.Close(null);
    }
}
