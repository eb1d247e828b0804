/*
 * Serves documentation text to a client over standard input and output, one JSON-RPC message per
 * line. Main builds the documentation once, then reads request lines, dispatches on the method
 * name, and writes one JSON line back for each request that carries an id. DocumentationLoader
 * fills a Documentation object from two markdown files in the local NuGet cache, when present, and
 * from built-in markdown pages. ReadResource and CallTool both read that object. Search looks only
 * at the two full files, never at the built-in pages. Failures become JSON-RPC error objects
 * instead of ending the loop.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

// MCP server providing Baserow.Net.Blazor documentation over stdin/stdout
class Program
{
    /// <summary>
    /// Runs until standard input ends. Every request is answered synchronously in arrival order, so
    /// a slow search delays all later requests.
    /// </summary>
    static void Main(string[] args)
    {
        // Returned unchanged inside the initialize result; the anonymous type's property names
        // become the JSON keys name and version.
        var serverInfo = new { name = "baserow-net-blazor-mcp", version = "1.0.0" };
        // Loaded once before any input is read, so the cache folder and both files are read only
        // at startup. Files that change later are not seen until the process restarts.
        var docs = DocumentationLoader.Load();
        // Each uri here must equal one arm of ReadResource's switch exactly. A listed uri with no
        // matching arm would be advertised but fail on read with error -32603.
        var resources = new List<object>
        {
            new { uri = "baserow-blazor://quick-start", name = "Quick Start", mimeType = "text/markdown", description = "Installation, setup with AddBaserow() and AddBaserowBlazor(), basic configuration." },
            new { uri = "baserow-blazor://authentication", name = "Authentication", mimeType = "text/markdown", description = "BaserowAuthenticationStateProvider, LoginAsync, LogoutAsync, TokenStorage, claims, AuthorizeView." },
            new { uri = "baserow-blazor://services", name = "Services & DI", mimeType = "text/markdown", description = "Service registration: AddBaserow(), AddBaserowBlazor(), AddBaserowAuthentication(). What gets registered." },
            new { uri = "baserow-blazor://navigation", name = "Navigation", mimeType = "text/markdown", description = "IBaserowNavigationHelper: NavigateToTableAsync, NavigateToRecordAsync, NavigateToRowAsync." },
            new { uri = "baserow-blazor://error-handling", name = "Error Handling", mimeType = "text/markdown", description = "ErrorHandler component, ErrorBoundary, ErrorCatcher, global error handling." },
            new { uri = "baserow-blazor://logging", name = "Logging", mimeType = "text/markdown", description = "BaserowLogService, browser logging, Baserow table logging, LoggingCoordinator." },
            new { uri = "baserow-blazor://table-routing", name = "Table Routing", mimeType = "text/markdown", description = "ITableRoutingService: GetTableIdByNameAsync, table ID mapping via claims." },
            new { uri = "baserow-blazor://config", name = "Configuration", mimeType = "text/markdown", description = "appsettings.json structure, BaserowOptions, logging config, error handling config." },
            new { uri = "baserow-blazor://full/readme", name = "Full README", mimeType = "text/markdown", description = "Complete README.md - use only if specific resources don't have the answer." },
            new { uri = "baserow-blazor://full/howto", name = "Full HOWTO Guide", mimeType = "text/markdown", description = "Complete HOWTO.md - comprehensive guide. Use only as last resort." }
        };
        // The tool name must match the single name CallTool accepts. The schema marks query as
        // required, but CallTool does not enforce that; it falls back to an empty query.
        var tools = new[]
        {
            new { name = "baserow_blazor_search", description = "Search for specific topics in Baserow.Net.Blazor documentation. Use when you need to find something specific that isn't covered by the resources.", inputSchema = new { type = "object", properties = new { query = new { type = "string", description = "Search query - component names, service names, or concepts" } }, required = new[] { "query" } } }
        };
        // ReadLine returns null only when the input stream is closed, which ends the loop and the
        // program.
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines get no reply at all, not even an error.
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Declared outside the try so the catch can echo it. If parsing fails before the id is
            // read, the error goes out with "id": null.
            JsonNode? id = null;
            try
            {
                // Invalid JSON, or JSON that is valid but not an object (such as an array), throws
                // here. That reaches the catch as -32603. The literal null deserializes to null
                // and is skipped on the next line.
                var request = JsonSerializer.Deserialize<JsonObject>(line);
                if (request == null) continue;
                // A missing method gives null. That falls to the default arm and produces "Method
                // not found: " with nothing after the colon.
                var method = request["method"]?.ToString();
                // JsonNode keeps the id's JSON form, so a numeric id 7 is echoed as 7 and a string
                // id "7" as "7".
                id = request["id"];
                // Messages without an id, and messages whose id is JSON null, are treated as
                // notifications and never answered. This holds even for an unknown method, so a
                // "notifications/initialized" line produces no output.
                if (id == null) continue;
                object? result = method switch
                {
                    "initialize" => new { protocolVersion = "2024-11-05", capabilities = new { tools = new { }, resources = new { } }, serverInfo },
                    "tools/list" => new { tools },
                    "resources/list" => new { resources },
                    "resources/read" => ReadResource(request["params"]?["uri"]?.ToString(), docs),
                    "tools/call" => CallTool(request["params"]?["name"]?.ToString(), request["params"]?["arguments"], docs),
                    _ => null
                };
                // Only the default arm yields null. ReadResource and CallTool throw instead, so an
                // unknown uri or tool reaches the catch as -32603, not -32601, with the request's id.
                if (result == null) Error(id, -32601, $"Method not found: {method}");
                else Respond(id, result);
            }
            catch (Exception ex) { Error(id, -32603, ex.Message); }
        }
    }

    /// <summary>
    /// Serialize writes compact JSON with no line breaks, so each reply occupies exactly one output
    /// line. The client relies on this to split messages.
    /// </summary>
    static void Respond(JsonNode? id, object result) => Console.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }));
    /// <summary>
    /// A null id serializes as "id": null. The code and message go into a nested error object, with
    /// no result key.
    /// </summary>
    static void Error(JsonNode? id, int code, string message) => Console.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } }));

    /// <summary>
    /// Every arm returns the same shape: one contents entry that echoes the requested uri with the
    /// matching page text. A null uri matches no arm and throws "Resource not found: ", which Main
    /// reports as -32603.
    /// </summary>
    static object ReadResource(string? uri, Documentation docs) => uri switch
    {
        "baserow-blazor://quick-start" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.QuickStart } } },
        "baserow-blazor://authentication" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.Authentication } } },
        "baserow-blazor://services" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.Services } } },
        "baserow-blazor://navigation" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.Navigation } } },
        "baserow-blazor://error-handling" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.ErrorHandling } } },
        "baserow-blazor://logging" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.Logging } } },
        "baserow-blazor://table-routing" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.TableRouting } } },
        "baserow-blazor://config" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.Config } } },
        "baserow-blazor://full/readme" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.FullReadme } } },
        "baserow-blazor://full/howto" => new { contents = new[] { new { uri, mimeType = "text/markdown", text = docs.FullHowto } } },
        _ => throw new Exception($"Resource not found: {uri}")
    };

    /// <summary>
    /// Called only from Main's tools/call arm. Any exception it throws becomes a -32603 error
    /// carrying that message.
    /// </summary>
    static object CallTool(string? toolName, JsonNode? args, Documentation docs)
    {
        // The comparison is exact and case-sensitive, so "Baserow_Blazor_Search" or a missing name
        // is rejected as an unknown tool.
        if (toolName != "baserow_blazor_search") throw new Exception($"Unknown tool: {toolName}");
        // Lowercased here because Search lowercases each line but not the query. A non-string
        // value such as 42 becomes its JSON text "42". With a missing query the result is "",
        // which every line contains, so the first five lines of the combined text come back as
        // matches.
        var query = args?["query"]?.ToString()?.ToLowerInvariant() ?? "";
        var result = docs.Search(query);
        // Wraps the markdown result as a single text content item, the only item the response
        // contains.
        return new { content = new[] { new { type = "text", text = result } } };
    }
}

/// <summary>
/// Holds ten markdown pages as plain strings. Each starts as "", so a missing README or HOWTO
/// leaves its resource empty rather than null. Search then finds nothing in that file.
/// </summary>
class Documentation
{
    public string FullReadme { get; set; } = "";
    public string FullHowto { get; set; } = "";
    public string QuickStart { get; set; } = "";
    public string Authentication { get; set; } = "";
    public string Services { get; set; } = "";
    public string Navigation { get; set; } = "";
    public string ErrorHandling { get; set; } = "";
    public string Logging { get; set; } = "";
    public string TableRouting { get; set; } = "";
    public string Config { get; set; } = "";

    /// <summary>
    /// Expects an already lowercased query, since only the lines are lowercased before Contains.
    /// The comparison is ordinal and case-sensitive. An uppercase query therefore matches nothing
    /// unless the caller lowercases it first, as CallTool does.
    /// </summary>
    public string Search(string query)
    {
        var all = FullReadme + "\n" + FullHowto;
        // Splitting only on '\n' leaves any '\r' at the ends of Windows-style lines. That carriage
        // return is included in the returned snippets.
        var lines = all.Split('\n');
        var found = new List<string>();
        for (int i = 0; i < lines.Length; i++)
            if (lines[i].ToLowerInvariant().Contains(query))
            {
                var start = Math.Max(0, i - 2);
                var end = Math.Min(lines.Length - 1, i + 5);
                // The range end is exclusive, so one is added to include the last context line.
                var ctx = string.Join("\n", lines[start..(end + 1)]);
                // The number shown is one-based, so index i appears as Line i+1. Matches on nearby
                // lines produce overlapping snippets, and each one counts toward the limit.
                found.Add($"**Line {i + 1}:**\n```\n{ctx}\n```\n");
                // Scanning stops after the fifth match, so at most five snippets are returned.
                // Later occurrences are not reported or counted.
                if (found.Count >= 5) break;
            }
        // The lowercased query appears in both messages. The snippets are separated by horizontal
        // rules. The suggested terms are fixed text and are not checked against the files.
        return found.Count > 0 ? $"## Found {found.Count} match(es) for '{query}':\n\n{string.Join("\n---\n", found)}" : $"No matches for '{query}'. Try: authentication, login, navigation, error, logging";
    }
}

// Loads README, HOWTO and generates resource content
static class DocumentationLoader
{
    /// <summary>
    /// The file reads and the generated pages do not depend on each other. The returned object is
    /// fully populated whether or not the cache folder exists.
    /// </summary>
    public static Documentation Load()
    {
        var doc = new Documentation();
        // Null when the cache folder or any version folder is missing. In that case both full-text
        // pages stay "".
        var packagePath = FindPackagePath();
        if (packagePath != null)
        {
            // Looks in the top folder of the chosen version only; no subfolders are searched.
            var readme = Path.Combine(packagePath, "README.md");
            var howto = Path.Combine(packagePath, "HOWTO.md");
            // Each file is optional. A missing file leaves its property as "" and needs no error
            // handling.
            if (File.Exists(readme)) doc.FullReadme = File.ReadAllText(readme);
            if (File.Exists(howto)) doc.FullHowto = File.ReadAllText(howto);
        }

        // The built-in pages are filled regardless of the cache, so the eight topic resources
        // always have text even when the two full resources are empty.
        doc.QuickStart = GenerateQuickStart();
        doc.Authentication = GenerateAuthentication();
        doc.Services = GenerateServices();
        doc.Navigation = GenerateNavigation();
        doc.ErrorHandling = GenerateErrorHandling();
        doc.Logging = GenerateLogging();
        doc.TableRouting = GenerateTableRouting();
        doc.Config = GenerateConfig();

        return doc;
    }

    /// <summary>
    /// Checks a single fixed location, packages/baserow.net.blazor under .nuget in the user
    /// profile. The package folder name is lowercase.
    /// </summary>
    static string? FindPackagePath()
    {
        var nugetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages", "baserow.net.blazor");
        // No package folder means null, and Load then skips both file reads.
        if (!Directory.Exists(nugetPath)) return null;
        // Version folder names are ordered by their numeric part, so "10.0.0" sorts above "9.0.0",
        // and a release above a prerelease of the same number, so "1.2.0" sorts above "1.2.0-beta".
        var versions = Directory.GetDirectories(nugetPath).Select(d => new DirectoryInfo(d).Name).OrderByDescending(v => Version.TryParse(v.Split('-')[0], out var parsed) ? parsed : new Version(0, 0)).ThenBy(v => v.Contains('-')).ThenByDescending(v => v).ToList();
        // First takes the top of the ordering. A folder name whose numeric part does not parse
        // sorts with version 0.0, at the bottom. Among prereleases of the same number, the last
        // tie-breaker compares names in descending string order, so "1.2.0-rc" comes before
        // "1.2.0-beta". An empty package folder gives null.
        return versions.Any() ? Path.Combine(nugetPath, versions.First()) : null;
    }

    /// <summary>
    /// Served as the quick-start resource. It is a verbatim string, so each doubled quote mark
    /// becomes a single quote in the text, and line breaks are kept as written.
    /// </summary>
    static string GenerateQuickStart() => @"# Baserow.Net.Blazor Quick Start

## Installation
```bash
dotnet add package Baserow.Net.Blazor
```

**Note:** Requires `Baserow.Net` as dependency (installed automatically).

## Setup (Program.cs)
```csharp
using Baserow.Net.Extension;
using Baserow.Net.Blazor.Extensions;

var builder = WebAssemblyHostBuilder.CreateDefault(args);

var baseUrl = builder.Configuration[""Baserow:BaseUrl""] ?? ""https://api.baserow.io/"";

// 1. Register core Baserow services
builder.Services.AddBaserow(baseUrl);

// 2. Configure authentication
builder.Services.AddBaserowAuthentication(options =>
{
    options.BaseUrl = baseUrl;
    options.ApiToken = builder.Configuration[""Baserow:ApiToken""];
});

// 3. Register all Blazor-specific services
builder.Services.AddBaserowBlazor();

await builder.Build().RunAsync();
```

## App.razor with Authentication
```razor
<Router AppAssembly=""@typeof(App).Assembly"">
    <Found Context=""routeData"">
        <AuthorizeView>
            <Authorized>
                <ErrorHandler>
                    <RouteView RouteData=""@routeData"" DefaultLayout=""@typeof(MainLayout)"" />
                </ErrorHandler>
            </Authorized>
            <NotAuthorized>
                <RedirectToLogin />
            </NotAuthorized>
        </AuthorizeView>
    </Found>
</Router>
```

## What Gets Registered

**AddBaserow():**
- `IBaserowService` - Main data service
- `AdminBaserowService` - Admin functions
- `IBaserowFieldMapper` - Field mapping

**AddBaserowBlazor():**
- `IBaserowNavigationHelper` - Navigation
- `ITableRoutingService` - Table ID routing
- `BaserowLogService` - Logging
- `ThemeService` - Theme management
- `VersionService` - Version info";

    /// <summary>
    /// Served as the authentication resource. Like all built-in pages, it is left out of Search, so
    /// text found only here cannot turn up in a search result.
    /// </summary>
    static string GenerateAuthentication() => @"# Authentication

## BaserowAuthenticationStateProvider

The main authentication provider for Blazor apps.

### Login
```csharp
@inject AuthenticationStateProvider AuthProvider

@code {
    private async Task Login(string email, string password)
    {
        var provider = (BaserowAuthenticationStateProvider)AuthProvider;
        bool success = await provider.LoginAsync(email, password);

        if (success)
        {
            Navigation.NavigateTo(""/"");
        }
    }
}
```

### Logout
```csharp
private async Task Logout()
{
    var provider = (BaserowAuthenticationStateProvider)AuthProvider;
    await provider.LogoutAsync();
    Navigation.NavigateTo(""/login"");
}
```

### Check Authentication State
```csharp
var authState = await AuthProvider.GetAuthenticationStateAsync();
var user = authState.User;

if (user.Identity?.IsAuthenticated ?? false)
{
    var token = user.FindFirst(""api_token"")?.Value;
    var workspaceId = user.FindFirst(""baserow_workspace_id"")?.Value;
}
```

### Add Custom Claims
```csharp
var provider = (BaserowAuthenticationStateProvider)AuthProvider;
await provider.AddClaimAsync(""baserow_table_products_id"", ""123"");
```

## TokenStorage

Secure token storage in browser.

```csharp
@inject ITokenStorage TokenStorage

// Get token
string? token = await TokenStorage.GetTokenAsync();

// Set token
await TokenStorage.SetTokenAsync(""your-jwt-token"");

// Clear token
await TokenStorage.ClearTokenAsync();
```

## AuthorizeView Usage
```razor
<AuthorizeView>
    <Authorized>
        <p>Welcome, @context.User.Identity?.Name!</p>
        <button @onclick=""Logout"">Logout</button>
    </Authorized>
    <NotAuthorized>
        <a href=""/login"">Please log in</a>
    </NotAuthorized>
</AuthorizeView>
```

## Login Page Example
```razor
@page ""/login""
@inject AuthenticationStateProvider AuthProvider
@inject NavigationManager Navigation

<EditForm Model=""@model"" OnValidSubmit=""@HandleLogin"">
    <InputText @bind-Value=""model.Email"" placeholder=""Email"" />
    <InputText @bind-Value=""model.Password"" type=""password"" />
    <button type=""submit"" disabled=""@isLoading"">Login</button>
</EditForm>

@code {
    private LoginModel model = new();
    private bool isLoading;

    private async Task HandleLogin()
    {
        isLoading = true;
        var provider = (BaserowAuthenticationStateProvider)AuthProvider;
        var success = await provider.LoginAsync(model.Email, model.Password);

        if (success)
            Navigation.NavigateTo(""/"");

        isLoading = false;
    }

    class LoginModel
    {
        public string Email { get; set; } = """";
        public string Password { get; set; } = """";
    }
}
```";

    /// <summary>
    /// Served as the services resource. This fixed text is returned unchanged on every read.
    /// </summary>
    static string GenerateServices() => @"# Services & Dependency Injection

## Service Registration

### Option 1: All-in-One (Recommended)
```csharp
// Program.cs
builder.Services.AddBaserow(""https://api.baserow.io/"");
builder.Services.AddBaserowAuthentication(options => { ... });
builder.Services.AddBaserowBlazor();
```

### Option 2: Granular Control
```csharp
builder.Services.AddBaserow(baseUrl);
builder.Services.AddBaserowAuthentication(options => { ... });

// Individual services
builder.Services.AddNavigationServices();
builder.Services.AddBaserowLogging();
builder.Services.AddTableRoutingService();
builder.Services.AddThemeService();
builder.Services.AddVersionService();
```

## Registered Services

### From AddBaserow()
| Service | Description |
|---------|-------------|
| `IBaserowService` | Main API service for all data operations |
| `AdminBaserowService` | User/workspace management |
| `IBaserowFieldMapper` | Automatic field mapping |

### From AddBaserowBlazor()
| Service | Description |
|---------|-------------|
| `IBaserowNavigationHelper` | Navigation to tables/rows |
| `ITableRoutingService` | Table ID lookup by name |
| `BaserowLogService` | Logging to Baserow tables |
| `LoggingCoordinator` | Coordinates browser + Baserow logging |
| `ThemeService` | Theme management |
| `VersionService` | App version info |

### From AddBaserowAuthentication()
| Service | Description |
|---------|-------------|
| `AuthenticationStateProvider` | Blazor auth state |
| `ITokenStorage` | Token persistence |

## Injecting Services

```csharp
@inject IBaserowService BaserowService
@inject IBaserowNavigationHelper NavigationHelper
@inject ITableRoutingService TableRouting
@inject AuthenticationStateProvider AuthProvider

// Or in code-behind
[Inject] private IBaserowService BaserowService { get; set; } = default!;
```";

    /// <summary>
    /// Served as the navigation resource. Its code samples are plain text in the string and are
    /// neither compiled nor checked by this program.
    /// </summary>
    static string GenerateNavigation() => @"# Navigation Helper

## IBaserowNavigationHelper

Navigate programmatically to Baserow resources.

### Inject
```csharp
@inject IBaserowNavigationHelper NavigationHelper
```

### Navigate to Table
```csharp
// Navigate to table view
await NavigationHelper.NavigateToTableAsync(tableId: 123);

// With optional view ID
await NavigationHelper.NavigateToTableAsync(tableId: 123, viewId: 456);
```

### Navigate to Row/Record
```csharp
// Navigate to specific row
await NavigationHelper.NavigateToRecordAsync(tableId: 123, recordId: 100);

// Alternative method name
await NavigationHelper.NavigateToRowAsync(tableId: 123, rowId: 100);
```

### Navigate to Database
```csharp
await NavigationHelper.NavigateToDatabaseAsync(databaseId: 456);
```

### Navigate to Workspace
```csharp
await NavigationHelper.NavigateToWorkspaceAsync(workspaceId: 789);
```

## Example: Table Actions
```razor
@inject IBaserowNavigationHelper NavHelper

<button @onclick=""() => ViewTable(123)"">View Products</button>
<button @onclick=""() => EditRow(123, 456)"">Edit Product #456</button>

@code {
    private async Task ViewTable(int tableId)
    {
        await NavHelper.NavigateToTableAsync(tableId);
    }

    private async Task EditRow(int tableId, int rowId)
    {
        await NavHelper.NavigateToRecordAsync(tableId, rowId);
    }
}
```

## URL Generation (without navigation)
```csharp
// Get URL without navigating
string tableUrl = NavigationHelper.GetTableUrl(tableId: 123);
string rowUrl = NavigationHelper.GetRowUrl(tableId: 123, rowId: 456);
```";

    /// <summary>
    /// Served as the error-handling resource. Each doubled quote mark in its razor and JSON samples
    /// becomes a single quote when read.
    /// </summary>
    static string GenerateErrorHandling() => @"# Error Handling

## ErrorHandler Component

Wrap your entire app to catch unhandled exceptions.

```razor
<!-- App.razor -->
<ErrorHandler>
    <Router AppAssembly=""@typeof(App).Assembly"">
        <!-- Your routes -->
    </Router>
</ErrorHandler>
```

### Features
- Catches unhandled exceptions
- Displays user-friendly error messages
- Logs errors to Baserow (if configured)
- Provides recovery options

## ErrorBoundary for Specific Areas

Isolate errors to specific components.

```razor
<ErrorBoundary>
    <ChildContent>
        <RiskyComponent />
    </ChildContent>
    <ErrorContent Context=""exception"">
        <div class=""alert alert-danger"">
            <h4>Something went wrong</h4>
            <p>@exception.Message</p>
            <button @onclick=""() => Recover()"">Try Again</button>
        </div>
    </ErrorContent>
</ErrorBoundary>

@code {
    private ErrorBoundary? errorBoundary;

    private void Recover()
    {
        errorBoundary?.Recover();
    }
}
```

## ErrorCatcher Component

For catching and displaying transient errors.

```razor
<ErrorCatcher @ref=""errorCatcher"" />

@code {
    private ErrorCatcher? errorCatcher;

    private async Task DoSomethingRisky()
    {
        try
        {
            await RiskyOperation();
        }
        catch (Exception ex)
        {
            errorCatcher?.CatchError(ex);
        }
    }
}
```

## Global Exception Handling

```csharp
// Program.cs
builder.Services.AddBaserowBlazor();

// Configure error handling options
builder.Services.Configure<ErrorHandlingOptions>(options =>
{
    options.ShowToastNotifications = true;
    options.ErrorIconVisibilityMinutes = 5;
    options.AutoClearErrorsAfterMinutes = 30;
});
```

## appsettings.json
```json
{
  ""ErrorHandling"": {
    ""ShowToastNotifications"": true,
    ""ErrorIconVisibilityMinutes"": 5,
    ""AutoClearErrorsAfterMinutes"": 30
  }
}
```";

    /// <summary>
    /// Served as the logging resource. The non-ASCII check marks reach the client as Unicode escape
    /// sequences, because JsonSerializer escapes them by default; parsing the JSON gives back the
    /// original characters.
    /// </summary>
    static string GenerateLogging() => @"# Logging

## Overview

Baserow.Net.Blazor provides dual logging:
1. **Browser logging** - Stored in SessionStorage
2. **Baserow logging** - Sent to a Baserow table (Warning+ level)

## Setup

### 1. Create Log Table in Baserow

Create a table with these fields:
- **Timestamp** (Text)
- **Level** (Single Select: Information, Warning, Error, Critical)
- **Category** (Text)
- **Message** (Long Text)
- **Exception** (Long Text)
- **UserAgent** (Text)
- **Url** (Text)

### 2. Configure in appsettings.json
```json
{
  ""Logging"": {
    ""MaxBrowserLogEntries"": 1000,
    ""Baserow"": {
      ""Enabled"": true,
      ""LogTableId"": 789,
      ""MinimumLevel"": ""Warning"",
      ""MaxRetries"": 3,
      ""RetryDelaySeconds"": 5
    }
  }
}
```

## Using the Logger

### Inject and Use
```csharp
@inject ILogger<MyComponent> Logger

@code {
    protected override async Task OnInitializedAsync()
    {
        Logger.LogInformation(""Component loaded"");  // Browser only
        Logger.LogWarning(""Something suspicious"");  // Browser + Baserow
        Logger.LogError(""An error occurred"");       // Browser + Baserow
    }
}
```

### BaserowLogService (Direct)
```csharp
@inject BaserowLogService LogService

await LogService.LogInformationAsync(""Info message"");
await LogService.LogWarningAsync(""Warning message"");
await LogService.LogErrorAsync(""Error message"", exception);
```

### LoggingCoordinator
```csharp
@inject LoggingCoordinator LoggingCoordinator

protected override async Task OnInitializedAsync()
{
    await LoggingCoordinator.InitializeAsync();
}
```

## Features

- ✅ **Automatic** - Logs above MinimumLevel go to Baserow
- ✅ **Browser Info** - UserAgent and URL captured automatically
- ✅ **Retry Logic** - Failed log entries are retried
- ✅ **Fallback** - If Baserow fails, logs stay in browser storage
- ✅ **Download** - Logs can be downloaded as .txt file

## Download Browser Logs
```csharp
@inject LoggingCoordinator LoggingCoordinator

private async Task DownloadLogs()
{
    await LoggingCoordinator.DownloadLogsAsync();
}
```";

    /// <summary>
    /// Served as the table-routing resource. The interpolated-string sample is plain verbatim text,
    /// so its braces are not evaluated here.
    /// </summary>
    static string GenerateTableRouting() => @"# Table Routing Service

Map table names to IDs using claims, eliminating hardcoded table IDs.

## ITableRoutingService

### Get Table ID by Name
```csharp
@inject ITableRoutingService TableRouting

@code {
    private async Task LoadProducts()
    {
        try
        {
            // Get table ID from claims
            int tableId = await TableRouting.GetTableIdByNameAsync(""products"");
            var products = await BaserowService.GetRowsTypedListAsync<Product>(tableId);
        }
        catch (InvalidOperationException ex)
        {
            // Table not found in claims
            Logger.LogError(ex, ""Products table not configured"");
        }
    }
}
```

### Try-Pattern (No Exception)
```csharp
var (tableId, success) = await TableRouting.TryGetTableIdByNameAsync(""customers"");
if (success)
{
    var customers = await BaserowService.GetRowsTypedListAsync<Customer>(tableId);
}
else
{
    // Table not configured
}
```

### Get Table Name by ID
```csharp
string? tableName = await TableRouting.GetTableNameAsync(tableId: 789);
```

### Get All Mappings
```csharp
var mappings = await TableRouting.GetTableMappingsAsync();
foreach (var (name, id) in mappings)
{
    Console.WriteLine($""{name} -> {id}"");
}
```

## Setting Up Claims

Claims should be set during login:

```csharp
var claims = new List<Claim>
{
    new Claim(""api_token"", token),
    new Claim(""baserow_workspace_id"", ""123""),
    new Claim(""baserow_database_id"", ""456""),
    // Table mappings
    new Claim(""baserow_table_products_id"", ""789""),
    new Claim(""baserow_table_customers_id"", ""790""),
    new Claim(""baserow_table_orders_id"", ""791"")
};
```

Or dynamically:
```csharp
var provider = (BaserowAuthenticationStateProvider)AuthProvider;
await provider.AddClaimAsync(""baserow_table_inventory_id"", ""792"");
```

## Example: Reusable Service
```csharp
public class ProductService
{
    private readonly ITableRoutingService _routing;
    private readonly IBaserowService _baserow;

    public ProductService(ITableRoutingService routing, IBaserowService baserow)
    {
        _routing = routing;
        _baserow = baserow;
    }

    public async Task<List<Product>> GetAllAsync()
    {
        var tableId = await _routing.GetTableIdByNameAsync(""products"");
        return await _baserow.GetRowsTypedListAsync<Product>(tableId);
    }
}
```

**Note:** Table names are case-insensitive (""Products"", ""products"", ""PRODUCTS"" all work).";

    /// <summary>
    /// Served as the configuration resource and built last in Load. Nothing in this page is read as
    /// settings by this program; it is only returned as text.
    /// </summary>
    static string GenerateConfig() => @"# Configuration

## appsettings.json Structure

```json
{
  ""Baserow"": {
    ""BaseUrl"": ""https://your-baserow-instance.com"",
    ""ApiToken"": ""your-api-token"",
    ""WorkspaceId"": 123,
    ""DatabaseId"": 456
  },
  ""Logging"": {
    ""MaxBrowserLogEntries"": 1000,
    ""Baserow"": {
      ""Enabled"": true,
      ""LogTableId"": 789,
      ""MinimumLevel"": ""Warning"",
      ""MaxRetries"": 3,
      ""RetryDelaySeconds"": 5
    }
  },
  ""ErrorHandling"": {
    ""ShowToastNotifications"": true,
    ""ErrorIconVisibilityMinutes"": 5,
    ""AutoClearErrorsAfterMinutes"": 30
  }
}
```

## Program.cs Setup

```csharp
using Baserow.Net.Extension;
using Baserow.Net.Blazor.Extensions;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>(""#app"");

// Load configuration
var baseUrl = builder.Configuration[""Baserow:BaseUrl""] ?? ""https://api.baserow.io/"";

// Register services
builder.Services.AddBaserow(baseUrl);

builder.Services.AddBaserowAuthentication(options =>
{
    options.BaseUrl = baseUrl;
    options.ApiToken = builder.Configuration[""Baserow:ApiToken""];
});

builder.Services.AddBaserowBlazor();

// Optional: Configure specific options
builder.Services.Configure<BaserowOptions>(
    builder.Configuration.GetSection(""Baserow""));

builder.Services.Configure<LoggingOptions>(
    builder.Configuration.GetSection(""Logging""));

builder.Services.Configure<ErrorHandlingOptions>(
    builder.Configuration.GetSection(""ErrorHandling""));

await builder.Build().RunAsync();
```

## BaserowOptions
```csharp
public class BaserowOptions
{
    public string BaseUrl { get; set; } = ""https://api.baserow.io/"";
    public string? ApiToken { get; set; }
    public int? WorkspaceId { get; set; }
    public int? DatabaseId { get; set; }
}
```

## Authentication Options
```csharp
builder.Services.AddBaserowAuthentication(options =>
{
    options.BaseUrl = ""https://api.baserow.io/"";
    options.ApiToken = ""your-token"";
    options.TokenStorageKey = ""baserow_token"";  // SessionStorage key
    options.AutoRefreshToken = true;
});
```

## Environment Variables

Alternative to appsettings.json:

```bash
BASEROW__BaseUrl=https://api.baserow.io/
BASEROW__ApiToken=your-token
BASEROW__WorkspaceId=123
BASEROW__DatabaseId=456
```

## Security Notes

- Never commit API tokens to source control
- Use environment variables or user secrets for sensitive data
- Tokens are stored encrypted in browser SessionStorage
- Automatic logout on token expiration";
}
