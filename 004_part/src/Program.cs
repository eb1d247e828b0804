/*
 * Runs a line-based JSON-RPC loop over standard input and output that serves the Baserow.Net
 * documentation as MCP resources and one search tool. Main loads the documentation once, describes
 * the resources and the tool, then reads one JSON request per line until input ends. Each request
 * is dispatched on its method name: list calls return the fixed descriptions, resources/read maps
 * a URI to one documentation text through ReadResource, and tools/call passes the query to
 * Documentation.Search through HandleCallTool. Each reply is written as a single JSON line
 * carrying the request id. The URIs in the resource list must match the ones ReadResource accepts,
 * or listed resources cannot be read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

// MCP Server for Baserow.Net library
class Program
{
    static void Main(string[] args)
    {
        var serverInfo = new { name = "baserow-net-mcp", version = "1.0.0" };
        // Loaded once before the loop, so every request reads the same texts.
        var docs = DocumentationLoader.Load();

        // Each URI here has a matching arm in ReadResource; adding a resource needs both places
        // updated.
        var resources = new List<object> {
            new { uri = "baserow-net://quick-start", name = "Quick Start", mimeType = "text/markdown", description = "Installation, setup, and basic usage in 2 minutes. Use this first." },
            new { uri = "baserow-net://api/rows", name = "Rows API", mimeType = "text/markdown", description = "CRUD operations for rows: GetRowsTypedAsync, CreateRowTypedAsync, UpdateRowTypedAsync, DeleteRowAsync, SearchRowsAsync. Includes typed and untyped variants." },
            new { uri = "baserow-net://api/tables", name = "Tables API", mimeType = "text/markdown", description = "Table operations: GetTablesAsync, GetTableAsync, GetTableSchemaAsync, CreateTableAsync, UpdateTableAsync, DeleteTableAsync." },
            new { uri = "baserow-net://api/fields", name = "Fields API", mimeType = "text/markdown", description = "Field operations: GetFieldsAsync, GetFieldAsync, CreateFieldAsync, GetSelectOptionsOfFieldName. Field types and configuration." },
            new { uri = "baserow-net://api/filtering", name = "Filtering & Sorting", mimeType = "text/markdown", description = "BaserowQueryOptions, BaserowFilter, BaserowFilterType enum (107 filter types). How to filter, sort, paginate, and search data." },
            new { uri = "baserow-net://api/batch", name = "Batch Operations", mimeType = "text/markdown", description = "Bulk operations: CreateRowsBatchTypedAsync, UpdateRowsBatchTypedAsync, DeleteRowsBatchAsync. Up to 200 rows per request." },
            new { uri = "baserow-net://api/files", name = "File Upload", mimeType = "text/markdown", description = "UploadFileAsync, UploadFileToRowAsync. How to upload files and attach to rows." },
            new { uri = "baserow-net://api/comments", name = "Row Comments", mimeType = "text/markdown", description = "GetRowCommentsAsync, CreateRowCommentAsync, UpdateRowCommentAsync, DeleteRowCommentAsync." },
            new { uri = "baserow-net://api/admin", name = "Admin API", mimeType = "text/markdown", description = "AdminBaserowService: User management, workspace management, permissions, invitations." },
            new { uri = "baserow-net://api/workspaces", name = "Workspaces & Databases", mimeType = "text/markdown", description = "GetWorkspacesAsync, GetDatabasesAsync, CreateWorkspaceAsync, CreateDatabaseAsync." },
            new { uri = "baserow-net://models", name = "Models Reference", mimeType = "text/markdown", description = "Data models: BaserowRow, BaserowResponse<T>, SelectOption, LinkRow, BaserowUser, BaserowWorkspace. How to define typed models with JsonPropertyName." },
            new { uri = "baserow-net://config", name = "Configuration", mimeType = "text/markdown", description = "Service registration: AddBaserow(), appsettings.json, authentication setup, BaserowOptions." },
            new { uri = "baserow-net://full/readme", name = "Full README", mimeType = "text/markdown", description = "Complete README.md - use only if specific resources don't have the answer." },
            new { uri = "baserow-net://full/howto", name = "Full HOWTO Guide", mimeType = "text/markdown", description = "Complete HOWTO.md (40KB) - comprehensive guide. Use only as last resort." }
        };

        // The input schema requires a query string, which HandleCallTool lowercases before
        // searching.
        var tools = new[] {
            new { name = "baserow_net_search", description = "Search for specific method names, classes, or concepts in Baserow.Net documentation. Use when you need to find something specific that isn't covered by the resources.",
                inputSchema = new { type = "object", properties = new { query = new { type = "string", description = "Method name (e.g. 'GetRowsTypedAsync'), class name (e.g. 'BaserowFilter'), or concept (e.g. 'pagination')" } }, required = new[] { "query" } }
            }
        };

        while (true)
        {
            var line = Console.ReadLine();
            // A null line means standard input has ended, which stops the server.
            if (line == null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;

            JsonNode? id = null;
            try
            {
                // A body that is valid JSON but not an object throws and is answered as an
                // internal error with a null id; the literal null deserializes to null and is
                // skipped.
                var req = JsonSerializer.Deserialize<JsonObject>(line);
                if (req == null) continue;
                var method = req["method"]?.ToString();
                id = req["id"];
                // A missing or null id marks a notification, which gets no reply at all, even for
                // unknown methods.
                if (id == null) continue;

                // Only the default arm yields null, so a null result means the method name is
                // unknown; unknown resources and tools throw instead and end up as -32603 rather
                // than -32601.
                object? result = method switch
                {
                    "initialize" => new { protocolVersion = "2024-11-05", capabilities = new { tools = new { }, resources = new { } }, serverInfo },
                    "tools/list" => new { tools },
                    "resources/list" => new { resources },
                    "resources/read" => ReadResource(req["params"]?["uri"]?.ToString(), docs),
                    "tools/call" => HandleCallTool(req["params"]?["name"]?.ToString(), req["params"]?["arguments"], docs),
                    _ => null
                };

                if (result != null) SendResult(id, result);
                else SendError(id, -32601, $"Method not found: {method}");
            }
            catch (Exception ex)
            {
                // Every failure, including unknown resources and tools, is answered with the
                // request id, or a null id when the line could not be read, and the exception message.
                SendError(id, -32603, ex.Message);
            }
        }
    }

    static void SendResult(JsonNode? id, object result)
    {
        // Serialized with no indentation so the reply stays on one line, which the line-based
        // protocol depends on.
        Console.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }));
    }

    static void SendError(JsonNode? id, int code, string message)
    {
        Console.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } }));
    }

    static object ReadResource(string? uri, Documentation docs)
    {
        // Any URI not listed, including a null one, throws and is reported as an internal error.
        var text = uri switch
        {
            "baserow-net://quick-start" => docs.QuickStart,
            "baserow-net://api/rows" => docs.RowsApi,
            "baserow-net://api/tables" => docs.TablesApi,
            "baserow-net://api/fields" => docs.FieldsApi,
            "baserow-net://api/filtering" => docs.FilteringApi,
            "baserow-net://api/batch" => docs.BatchApi,
            "baserow-net://api/files" => docs.FilesApi,
            "baserow-net://api/comments" => docs.CommentsApi,
            "baserow-net://api/admin" => docs.AdminApi,
            "baserow-net://api/workspaces" => docs.WorkspacesApi,
            "baserow-net://models" => docs.Models,
            "baserow-net://config" => docs.Config,
            "baserow-net://full/readme" => docs.FullReadme,
            "baserow-net://full/howto" => docs.FullHowto,
            _ => throw new Exception($"Resource not found: {uri}")
        };

        // The requested URI is echoed back with the text so the client can pair the content with
        // its request.
        return new {
            contents = new[] {
                new { uri, mimeType = "text/markdown", text }
            }
        };
    }

    static object HandleCallTool(string? toolName, JsonNode? args, Documentation docs)
    {
        if (toolName != "baserow_net_search")
            throw new Exception($"Unknown tool: {toolName}");

        // Lowercased because Search compares against lowercased lines; a missing query becomes
        // empty and returns the first five lines of the README.
        var query = (args?["query"]?.ToString() ?? "").ToLowerInvariant();
        var results = docs.Search(query);

        return new {
            content = new[] { new { type = "text", text = results } }
        };
    }
}
