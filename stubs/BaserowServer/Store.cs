// Stand-in for the Baserow server (not Baserow itself): the in-memory state, the seed loader,
// access checks and the JSON shapes of workspaces, databases, tables, fields, users and comments.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BaserowServer;

/// <summary>An error answer: the status code and the body {"error": Code, "detail": Message}.</summary>
public sealed class ApiError(int status, string code, string detail) : Exception(detail)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public static ApiError NotFound(string code, string detail) => new(404, code, detail);
    public static ApiError Bad(string detail, string code = "ERROR_REQUEST_BODY_VALIDATION") => new(400, code, detail);
    public static ApiError Forbidden(string detail, string code = "ERROR_USER_INVALID_GROUP_PERMISSIONS") => new(403, code, detail);
}

public sealed class User
{
    public int Id; public string Email = "", PasswordHash = "", FirstName = "", LastName = "";
    public bool IsStaff, IsActive = true; public DateTime DateJoined = DateTime.UtcNow; public DateTime? LastLogin;
}
public sealed class Workspace { public int Id, Order; public string Name = ""; public DateTime CreatedOn = DateTime.UtcNow; }
public sealed class Member { public int Id, WorkspaceId, UserId; public string Permissions = "MEMBER"; public DateTime CreatedOn = DateTime.UtcNow; }
public sealed class Invitation { public int Id, WorkspaceId; public string Email = "", Permissions = "MEMBER", Message = ""; public DateTime CreatedOn = DateTime.UtcNow; }
public sealed class Database { public int Id, WorkspaceId, Order; public string Name = ""; public DateTime CreatedOn = DateTime.UtcNow; }
public sealed class Table { public int Id, DatabaseId, Order, NextRowId = 1; public string Name = ""; public DateTime CreatedOn = DateTime.UtcNow; public List<Row> Rows = []; }
public sealed class Option { public int Id; public string Value = "", Color = "blue"; }
public sealed class Field
{
    public int Id, TableId, Order; public string Name = "", Type = "text"; public bool Primary;
    public List<Option> Options = []; public int? LinkTableId, RelatedFieldId;
    public JsonObject Config = [];   // the other settings as sent, e.g. number_decimal_places, date_include_time
}
/// <summary>Cells hold: string (text, date), decimal, bool, int (single select), List&lt;int&gt; (multiple select,
/// link row, collaborators) or List&lt;FileRef&gt;.</summary>
public sealed class Row { public int Id; public decimal Order; public DateTime CreatedOn, UpdatedOn; public Dictionary<int, object?> Cells = []; public Row() => CreatedOn = UpdatedOn = DateTime.UtcNow; }
public sealed record FileRef(string Name, string VisibleName);
public sealed class StoredFile { public string Name = "", OriginalName = "", MimeType = ""; public byte[] Data = []; public int? Width, Height; public DateTime UploadedAt = DateTime.UtcNow; }
public sealed class Comment { public int Id, TableId, RowId, UserId; public JsonNode? Body; public DateTime CreatedOn, UpdatedOn; public Comment() => CreatedOn = UpdatedOn = DateTime.UtcNow; }

/// <summary>Reads JSON values leniently, the way the callers send them (numbers as numbers or strings).</summary>
public static class Json
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static JsonValueKind Kind(JsonNode n) => n.GetValueKind();
    public static string? Str(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when Kind(v) == JsonValueKind.String => v.GetValue<string>(),
        JsonValue v when Kind(v) == JsonValueKind.True => "true",
        JsonValue v when Kind(v) == JsonValueKind.False => "false",
        JsonValue v when Kind(v) == JsonValueKind.Null => null,
        _ => n.ToJsonString(),
    };
    public static decimal? Dec(JsonNode? n) => n is JsonValue v && Kind(v) is JsonValueKind.Number or JsonValueKind.String
        && decimal.TryParse(Str(v), NumberStyles.Float, Inv, out var d) ? d : null;
    public static decimal? Dec(string? s) => decimal.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : null;
    public static int? Int(JsonNode? n) => n is JsonObject o ? Int(o["id"]) : Dec(n) is decimal d && d == decimal.Truncate(d) && Math.Abs(d) <= int.MaxValue ? (int)d : null;
    public static bool? Bool(JsonNode? n) => n is null ? null : Kind(n) switch
    {
        JsonValueKind.True => true, JsonValueKind.False => false,
        JsonValueKind.Number => Dec(n) != 0,
        JsonValueKind.String => Truthy(Str(n)) ? true : Str(n)!.Trim().ToLowerInvariant() is "" or "false" or "0" or "no" or "n" or "f" or "off" ? false : null,
        _ => null,
    };
    public static bool Truthy(string? s) => s?.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "y" or "t" or "on" or "checked";
    public static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", Inv);
    public static JsonArray Arr(IEnumerable<JsonNode?> items) => new(items.ToArray());
}

