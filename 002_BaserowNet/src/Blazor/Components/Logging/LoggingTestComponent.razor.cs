/*
 * Renders a logging test page by building a Radzen component tree by hand, and routes every log
 * write and read through the injected LoggingCoordinator. A click on a test button writes an entry
 * through LogAsync, waits 500 ms, then calls LoadBrowserLogs, which refills browserLogs and
 * re-renders the console panel. A System.Threading.Timer started in OnInitializedAsync also
 * reloads browser logs every two seconds while autoRefresh is true. ToggleAutoRefresh starts or
 * stops that timer, and Dispose releases it. Baserow logs are fetched only when the Refresh
 * Baserow button is clicked, and they are shown in a paged grid.
 */
using Baserow.Net.Blazor.Logging;
using Baserow.Net.Blazor.Logging.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Radzen;
using Radzen.Blazor;
using Baserow.Net.Models.Log;
using System.Linq.Expressions;

namespace Baserow.Net.Blazor.Components.Logging;

#pragma warning disable 1591, 0414, 8618

/// <summary>
/// IDisposable exists so the refresh timer can be released when Blazor removes the component.
/// </summary>
public class LoggingTestComponent : ComponentBase, IDisposable
{
    /// <summary>
    /// Every log read, write and clear goes through this coordinator. Dependency injection assigns
    /// it before OnInitializedAsync runs.
    /// </summary>
    [Inject]
    private LoggingCoordinator LoggingCoordinator { get; set; } = default!;
    
    /// <summary>
    /// Stays null until the first successful load. Null and an empty list both show the placeholder
    /// text, and at most the first 50 entries are rendered.
    /// </summary>
    private List<LogEntry>? browserLogs;
    /// <summary>
    /// Stays null until Refresh Baserow succeeds, so the grid is hidden until then. Only the first
    /// 20 entries reach the grid.
    /// </summary>
    private List<LogDTO>? baserowLogs;
    /// <summary>
    /// Starts true, so OnInitializedAsync starts the timer. The checkbox shows this field and flips
    /// it only through ToggleAutoRefresh.
    /// </summary>
    private bool autoRefresh = true;
    /// <summary>
    /// Null means auto-refresh is stopped. StartAutoRefresh replaces it and StopAutoRefresh clears
    /// it.
    /// </summary>
    private System.Threading.Timer? refreshTimer;

