/*
 * Keeps a draft date in selectedDate, separate from the bound SelectedDateTime, and edits it in a
 * Radzen popup anchored to DateStack. OpenDateTimePicker toggles the popup and raises a past draft
 * to now. OK copies the draft into SelectedDateTime and raises both callbacks, while Cancel resets
 * the draft from it. isPopupOpen tracks visibility so the same opener can also close the popup.
 */
using Microsoft.AspNetCore.Components;

namespace Baserow.Net.Blazor.Components
{
    public partial class BaserowDateWithPicker : ComponentBase
    {
        [Parameter]
        public DateTime? SelectedDateTime { get; set; }

        [Parameter]
        public EventCallback<DateTime?> DateTimeChanged { get; set; }

        [Parameter]
        public EventCallback<DateTime?> OnDateTimeUpdated { get; set; }

        private bool isPopupOpen = false;
        private DateTime? selectedDate;
        private Radzen.Blazor.RadzenPopup? popup;
        private Radzen.Blazor.RadzenStack DateStack;

        protected override void OnParametersSet()
        {
            // Runs whenever the parent supplies parameters, so any unconfirmed draft is replaced
            // by the bound value.
            selectedDate = SelectedDateTime;
        }

        private async Task OpenDateTimePicker()
        {
            if (popup != null)
            {
                if (isPopupOpen)
                {
                    await popup.CloseAsync();
                    isPopupOpen = false;
                }
                else
                {
                    // A null draft compares false here, so it reaches the next branch, while a
                    // past draft such as yesterday becomes the current time.
                    if (selectedDate < DateTime.Now)
                    {
                        selectedDate = DateTime.Now;
                    }
                    else if (selectedDate == null)
                    {
                        selectedDate = SelectedDateTime;
                    }
                    await popup.ToggleAsync(DateStack.Element);
                    isPopupOpen = true;
                }
            }
        }

        private async Task OnDatePickerOkClick()
        {
            SelectedDateTime = selectedDate;
            // DateTimeChanged fires before OnDateTimeUpdated, and both receive the confirmed
            // value.
            await DateTimeChanged.InvokeAsync(SelectedDateTime);
            await OnDateTimeUpdated.InvokeAsync(SelectedDateTime);

            if (popup != null)
            {
                await popup.CloseAsync();
                isPopupOpen = false;
            }
        }

        private async Task OnDatePickerCancelClick()
        {
            selectedDate = SelectedDateTime;

            if (popup != null)
            {
                await popup.CloseAsync();
                isPopupOpen = false;
            }
        }
    }
}
