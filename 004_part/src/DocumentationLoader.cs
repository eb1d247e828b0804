/*
 * Builds a Documentation object of markdown text about the Baserow.Net package. Load first looks
 * in the per-user NuGet cache for the package's highest version folder. If it finds one, it reads
 * README.md and HOWTO.md from that folder's root into the two full-text properties. It then fills
 * one property per topic (quick start, rows, tables, fields, filtering, batch, files, comments,
 * admin, workspaces, models, configuration) from private methods that each return a fixed verbatim
 * markdown string. The class keeps no state, so every Load call repeats the disk lookup and the
 * file reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

/// <summary>
/// Lädt und generiert Dokumentation aus dem installierten Baserow.Net NuGet-Paket
/// </summary>
internal static class DocumentationLoader
{
    /// <summary>
    /// Each call builds and returns a new object. Nothing here catches exceptions, so an
    /// IOException or UnauthorizedAccessException from File.ReadAllText (for example, a locked or
    /// unreadable file) goes straight to the caller.
    /// </summary>
    public static Documentation Load()
    {
        // A fresh instance per call, so callers never share or overwrite each other's results.
        var docs = new Documentation();

        // Versuche README.md und HOWTO.md aus dem NuGet-Paket zu lesen
        var packagePath = FindPackagePath();
        // A null path means either the cache folder for the package is missing or it has no
        // version subfolder. In that case this method leaves FullReadme and FullHowto unassigned
        // and fills only the generated sections below.
        if (packagePath != null)
        {
            // Lade Docs aus dem Paket (liegen im Stammverzeichnis)
            var readmePath = Path.Combine(packagePath, "README.md");
            // Both files are expected directly in the version folder, e.g.
            // ...\baserow.net\2.0.0\README.md, not in a subfolder of it.
            var howtoPath = Path.Combine(packagePath, "HOWTO.md");

            // Each file is checked on its own, so one can be loaded while the other is absent.
            // Only the single folder chosen by FindPackagePath is searched. If that folder lacks a
            // file, older version folders are not tried.
            if (File.Exists(readmePath))
                docs.FullReadme = File.ReadAllText(readmePath);

            // File.ReadAllText reads the whole file into one string, so a large HOWTO.md is held
            // fully in memory.
            if (File.Exists(howtoPath))
                docs.FullHowto = File.ReadAllText(howtoPath);
        }

        // Generiere die einzelnen Sections
        docs.QuickStart = GenerateQuickStart(docs);
        // These assignments run after the file reads, so every generator receives docs with the
        // full texts already set when they exist. Each generator shown returns the same literal
        // whatever docs holds, so their order doesn't change the result, and the sections are
        // filled even when no package was found.
        docs.RowsApi = GenerateRowsApi(docs);
        docs.TablesApi = GenerateTablesApi(docs);
        docs.FieldsApi = GenerateFieldsApi(docs);
        docs.FilteringApi = GenerateFilteringApi(docs);
        docs.BatchApi = GenerateBatchApi(docs);
        docs.FilesApi = GenerateFilesApi(docs);
        docs.CommentsApi = GenerateCommentsApi(docs);
        docs.AdminApi = GenerateAdminApi(docs);
        docs.WorkspacesApi = GenerateWorkspacesApi(docs);
        docs.Models = GenerateModels(docs);
        docs.Config = GenerateConfig(docs);

        // The object is returned with every section set to non-null text; only the two full-text
        // properties depend on the package being present.
        return docs;
    }

    /// <summary>
    /// Returns the full path of the highest-ranked version folder under the package's cache folder,
    /// or null. It only checks that folders exist; it does not look inside the chosen folder, so a
    /// folder without README.md or HOWTO.md is still returned.
    /// </summary>
    private static string? FindPackagePath()
    {
        // Suche nach Baserow.Net im NuGet-Cache
        // C:\Users\{User}\.nuget\packages\baserow.net\{version}\
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // NuGet's global packages folder stores package ids in lower case, which is why the folder
        // name is "baserow.net". This matters on case-sensitive file systems.
        var nugetBase = Path.Combine(userProfile, ".nuget", "packages", "baserow.net");

        // A missing cache folder gives null rather than an exception, so Load runs fine on
        // machines where the package was never restored.
        if (Directory.Exists(nugetBase))
        {
            // Version folders are sorted by their numeric part, not as text. As text, "1.9.0"
            // would sort above "1.10.0". With Version, 1.10.0 ranks higher. Only the part before
            // the first '-' is parsed, so "2.0.0-beta" ranks as 2.0.0, below the release 2.0.0.
            var versionDirs = Directory.GetDirectories(nugetBase)
                .Select(d => new DirectoryInfo(d).Name)
                .OrderByDescending(v => Version.TryParse(v.Split('-')[0], out var parsed) ? parsed : new Version(0, 0))
                .ThenBy(v => v.Contains('-'))
                .ThenByDescending(v => v)
                .ToList();

            // Names that Version.TryParse rejects get the key 0.0 and therefore rank below any
            // real version. This covers a name like "latest" and also a bare "2", because Version
            // needs at least major.minor. Among equal keys, false sorts before true in ThenBy, so
            // a release name precedes its prerelease, and the final descending name comparison
            // only breaks remaining ties.
            if (versionDirs.Any())
            {
                // For folders "1.9.0", "1.10.0", "2.0.0-beta" and "2.0.0", the keys are 1.9.0,
                // 1.10.0, 2.0.0 and 2.0.0. Descending order with the release tie-break gives
                // 2.0.0, 2.0.0-beta, 1.10.0, 1.9.0, so this returns ...\baserow.net\2.0.0.
                return Path.Combine(nugetBase, versionDirs.First());
            }
        }

        // Reached both when the cache folder is missing and when it holds no subfolders.
        return null;
    }

    private static string GenerateQuickStart(Documentation docs)
    {
        // The C# in this text is never compiled. If the package's method names or registration
        // calls change, this text has to be edited by hand to match.
        return @"# Baserow.Net Quick Start

## Installation
```bash
dotnet add package Baserow.Net
```

## Setup (Program.cs)
```csharp
using Baserow.Net.Extension;

var builder = WebApplication.CreateBuilder(args);

// Register all Baserow services
builder.Services.AddBaserow(""https://your-baserow-instance.com"");
// Or with default URL (https://api.baserow.io/)
builder.Services.AddBaserow();
```

## Basic Usage
```csharp
public class MyService
{
    private readonly IBaserowService _baserow;

    public MyService(IBaserowService baserow) => _baserow = baserow;

    // Get all rows (auto-pagination)
    public async Task<List<Product>> GetProducts(int tableId)
    {
        var options = new BaserowQueryOptions { UserFieldNames = true };
        return await _baserow.GetRowsTypedListAsync<Product>(tableId, options);
    }

    // Create
    public async Task<Product> Create(int tableId, Product p)
        => await _baserow.CreateRowTypedAsync(tableId, p);

    // Update
    public async Task<Product> Update(int tableId, int rowId, Product p)
        => await _baserow.UpdateRowTypedAsync(tableId, rowId, p);

    // Delete
    public async Task Delete(int tableId, int rowId)
        => await _baserow.DeleteRowAsync(tableId, rowId);
}
```

## Define Your Model
```csharp
public class Product
{
    [JsonPropertyName(""id"")]
    public int Id { get; set; }

    [JsonPropertyName(""Name"")]
    public string Name { get; set; } = """";

    [JsonPropertyName(""Price"")]
    public decimal Price { get; set; }

    [JsonPropertyName(""Category"")]
    public SelectOption? Category { get; set; }
}
```

## What's Registered
- `IBaserowService` - Main service for all data operations
- `AdminBaserowService` - Admin functions (users, workspaces)
- `IBaserowFieldMapper` - Automatic field mapping";
    }

    /// <summary>
    /// Returns the rows reference: typed calls, untyped dictionary-based calls and the query option
    /// fields, as fixed markdown.
    /// </summary>
    private static string GenerateRowsApi(Documentation docs)
    {
        // Notation such as "options?" and "beforeId?" in the argument lists marks optional
        // arguments for the reader; it is plain text, not working C#. Each ``` fence opened in the
        // string is closed before the string ends, so the section renders as complete markdown on
        // its own.
        return @"# Rows API Reference

## Typed Methods (Recommended)

### Read
```csharp
// Get all rows with auto-pagination
List<T> rows = await _baserow.GetRowsTypedListAsync<T>(tableId, options?);

// Get with pagination info
BaserowResponse<T> response = await _baserow.GetRowsTypedAsync<T>(tableId, options?);
// response.Count = total, response.Results = rows

// Get single row
T? row = await _baserow.GetRowTypedAsync<T>(tableId, rowId);

// Get linked rows (from link_row field)
List<T> linked = await _baserow.GetLinkedRowsTypedAsync<T>(tableId, ""field_123"", linkId);

// Search
List<T> found = await _baserow.SearchRowsTypedAsync<T>(tableId, ""searchTerm"", ""fieldName""?);
```

### Create
```csharp
T created = await _baserow.CreateRowTypedAsync<T>(tableId, data);
```

### Update
```csharp
T updated = await _baserow.UpdateRowTypedAsync<T>(tableId, rowId, data);
```

### Delete
```csharp
bool success = await _baserow.DeleteRowAsync(tableId, rowId);
```

### Move (Reorder)
```csharp
// Move before row X, or to end if beforeId is null
T moved = await _baserow.MoveRowTypedAsync<T>(tableId, rowId, beforeId?);
```

## Untyped Methods (BaserowRow = Dictionary)

```csharp
// Get
List<BaserowRow> rows = await _baserow.GetRowsAsync(tableId, page?, size?);
BaserowRow row = await _baserow.GetRowAsync(tableId, rowId);

// Create
BaserowRow created = await _baserow.CreateRowAsync(tableId, new BaserowRow {
    [""field_123""] = ""value"",
    [""field_456""] = 42
});

// Update
BaserowRow updated = await _baserow.UpdateRowAsync(tableId, rowId, data);
```

## BaserowQueryOptions
```csharp
var options = new BaserowQueryOptions
{
    Page = 1,
    Size = 100,
    UserFieldNames = true,    // Use field names instead of field_123
    OrderBy = ""-CreatedAt"",  // Prefix with - for descending
    Search = ""keyword"",
    Include = ""Name,Price"",  // Only these fields
    Exclude = ""Notes"",       // All except these
    ViewId = 123,             // Apply view's filters
    Filters = new List<BaserowFilter> { ... },
    FilterType = ""AND""       // or ""OR""
};
```";
    }

    /// <summary>
    /// Returns the tables reference as fixed markdown; the docs argument does not change the text.
    /// </summary>
    private static string GenerateTablesApi(Documentation docs)
    {
        // The $"" strings in the example are doubled quotes inside the verbatim literal, so the
        // rendered markdown shows an ordinary interpolated string such as $"Table: {table.Name}
        // (ID: {table.Id})".
        return @"# Tables API Reference

## Methods

```csharp
// List all tables in a database
List<BaserowTable> tables = await _baserow.GetTablesAsync(databaseId);

// Get single table
BaserowTable? table = await _baserow.GetTableAsync(tableId);

// Get table with fields (schema)
var (table, fields) = await _baserow.GetTableSchemaAsync(tableId);

// Create table
BaserowTable created = await _baserow.CreateTableAsync(databaseId, ""TableName"");

// Update table
BaserowTable updated = await _baserow.UpdateTableAsync(tableId, ""NewName"");

// Delete table
await _baserow.DeleteTableAsync(tableId);

// Export to CSV
string csv = await _baserow.ExportTableToCsvAsync(tableId, maxRows?);
```

## Example
```csharp
// Get all tables and their fields
var tables = await _baserow.GetTablesAsync(databaseId);
foreach (var table in tables)
{
    Console.WriteLine($""Table: {table.Name} (ID: {table.Id})"");
    var fields = await _baserow.GetFieldsAsync(table.Id);
    foreach (var field in fields)
    {
        Console.WriteLine($""  - {field.Name} ({field.Type})"");
    }
}
```";
    }

    /// <summary>
    /// Returns the fields reference, including the list of field type names, as fixed markdown.
    /// </summary>
    private static string GenerateFieldsApi(Documentation docs)
    {
        // The field type names listed below are text only; nothing in this class checks them
        // against the types the package or server accepts.
        return @"# Fields API Reference

## Methods

```csharp
// List all fields in a table
List<BaserowField> fields = await _baserow.GetFieldsAsync(tableId);

// Get single field
BaserowField? field = await _baserow.GetFieldAsync(fieldId);

// Get field ID by name (returns ""field_123"")
string fieldId = await _baserow.GetFieldIdByNameAsync(tableId, ""FieldName"");

// Get select options for single/multi select field
List<SelectOption> options = await _baserow.GetSelectOptionsOfFieldName(tableId, ""Status"");

// Create field
BaserowField created = await _baserow.CreateFieldAsync(tableId, ""Name"", ""text"");

// Create with config (e.g. link_row)
BaserowField linkField = await _baserow.CreateFieldAsync(
    tableId, ""Related"", ""link_row"",
    new { link_row_table_id = 456 });

// Update field
BaserowField updated = await _baserow.UpdateFieldAsync(fieldId, ""NewName"");

// Delete field
await _baserow.DeleteFieldAsync(fieldId);
```

## Field Types
- `text` - Single line text
- `long_text` - Multi-line text
- `number` - Numeric
- `boolean` - Checkbox
- `date` - Date only
- `date_time` - Date and time
- `single_select` - Dropdown
- `multiple_select` - Multi-select
- `link_row` - Link to another table
- `file` - File attachment
- `formula` - Calculated field
- `lookup` - Lookup from linked table
- `email`, `url`, `phone_number`

## SelectOption Model
```csharp
public class SelectOption
{
    public int Id { get; set; }
    public string Value { get; set; }
    public string? Color { get; set; }
}
```";
    }

    /// <summary>
    /// Returns the section on filtering, sorting and pagination as fixed markdown, including the
    /// filter type names grouped by field kind.
    /// </summary>
    private static string GenerateFilteringApi(Documentation docs)
    {
        // The option values, the filter type strings and the "Max 200" page size note are
        // documentation text only; this loader neither checks nor enforces any of them. The final
        // example combines three filters with FilterType "AND", so a row must match all three to
        // be returned.
        return @"# Filtering, Sorting & Pagination

## BaserowQueryOptions
```csharp
var options = new BaserowQueryOptions
{
    // Pagination
    Page = 1,
    Size = 100,  // Max 200

    // Sorting (prefix with - for descending)
    OrderBy = ""Name"",      // Ascending
    OrderBy = ""-Created"",  // Descending

    // Search across all fields
    Search = ""keyword"",

    // Field selection
    UserFieldNames = true,   // Use ""Name"" instead of ""field_123""
    Include = ""Name,Price"", // Only return these fields
    Exclude = ""Notes"",      // Return all except these

    // Use a view's filters
    ViewId = 123,

    // Custom filters
    Filters = new List<BaserowFilter> { ... },
    FilterType = ""AND""  // or ""OR""
};
```

## BaserowFilter
```csharp
new BaserowFilter
{
    Field = ""Status"",    // Field name
    Type = ""equal"",      // Filter type (see below)
    Value = ""Active""     // Value to match
}
```

## Filter Types (BaserowFilterType Enum)

Use `BaserowFilterType.Equal.ToFilterString()` for type safety.

### Text Filters
- `equal`, `not_equal`
- `contains`, `contains_not`
- `contains_word`, `doesnt_contain_word`
- `empty`, `not_empty`
- `length_is_lower_than`

### Number Filters
- `equal`, `not_equal`
- `higher_than`, `higher_than_or_equal`
- `lower_than`, `lower_than_or_equal`

### Date Filters
- `date_equal`, `date_not_equal`
- `date_before`, `date_after`
- `date_before_or_equal`, `date_after_or_equal`
- `date_equals_today`, `date_before_today`, `date_after_today`
- `date_within_days`, `date_within_weeks`, `date_within_months`
- `date_equals_days_ago`, `date_equals_months_ago`, `date_equals_years_ago`

### Select Filters
- `single_select_equal`, `single_select_not_equal`
- `single_select_is_any_of`, `single_select_is_none_of`
- `multiple_select_has`, `multiple_select_has_not`

### Link Row Filters
- `link_row_has`, `link_row_has_not`
- `link_row_contains`, `link_row_not_contains`

### Boolean
- `boolean` (value: ""true"" or ""false"")

## Example: Complex Filter
```csharp
var options = new BaserowQueryOptions
{
    UserFieldNames = true,
    OrderBy = ""-Created"",
    Filters = new List<BaserowFilter>
    {
        new() { Field = ""Status"", Type = ""equal"", Value = ""Active"" },
        new() { Field = ""Price"", Type = ""higher_than"", Value = ""100"" },
        new() { Field = ""Created"", Type = ""date_within_days"", Value = ""30"" }
    },
    FilterType = ""AND""
};

var products = await _baserow.GetRowsTypedListAsync<Product>(tableId, options);
```";
    }

    /// <summary>
    /// Returns the batch operations section as fixed markdown; the docs argument does not change
    /// the text.
    /// </summary>
    private static string GenerateBatchApi(Documentation docs)
    {
        // The 200-rows-per-request figure is stated in the text only and not checked anywhere in
        // this class. The performance tip contrasts N single calls with one batch call. For 200
        // items that is 200 requests versus 1.
        return @"# Batch Operations

Create, update, or delete up to 200 rows per request.

## Create Multiple Rows
```csharp
var newProducts = new List<Product>
{
    new() { Name = ""Product 1"", Price = 10 },
    new() { Name = ""Product 2"", Price = 20 },
    new() { Name = ""Product 3"", Price = 30 }
};

List<Product> created = await _baserow.CreateRowsBatchTypedAsync(tableId, newProducts);
Console.WriteLine($""{created.Count} products created"");
```

## Update Multiple Rows
```csharp
// Each item must have Id set
var updates = new List<Product>
{
    new() { Id = 100, Price = 15 },
    new() { Id = 101, Price = 25 },
    new() { Id = 102, Price = 35 }
};

List<Product> updated = await _baserow.UpdateRowsBatchTypedAsync(tableId, updates);
```

## Delete Multiple Rows
```csharp
var rowIds = new List<int> { 100, 101, 102 };
bool success = await _baserow.DeleteRowsBatchAsync(tableId, rowIds);
```

## Performance Tip
```csharp
// ❌ Slow - N API calls
foreach (var item in items)
    await _baserow.CreateRowTypedAsync(tableId, item);

// ✅ Fast - 1 API call (up to 200 items)
await _baserow.CreateRowsBatchTypedAsync(tableId, items);
```";
    }

    /// <summary>
    /// Returns the file upload section as fixed markdown, covering a standalone upload and an
    /// upload into a row's file field.
    /// </summary>
    private static string GenerateFilesApi(Documentation docs)
    {
        // In the Blazor snippet, 10 * 1024 * 1024 is 10,485,760 bytes, the "10MB" named in its
        // comment. The BaserowFile property list at the end is written as comments inside the code
        // fence, not as a declaration.
        return @"# File Upload API

## Upload File (Standalone)
```csharp
using var stream = File.OpenRead(""photo.jpg"");
BaserowFile uploadedFile = await _baserow.UploadFileAsync(stream, ""photo.jpg"");

Console.WriteLine($""URL: {uploadedFile.Url}"");
Console.WriteLine($""Name: {uploadedFile.Name}"");
```

## Upload File to Row Field
```csharp
// In Blazor with IBrowserFile
private async Task HandleFileUpload(IBrowserFile file)
{
    using var stream = file.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024); // 10MB

    var updatedRow = await _baserow.UploadFileToRowAsync(
        tableId: 789,
        rowId: 100,
        fieldId: ""field_456"",  // The file field ID
        fileStream: stream,
        fileName: file.Name);
}
```

## File Field in Model
```csharp
public class Document
{
    [JsonPropertyName(""id"")]
    public int Id { get; set; }

    [JsonPropertyName(""Attachments"")]
    public List<BaserowFile>? Files { get; set; }
}

// BaserowFile properties:
// - Url: Full URL to the file
// - Name: Original filename
// - Size: File size in bytes
// - MimeType: MIME type
// - Thumbnails: Available for images
```";
    }

    /// <summary>
    /// Returns the row comments section as fixed markdown; the docs argument does not change the
    /// text.
    /// </summary>
    private static string GenerateCommentsApi(Documentation docs)
    {
        // The rich-text example nests anonymous objects (doc, then paragraph, then text nodes with
        // an optional marks array) to form ProseMirror-style JSON. Every quote inside it is
        // doubled because the snippet sits in a verbatim string.
        return @"# Row Comments API

## Get Comments
```csharp
var response = await _baserow.GetRowCommentsAsync(tableId, rowId, page: 1, size: 20);

foreach (var comment in response.Results)
{
    Console.WriteLine($""{comment.User.Name}: {comment.Comment}"");
    Console.WriteLine($""  Created: {comment.Created}"");
}
```

## Create Comment (Simple Text)
```csharp
var comment = await _baserow.CreateRowCommentAsync(
    tableId: 789,
    rowId: 100,
    comment: ""This is my comment!"");
```

## Create Comment (Rich Text - ProseMirror JSON)
```csharp
var richContent = new
{
    type = ""doc"",
    content = new[]
    {
        new
        {
            type = ""paragraph"",
            content = new object[]
            {
                new { type = ""text"", text = ""Regular text "" },
                new { type = ""text"", text = ""bold"", marks = new[] { new { type = ""bold"" } } }
            }
        }
    }
};

var comment = await _baserow.CreateRowCommentAsync(tableId, rowId, richContent);
```

## Update Comment
```csharp
var updated = await _baserow.UpdateRowCommentAsync(commentId: 5, comment: ""Updated text"");
```

## Get Single Comment
```csharp
var comment = await _baserow.GetRowCommentAsync(commentId: 5);
```

## Delete Comment
```csharp
bool success = await _baserow.DeleteRowCommentAsync(commentId: 5);
```";
    }

    /// <summary>
    /// Returns the admin reference for user and workspace management as fixed markdown.
    /// </summary>
    private static string GenerateAdminApi(Documentation docs)
    {
        // The @inject line is a Razor directive shown as text for Blazor readers. The sample name,
        // address and password are example text written into the markdown and are not used by this
        // class.
        return @"# Admin API Reference

Use `AdminBaserowService` for user and workspace management.

## User Management

```csharp
@inject AdminBaserowService _admin

// Create user
var request = new CreateUserRequest
{
    Name = ""John Doe"",
    Email = ""john@example.com"",
    Password = ""SecurePass123!""
};
var result = await _admin.CreateUserAsync(request);
// result.User, result.Token

// Get all users (admin only)
var users = await _admin.GetUsersAsync(page: 1, size: 100);

// Get single user
var user = await _admin.GetUserAsync(userId: 42);

// Update user
var updateRequest = new UpdateUserRequest
{
    Name = ""John Smith"",
    IsActive = true,
    IsStaff = false
};
await _admin.UpdateUserAsync(userId: 42, updateRequest);

// Change password
await _admin.ChangeUserPasswordAsync(userId: 42, user, ""NewPassword123!"");

// Send password reset email
await _admin.SendResetPasswordEmailAsync(""john@example.com"");

// Delete user
await _admin.DeleteUserAsync(userId: 42);

// Impersonate user (admin only)
string userToken = await _admin.ImpersonateUserAsync(userId: 42);
```

## Workspace Management

```csharp
// Get workspaces
var allWorkspaces = await _admin.GetAllWorkspacesAsync(page: 1, size: 100); // Admin
var myWorkspaces = await _admin.GetWorkspacesAsync();  // Current user
var defaultWs = await _admin.GetDefaultWorkspaceAsync();

// Get workspace details
var workspace = await _admin.GetWorkspaceByIdAsync(workspaceId: 123);

// Get members
var members = await _admin.GetWorkspaceMembersAsync(workspaceId: 123);

// Invite user
var invite = new InviteUserRequest
{
    Email = ""new@example.com"",
    Permissions = ""MEMBER"",  // or ""ADMIN""
    Message = ""Welcome!""
};
await _admin.InviteUserToWorkspaceAsync(workspaceId: 123, invite);

// Update permissions
await _admin.UpdateWorkspaceMemberPermissionsAsync(workspaceUserId: 456, ""ADMIN"");

// Remove user
await _admin.RemoveUserFromWorkspaceAsync(workspace_user_id: 456);

// Delete workspace
await _admin.DeleteWorkspaceAsync(workspaceId: 123);
```

## Combined Operations

```csharp
// Create user and add to workspace in one step
var (user, invitation) = await _admin.CreateUserAndAddToWorkspaceAsync(
    userRequest: createRequest,
    workspaceId: 123,
    welcomeMessage: ""Welcome!"",
    permissions: ""MEMBER"");

// Or add to default workspace
var (user, invitation) = await _admin.CreateUserAndAddToDefaultWorkspaceAsync(
    userRequest, ""Welcome!"", ""MEMBER"");
```

## Permission Checks

```csharp
bool isStaff = await _admin.IsCurrentUserStaffAsync();
bool isWsAdmin = await _admin.IsCurrentUserWorkspaceAdminAsync();
```";
    }

    /// <summary>
    /// Returns the workspaces and databases section as fixed markdown; the docs argument does not
    /// change the text.
    /// </summary>
    private static string GenerateWorkspacesApi(Documentation docs)
    {
        // The closing example walks workspaces, then databases, then tables with one call per
        // level. Each inner loop adds a request per parent item, so three workspaces with two
        // databases each mean 1 + 3 + 6 = 10 calls.
        return @"# Workspaces & Databases API

## Workspaces

```csharp
// List all workspaces
var workspaces = await _baserow.GetWorkspacesAsync();

// Get single workspace
var workspace = await _baserow.GetWorkspaceAsync(workspaceId: 123);

// Create workspace
var created = await _baserow.CreateWorkspaceAsync(""My Workspace"");

// Update workspace
var updated = await _baserow.UpdateWorkspaceAsync(workspaceId: 123, ""New Name"");

// Delete workspace
await _baserow.DeleteWorkspaceAsync(workspaceId: 123);
```

## Databases

```csharp
// List databases in workspace
var databases = await _baserow.GetDatabasesAsync(workspaceId: 123);

// Get single database
var database = await _baserow.GetDatabaseAsync(databaseId: 456);

// Create database
var created = await _baserow.CreateDatabaseAsync(workspaceId: 123, ""My Database"");

// Update database
var updated = await _baserow.UpdateDatabaseAsync(databaseId: 456, ""New Name"");

// Delete database
await _baserow.DeleteDatabaseAsync(databaseId: 456);
```

## Full Hierarchy Example
```csharp
// Get complete structure
var workspaces = await _baserow.GetWorkspacesAsync();
foreach (var ws in workspaces)
{
    Console.WriteLine($""Workspace: {ws.Name}"");

    var databases = await _baserow.GetDatabasesAsync(ws.Id);
    foreach (var db in databases)
    {
        Console.WriteLine($""  Database: {db.Name}"");

        var tables = await _baserow.GetTablesAsync(db.Id);
        foreach (var table in tables)
        {
            Console.WriteLine($""    Table: {table.Name}"");
        }
    }
}
```";
    }

    /// <summary>
    /// Returns the models reference as fixed markdown: a sample row model plus the shapes of
    /// SelectOption, LinkRow, BaserowResponse, BaserowRow and BaserowFile.
    /// </summary>
    private static string GenerateModels(Documentation docs)
    {
        // The class bodies here are descriptions inside a string and declare no types in this
        // program. The comment on the sample model notes that each JsonPropertyName must match the
        // Baserow field name. That mapping only holds when rows are read with user field names, as
        // in the quick start options.
        return @"# Models Reference

## Define Your Own Row Model
```csharp
public class Customer
{
    [JsonPropertyName(""id"")]
    public int Id { get; set; }

    [JsonPropertyName(""Name"")]      // Must match Baserow field name
    public string Name { get; set; } = """";

    [JsonPropertyName(""Email"")]
    public string Email { get; set; } = """";

    [JsonPropertyName(""Status"")]    // Single select field
    public SelectOption? Status { get; set; }

    [JsonPropertyName(""Tasks"")]     // Link row field
    public List<LinkRow>? Tasks { get; set; }

    [JsonPropertyName(""Created"")]   // Date field
    public DateTime? CreatedDate { get; set; }

    [JsonPropertyName(""Documents"")] // File field
    public List<BaserowFile>? Documents { get; set; }
}
```

## Built-in Models

### SelectOption (Single/Multi Select)
```csharp
public class SelectOption
{
    public int Id { get; set; }
    public string Value { get; set; } = """";
    public string? Color { get; set; }
}

// Usage
var customer = new Customer
{
    Status = new SelectOption { Id = 1, Value = ""Active"" }
};
```

### LinkRow (Link to Table)
```csharp
public class LinkRow
{
    public int Id { get; set; }
    public string Value { get; set; } = """";
}

// Usage
var customer = new Customer
{
    Tasks = new List<LinkRow>
    {
        new() { Id = 100, Value = ""Task 1"" },
        new() { Id = 101, Value = ""Task 2"" }
    }
};
```

### BaserowResponse<T> (Paginated Results)
```csharp
public class BaserowResponse<T>
{
    public int Count { get; set; }      // Total rows
    public string? Next { get; set; }   // Next page URL
    public string? Previous { get; set; }
    public List<T> Results { get; set; } = new();
}
```

### BaserowRow (Dictionary-based)
```csharp
// When you don't want a typed model
var row = new BaserowRow
{
    [""field_123""] = ""value"",
    [""field_456""] = 42,
    [""field_789""] = true
};
```

### BaserowFile
```csharp
public class BaserowFile
{
    public string Url { get; set; }
    public string Name { get; set; }
    public int Size { get; set; }
    public string MimeType { get; set; }
    public Thumbnails? Thumbnails { get; set; }
}
```";
    }

    /// <summary>
    /// Returns the configuration section as fixed markdown: setup, appsettings keys, advanced
    /// registration, authentication options and error handling.
    /// </summary>
    private static string GenerateConfig(Documentation docs)
    {
        // The JSON block's braces and doubled quotes are literal text. The lines starting with |
        // form a markdown table, and its header separator row must keep the same number of columns
        // as its header to render. Token values like "YOUR_API_TOKEN" are placeholders inside the
        // documentation text.
        return @"# Configuration

## Basic Setup (Program.cs)
```csharp
using Baserow.Net.Extension;

var builder = WebApplication.CreateBuilder(args);

// Simple registration with URL
builder.Services.AddBaserow(""https://your-baserow-instance.com"");

// Or with default URL (https://api.baserow.io/)
builder.Services.AddBaserow();
```

## appsettings.json
```json
{
  ""Baserow"": {
    ""BaseUrl"": ""https://your-baserow-instance.com"",
    ""ApiToken"": ""YOUR_API_TOKEN"",
    ""WorkspaceId"": 123,
    ""DatabaseId"": 456
  }
}
```

## Advanced Configuration
```csharp
// Configure options
builder.Services.Configure<BaserowOptions>(
    builder.Configuration.GetSection(""Baserow""));

// Manual HttpClient setup
builder.Services.AddHttpClient<IBaserowService, BaserowService>(client =>
{
    var baseUrl = builder.Configuration[""Baserow:BaseUrl""];
    client.BaseAddress = new Uri(baseUrl ?? ""https://api.baserow.io/"");
});

// Authentication
builder.Services.AddBaserowAuthentication(options =>
{
    options.BaseUrl = builder.Configuration[""Baserow:BaseUrl""];
    options.ApiToken = builder.Configuration[""Baserow:ApiToken""];
});

// Additional services
builder.Services.AddAdminBaserowService();
builder.Services.AddNavigationServices();
builder.Services.AddBaserowLogging();
builder.Services.AddTableRoutingService();
```

## What Gets Registered
| Service | Description |
|---------|-------------|
| `IBaserowService` | Main data operations |
| `AdminBaserowService` | User/workspace management |
| `IBaserowFieldMapper` | Field mapping |
| `TokenStorage` | Token persistence |
| `ITableRoutingService` | Table ID routing |

## Authentication Methods
```csharp
// 1. Via options
builder.Services.Configure<BaserowOptions>(options =>
{
    options.ApiToken = ""your-token"";
});

// 2. Via environment variable
Environment.SetEnvironmentVariable(""BASEROW_API_TOKEN"", ""your-token"");

// 3. Via claims (for multi-user apps)
var claims = new List<Claim>
{
    new Claim(""api_token"", ""user-specific-token""),
    new Claim(""baserow_workspace_id"", ""123""),
    new Claim(""baserow_database_id"", ""456"")
};
```

## Error Handling
```csharp
try
{
    var result = await _baserow.CreateRowAsync(tableId, data);
}
catch (BaserowApiException ex)
{
    // API error (400, 404, etc.)
    Console.WriteLine($""API Error: {ex.Message}, Status: {ex.StatusCode}"");
}
catch (HttpRequestException ex)
{
    // Network error
    Console.WriteLine($""Network Error: {ex.Message}"");
}
```";
    }
}
