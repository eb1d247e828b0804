using Microsoft.AspNetCore.Components;

namespace Baserow.Net.Blazor.Components
{
    public partial class ActionBar : ComponentBase
    {
        /// <summary>
        /// An unset EventCallback is a no-op on InvokeAsync, so a shown button whose callback is
        /// unassigned does nothing when clicked.
        /// </summary>
        [Parameter] public EventCallback OnSearchClick { get; set; }
        [Parameter] public EventCallback OnSortClick { get; set; }
        [Parameter] public EventCallback OnFilterClick { get; set; }
        [Parameter] public RenderFragment? CustomActions { get; set; }

        /// <summary>
        /// Title is declared but the markup shown never renders it.
        /// </summary>
        [Parameter] public string Title { get; set; } = string.Empty;

        // Parameters to toggle button visibility:
        [Parameter] public bool ShowSearchIcon { get; set; } = true;
        /// <summary>
        /// Each Show flag hides the button both in the wide layout and in the split-button menu
        /// used on small screens.
        /// </summary>
        [Parameter] public bool ShowSortIcon { get; set; } = true;
        [Parameter] public bool ShowFilterIcon { get; set; } = true;
        /// <summary>
        /// Clear has no stored reference, unlike search, sort and filter.
        /// </summary>
        [Parameter] public bool ShowClearIcon { get; set; } = true;
        [Parameter] public EventCallback OnClearClick { get; set; }

        // Sichtbarkeitssteuerung für MoreActions
        [Parameter] public bool ShowMoreActions { get; set; } = true;

        // Nutzerdefinierte "Weitere" Aktionen
        [Parameter] public IEnumerable<FilterAction> MoreActions { get; set; } = new List<FilterAction>();

        /// <summary>
        /// The split-button items have no click handler of their own: the split button reports the
        /// clicked item, and the item's Value picks the action. A click on the main part reports no
        /// item and does nothing.
        /// </summary>
        private async Task OnMenuItemClick(Radzen.Blazor.RadzenSplitButtonItem? item)
        {
            switch (item?.Value)
            {
                case "search": await OnSearchClick.InvokeAsync(); break;
                case "sort": await OnSortClick.InvokeAsync(); break;
                case "filter": await OnFilterClick.InvokeAsync(); break;
                case "clear": await OnClearClick.InvokeAsync(); break;
                case string value when value.StartsWith("more:"):
                    var action = MoreActions.FirstOrDefault(a => "more:" + a.Text == value);
                    if (action != null) await action.OnClick.InvokeAsync();
                    break;
            }
        }

        // Referenzen auf die Buttons im Template
        public Radzen.Blazor.RadzenButton searchButton;
        public Radzen.Blazor.RadzenButton sortButton;
        public Radzen.Blazor.RadzenButton filterButton;

        /// <summary>
        /// One action becomes a button on wide screens and a split-button item on narrow screens;
        /// IsDisabled applies in both layouts.
        /// </summary>
        public class FilterAction
        {
            public string Text { get; set; } = string.Empty;
            public string Icon { get; set; } = string.Empty;
            public bool IsDisabled { get; set; }
            public EventCallback OnClick { get; set; }
        }
    }
}
