// Stand-in for the Baserow server (not Baserow itself): an in-memory ASP.NET Core minimal API that
// serves the paths, query parameters and JSON names that Baserow.Net and Baserow.Net.Blazor use.
// Start: dotnet run --project stubs/BaserowServer --urls http://127.0.0.1:8000
// Settings: Seed (path of the seed file, default seed.json beside the program),
//           AccessTokenLifetimeSeconds (600), RefreshTokenLifetimeSeconds (604800).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BaserowServer;
using static BaserowServer.Http;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var seed = new[] { app.Configuration["Seed"], Path.Combine(app.Environment.ContentRootPath, "seed.json"), Path.Combine(AppContext.BaseDirectory, "seed.json") }
    .FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p)) ?? throw new FileNotFoundException("seed.json was not found (set --seed <path>).");
var store = Store.Load(seed, app.Configuration);
app.Logger.LogInformation("Baserow stand-in: state loaded from {Seed}", seed);

// Double slashes (a base URL ending in "/" followed by "/api/...") are read as one.
app.Use((c, next) =>
{
    if (c.Request.Path.Value is { } p && p.Contains("//")) c.Request.Path = Regex.Replace(p, "/{2,}", "/");
    return next(c);
});
app.UseRouting();
app.UseCors(p => p.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader());
app.Use(async (c, next) =>
{
    try
    {
        if (!Anonymous(c.Request))
        {
            string? header = c.Request.Headers.Authorization;
            lock (store.Gate) c.Items["user"] = store.Authenticate(header);
        }
        await next(c);
    }
    catch (ApiError e) when (!c.Response.HasStarted) { await Error(c, e.Status, e.Code, e.Message); }
    catch (BadHttpRequestException e) when (!c.Response.HasStarted) { await Error(c, e.StatusCode, "ERROR_REQUEST_BODY_VALIDATION", e.Message); }
    catch (Exception e) when (!c.Response.HasStarted && e is not OperationCanceledException)
    {
        app.Logger.LogError(e, "Unhandled error on {Method} {Path}", c.Request.Method, c.Request.Path);
        await Error(c, 500, "ERROR_SERVER", e.Message);
    }
});

DataApi.Map(app, store);
UserApi.Map(app, store);
app.MapGet("/", () => J(new JsonObject { ["name"] = "Baserow stand-in", ["detail"] = "An in-memory stand-in for the Baserow REST API; see /api/..." }));
app.MapFallback((HttpContext c) => J(new JsonObject { ["error"] = "URL_NOT_FOUND", ["detail"] = $"The stand-in has no endpoint {c.Request.Method} {c.Request.Path}." }, 404));
app.Run();

static bool Anonymous(HttpRequest r) =>
    HttpMethods.IsOptions(r.Method) || r.Path == "/" || r.Path.StartsWithSegments("/media")
    || (HttpMethods.IsPost(r.Method) && r.Path.Value?.TrimEnd('/') is "/api/user" or "/api/user/token-auth" or "/api/user/token-refresh" or "/api/user/send-reset-password-email");

public partial class Program;

