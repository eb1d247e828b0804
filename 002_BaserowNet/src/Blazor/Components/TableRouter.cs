/*
 * Turns a TableId into a rendered table view. LoadTargetComponent asks ITableRoutingService for
 * the table's name, passes that name to the optional ComponentMapper, and stores the type it
 * returns. BuildRenderTree reads the fields that LoadTargetComponent sets: it shows a spinner
 * while isLoading is true, renders the mapped type through DynamicComponent when one was found,
 * and shows TableFallback otherwise. Initialization first checks authentication and either
 * redirects to login or loads the table. Later parameter updates reload only when TableId has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen;
using Radzen.Blazor;
using Baserow.Net.Blazor.Services;

namespace Baserow.Net.Blazor.Components;

/// <summary>
/// Dynamischer Router für Tabellen, der basierend auf Tabellennamen die passende Komponente lädt
/// </summary>
public class TableRouter : ComponentBase
{
    [Parameter] public int DatabaseId { get; set; }
    [Parameter] public int TableId { get; set; }
    /// <summary>
    /// Receives the table name and returns the component type to render. A missing mapper or a null
    /// result leads to TableFallback.
    /// </summary>
    [Parameter] public Func<string, Type>? ComponentMapper { get; set; }

    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
    [Inject] private ITableRoutingService TableRoutingService { get; set; } = null!;

    /// <summary>
    /// Starts as true, so the first render shows the spinner before any lookup has finished.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Holds the id of the last load. It is set before the lookup, so a failed lookup is not
    /// retried while TableId stays the same.
    /// </summary>
    private int? loadedTableId;
    private Type? targetComponent;
    private Dictionary<string, object?>? componentParameters;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (isLoading)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "rz-p-4");
            builder.OpenComponent<RadzenStack>(2);
            builder.AddComponentParameter(3, "Gap", "1rem");
            builder.AddComponentParameter(4, "AlignItems", AlignItems.Center);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenProgressBarCircular>(6);
                stack.AddComponentParameter(7, "ShowValue", false);
                stack.AddComponentParameter(8, "Mode", ProgressBarMode.Indeterminate);
                stack.AddComponentParameter(9, "Size", ProgressBarCircularSize.Large);
                stack.CloseComponent();
                stack.OpenComponent<RadzenText>(11);
                stack.AddComponentParameter(12, "TextStyle", TextStyle.Body1);
                stack.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(14, "Lade Tabelle...");
                }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (targetComponent != null)
        {
            // DynamicComponent creates targetComponent with componentParameters. That is an empty
            // dictionary here, so the mapped component receives no parameters.
            builder.OpenComponent<DynamicComponent>(15);
            builder.AddComponentParameter(16, "Type", targetComponent);
            builder.AddComponentParameter(17, "Parameters", (IDictionary<string, object?>?)componentParameters);
            builder.CloseComponent();
            return;
        }

        // Reached when the lookup threw, the name was null or empty, or no mapper type was found.
        builder.OpenComponent<TableFallback>(18);
        builder.AddComponentParameter(19, "DatabaseId", DatabaseId);
        builder.AddComponentParameter(20, "TableId", TableId);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
        // A null Identity makes this comparison false, so only an identity reported as
        // unauthenticated causes the redirect. In that case initialization skips loading.
        if (authState.User.Identity?.IsAuthenticated == false)
        {
            NavigationManager.NavigateTo("login");
            return;
        }

        await LoadTargetComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Skips the reload while a load is running, or after initialization redirected to login,
        // which leaves isLoading true. The first call comes right after initialization has
        // loaded the same table, so only a changed TableId loads again.
        if (!isLoading && TableId != loadedTableId)
        {
            await LoadTargetComponent();
        }
    }

    private async Task LoadTargetComponent()
    {
        // Resetting before the await means a render during the lookup shows the spinner rather
        // than the previous table's component.
        isLoading = true;
        loadedTableId = TableId;
        targetComponent = null;
        componentParameters = null;

        try
        {
            var tableName = await TableRoutingService.GetTableNameAsync(TableId);
            if (!string.IsNullOrEmpty(tableName))
            {
                // Prüfe ob benutzerdefinierter Mapper eine Komponente definiert
                if (ComponentMapper != null)
                {
                    targetComponent = ComponentMapper(tableName);
                }

                // Only a found type triggers the success notification. A null result falls through
                // to TableFallback without any message.
                if (targetComponent != null)
                {
                    componentParameters = new Dictionary<string, object?>();
                    
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Navigation",
                        Detail = $"Tabelle '{tableName}' erfolgreich geladen",
                        Duration = 2000
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the service or the mapper ends up here. targetComponent stays
            // null, so the fallback renders after the error notification.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Routing-Fehler",
                Detail = $"Fehler beim Laden der Tabelle: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // Runs on both success and failure, so the spinner always clears. StateHasChanged
            // requests the render that shows the result.
            isLoading = false;
            StateHasChanged();
        }
    }
}
