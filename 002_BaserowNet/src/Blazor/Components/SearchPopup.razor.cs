/*
 * Backs a search popup: ToggleAsync opens or closes the Radzen popup at a target element, and
 * pressing Enter in the box sends the typed text to OnSearch, clears it and closes the popup.
 * Escape closes it without searching.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using Radzen.Blazor.Rendering;

namespace Baserow.Net.Blazor.Components;

public partial class SearchPopup : ComponentBase
{
    private RadzenPopup popupRef = null!;
    private RadzenTextBox searchInput = null!;

    private string _searchText = string.Empty;
    private string SearchText { get => _searchText; set => _searchText = value; }

    [Parameter]
    public EventCallback<string> SearchTextChanged { get; set; }

    [Parameter]
    public string Title { get; set; } = "Suche";

    [Parameter]
    public string Placeholder { get; set; } = "Suchen...";

    [Parameter]
    public EventCallback<string> OnSearch { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (searchInput is not null && popupRef.IsOpen)
        {
            // Runs after every render, not only the first, so the box regains focus each time the
            // popup re-renders; the checks skip renders while the lazy popup content does not
            // exist, before the first opening and after a close.
            await searchInput.Element.FocusAsync();
        }
    }

    public async Task ToggleAsync(ElementReference target)
    {
        if (popupRef is not null)
        {
            await popupRef.ToggleAsync(target, false);
            // Forces a render after toggling so OnAfterRenderAsync runs and can focus the box once
            // the popup is open.
            StateHasChanged();
        }
    }

    private async Task OnConfirm()
    {
        // Blank or whitespace-only text, such as "  ", does nothing: OnSearch is not raised and
        // the popup stays open.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            await OnSearch.InvokeAsync(SearchText);
            // Cleared only after the handler has awaited the text, so the next opening starts with
            // an empty box.
            SearchText = string.Empty;
            if (popupRef is not null)
            {
                await popupRef.CloseAsync();
            }
        }
    }

    private async Task OnKeyPress(KeyboardEventArgs e)
    {
        // Both key names count as confirmation.
        if (e.Key == "Enter" || e.Key == "Return")
        {
            await OnConfirm();
        }
        else if (e.Key == "Escape" && popupRef is not null)
        {
            await popupRef.CloseAsync();
        }
    }
}
