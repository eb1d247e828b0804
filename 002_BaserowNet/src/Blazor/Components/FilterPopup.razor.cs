/*
 * Shows a Radzen popup with a multi-select list of filter options and clear and apply buttons,
 * built directly in BuildRenderTree. The parent opens or closes it through ToggleAsync, passing
 * the element to anchor to. The list box writes the picks into SelectedValues as option Value
 * strings. Applying maps those strings back to the matching FilterOption objects, passes them to
 * OnFilter and closes the popup; clearing only empties the picks. popupRef is captured during
 * rendering, so the popup methods do anything only after the first render.
 */
using Baserow.Net.Components.HelperModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Radzen.Blazor.Rendering;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Baserow.Net.Blazor.Components
{
    public partial class FilterPopup : ComponentBase
    {
        private RadzenPopup? popupRef;
        /// <summary>
        /// Holds the Value strings of the checked options; it starts empty and is replaced rather
        /// than mutated, both by the list box and by OnClear.
        /// </summary>
        private IEnumerable<string> _selectedValues = new List<string>();

        [Parameter]
        public IEnumerable<FilterOption> FilterOptions { get; set; } = new List<FilterOption>();

        [Parameter]
        public string Title { get; set; } = "Filter";

        [Parameter]
        public string ClearText { get; set; } = "Zurücksetzen";

        [Parameter]
        public string ConfirmText { get; set; } = "Anwenden";

        [Parameter]
        public EventCallback<List<FilterOption>> OnFilter { get; set; }

        /// <summary>
        /// Public so a parent holding a reference can read or preset the picks; setting it does not
        /// re-render by itself, and the next render hands the value to the list box.
        /// </summary>
        public IEnumerable<string> SelectedValues
        {
            get => _selectedValues;
            set => _selectedValues = value;
        }

        public async Task ToggleAsync(ElementReference target)
        {
            // Before the first render popupRef is still null, so the call does nothing instead of
            // failing.
            if (popupRef != null)
            {
                await popupRef.ToggleAsync(target);
                StateHasChanged();
            }
        }

        private async Task OnConfirm()
        {
            // Filters FilterOptions rather than SelectedValues, so the result keeps the options'
            // order and drops picks with no matching option: options a, b, c with picks [c, x, a]
            // yield [a, c]. Contains scans the picks once per option.
            var selectedOptions = FilterOptions
                .Where(option => SelectedValues.Contains(option.Value))
                .ToList();

            // The callback is awaited before closing, so the parent handles the filter while the
            // popup is still open.
            await OnFilter.InvokeAsync(selectedOptions);

            if (popupRef != null)
            {
                await popupRef.CloseAsync();
            }
        }

        /// <summary>
        /// Only resets the picks; OnFilter is not raised and the popup stays open, so the parent's
        /// filter stays unchanged until the user confirms.
        /// </summary>
        private void OnClear()
        {
            SelectedValues = new List<string>();
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, @"<style type=""text/css"">
    .my-popup {
        display: none;
        position: absolute;
        overflow: hidden;
        width: 400px;
        max-width: 90vw;
        max-height: 400px;
        border: var(--rz-panel-border);
        background-color: var(--rz-panel-background-color);
        box-shadow: var(--rz-panel-shadow);
        border-radius: var(--rz-border-radius)
    }
</style>

");
            builder.OpenComponent<RadzenPopup>(1);
            builder.AddComponentParameter(2, "Style", "width: 400px; max-width: 90vw;");
            builder.AddEventStopPropagationAttribute(3, "onclick", true);
            builder.AddComponentParameter(4, "Lazy", false);
            builder.AddComponentParameter(5, "class", "my-popup");
            builder.AddAttribute(6, "ChildContent", new RenderFragment(RenderCard));
            builder.AddComponentReferenceCapture(42, value => popupRef = (RadzenPopup)value);
            builder.CloseComponent();
        }

        private void RenderCard(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenCard>(7);
            builder.AddComponentParameter(8, "Style", "margin: 0; box-shadow: 0 4px 12px rgba(0,0,0,0.15);");
            builder.AddAttribute(9, "ChildContent", new RenderFragment(RenderCardContent));
            builder.CloseComponent();
        }

        private void RenderCardContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenStack>(10);
            builder.AddComponentParameter(11, "Gap", "1rem");
            builder.AddAttribute(12, "ChildContent", new RenderFragment(content =>
            {
                content.OpenComponent<RadzenText>(13);
                content.AddComponentParameter(14, "TextStyle", TextStyle.H6);
                content.AddAttribute(15, "ChildContent", new RenderFragment(text => text.AddContent(16, Title)));
                content.CloseComponent();

                // The list box is bound two-way by hand: Value feeds SelectedValues in,
                // ValueChanged stores the new set and ValueExpression names the bound property.
                // TextProperty and ValueProperty name FilterOption members, so the list box values
                // are the same Value strings that OnConfirm matches against.
                content.OpenComponent<RadzenListBox<IEnumerable<string>>>(18);
                content.AddComponentParameter(19, "Data", FilterOptions);
                content.AddComponentParameter(20, "Multiple", true);
                content.AddComponentParameter(21, "TextProperty", "Text");
                content.AddComponentParameter(22, "ValueProperty", "Value");
                content.AddComponentParameter(23, "Style", "width: 100%; max-height: 250px;");
                content.AddComponentParameter(24, "class", "rz-overflow-auto");
                content.AddComponentParameter(25, "Value", SelectedValues);
                // Creating the callback with this as receiver makes Blazor re-render this
                // component after it runs, so no explicit StateHasChanged is needed here.
                content.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, value => { SelectedValues = value; }));
                content.AddComponentParameter(27, "ValueExpression", (Expression<Func<IEnumerable<string>>>)(() => SelectedValues));
                content.CloseComponent();

                content.OpenComponent<RadzenStack>(29);
                content.AddComponentParameter(30, "Orientation", Orientation.Horizontal);
                content.AddComponentParameter(31, "Gap", "0.5rem");
                content.AddComponentParameter(32, "JustifyContent", JustifyContent.End);
                content.AddAttribute(33, "ChildContent", new RenderFragment(buttons =>
                {
                    buttons.OpenComponent<RadzenButton>(34);
                    buttons.AddComponentParameter(35, "Text", ClearText);
                    buttons.AddComponentParameter(36, "Variant", Variant.Text);
                    buttons.AddComponentParameter(37, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
                    buttons.CloseComponent();

                    buttons.OpenComponent<RadzenButton>(39);
                    buttons.AddComponentParameter(40, "Text", ConfirmText);
                    buttons.AddComponentParameter(41, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
                    buttons.CloseComponent();
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
