/*
 * Exercises the logging stack through a BlazorHost. LoggingCoordinator writes entries to the
 * server's log table and to browser local storage, ClientLoggerProvider sends ILogger output into
 * ClientLogService, and the log viewer and LoggingTestComponent read the stored entries back. A
 * browser reload is simulated by copying one host's LocalStorage dictionary into a fresh host. JS
 * calls are checked through bUnit's recorded invocations, with results mocked where a call must
 * return a value.
 */
using Baserow.Net.Blazor.Components.Logging;
using Baserow.Net.Blazor.Logging;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Baserow.Net.Blazor.Tests;

/// <summary>Job 21: LoggingCoordinator, BaserowLogService, BrowserCacheLogService, ClientLogService /
/// ClientLoggerProvider, LoggingTestComponent and the log viewer.</summary>
public class LoggingTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>
    /// Of the three entries carrying the mark, only the Error one may reach the table. The Warning
    /// was written before sign-in and the Information entry is expected to be filtered by level,
    /// yet all three must land in browser storage.
    /// </summary>
    [Fact]
    public async Task Coordinator_WritesFromTheMinimumLevelUpToTheLogTable_AndEverythingToTheBrowser()
    {
        using var host = new BlazorHost(server.BaseUrl);
        var log = host.Services.GetRequiredService<LoggingCoordinator>();
        // A hyphen-free GUID tags this run's entries, so rows left on the shared server by other
        // tests are filtered out.
        var mark = Guid.NewGuid().ToString("N");
        // The lower bound starts five seconds early to allow for clock differences between this
        // process and the server's timestamp.
        var before = DateTime.UtcNow.AddSeconds(-5);
        await log.LogAsync(LogLevel.Warning, "Login", "before sign-in " + mark);   // as LoginPage does; the table is not reachable yet
        await host.SignInAsync();

        await log.LogAsync(LogLevel.Information, "Orders", "loaded " + mark);
        await log.LogAsync(LogLevel.Error, "Orders", "not saved " + mark, new InvalidOperationException("disk full"), "admin@example.com");

        var row = Assert.Single(await log.GetBaserowLogsAsync(), r => r.Message.Contains(mark));
        Assert.Equal("not saved " + mark, row.Message);
        // The level column is a select option of the table, checked as its text value Error with
        // option id 10.
        Assert.Equal(("Error", 10), (row.LogLevel.Value, row.LogLevel.Id));   // the table's own option
        Assert.Contains("disk full", row.Stacktrace);
        Assert.Equal("admin@example.com", row.User);
        Assert.StartsWith("Orders", row.Source);
        Assert.InRange(row.Timestamp!.Value.ToUniversalTime(), before, DateTime.UtcNow.AddSeconds(5));

        // Browser logs come back newest first, so the three entries appear in reverse order of
        // writing: Error, Information, Warning.
        Assert.Equal(["not saved " + mark, "loaded " + mark, "before sign-in " + mark], (await log.GetBrowserLogsAsync()).Take(3).Select(e => e.Message));
        Assert.Contains(mark, host.LocalStorage["baserow_logs"]);
    }

    /// <summary>
    /// Two entries are written by one host, its storage is copied into a second host, and a third
    /// entry is written there. The viewer must then show all three, newest first.
    /// </summary>
    [Fact]
    public async Task LoggingTestComponent_AndLogViewer_ShowTheBrowserLogs_NewestFirst()
    {
        using var before = new BlazorHost(server.BaseUrl);
        var log = before.Services.GetRequiredService<LoggingCoordinator>();
        await log.LogAsync(LogLevel.Information, "Test", "first entry");
        // The 20 ms pauses keep the entries' timestamps apart so newest-first ordering is
        // unambiguous.
        await Task.Delay(20);
        await log.LogAsync(LogLevel.Information, "Test", "second entry");
        using var host = new BlazorHost(server.BaseUrl);   // the same browser after a reload
        foreach (var (key, value) in before.LocalStorage) host.LocalStorage[key] = value;
        await Task.Delay(20);
        // Because this entry is written before anything reads storage, the new host has to add it
        // to the copied entries rather than overwrite them; otherwise the viewer would list one
        // row instead of three.
        await host.Services.GetRequiredService<LoggingCoordinator>().LogAsync(LogLevel.Information, "Test", "third entry");   // logged before any read

        var viewer = host.Render<LogViewer>();
        var messages = viewer.FindAll("tr.rz-data-row").Select(r => r.TextContent).ToList();
        Assert.Equal(3, messages.Count);
        Assert.Contains("third entry", messages[0]);
        Assert.Contains("second entry", messages[1]);
        Assert.Contains("first entry", messages[2]);

        var page = host.Render<LoggingTestComponent>();
        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Test Warning")).Click());
        page.WaitForAssertion(() => Assert.Contains("Level: Warning", page.Markup), AuthTests.Wait);
        Assert.Contains("Level: Warning", host.LocalStorage["baserow_logs"]);

        await page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Contains("Clear Browser Cache")).Click());
        // Clearing must remove the baserow_logs key outright, not leave it with an empty value.
        page.WaitForAssertion(() => Assert.DoesNotContain("second entry", page.Markup), AuthTests.Wait);
        Assert.False(host.LocalStorage.ContainsKey("baserow_logs"));
    }

    /// <summary>
    /// A warning logged through a plain ILogger must be formatted, saved through
    /// saveToBrowserStorage and downloaded as text. A newly built service must then read it back
    /// from browser storage.
    /// </summary>
    [Fact]
    public async Task ClientLoggerProvider_KeepsLoggerOutputInSessionStorage_AndDownloadsIt()
    {
        using var host = new BlazorHost(server.BaseUrl);
        host.Services.AddSingleton<ClientLogService>();                        // the host's own registration (HOWTO 7)
        host.Services.AddSingleton<ILoggerProvider, ClientLoggerProvider>();
        // The download call is mocked to return true, which is what DownloadLogsAsync is expected
        // to report back.
        host.JSInterop.Setup<bool>("dalnovanLogging.downloadAsFile", _ => true).SetResult(true);

        // The template placeholder {Id} with 42 must render as "Order 42 not found" in the stored
        // message.
        host.Services.GetRequiredService<ILogger<LoggingTests>>().LogWarning("Order {Id} not found", 42);

        var service = host.Services.GetRequiredService<ClientLogService>();
        var entry = Assert.Single(await service.GetLogsAsync(), e => e.Category == typeof(LoggingTests).FullName);
        Assert.Equal((LogLevel.Warning, "Order 42 not found"), (entry.Level, entry.Message));
        // The second argument of the last save call is the serialized store; it is kept to answer
        // the read mock after the reload.
        var saved = (string)host.JSInterop.Invocations["dalnovanLogging.saveToBrowserStorage"].Last().Arguments[1]!;
        Assert.Contains("Order 42 not found", saved);

        Assert.True(await service.DownloadLogsAsync("app.log"));
        var download = host.JSInterop.Invocations["dalnovanLogging.downloadAsFile"].Single();
        Assert.Equal("app.log", download.Arguments[0]);
        // Downloaded lines take the form "[Level] [Category] Message", checked here with the test
        // class's full name as the category.
        Assert.Contains("[Warning] [" + typeof(LoggingTests).FullName + "] Order 42 not found", (string)download.Arguments[1]!);

        // After a reload a new service reads the kept entries back.
        host.JSInterop.Setup<string>("dalnovanLogging.readFromBrowserStorage", _ => true).SetResult(saved);
        // Built directly, this service starts with no entries in memory, so the match can only
        // come from the mocked readFromBrowserStorage result.
        var reloaded = new ClientLogService(host.JSInterop.JSRuntime, host.Services.GetRequiredService<IConfiguration>());
        Assert.Contains(await reloaded.GetLogsAsync(), e => e.Message == "Order 42 not found");
    }
}