public sealed partial class Store
{
    public readonly object Gate = new();
    public string Origin = "http://127.0.0.1:8000";   // scheme://host of the current request, for file urls
    public readonly List<User> Users = [];
    public readonly List<Workspace> Workspaces = [];
    public readonly List<Member> Members = [];
    public readonly List<Invitation> Invitations = [];
    public readonly List<Database> Databases = [];
    public readonly List<Table> Tables = [];
    public readonly List<Field> Fields = [];
    public readonly List<Comment> Comments = [];
    public readonly Dictionary<string, StoredFile> Files = [];
    public readonly List<(string Email, DateTime At)> ResetPasswordRequests = [];
    readonly Dictionary<string, int> nextIds = [];

    public int NewId(string kind) { var n = nextIds.GetValueOrDefault(kind, 1); nextIds[kind] = n + 1; return n; }
    int Seen(string kind, int? id) { var n = id ?? NewId(kind); nextIds[kind] = Math.Max(nextIds.GetValueOrDefault(kind, 1), n + 1); return n; }

    // ---------- seed ----------
    /// <summary>Builds the first state from the seed file; ids given there are kept and later ids count up from them.</summary>
    public static Store Load(string path, IConfiguration config)
    {
        var s = new Store
        {
            AccessSeconds = config.GetValue("AccessTokenLifetimeSeconds", 600),
            RefreshSeconds = config.GetValue("RefreshTokenLifetimeSeconds", 7 * 24 * 3600),
        };
        var seed = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new InvalidDataException("seed must be a JSON object");
        foreach (var u in Items(seed["users"]))
            s.Users.Add(new User
            {
                Id = s.Seen("user", Json.Int(u["id"])), Email = Json.Str(u["email"]) ?? "", PasswordHash = Hash(Json.Str(u["password"]) ?? ""),
                FirstName = Json.Str(u["first_name"]) ?? "", LastName = Json.Str(u["last_name"]) ?? "",
                IsStaff = Json.Bool(u["is_staff"]) ?? false, IsActive = Json.Bool(u["is_active"]) ?? true,
            });
        foreach (var f in Items(seed["files"]))
        {
            var data = Convert.FromBase64String(Json.Str(f["content_base64"]) ?? "");
            s.StoreFile(Json.Str(f["original_name"]) ?? "file", data, Json.Str(f["name"]));
        }
        var pending = new List<(Table, JsonObject)>();
        foreach (var w in Items(seed["workspaces"]))
        {
            var ws = new Workspace { Id = s.Seen("workspace", Json.Int(w["id"])), Name = Json.Str(w["name"]) ?? "", Order = s.Workspaces.Count + 1 };
            s.Workspaces.Add(ws);
            foreach (var m in Items(w["members"]))
                s.Members.Add(new Member { Id = s.Seen("member", Json.Int(m["id"])), WorkspaceId = ws.Id, UserId = Json.Int(m["user_id"]) ?? 0, Permissions = Json.Str(m["permissions"]) ?? "MEMBER" });
            foreach (var d in Items(w["databases"]))
            {
                var db = new Database { Id = s.Seen("database", Json.Int(d["id"])), WorkspaceId = ws.Id, Name = Json.Str(d["name"]) ?? "", Order = s.Databases.Count(x => x.WorkspaceId == ws.Id) + 1 };
                s.Databases.Add(db);
                foreach (var t in Items(d["tables"]))
                {
                    var table = new Table { Id = s.Seen("table", Json.Int(t["id"])), DatabaseId = db.Id, Name = Json.Str(t["name"]) ?? "", Order = s.Tables.Count(x => x.DatabaseId == db.Id) + 1 };
                    s.Tables.Add(table);
                    pending.Add((table, t));
                }
            }
        }
        // Fields after all tables exist (links point forward), rows after all fields, cells after all rows.
        foreach (var (table, t) in pending)
            foreach (var f in Items(t["fields"]))
            {
                var field = new Field
                {
                    Id = s.Seen("field", Json.Int(f["id"])), TableId = table.Id, Name = Json.Str(f["name"]) ?? "", Type = Json.Str(f["type"]) ?? "text",
                    Primary = Json.Bool(f["primary"]) ?? false, Order = s.Fields.Count(x => x.TableId == table.Id) + 1,
                    LinkTableId = Json.Int(f["link_row_table_id"]), RelatedFieldId = Json.Int(f["link_row_related_field_id"]),
                };
                foreach (var o in Items(f["select_options"]))
                    field.Options.Add(new Option { Id = s.Seen("option", Json.Int(o["id"])), Value = Json.Str(o["value"]) ?? "", Color = Json.Str(o["color"]) ?? "blue" });
                foreach (var (k, v) in f)
                    if (k is not ("id" or "name" or "type" or "primary" or "select_options" or "link_row_table_id" or "link_row_related_field_id"))
                        field.Config[k] = v?.DeepClone();
                s.Fields.Add(field);
            }
        var rows = new List<(Table, Row, JsonObject)>();
        foreach (var (table, t) in pending)
            foreach (var r in Items(t["rows"]))
            {
                var row = new Row { Id = Json.Int(r["id"]) ?? table.NextRowId, Order = table.Rows.Count + 1 };
                table.NextRowId = Math.Max(table.NextRowId, row.Id + 1);
                table.Rows.Add(row);
                rows.Add((table, row, r));
            }
        foreach (var (table, row, r) in rows) s.WriteRow(table, row, r, names: true);
        return s;
    }
    static IEnumerable<JsonObject> Items(JsonNode? n) => (n as JsonArray)?.OfType<JsonObject>() ?? [];