namespace BaserowServer
{
    /// <summary>Request and answer helpers shared by the endpoint maps.</summary>
    public static class Http
    {
        public static async Task<JsonObject> Body(HttpContext c)
        {
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) return [];
            try { return JsonNode.Parse(text) as JsonObject ?? throw ApiError.Bad("The body must be a JSON object."); }
            catch (JsonException e) { throw ApiError.Bad($"The body is not valid JSON: {e.Message}"); }
        }
        static readonly JsonSerializerOptions Out = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public static IResult J(JsonNode? n, int status = 200) => Results.Text(n?.ToJsonString(Out) ?? "null", "application/json", Encoding.UTF8, status);
        public static Task Error(HttpContext c, int status, string code, string detail)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            return c.Response.WriteAsync(new JsonObject { ["error"] = code, ["detail"] = detail }.ToJsonString(Out));
        }
        public static User Me(HttpContext c) => (User)c.Items["user"]!;
        public static JsonObject Deleted(int id) => new() { ["id"] = id, ["deleted"] = true };
        public static bool Names(HttpContext c) => c.Request.Query.ContainsKey("user_field_names")
            && (c.Request.Query["user_field_names"] == "" || Json.Truthy(c.Request.Query["user_field_names"]));
        public static string Required(JsonObject b, string key) =>
            Json.Str(b[key]) is { } s && !string.IsNullOrWhiteSpace(s) ? s.Trim() : throw ApiError.Bad($"'{key}' is required.");

        /// <summary>Runs f under the store's lock and answers its JSON.</summary>
        public static IResult Run(this Store s, HttpContext c, Func<JsonNode?> f, int status = 200)
        {
            lock (s.Gate)
            {
                s.Origin = $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}";
                return J(f(), status);
            }
        }

        /// <summary>{count, next, previous, results} for the page and size of the query; next is null on the last page.</summary>
        public static JsonObject Page<T>(HttpContext c, IReadOnlyList<T> items, Func<T, JsonNode?> show, int defaultSize = 100)
        {
            var q = c.Request.Query;
            int Num(string key, int fallback, string code) => string.IsNullOrEmpty(q[key]) ? fallback
                : int.TryParse(q[key], out var n) && n >= 1 ? n : throw ApiError.Bad($"'{key}' must be a whole number of at least 1.", code);
            var (page, size) = (Num("page", 1, "ERROR_INVALID_PAGE"), Num("size", defaultSize, "ERROR_PAGE_SIZE_LIMIT"));
            if (page > 1 && (long)(page - 1) * size >= items.Count) throw ApiError.NotFound("ERROR_INVALID_PAGE", $"The page {page} does not exist.");
            return new JsonObject
            {
                ["count"] = items.Count,
                ["next"] = (long)page * size < items.Count ? PageUrl(c, page + 1) : null,
                ["previous"] = page > 1 ? PageUrl(c, page - 1) : null,
                ["results"] = Json.Arr(items.Skip((page - 1) * size).Take(size).Select(show)),
            };
        }
        static string PageUrl(HttpContext c, int page)
        {
            var parts = c.Request.Query.Where(kv => kv.Key != "page")
                .SelectMany(kv => kv.Value.Select(v => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(v ?? "")}"));
            return $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}{c.Request.Path}?{string.Join("&", parts.Prepend($"page={page}"))}";
        }
    }

    /// <summary>Workspaces, databases, tables, fields, rows, files and row comments (BaserowService).</summary>
    public static class DataApi
    {
        public static void Map(WebApplication app, Store S)
        {
            // ---- workspaces ----
            app.MapGet("/api/workspaces/", (HttpContext c) => S.Run(c, () =>
                Json.Arr(S.Workspaces.Where(w => S.Membership(Me(c), w.Id) != null).OrderBy(w => w.Order).Select(w => S.WorkspaceJson(w, Me(c))))));
            app.MapPost("/api/workspaces/", async (HttpContext c) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var w = new Workspace { Id = S.NewId("workspace"), Name = Required(b, "name"), Order = S.Workspaces.Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 };
                    S.Workspaces.Add(w);
                    S.Members.Add(new Member { Id = S.NewId("member"), WorkspaceId = w.Id, UserId = Me(c).Id, Permissions = "ADMIN" });
                    return S.WorkspaceJson(w, Me(c));
                });
            });
            app.MapPatch("/api/workspaces/{id:int}/", async (HttpContext c, int id) =>
            {
                var b = await Body(c);
                return S.Run(c, () => { var w = S.WorkspaceFor(Me(c), id, admin: true); w.Name = Required(b, "name"); return S.WorkspaceJson(w, Me(c)); });
            });
            app.MapDelete("/api/workspaces/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { S.DeleteWorkspace(S.WorkspaceFor(Me(c), id, admin: true)); return Deleted(id); }));

            // ---- databases (applications) ----
            app.MapGet("/api/applications/workspace/{ws:int}/", (HttpContext c, int ws) => S.Run(c, () =>
            {
                S.WorkspaceFor(Me(c), ws);
                return Json.Arr(S.Databases.Where(d => d.WorkspaceId == ws).OrderBy(d => d.Order).Select(S.DatabaseJson));
            }));
            app.MapPost("/api/applications/workspace/{ws:int}/", async (HttpContext c, int ws) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    S.WorkspaceFor(Me(c), ws);
                    if (Json.Str(b["type"]) is { } type && type != "database") throw ApiError.Bad($"The application type '{type}' is not supported.", "ERROR_APPLICATION_TYPE_DOES_NOT_EXIST");
                    var d = new Database { Id = S.NewId("database"), WorkspaceId = ws, Name = Required(b, "name"), Order = S.Databases.Where(x => x.WorkspaceId == ws).Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 };
                    S.Databases.Add(d);
                    return S.DatabaseJson(d);
                });
            });
            app.MapGet("/api/applications/{id:int}/", (HttpContext c, int id) => S.Run(c, () => S.DatabaseJson(S.DatabaseFor(Me(c), id))));
            app.MapPatch("/api/applications/{id:int}/", async (HttpContext c, int id) =>
            {
                var b = await Body(c);
                return S.Run(c, () => { var d = S.DatabaseFor(Me(c), id); d.Name = Required(b, "name"); return S.DatabaseJson(d); });
            });
            app.MapDelete("/api/applications/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { S.DeleteDatabase(S.DatabaseFor(Me(c), id)); return Deleted(id); }));

            // ---- tables ----
            app.MapGet("/api/database/tables/database/{db:int}/", (HttpContext c, int db) => S.Run(c, () =>
            {
                S.DatabaseFor(Me(c), db);
                return Json.Arr(S.Tables.Where(t => t.DatabaseId == db).OrderBy(t => t.Order).Select(Store.TableJson));
            }));
            app.MapPost("/api/database/tables/database/{db:int}/", async (HttpContext c, int db) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    S.DatabaseFor(Me(c), db);
                    var t = new Table { Id = S.NewId("table"), DatabaseId = db, Name = Required(b, "name"), Order = S.Tables.Where(x => x.DatabaseId == db).Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 };
                    S.Tables.Add(t);
                    S.CreateField(t, new JsonObject { ["name"] = "Name", ["type"] = "text" }, primary: true);
                    return Store.TableJson(t);
                });
            });
            app.MapGet("/api/database/tables/{t:int}/", (HttpContext c, int t) => S.Run(c, () => Store.TableJson(S.TableFor(Me(c), t))));
            app.MapPatch("/api/database/tables/{t:int}/", async (HttpContext c, int t) =>
            {
                var b = await Body(c);
                return S.Run(c, () => { var table = S.TableFor(Me(c), t); table.Name = Required(b, "name"); return Store.TableJson(table); });
            });
            app.MapDelete("/api/database/tables/{t:int}/", (HttpContext c, int t) => S.Run(c, () => { S.DeleteTable(S.TableFor(Me(c), t)); return Deleted(t); }));

            // ---- fields ----
            app.MapGet("/api/database/fields/table/{t:int}/", (HttpContext c, int t) => S.Run(c, () => Json.Arr(S.FieldsOf(S.TableFor(Me(c), t)).Select(S.FieldJson))));
            app.MapPost("/api/database/fields/table/{t:int}/", async (HttpContext c, int t) =>
            {
                var b = await Body(c);
                return S.Run(c, () => S.FieldJson(S.CreateField(S.TableFor(Me(c), t), b)));
            });
            app.MapGet("/api/database/fields/{f:int}/", (HttpContext c, int f) => S.Run(c, () => S.FieldJson(S.FieldFor(Me(c), f))));
            app.MapPatch("/api/database/fields/{f:int}/", async (HttpContext c, int f) =>
            {
                var b = await Body(c);
                return S.Run(c, () => { var field = S.FieldFor(Me(c), f); S.UpdateField(field, b); return S.FieldJson(field); });
            });
            app.MapDelete("/api/database/fields/{f:int}/", (HttpContext c, int f) => S.Run(c, () =>
            {
                var field = S.FieldFor(Me(c), f);
                if (field.Primary) throw ApiError.Bad("The primary field cannot be deleted.", "ERROR_CANNOT_DELETE_PRIMARY_FIELD");
                var related = S.FieldOrNull(field.RelatedFieldId);
                S.DeleteField(field);
                var answer = Deleted(f);
                answer["related_fields"] = related == null ? new JsonArray() : new JsonArray(S.FieldJson(related).DeepClone());
                return answer;
            }));

            // ---- rows ----
            app.MapGet("/api/database/rows/table/{t:int}/", (HttpContext c, int t) => S.Run(c, () =>
            {
                var (rows, show) = S.ListRows(S.TableFor(Me(c), t), c.Request.Query);
                return Page(c, rows, show);
            }));
            app.MapPost("/api/database/rows/table/{t:int}/", async (HttpContext c, int t) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var table = S.TableFor(Me(c), t);
                    var values = S.ParseRow(table, b, Names(c));
                    Row? before = int.TryParse(c.Request.Query["before"], out var bid) ? Store.RowOf(table, bid) : null;
                    var row = S.NewRow(table);
                    S.ApplyAll(row, values);
                    if (before != null) S.MoveRow(table, row, before.Id);
                    return S.RowJson(table, row, Names(c));
                });
            });
            app.MapGet("/api/database/rows/table/{t:int}/{r:int}/", (HttpContext c, int t, int r) => S.Run(c, () =>
            {
                var table = S.TableFor(Me(c), t);
                return S.RowJson(table, Store.RowOf(table, r), Names(c));
            }));
            app.MapPatch("/api/database/rows/table/{t:int}/{r:int}/", async (HttpContext c, int t, int r) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var table = S.TableFor(Me(c), t);
                    var row = Store.RowOf(table, r);
                    S.ApplyAll(row, S.ParseRow(table, b, Names(c)));
                    return S.RowJson(table, row, Names(c));
                });
            });
            app.MapDelete("/api/database/rows/table/{t:int}/{r:int}/", (HttpContext c, int t, int r) => S.Run(c, () =>
            {
                var table = S.TableFor(Me(c), t);
                S.DeleteRow(table, Store.RowOf(table, r));
                return Deleted(r);
            }));
            app.MapPatch("/api/database/rows/table/{t:int}/{r:int}/move/", (HttpContext c, int t, int r) => S.Run(c, () =>
            {
                var table = S.TableFor(Me(c), t);
                var row = Store.RowOf(table, r);
                S.MoveRow(table, row, int.TryParse(c.Request.Query["before_id"], out var b) ? b : null);
                return S.RowJson(table, row, Names(c));
            }));
            app.MapPost("/api/database/rows/table/{t:int}/batch/", async (HttpContext c, int t) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var table = S.TableFor(Me(c), t);
                    var parsed = BatchItems(b).Select(i => S.ParseRow(table, i as JsonObject ?? throw ApiError.Bad("Each item must be an object."), Names(c))).ToList();
                    return Batch(S, table, c, parsed.Select(p => { var row = S.NewRow(table); S.ApplyAll(row, p); return row; }).ToList());
                });
            });
            app.MapPatch("/api/database/rows/table/{t:int}/batch/", async (HttpContext c, int t) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var table = S.TableFor(Me(c), t);
                    var parsed = BatchItems(b).Select(i => i is JsonObject o && Json.Int(o["id"]) is int id
                        ? (Row: Store.RowOf(table, id), Values: S.ParseRow(table, o, Names(c))) : throw ApiError.Bad("Each item must be an object with an id.")).ToList();
                    foreach (var (row, values) in parsed) S.ApplyAll(row, values);
                    return Batch(S, table, c, parsed.Select(p => p.Row).ToList());
                });
            });
            app.MapPost("/api/database/rows/table/{t:int}/batch-delete/", async (HttpContext c, int t) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var table = S.TableFor(Me(c), t);
                    var rows = BatchItems(b).Select(i => Store.RowOf(table, Json.Int(i) ?? throw ApiError.Bad("items must be row ids."))).Distinct().ToList();
                    foreach (var row in rows) S.DeleteRow(table, row);
                    return new JsonObject { ["deleted"] = Json.Arr(rows.Select(r => (JsonNode?)r.Id)) };
                });
            });

            // ---- files ----
            app.MapPost("/api/user-files/upload-file/", async (HttpContext c) =>
            {
                if (!c.Request.HasFormContentType) throw ApiError.Bad("Send the file as multipart/form-data in the part 'file'.", "ERROR_INVALID_FILE");
                var form = await c.Request.ReadFormAsync();
                var file = form.Files["file"] ?? throw ApiError.Bad("The multipart part 'file' is missing.", "ERROR_INVALID_FILE");
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                return S.Run(c, () => S.FileJson(S.StoreFile(Path.GetFileName(file.FileName), buffer.ToArray(), contentType: file.ContentType), null));
            });
            app.MapGet("/media/user_files/{name}", (string name) =>
            {
                lock (S.Gate)
                    return S.Files.TryGetValue(name, out var f) ? Results.File(f.Data, f.MimeType)
                        : J(new JsonObject { ["error"] = "ERROR_USER_FILE_DOES_NOT_EXIST", ["detail"] = $"The file {name} does not exist." }, 404);
            });

            // ---- row comments ----
            app.MapGet("/api/database/rows/table/{t:int}/{r:int}/comments/", (HttpContext c, int t, int r) => S.Run(c, () =>
            {
                var table = S.TableFor(Me(c), t);
                Store.RowOf(table, r);
                var list = S.Comments.Where(x => x.TableId == t && x.RowId == r).OrderByDescending(x => x.CreatedOn).ThenByDescending(x => x.Id).ToList();
                return Page(c, list, S.CommentJson);
            }));
            app.MapPost("/api/row_comments/", async (HttpContext c) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var table = S.TableFor(Me(c), Json.Int(b["table_id"]) ?? throw ApiError.Bad("'table_id' is required."));
                    var row = Store.RowOf(table, Json.Int(b["row_id"]) ?? throw ApiError.Bad("'row_id' is required."));
                    var comment = new Comment { Id = S.NewId("comment"), TableId = table.Id, RowId = row.Id, UserId = Me(c).Id, Body = CommentBody(b) };
                    S.Comments.Add(comment);
                    return S.CommentJson(comment);
                });
            });
            app.MapGet("/api/row_comments/{id:int}/", (HttpContext c, int id) => S.Run(c, () => S.CommentJson(CommentFor(S, Me(c), id, author: false))));
            app.MapPatch("/api/row_comments/{id:int}/", async (HttpContext c, int id) =>
            {
                var b = await Body(c);
                return S.Run(c, () =>
                {
                    var comment = CommentFor(S, Me(c), id, author: true);
                    comment.Body = CommentBody(b);
                    comment.UpdatedOn = DateTime.UtcNow;
                    return S.CommentJson(comment);
                });
            });
            app.MapDelete("/api/row_comments/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { S.Comments.Remove(CommentFor(S, Me(c), id, author: true)); return Deleted(id); }));
        }

        static JsonArray BatchItems(JsonObject b)
        {
            var items = b["items"] as JsonArray ?? throw ApiError.Bad("'items' must be a list.");
            return items.Count <= 200 ? items : throw ApiError.Bad("At most 200 items can be sent in one batch.");
        }
        /// <summary>The batch answer: the rows under "items" (Baserow's name) and under "results" (what the library reads).</summary>
        static JsonObject Batch(Store S, Table t, HttpContext c, List<Row> rows) => new()
        {
            ["items"] = Json.Arr(rows.Select(r => S.RowJson(t, r, Names(c)))), ["count"] = rows.Count, ["next"] = null, ["previous"] = null,
            ["results"] = Json.Arr(rows.Select(r => S.RowJson(t, r, Names(c)))),
        };
        static JsonNode CommentBody(JsonObject b) => b["comment"] is JsonNode n && !string.IsNullOrWhiteSpace(Json.Str(n)) ? n.DeepClone() : throw ApiError.Bad("'comment' must not be empty.");
        static Comment CommentFor(Store S, User me, int id, bool author)
        {
            var comment = S.Comments.Find(x => x.Id == id) ?? throw ApiError.NotFound("ERROR_ROW_COMMENT_DOES_NOT_EXIST", $"The comment {id} does not exist.");
            S.TableFor(me, comment.TableId);
            if (author && comment.UserId != me.Id) throw ApiError.Forbidden("Only the author can change or delete a comment.", "ERROR_USER_NOT_COMMENT_AUTHOR");
            return comment;
        }
    }
}
