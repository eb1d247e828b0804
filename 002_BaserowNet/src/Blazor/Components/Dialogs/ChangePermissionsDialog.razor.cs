/*
 * Radzen dialog for choosing MEMBER or ADMIN for a user. It starts from the caller's current
 * permission and closes with the chosen string, or with null when cancelled.
 */
using Microsoft.AspNetCore.Components;
using Radzen;

namespace Baserow.Net.Blazor.Components.Dialogs;

public partial class ChangePermissionsDialog : ComponentBase
{
    [Inject] private DialogService DialogService { get; set; } = default!;
    [Parameter] public string UserEmail { get; set; } = string.Empty;
    [Parameter] public string CurrentPermission { get; set; } = "MEMBER";

    private string SelectedPermission { get; set; } = "MEMBER";
    private string[] Permissions = { "MEMBER", "ADMIN" };

    protected override void OnInitialized()
    {
        // This copy is taken only once, at initialization, so a later change to CurrentPermission
        // from the parent does not overwrite a selection the user has already made.
        SelectedPermission = CurrentPermission;
    }

    private void OnSaveClick()
    {
        DialogService.Close(SelectedPermission);
    }

    private void OnCancelClick()
    {
        DialogService.Close(null);
    }
}
