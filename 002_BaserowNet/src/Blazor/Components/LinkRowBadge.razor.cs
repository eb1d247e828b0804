/*
 * Renders a clickable badge showing the selected item and a popup that lists every item as its own
 * badge, so the user can pick one or clear the choice. Clicking the badge runs TogglePopup, which
 * first asks a browser function whether there is room below the badge and sets a CSS class that
 * shifts the popup upward if there is not. Picking an item goes through SelectItem, which stores
 * it, tells the parent through OnSelectionChanged and closes the popup. Display text, selection
 * matching and colours are worked out on each render from SelectedItem and the optional
 * TextSelector and ValueSelector delegates.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Radzen.Blazor;
using Radzen.Blazor.Rendering;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Baserow.Net.Blazor.Components
{
    public partial class LinkRowBadge<TItem> : ComponentBase
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        private RadzenPopup? popup;
        private RadzenBadge? itemBadge;
        /// <summary>
        /// Either empty or open-upwards. It is read into the popup's class during rendering, so a
        /// change shows up only when this component renders again.
        /// </summary>
        private string popupDirectionClass = "";
        /// <summary>
        /// Tracks open state locally, because the popup can also be closed by SelectItem; both
        /// paths must reset this flag. A click outside closes the popup without resetting it, so
        /// TogglePopup asks the popup's own state too.
        /// </summary>
        private bool isPopupOpen = false;

        [Parameter] public List<TItem> Items { get; set; } = new List<TItem>();
        [Parameter] public TItem? SelectedItem { get; set; }
        [Parameter] public EventCallback<TItem?> OnSelectionChanged { get; set; }
        /// <summary>
        /// Optional delegates: without TextSelector an item's ToString is shown, and without
        /// ValueSelector items are matched with Equals.
        /// </summary>
        [Parameter] public Func<TItem, string>? TextSelector { get; set; }
        [Parameter] public Func<TItem, int>? ValueSelector { get; set; }
        [Parameter] public bool AllowClear { get; set; } = true;
        [Parameter] public string EmptyText { get; set; } = "Keine Auswahl";

        private async Task TogglePopup()
        {
            if (popup != null)
            {
                if (isPopupOpen && popup.IsOpen)
                {
                    await popup.CloseAsync();
                    // Clearing the direction class puts the popup back to downward placement on
                    // the next render.
                    isPopupOpen = false;
                    popupDirectionClass = "";
                }
                else
                {
                    // The direction check runs before opening so the class reflects the badge's
                    // current position. itemBadge is captured in the same render as popup, so it
                    // is assumed non-null here.
                    await DeterminePopupDirection();
                    await popup.ToggleAsync(itemBadge!.Element);
                    isPopupOpen = true;
                }
            }
        }

        private async Task DeterminePopupDirection()
        {
            if (itemBadge == null) return;

            try
            {
                // Use JavaScript to get the actual window height and badge position
                bool shouldOpenUpwards = await JSRuntime.InvokeAsync<bool>(
                    "linkRowBadgeHelpers.hasSpaceBelow",
                    itemBadge.Element
                );

                // A true result from hasSpaceBelow means at least 250 pixels remain under the
                // badge and gives the empty, downward class; false gives open-upwards. Example: in
                // an 800px window, a badge ending at 600px leaves 200px, so the popup opens
                // upwards.
                popupDirectionClass = shouldOpenUpwards ? "" : "open-upwards";
            }
            catch
            {
                // Default to downward if JS interop fails
                popupDirectionClass = "";
            }
        }

        private async Task SelectItem(TItem? item)
        {
            // SelectedItem is set locally so the badge updates at once, but a parent that supplies
            // this parameter overwrites it on its next render. The popup closes only after the
            // callback has completed.
            SelectedItem = item;
            await OnSelectionChanged.InvokeAsync(item);
            
            if (popup != null)
            {
                await popup.CloseAsync();
                isPopupOpen = false;
            }
        }

        private string GetDisplayText()
        {
            if (SelectedItem == null)
                return EmptyText;
            
            return GetItemText(SelectedItem);
        }

        private string GetItemText(TItem item)
        {
            // Fallback chain: a null item gives EmptyText, then TextSelector is used, then
            // ToString, and EmptyText again if ToString returns null.
            if (item == null) return EmptyText;
            
            if (TextSelector != null)
                return TextSelector(item);
            
            return item.ToString() ?? EmptyText;
        }

        private bool IsSelected(TItem item)
        {
            if (SelectedItem == null || item == null)
                return false;

            // With a ValueSelector, two distinct instances count as the same item when their int
            // keys match, for example two objects that both map to 5.
            if (ValueSelector != null)
                return ValueSelector(SelectedItem).Equals(ValueSelector(item));
            
            return SelectedItem.Equals(item);
        }

        private string GetBadgeColor()
        {
            if (SelectedItem == null)
                return "#e0e0e0"; // Light gray for empty state
            
            return "var(--rz-info)"; // Default info color
        }

        private string GetTextColor()
        {
            // This compares against the literal returned by GetBadgeColor, so the two must change
            // together.
            var bgColor = GetBadgeColor();
            // Simple contrast logic
            return bgColor == "#e0e0e0" ? "#333333" : "#ffffff";
        }

        private string GetEmptyStateStyle()
        {
            return SelectedItem == null ? "opacity: 0.6;" : "";
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenBadge>(0);
            builder.AddComponentParameter(1, "Text", GetDisplayText());
            builder.AddComponentParameter(2, "Style", $"background: {GetBadgeColor()} !important; color: {GetTextColor()} !important; cursor: pointer; transition: transform 0.1s ease; font-size: 0.875rem; font-weight: 500; padding: 0.375rem 0.75rem; min-width: 120px; text-align: center; {GetEmptyStateStyle()}");
            builder.AddComponentParameter(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePopup));
            builder.AddComponentReferenceCapture(4, value => itemBadge = (RadzenBadge)value);
            builder.CloseComponent();

            builder.OpenComponent<RadzenPopup>(6);
            builder.AddComponentParameter(7, "class", "linkrow-popup " + popupDirectionClass);
            builder.AddComponentParameter(8, "Lazy", true);
            builder.AddAttribute(9, "ChildContent", new RenderFragment(RenderPopupContent));
            builder.AddComponentReferenceCapture(22, value => popup = (RadzenPopup)value);
            builder.CloseComponent();

            builder.AddMarkupContent(24, @"<style>
    .linkrow-popup{
        display: none;
        position: absolute;
        overflow-y: auto;
        overflow-x: hidden;
        max-height: 250px;
        width: auto;
        min-width: 150px;
        max-width: 300px;
        border: var(--rz-panel-border);
        background-color: var(--rz-panel-background-color);
        box-shadow: var(--rz-panel-shadow);
        border-radius: var(--rz-border-radius);
        z-index: 1000;
    }

    .linkrow-popup.open-upwards {
        transform: translateY(-100%);
        margin-top: -8px;
    }
</style>

");
            // The script defines the hasSpaceBelow helper that DeterminePopupDirection calls. Its
            // 250 mirrors the popup's max-height, and a missing element counts as having room
            // below.
            builder.AddMarkupContent(25, @"<script>
    window.linkRowBadgeHelpers = {
        hasSpaceBelow: function(element) {
            if (!element) return true;
            const rect = element.getBoundingClientRect();
            const spaceBelow = window.innerHeight - rect.bottom;
            const popupHeight = 250; // max-height of popup
            return spaceBelow >= popupHeight;
        }
    };
</script>");
        }

        private void RenderPopupContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenStack>(10);
            builder.AddComponentParameter(11, "Gap", "0.25rem");
            builder.AddComponentParameter(12, "Style", "padding: 0.5rem;");
            builder.AddAttribute(13, "ChildContent", new RenderFragment(list =>
            {
                // The clear entry appears only when clearing is allowed and something is selected.
                // Choosing it passes default, which is null for reference types and makes the
                // badge show EmptyText.
                if (AllowClear && SelectedItem != null)
                {
                    list.OpenComponent<RadzenBadge>(14);
                    list.AddComponentParameter(15, "Text", "Keine Auswahl");
                    list.AddComponentParameter(16, "Style", "background: #e0e0e0 !important; color: #333333 !important; cursor: pointer; transition: transform 0.1s ease; opacity: 0.6; font-size: 0.875rem; font-weight: 500; padding: 0.375rem 0.75rem; min-width: 120px; text-align: center; width: 100%;");
                    list.AddComponentParameter(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(default)));
                    list.CloseComponent();
                }

                // Each badge's click lambda captures its own loop item, so clicking it selects
                // that item. The selected item is drawn at full opacity and the rest at 0.7.
                foreach (var item in Items)
                {
                    var opacity = IsSelected(item) ? "1" : "0.7";
                    list.OpenComponent<RadzenBadge>(18);
                    list.AddComponentParameter(19, "Text", GetItemText(item));
                    list.AddComponentParameter(20, "Style", "background: var(--rz-info) !important; color: #ffffff !important; cursor: pointer; transition: transform 0.1s ease; opacity: " + opacity + "; font-size: 0.875rem; font-weight: 500; padding: 0.375rem 0.75rem; min-width: 120px; text-align: center; width: 100%;");
                    list.AddComponentParameter(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(item)));
                    list.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
    }
}
