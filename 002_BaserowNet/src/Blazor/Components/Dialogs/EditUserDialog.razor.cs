/*
 * Renders a dialog with three text fields bound to the first name, last name and username
 * parameters, plus two buttons that close it through the injected DialogService. Each text box
 * writes edits straight back into its parameter property through ValueChanged, so the properties
 * hold the current form state when a button is clicked. Saving packs those values into an
 * UpdateUserRequest and returns it as the dialog result. IsActive and IsStaff have no input here
 * and pass through unchanged. Cancelling returns null, so the opener tells the two outcomes apart
 * by checking the result for null.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Baserow.Net.Models;

namespace Baserow.Net.Blazor.Components.Dialogs;

public class EditUserDialog : ComponentBase
{
    [Parameter]
    public string? FirstName { get; set; }

    [Parameter]
    public string? LastName { get; set; }

    [Parameter]
    public string? Username { get; set; }

    /// <summary>
    /// No control in the form edits this or IsStaff, so whatever the opener passes in is copied
    /// unchanged into the request on save.
    /// </summary>
    [Parameter]
    public bool IsActive { get; set; }

    [Parameter]
    public bool IsStaff { get; set; }

    [Inject]
    private DialogService DialogService { get; set; } = null!;

    /// <summary>
    /// Builds the markup by hand with RenderTreeBuilder; the integer sequence numbers are fixed per
    /// call site so Blazor's diffing can match frames across renders, and any added frame needs its
    /// own new constant rather than a renumbering of the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 1rem;");
        builder.OpenComponent<RadzenStack>(2);
        builder.AddComponentParameter(3, "Gap", "1rem");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<RadzenFormField>(5);
            stack.AddComponentParameter(6, "Text", "Vorname");
            stack.AddComponentParameter(7, "Variant", Variant.Outlined);
            stack.AddAttribute(8, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RadzenTextBox>(9);
                field.AddComponentParameter(10, "Style", "width: 100%;");
                field.AddComponentParameter(11, "Value", FirstName);
                // Two-way binding: the callback stores the typed text in FirstName, and because it
                // is created with this as receiver the component re-renders after each change;
                // ValueExpression identifies the bound property for Radzen's form handling.
                field.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { FirstName = value; }));
                field.AddComponentParameter(13, "ValueExpression", (Expression<Func<string?>>)(() => FirstName));
                field.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(14, "\r\n\r\n        ");

            stack.OpenComponent<RadzenFormField>(15);
            stack.AddComponentParameter(16, "Text", "Nachname");
            stack.AddComponentParameter(17, "Variant", Variant.Outlined);
            stack.AddAttribute(18, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RadzenTextBox>(19);
                field.AddComponentParameter(20, "Style", "width: 100%;");
                field.AddComponentParameter(21, "Value", LastName);
                // Same binding pattern as the first name field, targeting LastName.
                field.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { LastName = value; }));
                field.AddComponentParameter(23, "ValueExpression", (Expression<Func<string?>>)(() => LastName));
                field.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(24, "\r\n\r\n        ");

            stack.OpenComponent<RadzenFormField>(25);
            stack.AddComponentParameter(26, "Text", "Benutzername");
            stack.AddComponentParameter(27, "Variant", Variant.Outlined);
            stack.AddAttribute(28, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RadzenTextBox>(29);
                field.AddComponentParameter(30, "Style", "width: 100%;");
                field.AddComponentParameter(31, "Value", Username);
                // Same binding pattern, targeting Username.
                field.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Username = value; }));
                field.AddComponentParameter(33, "ValueExpression", (Expression<Func<string?>>)(() => Username));
                field.CloseComponent();
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(34, "\r\n\r\n        ");

            // Button row laid out horizontally and aligned to the end, below the three fields.
            stack.OpenComponent<RadzenStack>(35);
            stack.AddComponentParameter(36, "Orientation", Orientation.Horizontal);
            stack.AddComponentParameter(37, "Gap", "0.5rem");
            stack.AddComponentParameter(38, "JustifyContent", JustifyContent.End);
            stack.AddComponentParameter(39, "Style", "margin-top: 1rem;");
            stack.AddAttribute(40, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<RadzenButton>(41);
                buttons.AddComponentParameter(42, "Text", "Speichern");
                buttons.AddComponentParameter(43, "ButtonStyle", ButtonStyle.Primary);
                buttons.AddComponentParameter(44, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveClick));
                buttons.CloseComponent();
                buttons.AddMarkupContent(45, "\r\n            ");
                buttons.OpenComponent<RadzenButton>(46);
                buttons.AddComponentParameter(47, "Text", "Abbrechen");
                buttons.AddComponentParameter(48, "ButtonStyle", ButtonStyle.Secondary);
                buttons.AddComponentParameter(49, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClick));
                buttons.CloseComponent();
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Snapshots the current field values; since the ValueChanged callbacks already wrote every
    /// edit into the properties, no separate form model is needed, and a field never touched keeps
    /// the value the opener passed, null included.
    /// </summary>
    private void OnSaveClick()
    {
        var request = new UpdateUserRequest
        {
            FirstName = FirstName,
            LastName = LastName,
            Username = Username,
            IsActive = IsActive,
            IsStaff = IsStaff
        };

        // Closes the dialog and hands the request to the caller awaiting the dialog's result.
        DialogService.Close(request);
    }

    private void OnCancelClick()
    {
        // A null result means cancellation; typed edits live only in this component and are
        // discarded with it.
        DialogService.Close(null);
    }
}