    /// <summary>
    /// Every section gets its own outer sequence number (3 to 7) and its own helper call. The
    /// helpers open regions, so each one can number its frames from 0 without clashing with the
    /// caller's numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "1rem");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            RenderHeader(content, 3);
            RenderCardRow(content, 4, RenderTestButtons);
            RenderCardRow(content, 5, RenderLiveConsole);
            RenderCardRow(content, 6, RenderBaserowLogs);
            RenderCardRow(content, 7, RenderInfo);
        }));
        builder.CloseComponent();
    }

    private static void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        // A region gives the helper a private sequence space, so the inner numbers 0 to 11 do not
        // collide with the sequence number passed in.
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenRow>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<RadzenColumn>(2);
            row.AddComponentParameter(3, "Size", (int?)12);
            row.AddAttribute(4, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenComponent<RadzenText>(5);
                column.AddComponentParameter(6, "TextStyle", TextStyle.H4);
                column.AddAttribute(7, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenComponent<RadzenIcon>(8);
                    text.AddComponentParameter(9, "Icon", "bug_report");
                    text.AddComponentParameter(10, "Style", "margin-right: 0.5rem;");
                    text.CloseComponent();
                    text.AddContent(11, "Baserow Logging Test");
                }));
                column.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps any fragment in a full-width row, column and card. All four page sections use it, each
    /// with its own sequence number.
    /// </summary>
    private static void RenderCardRow(RenderTreeBuilder builder, int sequence, RenderFragment cardContent)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenRow>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<RadzenColumn>(2);
            row.AddComponentParameter(3, "Size", (int?)12);
            row.AddAttribute(4, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenComponent<RadzenCard>(5);
                column.AddComponentParameter(6, "Variant", Variant.Text);
                // The caller's fragment becomes the card body. Method groups such as
                // RenderTestButtons convert to RenderFragment because they take a
                // RenderTreeBuilder.
                column.AddAttribute(7, "ChildContent", cardContent);
                column.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Splits Radzen's 12-column row into 8 columns for the title and 4 right-aligned columns for
    /// rightContent, such as the checkbox or the refresh button.
    /// </summary>
    private static void RenderSectionHeader(RenderTreeBuilder builder, int sequence, string title, RenderFragment rightContent)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenRow>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<RadzenColumn>(2);
            row.AddComponentParameter(3, "Size", (int?)8);
            row.AddAttribute(4, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenComponent<RadzenText>(5);
                column.AddComponentParameter(6, "TextStyle", TextStyle.H6);
                column.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, title)));
                column.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<RadzenColumn>(9);
            row.AddComponentParameter(10, "Size", (int?)4);
            row.AddComponentParameter(11, "Style", "text-align: right;");
            row.AddAttribute(12, "ChildContent", rightContent);
            row.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Creating the callback with this as receiver makes Blazor re-render this component after the
    /// click task finishes, on top of any explicit StateHasChanged calls.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, string text, string icon, Func<Task> click, ButtonStyle style)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenButton>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, click));
        builder.AddComponentParameter(4, "ButtonStyle", style);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderTestButtons(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "1rem");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<RadzenText>(3);
            stack.AddComponentParameter(4, "TextStyle", TextStyle.H6);
            stack.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, "Test verschiedene Log-Level:")));
            stack.CloseComponent();

            stack.OpenComponent<RadzenStack>(7);
            stack.AddComponentParameter(8, "Orientation", Orientation.Horizontal);
            stack.AddComponentParameter(9, "Gap", "1rem");
            stack.AddComponentParameter(10, "Wrap", FlexWrap.Wrap);
            stack.AddAttribute(11, "ChildContent", (RenderFragment)(buttons =>
            {
                // Each button gets a distinct outer sequence number (12 to 17), and RenderButton
                // wraps each in a region, so the diff can tell the six buttons apart.
                RenderButton(buttons, 12, "Test Debug", "code", () => TestLog(LogLevel.Debug), ButtonStyle.Light);
                RenderButton(buttons, 13, "Test Information", "info", () => TestLog(LogLevel.Information), ButtonStyle.Info);
                RenderButton(buttons, 14, "Test Warning", "warning", () => TestLog(LogLevel.Warning), ButtonStyle.Warning);
                RenderButton(buttons, 15, "Test Error", "error", () => TestLog(LogLevel.Error), ButtonStyle.Danger);
                // TestException already matches Func<Task>, so it is passed as a method group. The
                // level buttons need a lambda to bind their LogLevel.
                RenderButton(buttons, 16, "Test Exception", "error_outline", TestException, ButtonStyle.Danger);
                RenderButton(buttons, 17, "Clear Browser Cache", "clear_all", ClearLogs, ButtonStyle.Secondary);
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderLiveConsole(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "1rem");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            // The right-hand fragment is a separate RenderFragment, so its sequence numbers
            // restart at 0 inside it.
            RenderSectionHeader(stack, 3, "Live Console (Browser Cache)", column =>
            {
                column.OpenComponent<RadzenCheckBox<bool>>(0);
                column.AddComponentParameter(1, "Name", "autoRefresh");
                column.AddComponentParameter(2, "Value", autoRefresh);
                // Toggles only when the incoming value differs from the field, so a value equal to
                // the current state cannot flip autoRefresh back.
                column.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, value =>
                {
                    if (value != autoRefresh)
                    {
                        ToggleAutoRefresh();
                    }
                }));
                // Radzen input components take this expression next to Value and ValueChanged; it
                // points at the autoRefresh field.
                column.AddComponentParameter(4, "ValueExpression", (Expression<Func<bool>>)(() => autoRefresh));
                column.CloseComponent();

                column.OpenComponent<RadzenLabel>(5);
                column.AddComponentParameter(6, "Text", "Auto-Refresh");
                // Matches the checkbox Name "autoRefresh", which ties the label to that checkbox.
                column.AddComponentParameter(7, "Component", "autoRefresh");
                column.CloseComponent();
            });

            stack.OpenElement(4, "div");
            stack.AddAttribute(5, "style", "background-color: #1e1e1e; color: #ffffff; padding: 1rem; border-radius: 4px; max-height: 400px; overflow-y: auto; font-family: 'Courier New', monospace; font-size: 12px;");
            // The == true comparison treats null (not loaded yet) and an empty list the same way,
            // and both fall through to the placeholder.
            if (browserLogs?.Any() == true)
            {
                // Shows the first 50 entries in the order the coordinator returns them.
                foreach (var entry in browserLogs.Take(50))
                {
                    // The same sequence numbers 6 to 18 repeat on every loop pass; Blazor keys
                    // sequence numbers by source position, not by iteration.
                    stack.OpenElement(6, "div");
                    stack.AddAttribute(7, "style", "color: " + GetLogColor(entry.Level) + "; margin-bottom: 4px;");
                    stack.AddContent(8, "[");
                    // A null Timestamp adds empty text, which leaves "[]". A Warning entry at
                    // 14:03:27 renders as "[14:03:27] [Warning] Source: message".
                    stack.AddContent(9, entry.Timestamp?.ToString("HH:mm:ss"));
                    stack.AddContent(10, "] [");
                    stack.AddContent(11, entry.Level);
                    stack.AddContent(12, "] ");
                    stack.AddContent(13, entry.Source);
                    stack.AddContent(14, ": ");
                    stack.AddContent(15, entry.Message);
                    // The exception text appears only when present, as a smaller red block
                    // indented under its entry.
                    if (!string.IsNullOrEmpty(entry.Exception))
                    {
                        stack.OpenElement(16, "div");
                        stack.AddAttribute(17, "style", "color: #ff6b6b; font-size: 10px; margin-left: 20px;");
                        stack.AddContent(18, entry.Exception);
                        stack.CloseElement();
                    }
                    stack.CloseElement();
                }
            }
            else
            {
                // Inserted as raw HTML markup rather than as escaped text.
                stack.AddMarkupContent(19, "<div style=\"color: #888;\">Keine Logs vorhanden...</div>");
            }
            stack.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderBaserowLogs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddComponentParameter(1, "Gap", "1rem");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            RenderSectionHeader(stack, 3, "Baserow Logs", column =>
            {
                column.OpenComponent<RadzenButton>(0);
                column.AddComponentParameter(1, "Text", "Refresh Baserow");
                column.AddComponentParameter(2, "Icon", "refresh");
                column.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadBaserowLogs));
                column.AddComponentParameter(4, "ButtonStyle", ButtonStyle.Primary);
                column.AddComponentParameter(5, "Size", ButtonSize.Small);
                column.CloseComponent();
            });

            // The same null-or-empty check applies here. baserowLogs stays null until
            // LoadBaserowLogs succeeds.
            if (baserowLogs?.Any() == true)
            {
                stack.OpenComponent<RadzenDataGrid<LogDTO>>(4);
                // With Take(20) and a PageSize of 10, the grid shows at most two pages. For
                // example, 35 fetched logs yield 20 rows over two pages.
                stack.AddComponentParameter(5, "Data", (IEnumerable<LogDTO>)baserowLogs.Take(20));
                stack.AddComponentParameter(6, "AllowColumnResize", true);
                stack.AddComponentParameter(7, "AllowSorting", true);
                stack.AddComponentParameter(8, "PageSize", 10);
                stack.AddComponentParameter(9, "AllowPaging", true);
                stack.AddAttribute(10, "Columns", (RenderFragment)(columns =>
                {
                    RenderGridColumn(columns, 11, "Timestamp", "Timestamp", "150px");
                    // Property strings are paths on LogDTO. This path reads the Value member of
                    // its LogLevel property.
                    RenderGridColumn(columns, 12, "LogLevel.Value", "Level", "100px");
                    RenderGridColumn(columns, 13, "Source", "Source", "200px");
                    // A null width makes RenderGridColumn skip the Width parameter for this
                    // column.
                    RenderGridColumn(columns, 14, "Message", "Message", null);
                    RenderGridColumn(columns, 15, "User", "User", "150px");
                }));
                stack.CloseComponent();
            }
            else
            {
                stack.OpenComponent<RadzenText>(16);
                stack.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(18, "Keine Baserow-Logs verfügbar. Klicken Sie auf \"Refresh Baserow\" um Logs zu laden.")));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one grid column inside a region, so every column can reuse sequence numbers 0 to 3.
    /// Width is added only when it is given.
    /// </summary>
    private static void RenderGridColumn(RenderTreeBuilder builder, int sequence, string property, string title, string? width)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenDataGridColumn<LogDTO>>(0);
        builder.AddComponentParameter(1, "Property", property);
        builder.AddComponentParameter(2, "Title", title);
        if (width != null)
        {
            builder.AddComponentParameter(3, "Width", width);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static explanatory text that depends on no component state, which is why the method is
    /// static.
    /// </summary>
    private static void RenderInfo(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenAlert>(0);
        builder.AddComponentParameter(1, "AlertStyle", AlertStyle.Info);
        builder.AddComponentParameter(2, "Variant", Variant.Flat);
        builder.AddComponentParameter(3, "Shade", Shade.Lighter);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<RadzenStack>(5);
            alert.AddAttribute(6, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RadzenText>(7);
                stack.AddComponentParameter(8, "TextStyle", TextStyle.Subtitle1);
                stack.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(10, "<strong>Logging-Verhalten:</strong>")));
                stack.CloseComponent();

                RenderInfoLine(stack, 11, "• Alle Logs werden im Browser-Cache gespeichert und in der Konsole ausgegeben");
                RenderInfoLine(stack, 12, "• Warning, Error und Critical Logs werden zusätzlich an Baserow gesendet");
                RenderInfoLine(stack, 13, "• Browser-Konsole (F12) für zusätzliche Debug-Ausgaben prüfen");
                RenderInfoLine(stack, 14, "• Live Console zeigt die letzten 50 Browser-Cache Einträge");
            }));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderInfoLine(RenderTreeBuilder builder, int sequence, string line)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<RadzenText>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(2, line)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The first load finishes before the timer starts, so the periodic ticks begin after the list
    /// has been filled once.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadBrowserLogs();
        if (autoRefresh)
        {
            StartAutoRefresh();
        }
    }

    /// <summary>
    /// If the fetch throws, browserLogs keeps its previous value, because the assignment never
    /// runs. The error is reported through LogAsync with user "Unknown" and is not rethrown.
    /// </summary>
    private async Task LoadBrowserLogs()
    {
        try
        {
            browserLogs = await LoggingCoordinator.GetBrowserLogsAsync();
            // Needed on the timer path, which does not come from an event callback and so would
            // not trigger a re-render by itself.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await LoggingCoordinator.LogAsync(LogLevel.Error, "LoggingTestComponent", "Fehler beim Laden der Browser-Logs", ex, "Unknown");
        }
    }

    /// <summary>
    /// Same pattern as LoadBrowserLogs. A failed fetch leaves baserowLogs unchanged and is logged
    /// instead of thrown.
    /// </summary>
    private async Task LoadBaserowLogs()
    {
        try
        {
            baserowLogs = await LoggingCoordinator.GetBaserowLogsAsync();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await LoggingCoordinator.LogAsync(LogLevel.Error, "LoggingTestComponent", "Fehler beim Laden der Baserow-Logs", ex, "Unknown");
        }
    }

    /// <summary>
    /// Disposing any existing timer first means repeated starts never leave two timers running. The
    /// first tick fires after 2 seconds, then every 2 seconds.
    /// </summary>
    private void StartAutoRefresh()
    {
        refreshTimer?.Dispose();
        refreshTimer = new System.Threading.Timer(async _ =>
        {
            // Timer callbacks run on a thread-pool thread. InvokeAsync moves LoadBrowserLogs onto
            // the renderer's synchronization context, where StateHasChanged must be called.
            await InvokeAsync(LoadBrowserLogs);
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Setting the field to null marks auto-refresh as stopped for later StartAutoRefresh and
    /// Dispose calls.
    /// </summary>
    private void StopAutoRefresh()
    {
        refreshTimer?.Dispose();
        refreshTimer = null;
    }

    /// <summary>
    /// Flips the flag first, then starts or stops the timer to match the new value. StateHasChanged
    /// updates the checkbox display.
    /// </summary>
    private void ToggleAutoRefresh()
    {
        autoRefresh = !autoRefresh;
        if (autoRefresh)
        {
            StartAutoRefresh();
        }
        else
        {
            StopAutoRefresh();
        }
        StateHasChanged();
    }

    /// <summary>
    /// Builds a message such as "Test-Log vom 14:03:27 - Level: Warning" with a fixed user
    /// "TestUser" and no exception. It then reloads the browser logs so the new entry can appear.
    /// </summary>
    private async Task TestLog(LogLevel level)
    {
        var message = $"Test-Log vom {DateTime.Now:HH:mm:ss} - Level: {level}";
        var user = "TestUser";
        
        await LoggingCoordinator.LogAsync(level, "LoggingTestComponent", message, null, user);
        
        // Refresh logs after a short delay
        await Task.Delay(500);
        await LoadBrowserLogs();
    }

    /// <summary>
    /// ThrowNestedExceptions always throws, so the catch always runs. The logged exception is an
    /// InvalidOperationException whose InnerException is the ArgumentException from InnerMethod.
    /// </summary>
    private async Task TestException()
    {
        try
        {
            // Simulate a nested exception with a deep stacktrace
            ThrowNestedExceptions();
        }
        catch (Exception ex)
        {
            var user = "TestUser";
            await LoggingCoordinator.LogAsync(LogLevel.Error, "LoggingTestComponent", "Test-Exception wurde ausgelöst", ex, user);
        }
        
        // Refresh logs after a short delay
        await Task.Delay(500);
        await LoadBrowserLogs();
    }

    /// <summary>
    /// Clears the coordinator's browser cache, then reloads, so the console shows the emptied
    /// state.
    /// </summary>
    private async Task ClearLogs()
    {
        await LoggingCoordinator.ClearBrowserLogsAsync();
        await LoadBrowserLogs();
    }

    /// <summary>
    /// Simulates a nested exception with a deep stacktrace for testing purposes
    /// </summary>
    private void ThrowNestedExceptions()
    {
        // InnerMethod always throws, so this catch always wraps and rethrows, producing a
        // two-level exception chain.
        try
        {
            // Call a method that throws an inner exception
            InnerMethod();
        }
        catch (Exception innerEx)
        {
            // Wrap it in another exception to create nested structure
            throw new InvalidOperationException(
                "Dies ist eine Test-Exception für das Baserow-Logging mit verschachteltem Stacktrace", 
                innerEx);
        }
    }

    /// <summary>
    /// Inner method that throws an exception (for testing exception stacktraces)
    /// </summary>
    private void InnerMethod()
    {
        throw new ArgumentException("Inner Exception - Simulierter Fehler in einer tieferen Methode");
    }

    private string GetLogColor(LogLevel level) => level switch
    {
        LogLevel.Trace => "#999",
        LogLevel.Debug => "#ccc",
        LogLevel.Information => "#00ff00",
        LogLevel.Warning => "#ffaa00",
        LogLevel.Error => "#ff4444",
        LogLevel.Critical => "#ff0000",
        _ => "#fff"
    };

    /// <summary>
    /// Disposing the timer schedules no further two-second reloads after the component leaves the
    /// page.
    /// </summary>
    public void Dispose()
    {
        refreshTimer?.Dispose();
    }
}