    // ---------- lookups and access ----------
    public static ApiError NotInWorkspace() => ApiError.Forbidden("The user does not belong to the workspace.", "ERROR_USER_NOT_IN_GROUP");
    public Workspace Workspace(int id) => Workspaces.Find(w => w.Id == id) ?? throw ApiError.NotFound("ERROR_GROUP_DOES_NOT_EXIST", $"The workspace {id} does not exist.");
    public Member? Membership(User u, int wsId) => Members.Find(m => m.UserId == u.Id && m.WorkspaceId == wsId);
    /// <summary>The workspace if the user belongs to it (and is ADMIN there when admin is set); 404/403 otherwise.</summary>
    public Workspace WorkspaceFor(User u, int id, bool admin = false)
    {
        var w = Workspace(id);
        var m = Membership(u, id) ?? throw NotInWorkspace();
        if (admin && m.Permissions != "ADMIN") throw ApiError.Forbidden("The user must be ADMIN in the workspace.");
        return w;
    }
    public Database Database(int id) => Databases.Find(d => d.Id == id) ?? throw ApiError.NotFound("ERROR_APPLICATION_DOES_NOT_EXIST", $"The database {id} does not exist.");
    public Database DatabaseFor(User u, int id) { var d = Database(id); WorkspaceFor(u, d.WorkspaceId); return d; }
    public Table? TableOrNull(int? id) => Tables.Find(t => t.Id == id);
    public Table TableFor(User u, int id)
    {
        var t = TableOrNull(id) ?? throw ApiError.NotFound("ERROR_TABLE_DOES_NOT_EXIST", $"The table {id} does not exist.");
        DatabaseFor(u, t.DatabaseId);
        return t;
    }
    public Field? FieldOrNull(int? id) => Fields.Find(f => f.Id == id);
    public Field FieldFor(User u, int id)
    {
        var f = FieldOrNull(id) ?? throw ApiError.NotFound("ERROR_FIELD_DOES_NOT_EXIST", $"The field {id} does not exist.");
        TableFor(u, f.TableId);
        return f;
    }
    public List<Field> FieldsOf(Table t) => Fields.Where(f => f.TableId == t.Id).OrderByDescending(f => f.Primary).ThenBy(f => f.Order).ThenBy(f => f.Id).ToList();
    public static Row RowOf(Table t, int id) => t.Rows.Find(r => r.Id == id) ?? throw ApiError.NotFound("ERROR_ROW_DOES_NOT_EXIST", $"The row {id} does not exist in table {t.Id}.");
    public User UserById(int id) => Users.Find(u => u.Id == id) ?? throw ApiError.NotFound("ERROR_USER_DOES_NOT_EXIST", $"The user {id} does not exist.");
    public static void RequireStaff(User u)
    {
        if (!u.IsStaff) throw ApiError.Forbidden("You do not have permission to perform this action (staff only).", "ERROR_USER_NOT_STAFF");
    }

