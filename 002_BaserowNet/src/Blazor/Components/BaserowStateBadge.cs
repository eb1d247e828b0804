/*
 * Shows a clickable colored badge for a single-select value and a popup listing every option as a
 * badge in its own color. Clicking the main badge asks a script helper whether 250 pixels fit
 * below the badge and, if not, adds a class that shifts the popup upward before toggling it open
 * at the badge. Picking an option stores it, reports it through OnSelectionChanged and closes the
 * popup. Color names map to fixed hex backgrounds, and the text color is chosen from the
 * brightness of that background. The component emits its own style and script markup, which the
 * popup class and the measuring call rely on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Baserow.Net.Models.References;
using Radzen.Blazor;
using Radzen.Blazor.Rendering;

namespace Baserow.Net.Blazor.Components
{
    public class BaserowStateBadge : ComponentBase
    {
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        [Parameter]
        public SelectOption? SelectedOption { get; set; }

        [Parameter]
        public List<SelectOption> Options { get; set; } = new();

        [Parameter]
        public EventCallback<SelectOption?> OnSelectionChanged { get; set; }

        /// <summary>
        /// Both references are filled by reference capture after the first render and stay null
        /// before it.
        /// </summary>
        private RadzenPopup? popup;
        private RadzenBadge? statusBadge;
        /// <summary>
        /// Mirrors whether this component opened the popup; TogglePopup also checks the popup's own
        /// state because the two can differ.
        /// </summary>
        private bool isPopupOpen = false;
        /// <summary>
        /// Either empty or "open-upwards", a class defined in the style block that lifts the popup
        /// above its anchor.
        /// </summary>
        private string popupDirectionClass = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenBadge>(0);
            builder.AddComponentParameter(1, "Text", SelectedOption?.Value ?? "Keine Auswahl");
            builder.AddComponentParameter(2, "Style",
                $"background: {GetColor(SelectedOption?.Color)} !important; color: {GetTextColor(SelectedOption?.Color)} !important; cursor: pointer; transition: transform 0.1s ease; font-size: 0.875rem; font-weight: 500; padding: 0.375rem 0.75rem; min-width: 120px; text-align: center; {GetEmptyStateStyle()}");
            builder.AddComponentParameter(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePopup));
            // The captured badge serves as the popup's anchor and as the element the script helper
            // measures.
            builder.AddComponentReferenceCapture(4, value => statusBadge = (RadzenBadge)value);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n\n");

            builder.OpenComponent<RadzenPopup>(6);
            // The direction class reaches the popup only when this component renders again.
            builder.AddComponentParameter(7, "class", "status-popup " + popupDirectionClass);
            builder.AddComponentParameter(8, "Lazy", true);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(popupContent =>
            {
                popupContent.OpenComponent<RadzenStack>(10);
                popupContent.AddComponentParameter(11, "Gap", "0.25rem");
                popupContent.AddComponentParameter(12, "Style", "padding: 0.5rem;");
                popupContent.AddAttribute(13, "ChildContent", (RenderFragment)(stack =>
                {
                    foreach (var option in Options)
                    {
                        stack.OpenComponent<RadzenBadge>(14);
                        stack.AddComponentParameter(15, "Text", option.Value ?? "Keine Auswahl");
                        stack.AddComponentParameter(16, "Style",
                            $"background: {GetColor(option.Color)} !important; color: {GetTextColor(option.Color)} !important; cursor: pointer; transition: transform 0.1s ease; font-size: 0.875rem; font-weight: 500; padding: 0.375rem 0.75rem; min-width: 120px; text-align: center; width: 100%;");
                        // Each pass of foreach has its own variable, so every click handler
                        // selects its own option.
                        stack.AddComponentParameter(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOption(option)));
                        stack.CloseComponent();
                    }
                }));
                popupContent.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(18, value => popup = (RadzenPopup)value);
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\n\n");

            // The 250px max-height here matches the popupHeight used by the script helper;
            // changing one without the other makes the direction check inaccurate.
            builder.AddMarkupContent(20,
                "<style>\n" +
                "    .status-popup{\n" +
                "        display: none;\n" +
                "        position: absolute;\n" +
                "        overflow-y: auto;\n" +
                "        overflow-x: hidden;\n" +
                "        max-height: 250px;\n" +
                "        width: auto;\n" +
                "        min-width: 150px;\n" +
                "        max-width: 300px;\n" +
                "        border: var(--rz-panel-border);\n" +
                "        background-color: var(--rz-panel-background-color);\n" +
                "        box-shadow: var(--rz-panel-shadow);\n" +
                "        border-radius: var(--rz-border-radius);\n" +
                "        z-index: 1000;\n" +
                "    }\n" +
                "\n" +
                "    .status-popup.open-upwards {\n" +
                "        transform: translateY(-100%);\n" +
                "        margin-top: -8px;\n" +
                "    }\n" +
                "</style>\n\n");

            // The helper returns true when no element is given or when the space from the
            // element's bottom edge to the bottom of the window is at least 250 pixels.
            builder.AddMarkupContent(21,
                "<script>\n" +
                "    window.baserowStateBadgeHelpers = {\n" +
                "        hasSpaceBelow: function(element) {\n" +
                "            if (!element) return true;\n" +
                "            const rect = element.getBoundingClientRect();\n" +
                "            const spaceBelow = window.innerHeight - rect.bottom;\n" +
                "            const popupHeight = 250; // max-height of popup\n" +
                "            return spaceBelow >= popupHeight;\n" +
                "        }\n" +
                "    };\n" +
                "</script>");
        }

        private async Task TogglePopup()
        {
            if (popup != null)
            {
                // A click outside closes the popup without this flag knowing, so the popup's own
                // state is asked too.
                if (isPopupOpen && popup.IsOpen)
                {
                    await popup.CloseAsync();
                    isPopupOpen = false;
                    // Clears the direction so the next opening is measured again.
                    popupDirectionClass = "";
                }
                else
                {
                    // The direction is measured before the popup opens, so the class set here is
                    // the one applied on the next render.
                    await DeterminePopupDirection();
                    // A click can only come from a rendered badge, so the reference captured after
                    // rendering is expected to be set here.
                    await popup.ToggleAsync(statusBadge!.Element);
                    isPopupOpen = true;
                }
            }
        }

        private async Task DeterminePopupDirection()
        {
            if (statusBadge == null) return;

            try
            {
                var canFitBelow = await JSRuntime.InvokeAsync<bool>("baserowStateBadgeHelpers.hasSpaceBelow", statusBadge.Element);

                // Not enough room below sets the class that makes the popup open upward.
                popupDirectionClass = canFitBelow ? "" : "open-upwards";
            }
            catch
            {
                // Any interop failure, for example when the helper script is not defined, falls
                // back to opening downward.
                popupDirectionClass = "";
            }
        }

        private async Task SelectOption(SelectOption option)
        {
            // Setting the parameter locally makes the badge show the pick at once, even before the
            // parent renders again.
            SelectedOption = option;
            await OnSelectionChanged.InvokeAsync(option);

            if (popup != null)
            {
                await popup.CloseAsync();
                isPopupOpen = false;
            }
        }

        private string GetEmptyStateStyle()
        {
            if (SelectedOption == null)
            {
                return "opacity: 0.6;";
            }
            return "";
        }

        /// <summary>
        /// The result depends only on the background from GetColor, so a named color and its hex
        /// value give the same text color.
        /// </summary>
        private string GetTextColor(string? color)
        {
            var bg = GetColor(color);
            // Only backgrounds of at least seven characters starting with "#" are parsed; "#abc"
            // or "var(--rz-secondary)" always get white text.
            if (bg.StartsWith("#") && bg.Length >= 7)
            {
                int r = Convert.ToInt32(bg.Substring(1, 2), 16);
                int g = Convert.ToInt32(bg.Substring(3, 2), 16);
                int b = Convert.ToInt32(bg.Substring(5, 2), 16);

                // Weighted sum of the three channels; example "#e0e0e0" gives 224 per channel, so
                // brightness is 224.
                double brightness = (0.299 * r + 0.587 * g + 0.114 * b);

                // Above 186 dark text is used: 224 gives "#333333", while "#ff7b69" (darker-red)
                // gives 76.2 + 72.2 + 12.0 = 160.4 and therefore white.
                return brightness > 186 ? "#333333" : "#ffffff";
            }
            return "#ffffff";
        }

        private string GetColor(string? color)
        {
            // Null or empty falls back to light gray, which yields dark text in GetTextColor.
            if (string.IsNullOrEmpty(color))
            {
                return "#e0e0e0"; // Light gray for empty state
            }

            // Matching ignores letter case, so "Dark-Blue" maps like "dark-blue".
            return color.ToLower() switch
            {
                "light-blue" => "#f0f4fc",
                "light-green" => "#ecfcf1",
                "light-cyan" => "#cff5fa",
                "light-yellow" => "#fffbf0",
                "light-orange" => "#fffbf0",
                "light-red" => "#fff2f0",
                "light-brown" => "#f5e6dc",
                "light-purple" => "#f9f1fd",
                "light-pink" => "#f7e1f2",
                "light-gray" => "#f5f5f5",

                "blue" => "#dae4fd",
                "green" => "#d0f6dc",
                "cyan" => "#a0ebf5",
                "yellow" => "#ffe9b4",
                "orange" => "#fff4da",
                "red" => "#ffdeda",
                "brown" => "#f5ceb0",
                "purple" => "#dfb9f7",
                "pink" => "#f7b2e7",
                "gray" => "#d7d8d9",

                "dark-blue" => "#acc8f8",
                "dark-green" => "#a0eeba",
                "dark-cyan" => "#70e0ef",
                "dark-yellow" => "#ffdd8f",
                "dark-orange" => "#ffe9b4",
                "dark-red" => "#ffbdb4",
                "dark-brown" => "#f5c098",
                "dark-purple" => "#cf96f2",
                "dark-pink" => "#f285d9",
                "dark-gray" => "#b5b5b7",

                "darker-blue" => "#689ef1",
                "darker-green" => "#41dd75",
                "darker-cyan" => "#41d6ea",
                "darker-yellow" => "#ffd269",
                "darker-orange" => "#ffd269",
                "darker-red" => "#ff7b69",
                "darker-brown" => "#f5a96e",
                "darker-purple" => "#bf73ee",
                "darker-pink" => "#ff6dde",
                "darker-gray" => "#b5b5b7",
                _ => color.StartsWith("#") ? color : "var(--rz-secondary)"
            };
        }
    }
}