    // ---------- deletes that cascade ----------
    public void DeleteWorkspace(Workspace w)
    {
        foreach (var d in Databases.Where(d => d.WorkspaceId == w.Id).ToList()) DeleteDatabase(d);
        Members.RemoveAll(m => m.WorkspaceId == w.Id);
        Invitations.RemoveAll(i => i.WorkspaceId == w.Id);
        Workspaces.Remove(w);
    }
    public void DeleteDatabase(Database d)
    {
        foreach (var t in Tables.Where(t => t.DatabaseId == d.Id).ToList()) DeleteTable(t);
        Databases.Remove(d);
    }
    public void DeleteTable(Table t)
    {
        foreach (var f in Fields.Where(f => f.TableId == t.Id || f.LinkTableId == t.Id).ToList()) DeleteField(f);
        Comments.RemoveAll(c => c.TableId == t.Id);
        Tables.Remove(t);
    }
    public void DeleteUser(User u)
    {
        Members.RemoveAll(m => m.UserId == u.Id);
        RevokeTokens(u);
        Users.Remove(u);
    }

    // ---------- JSON shapes ----------
    static JsonObject Named(User u) => new() { ["id"] = u.Id, ["name"] = u.FirstName, ["first_name"] = u.FirstName, ["email"] = u.Email };
    public JsonObject MemberJson(Member m)
    {
        var u = Users.Find(x => x.Id == m.UserId);
        // to_be_deleted is always false in this stub, whereas the real server sets it for a member
        // whose account is scheduled for deletion.
        return new()
        {
            ["id"] = m.Id, ["user_id"] = m.UserId, ["name"] = u?.FirstName ?? "", ["email"] = u?.Email ?? "", ["permissions"] = m.Permissions,
            ["created_on"] = Json.Iso(m.CreatedOn), ["workspace"] = m.WorkspaceId, ["to_be_deleted"] = false,
        };
    }
    public JsonObject WorkspaceJson(Workspace w, User? viewer) => new()
    {
        ["id"] = w.Id, ["name"] = w.Name, ["order"] = w.Order, ["created_on"] = Json.Iso(w.CreatedOn),
        ["permissions"] = viewer == null ? null : Membership(viewer, w.Id)?.Permissions,
        ["users"] = Json.Arr(Members.Where(m => m.WorkspaceId == w.Id).Select(MemberJson)),
        ["unread_notifications_count"] = 0, ["generative_ai_models_enabled"] = new JsonObject(),
    };
    public JsonObject DatabaseJson(Database d)
    {
        var w = Workspace(d.WorkspaceId);
        return new()
        {
            ["id"] = d.Id, ["name"] = d.Name, ["order"] = d.Order, ["type"] = "database", ["created_on"] = Json.Iso(d.CreatedOn),
            ["workspace"] = new JsonObject { ["id"] = w.Id, ["name"] = w.Name, ["order"] = w.Order },
            ["tables"] = Json.Arr(Tables.Where(t => t.DatabaseId == d.Id).OrderBy(t => t.Order).Select(TableJson)),
        };
    }
    public static JsonObject TableJson(Table t) => new() { ["id"] = t.Id, ["name"] = t.Name, ["order"] = t.Order, ["database_id"] = t.DatabaseId };
    static JsonObject OptionJson(Option o) => new() { ["id"] = o.Id, ["value"] = o.Value, ["color"] = o.Color };
    public JsonObject FieldJson(Field f)
    {
        var typeConfig = (JsonObject)f.Config.DeepClone();
        if (f.Type is "single_select" or "multiple_select") typeConfig["select_options"] = Json.Arr(f.Options.Select(OptionJson));
        if (f.Type == "link_row")
        {
            typeConfig["link_row_table_id"] = f.LinkTableId; typeConfig["link_row_table"] = f.LinkTableId;
            typeConfig["link_row_related_field_id"] = f.RelatedFieldId; typeConfig["link_row_related_field"] = f.RelatedFieldId;
        }
        var o = new JsonObject
        {
            ["id"] = f.Id, ["table_id"] = f.TableId, ["name"] = f.Name, ["order"] = f.Order, ["type"] = f.Type,
            ["primary"] = f.Primary, ["read_only"] = ReadOnlyTypes.Contains(f.Type), ["description"] = null,
        };
        foreach (var (k, v) in typeConfig) o[k] = v?.DeepClone();
        o["type_config"] = typeConfig;
        return o;
    }
    /// <summary>
    /// language is always "en" in this stub, whereas the real server returns the interface language
    /// saved for each user.
    /// </summary>
    public static JsonObject UserJson(User u) => new()
    {
        ["id"] = u.Id, ["username"] = u.Email, ["email"] = u.Email, ["first_name"] = u.FirstName, ["last_name"] = u.LastName,
        ["name"] = u.FirstName, ["is_active"] = u.IsActive, ["is_staff"] = u.IsStaff, ["language"] = "en", ["date_joined"] = Json.Iso(u.DateJoined),
    };
    public JsonObject AdminUserJson(User u)
    {
        var o = UserJson(u);
        o["last_login"] = u.LastLogin is DateTime d ? Json.Iso(d) : null;
        o["workspaces"] = Json.Arr(Members.Where(m => m.UserId == u.Id).Select(m => new JsonObject
        { ["id"] = m.WorkspaceId, ["name"] = Workspaces.Find(w => w.Id == m.WorkspaceId)?.Name, ["permissions"] = m.Permissions }));
        return o;
    }
    public JsonObject AdminWorkspaceJson(Workspace w)
    {
        var o = WorkspaceJson(w, null);
        o.Remove("permissions");
        o["users"] = Json.Arr(Members.Where(m => m.WorkspaceId == w.Id).Select(m => Users.Find(u => u.Id == m.UserId) is User u
            ? new JsonObject { ["id"] = u.Id, ["name"] = u.FirstName, ["email"] = u.Email, ["permissions"] = m.Permissions } : null));
        o["applications"] = Json.Arr(Databases.Where(d => d.WorkspaceId == w.Id).Select(d => new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["type"] = "database" }));
        return o;
    }
    public static JsonObject InvitationJson(Invitation i) => new()
    {
        ["id"] = i.Id, ["workspace"] = i.WorkspaceId, ["email"] = i.Email, ["permissions"] = i.Permissions,
        ["message"] = i.Message, ["created_on"] = Json.Iso(i.CreatedOn),
    };
    public JsonObject CommentJson(Comment c)
    {
        var u = Users.Find(x => x.Id == c.UserId);
        // trashed is always false here, because deleting removes comments from the list outright;
        // the real server keeps trashed comments and can report them as trashed.
        return new()
        {
            ["id"] = c.Id, ["table_id"] = c.TableId, ["row_id"] = c.RowId, ["user"] = u == null ? null : Named(u),
            ["user_id"] = c.UserId, ["first_name"] = u?.FirstName, ["comment"] = c.Body?.DeepClone(),
            ["created_on"] = Json.Iso(c.CreatedOn), ["updated_on"] = Json.Iso(c.UpdatedOn), ["edited"] = c.UpdatedOn > c.CreatedOn, ["trashed"] = false,
        };
    }
    public string FileUrl(StoredFile f) => $"{Origin}/media/user_files/{Uri.EscapeDataString(f.Name)}";
    /// <summary>The answer of an upload (visibleName null) or one entry of a file field.</summary>
    public JsonObject FileJson(StoredFile f, string? visibleName)
    {
        var url = FileUrl(f);
        // Both thumbnails point at the full file's own url, with fixed sizes, in this stub. The
        // real server instead serves separately resized thumbnail images under their own urls.
        // is_image is true only when Width was set, so a file with no width gets null thumbnails.
        var o = new JsonObject
        {
            ["url"] = url, ["name"] = f.Name, ["size"] = f.Data.LongLength, ["mime_type"] = f.MimeType, ["is_image"] = f.Width != null,
            ["image_width"] = f.Width, ["image_height"] = f.Height, ["uploaded_at"] = Json.Iso(f.UploadedAt),
            ["thumbnails"] = f.Width == null ? null : new JsonObject { ["tiny"] = new JsonObject { ["url"] = url, ["width"] = null, ["height"] = 21 }, ["small"] = new JsonObject { ["url"] = url, ["width"] = 48, ["height"] = 48 } },
        };
        if (visibleName == null) o["original_name"] = f.OriginalName; else o["visible_name"] = visibleName;
        return o;
    }
}
