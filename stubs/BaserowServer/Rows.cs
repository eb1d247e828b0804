// Stand-in for the Baserow server (not Baserow itself): field setup, cell values (written form and
// read form), two-way links, filtering, searching, sorting, and stored files.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BaserowServer;

public sealed partial class Store
{
    /// <summary>
    /// Only these field types can be created or converted to here, and any other type is rejected
    /// with ERROR_FIELD_TYPE_DOES_NOT_EXIST. Baserow offers many more, such as formula, rating and
    /// rollup.
    /// </summary>
    public static readonly HashSet<string> FieldTypes = ["text", "long_text", "email", "url", "phone_number", "number", "boolean", "date",
        "single_select", "multiple_select", "link_row", "file", "multiple_collaborators", "lookup", "count", "created_on", "last_modified"];
    static readonly HashSet<string> ReadOnlyTypes = ["lookup", "count", "created_on", "last_modified"];
    static readonly HashSet<string> ListTypes = ["multiple_select", "link_row", "file", "multiple_collaborators"];
    /// <summary>
    /// Only these filter types are accepted, and any other type is rejected with
    /// ERROR_VIEW_FILTER_TYPE_DOES_NOT_EXIST. Baserow supports a wider set of view filter types.
    /// </summary>
    static readonly HashSet<string> FilterTypes = ["equal", "not_equal", "contains", "contains_not", "empty", "not_empty", "higher_than", "lower_than",
        "date_equal", "date_before", "date_after", "link_row_has", "link_row_has_not", "has_file_type", "filename_contains", "date_equals_month",
        "date_equals_year", "single_select_equal", "single_select_not_equal", "multiple_select_has", "multiple_select_has_not", "boolean"];
    static readonly HashSet<string> NoValueFilters = ["empty", "not_empty", "date_equals_month", "date_equals_year", "boolean"];
    const StringComparison IC = StringComparison.OrdinalIgnoreCase;

    // ---------- fields ----------
    /// <summary>Settings come at the top level of the body or inside "type_config" (the library's spelling).</summary>
    static JsonObject FieldSettings(JsonObject body)
    {
        var cfg = new JsonObject();
        foreach (var (k, v) in body) if (k is not ("name" or "type" or "type_config" or "id" or "table_id" or "order" or "primary" or "read_only")) cfg[k] = v?.DeepClone();
        if (body["type_config"] is JsonObject tc) foreach (var (k, v) in tc) cfg[k] = v?.DeepClone();
        return cfg;
    }
    void CheckFieldName(Table t, string? name, Field? self)
    {
        if (string.IsNullOrWhiteSpace(name)) throw ApiError.Bad("The field name is required.");
        if (name is "id" or "order") throw ApiError.Bad($"The field name '{name}' is reserved.", "ERROR_RESERVED_BASEROW_FIELD_NAME");
        if (FieldsOf(t).Any(f => f != self && f.Name == name)) throw ApiError.Bad($"A field named '{name}' already exists.", "ERROR_FIELD_WITH_SAME_NAME_ALREADY_EXISTS");
    }
    public Field CreateField(Table t, JsonObject body, bool primary = false)
    {
        var name = Json.Str(body["name"]);
        CheckFieldName(t, name, null);
        var f = new Field { Id = NewId("field"), TableId = t.Id, Name = name!, Primary = primary, Order = FieldsOf(t).Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 };
        var type = Json.Str(body["type"]) ?? "text";
        if (!FieldTypes.Contains(type)) throw ApiError.Bad($"The field type '{type}' is not supported.", "ERROR_FIELD_TYPE_DOES_NOT_EXIST");
        Configure(t, f, type, FieldSettings(body));
        Fields.Add(f);
        return f;
    }
    public void UpdateField(Field f, JsonObject body)
    {
        var t = TableOrNull(f.TableId)!;
        if (body["name"] != null) { CheckFieldName(t, Json.Str(body["name"]), f); f.Name = Json.Str(body["name"])!; }
        var type = Json.Str(body["type"]) ?? f.Type;
        if (!FieldTypes.Contains(type)) throw ApiError.Bad($"The field type '{type}' is not supported.", "ERROR_FIELD_TYPE_DOES_NOT_EXIST");
        var cfg = FieldSettings(body);
        var newLinkTable = Json.Int(cfg["link_row_table_id"]) ?? Json.Int(cfg["link_row_table"]);
        if (type == f.Type && (type != "link_row" || newLinkTable == null || newLinkTable == f.LinkTableId)) { Configure(t, f, type, cfg); return; }
        // A new type (or a new linked table): keep each cell's text and read it again in the new type.
        var texts = t.Rows.ToDictionary(r => r.Id, r => Text(f, r));
        if (f.Type == "link_row" && FieldOrNull(f.RelatedFieldId) is Field back) DeleteField(back);
        f.LinkTableId = f.RelatedFieldId = null;
        foreach (var r in t.Rows) r.Cells.Remove(f.Id);
        Configure(t, f, type, cfg);
        if (ReadOnlyTypes.Contains(type)) return;
        foreach (var r in t.Rows)
        {
            if (texts[r.Id] is not { Length: > 0 } s) continue;
            JsonNode v = ListTypes.Contains(type) ? Json.Arr(s.Split(", ").Select(x => (JsonNode?)x)) : JsonValue.Create(s);
            try { Apply(r, f, Parse(f, v)); } catch (ApiError) { }
        }
    }
    void Configure(Table t, Field f, string type, JsonObject cfg)
    {
        f.Type = type;
        if (type is "single_select" or "multiple_select")
        {
            if (cfg["select_options"] is JsonArray opts)
            {
                var old = f.Options;
                f.Options = [];
                foreach (var o in opts)
                {
                    var id = o is JsonObject ? Json.Int(o["id"]) : null;
                    var value = o is JsonObject ? Json.Str(o["value"]) : Json.Str(o);
                    f.Options.Add(new Option { Id = old.Find(x => x.Id == id)?.Id ?? NewId("option"), Value = value ?? "", Color = (o as JsonObject)?["color"] is JsonNode c ? Json.Str(c)! : "blue" });
                }
                foreach (var r in t.Rows)   // cells that point at a removed option lose it
                    if (r.Cells.TryGetValue(f.Id, out var v))
                    {
                        if (v is int i && !f.Options.Any(o => o.Id == i)) r.Cells.Remove(f.Id);
                        if (v is List<int> l) l.RemoveAll(i => !f.Options.Any(o => o.Id == i));
                    }
            }
        }
        else f.Options = [];
        if (type == "link_row" && f.LinkTableId == null)
        {
            var tid = Json.Int(cfg["link_row_table_id"]) ?? Json.Int(cfg["link_row_table"]) ?? throw ApiError.Bad("A link_row field needs link_row_table_id.");
            var target = TableOrNull(tid) ?? throw ApiError.NotFound("ERROR_TABLE_DOES_NOT_EXIST", $"The table {tid} does not exist.");
            if (target.DatabaseId != t.DatabaseId) throw ApiError.Bad("The linked table must be in the same database.", "ERROR_LINK_ROW_TABLE_NOT_IN_SAME_DATABASE");
            f.LinkTableId = target.Id;
            if ((Json.Bool(cfg["has_related_field"]) ?? true) && target.Id != t.Id)
            {
                var name = t.Name;
                for (var n = 2; FieldsOf(target).Any(x => x.Name == name); n++) name = $"{t.Name} - {f.Name}" + (n > 2 ? $" {n - 1}" : "");
                var back = new Field { Id = NewId("field"), TableId = target.Id, Name = name, Type = "link_row", LinkTableId = t.Id, RelatedFieldId = f.Id, Order = FieldsOf(target).Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 };
                f.RelatedFieldId = back.Id;
                Fields.Add(back);
            }
        }
        if (type is "lookup" or "count")
        {
            var fields = FieldsOf(t);
            var through = fields.Find(x => x.Id == Json.Int(cfg["through_field_id"]) || (x.Name == Json.Str(cfg["through_field_name"]) && x.Name != ""))
                ?? FieldOrNull(Json.Int(f.Config["through_field_id"]));
            if (through?.Type != "link_row") throw ApiError.Bad($"A {type} field needs through_field_id or through_field_name of a link_row field.");
            f.Config["through_field_id"] = through.Id;
            if (type == "lookup")
            {
                var targets = FieldsOf(TableOrNull(through.LinkTableId)!);
                var target = targets.Find(x => x.Id == Json.Int(cfg["target_field_id"]) || (x.Name == Json.Str(cfg["target_field_name"]) && x.Name != ""))
                    ?? FieldOrNull(Json.Int(f.Config["target_field_id"]));
                f.Config["target_field_id"] = target?.Id ?? throw ApiError.Bad("A lookup field needs target_field_id or target_field_name.");
            }
        }
        foreach (var (k, v) in cfg)
            if (k is not ("select_options" or "link_row_table_id" or "link_row_table" or "link_row_related_field_id" or "link_row_related_field" or "has_related_field"
                or "through_field_id" or "through_field_name" or "target_field_id" or "target_field_name"))
                f.Config[k] = v?.DeepClone();
    }
    public void DeleteField(Field f)
    {
        if (!Fields.Remove(f)) return;
        foreach (var t in Tables.Where(t => t.Id == f.TableId)) foreach (var r in t.Rows) r.Cells.Remove(f.Id);
        if (FieldOrNull(f.RelatedFieldId) is Field back) DeleteField(back);
    }

    // ---------- writing cells ----------
    /// <summary>Writes the keys of a request body into a row: "field_{id}", or field names when names is set
    /// (exact, then ignoring case). "id", "order", unknown keys and read-only fields are skipped.</summary>
    public void WriteRow(Table t, Row r, JsonObject body, bool names) => ApplyAll(r, ParseRow(t, body, names));
    public List<(Field, object?)> ParseRow(Table t, JsonObject body, bool names)
    {
        var fields = FieldsOf(t);
        var parsed = new List<(Field, object?)>();
        foreach (var (key, v) in body)
        {
            var f = names ? fields.Find(x => x.Name == key) ?? fields.Find(x => string.Equals(x.Name, key, IC)) ?? ById(fields, key) : ById(fields, key);
            if (key is "id" or "order" || f == null || ReadOnlyTypes.Contains(f.Type)) continue;
            parsed.Add((f, Parse(f, v)));
        }
        return parsed;
    }
    public void ApplyAll(Row r, List<(Field, object?)> values)
    {
        foreach (var (f, v) in values) Apply(r, f, v);
        r.UpdatedOn = DateTime.UtcNow;
    }
    static Field? ById(List<Field> fields, string key) =>
        key.StartsWith("field_") && int.TryParse(key[6..], out var id) ? fields.Find(f => f.Id == id) : null;
    /// <summary>A field given as name, "field_{id}" or id (used by filters, order_by, include/exclude, search_field).</summary>
    static Field? FieldRef(List<Field> fields, string? key) => key == null ? null :
        fields.Find(f => f.Name == key) ?? ById(fields, key) ?? (int.TryParse(key, out var id) ? fields.Find(f => f.Id == id) : null)
        ?? fields.Find(f => string.Equals(f.Name, key, IC));

    object? Parse(Field f, JsonNode? v)
    {
        if (v == null || (v is JsonValue && v.GetValueKind() == System.Text.Json.JsonValueKind.Null))
            return f.Type switch { "boolean" => false, "file" => new List<FileRef>(), _ when ListTypes.Contains(f.Type) => new List<int>(), _ => null };
        ApiError Invalid(string what) => ApiError.Bad($"Field '{f.Name}' ({f.Type}): {what}");
        var items = v as JsonArray ?? [v.DeepClone()];
        switch (f.Type)
        {
            case "number":
                var s = Json.Str(v);
                if (s == "") return null;
                var d = Json.Dec(v) ?? throw Invalid($"'{s}' is not a number.");
                var places = Json.Int(f.Config["number_decimal_places"]) ?? 0;
                if ((d / 1.0000000000000000000000000000m).Scale > places) throw Invalid($"ensure that there are no more than {places} decimal places.");
                if (d < 0 && Json.Bool(f.Config["number_negative"]) != true) throw Invalid("negative numbers are not allowed (number_negative is false).");
                return Math.Round(d, places);
            case "boolean": return Json.Bool(v) ?? throw Invalid($"'{Json.Str(v)}' is not a boolean.");
            case "date":
                var text = Json.Str(v) ?? "";
                if (text == "") return null;
                if (!DateTimeOffset.TryParse(text, Json.Inv, DateTimeStyles.AssumeUniversal, out var date)) throw Invalid($"'{text}' is not a date.");
                return IncludeTime(f) ? date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", Json.Inv) + "Z" : date.DateTime.ToString("yyyy-MM-dd", Json.Inv);
            case "single_select": return SelectOption(f, v)?.Id;
            case "multiple_select": return items.Select(x => SelectOption(f, x)?.Id).OfType<int>().Distinct().ToList();
            case "link_row":
                var target = TableOrNull(f.LinkTableId)!;
                var primary = FieldsOf(target).FirstOrDefault();
                return items.Select(x => Json.Int(x) is int id
                    ? (target.Rows.Any(r => r.Id == id) ? id : throw Invalid($"the row ids [{id}] do not exist in table {target.Id}."))
                    : target.Rows.Find(r => primary != null && Text(primary, r) == Json.Str(x))?.Id ?? throw Invalid($"no row '{Json.Str(x)}' in table {target.Id}."))
                    .Distinct().ToList();
            case "file":
                return items.Select(x =>
                {
                    var name = x is JsonObject o ? Json.Str(o["name"]) : Json.Str(x);
                    var file = name != null && Files.TryGetValue(name, out var sf) ? sf : throw ApiError.Bad($"The user file '{name}' does not exist.", "ERROR_USER_FILE_DOES_NOT_EXIST");
                    return new FileRef(file.Name, (x as JsonObject)?["visible_name"] is JsonNode vn && Json.Str(vn) is { Length: > 0 } given ? given : file.OriginalName);
                }).ToList();
            case "multiple_collaborators":
                var ws = Database(TableOrNull(f.TableId)!.DatabaseId).WorkspaceId;
                return items.Select(x => Json.Int(x) is int id && Members.Any(m => m.UserId == id && m.WorkspaceId == ws) ? id : throw Invalid($"user {Json.Str(x)} is not in the workspace.")).Distinct().ToList();
            default:
                if (v is not JsonValue || v.GetValueKind() is not (System.Text.Json.JsonValueKind.String or System.Text.Json.JsonValueKind.Number)) throw Invalid("expects text.");
                var str = Json.Str(v)!;
                if (f.Type == "email" && str != "" && !str.Contains('@')) throw Invalid($"'{str}' is not an email address.");
                return str;
        }
    }
    static bool IncludeTime(Field f) => f.Type is "created_on" or "last_modified" || Json.Bool(f.Config["date_include_time"]) == true;
    static Option? SelectOption(Field f, JsonNode? v)
    {
        if (Json.Int(v) is int id) return f.Options.Find(o => o.Id == id) ?? throw ApiError.Bad($"The select option {id} does not exist in field '{f.Name}'.");
        var s = v is JsonObject o2 ? Json.Str(o2["value"]) : Json.Str(v);
        if (string.IsNullOrEmpty(s)) return null;
        return f.Options.Find(o => o.Value == s) ?? f.Options.Find(o => string.Equals(o.Value, s, IC)) ?? throw ApiError.Bad($"The select option '{s}' does not exist in field '{f.Name}'.");
    }
    void Apply(Row r, Field f, object? value)
    {
        if (f.Type != "link_row") { r.Cells[f.Id] = value; return; }
        var ids = (List<int>)value!;
        r.Cells[f.Id] = ids;
        if (FieldOrNull(f.RelatedFieldId) is not Field back || TableOrNull(f.LinkTableId) is not Table target) return;
        foreach (var other in target.Rows)   // keep the related field of the linked table in step
        {
            var list = IdList(other, back.Id);
            var (should, has) = (ids.Contains(other.Id), list.Contains(r.Id));
            if (should && !has) list.Add(r.Id); else if (!should && has) list.Remove(r.Id);
        }
    }
    static List<int> IdList(Row r, int fieldId)
    {
        if (r.Cells.TryGetValue(fieldId, out var v) && v is List<int> l) return l;
        var n = new List<int>(); r.Cells[fieldId] = n; return n;
    }
    static List<int> Ids(Row r, Field? f) => f != null && r.Cells.GetValueOrDefault(f.Id) is List<int> l ? l : [];
    static List<FileRef> FileRefs(Row r, Field f) => r.Cells.GetValueOrDefault(f.Id) as List<FileRef> ?? [];

    public Row NewRow(Table t) { var r = new Row { Id = t.NextRowId++, Order = t.Rows.Select(x => x.Order).DefaultIfEmpty(0).Max() + 1 }; t.Rows.Add(r); return r; }
    public void DeleteRow(Table t, Row r)
    {
        t.Rows.Remove(r);
        foreach (var f in Fields.Where(f => f.Type == "link_row" && f.LinkTableId == t.Id))
            foreach (var other in TableOrNull(f.TableId)?.Rows ?? []) if (other.Cells.GetValueOrDefault(f.Id) is List<int> l) l.Remove(r.Id);
        Comments.RemoveAll(c => c.TableId == t.Id && c.RowId == r.Id);
    }
    /// <summary>Moves a row before another one (between it and its predecessor), or to the end.</summary>
    public void MoveRow(Table t, Row r, int? beforeId)
    {
        if (beforeId is not int b) { r.Order = t.Rows.Where(x => x != r).Select(x => x.Order).DefaultIfEmpty(0).Max() + 1; return; }
        var before = RowOf(t, b);
        if (before == r) return;
        var prev = t.Rows.Where(x => x != r && x.Order < before.Order).Select(x => x.Order).DefaultIfEmpty(before.Order - 1).Max();
        r.Order = Math.Round((prev + before.Order) / 2, 20);
    }

    // ---------- reading cells ----------
    public JsonObject RowJson(Table t, Row r, bool names, HashSet<int>? only = null)
    {
        var o = new JsonObject { ["id"] = r.Id, ["order"] = r.Order.ToString("F20", Json.Inv), ["created_on"] = Json.Iso(r.CreatedOn), ["updated_on"] = Json.Iso(r.UpdatedOn) };
        foreach (var f in FieldsOf(t)) if (only == null || only.Contains(f.Id)) o[names ? f.Name : $"field_{f.Id}"] = Value(f, r, 0);
        return o;
    }
    JsonNode? Value(Field f, Row r, int depth)
    {
        var v = r.Cells.GetValueOrDefault(f.Id);
        switch (f.Type)
        {
            case "boolean": return v is true;
            case "number": return v is decimal d ? JsonValue.Create(d) : null;
            case "single_select": return f.Options.Find(o => v is int i && o.Id == i) is Option opt ? OptionJson(opt) : null;
            case "multiple_select": return Json.Arr(Ids(r, f).Select(i => f.Options.Find(o => o.Id == i)).OfType<Option>().Select(OptionJson));
            case "link_row":
                var target = TableOrNull(f.LinkTableId);
                var primary = target == null ? null : FieldsOf(target).FirstOrDefault();
                return Json.Arr(Ids(r, f).Select(i => target?.Rows.Find(x => x.Id == i)).OfType<Row>().Select(x => new JsonObject
                { ["id"] = x.Id, ["value"] = primary == null || depth > 2 ? "" : Text(primary, x, depth + 1), ["order"] = x.Order.ToString("F20", Json.Inv) }));
            case "file": return Json.Arr(FileRefs(r, f).Where(x => Files.ContainsKey(x.Name)).Select(x => FileJson(Files[x.Name], x.VisibleName)));
            case "multiple_collaborators": return Json.Arr(Ids(r, f).Select(i => Users.Find(u => u.Id == i)).OfType<User>().Select(u => new JsonObject { ["id"] = u.Id, ["name"] = u.FirstName }));
            case "lookup":
                var (through, lookedUp) = (FieldOrNull(Json.Int(f.Config["through_field_id"])), FieldOrNull(Json.Int(f.Config["target_field_id"])));
                if (through == null || lookedUp == null || depth > 2) return new JsonArray();
                return Json.Arr(Ids(r, through).Select(i => TableOrNull(through.LinkTableId)?.Rows.Find(x => x.Id == i)).OfType<Row>()
                    .Select(x => new JsonObject { ["id"] = x.Id, ["value"] = Value(lookedUp, x, depth + 1) }));
            case "count": return Ids(r, FieldOrNull(Json.Int(f.Config["through_field_id"]))).Count;
            case "created_on": return Json.Iso(r.CreatedOn);
            case "last_modified": return Json.Iso(r.UpdatedOn);
            default: return v as string;
        }
    }
    /// <summary>The cell as text: what search, contains, sorting and link values see.</summary>
    string Text(Field f, Row r, int depth = 0)
    {
        var v = r.Cells.GetValueOrDefault(f.Id);
        if (depth > 3) return "";
        return f.Type switch
        {
            "boolean" => v is true ? "true" : "false",
            "number" => v is decimal d ? d.ToString(Json.Inv) : "",
            "single_select" => f.Options.Find(o => v is int i && o.Id == i)?.Value ?? "",
            "multiple_select" => string.Join(", ", Ids(r, f).Select(i => f.Options.Find(o => o.Id == i)?.Value).OfType<string>()),
            "link_row" or "lookup" => string.Join(", ", LinkedTexts(f, r, depth)),
            "file" => string.Join(", ", FileRefs(r, f).Select(x => x.VisibleName)),
            "multiple_collaborators" => string.Join(", ", Ids(r, f).Select(i => Users.Find(u => u.Id == i)?.FirstName).OfType<string>()),
            "count" or "created_on" or "last_modified" => Json.Str(Value(f, r, depth)) ?? "",
            _ => v as string ?? "",
        };
    }
    IEnumerable<string> LinkedTexts(Field f, Row r, int depth)
    {
        var through = f.Type == "lookup" ? FieldOrNull(Json.Int(f.Config["through_field_id"])) : f;
        var target = TableOrNull(through?.LinkTableId);
        var shown = f.Type == "lookup" ? FieldOrNull(Json.Int(f.Config["target_field_id"])) : target == null ? null : FieldsOf(target).FirstOrDefault();
        if (target == null || shown == null) return [];
        return Ids(r, through).Select(i => target.Rows.Find(x => x.Id == i)).OfType<Row>().Select(x => Text(shown, x, depth + 1));
    }
    bool IsEmpty(Field f, Row r) => f.Type == "boolean" ? r.Cells.GetValueOrDefault(f.Id) is not true : Text(f, r) == "";

    // ---------- listing: filters, search, order, include/exclude ----------
    sealed record Filter(Field Field, string Type, string Value);
    sealed class Group { public bool Or; public List<Filter> Filters = []; public List<Group> Groups = []; }

    /// <summary>The rows a list request selects, in order, and how each is shown.</summary>
    public (List<Row> Rows, Func<Row, JsonNode> Show) ListRows(Table t, IQueryCollection q)
    {
        var fields = FieldsOf(t);
        bool names = q.ContainsKey("user_field_names") && (q["user_field_names"] == "" || Json.Truthy(q["user_field_names"]));
        // Any view_id is refused here with ERROR_VIEW_DOES_NOT_EXIST, because this stub keeps no
        // views. Baserow accepts a view_id on the row list and applies that view's filters and
        // sorts.
        if (!string.IsNullOrEmpty(q["view_id"])) throw ApiError.NotFound("ERROR_VIEW_DOES_NOT_EXIST", $"The view {q["view_id"]} does not exist (the stand-in has no views).");
        var groups = new List<Group>();
        if (!string.IsNullOrWhiteSpace(q["filters"]))
        {
            JsonNode? node;
            try { node = JsonNode.Parse(q["filters"]!); } catch (System.Text.Json.JsonException e) { throw ApiError.Bad($"filters is not valid JSON: {e.Message}", "ERROR_FILTERS_PARAM_VALIDATION_ERROR"); }
            groups.Add(ParseGroup(fields, node));
        }
        var legacy = new Group { Or = string.Equals(q["filter_type"], "OR", IC) };
        foreach (var (key, values) in q)
        {
            if (!key.StartsWith("filter__")) continue;
            var cut = key.LastIndexOf("__");
            if (cut <= 8) throw ApiError.Bad($"'{key}' is not of the form filter__{{field}}__{{type}}.", "ERROR_FILTERS_PARAM_VALIDATION_ERROR");
            foreach (var value in values) legacy.Filters.Add(MakeFilter(fields, key[8..cut], key[(cut + 2)..], value ?? ""));
        }
        groups.Add(legacy);
        IEnumerable<Row> rows = t.Rows.Where(r => groups.All(g => Matches(g, r)));
        if (!string.IsNullOrEmpty(q["search"]))
        {
            var term = q["search"].ToString();
            var within = string.IsNullOrEmpty(q["search_field"]) ? fields
                : [FieldRef(fields, q["search_field"]) ?? throw ApiError.Bad($"The search field '{q["search_field"]}' does not exist.", "ERROR_FIELD_DOES_NOT_EXIST")];
            rows = rows.Where(r => within.Any(f => Text(f, r).Contains(term, IC)));
        }
        var sorts = new List<(Field? Field, bool Desc)>();
        foreach (var part in (q["order_by"].ToString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (desc, key) = part[0] == '-' ? (true, part[1..]) : (false, part.TrimStart('+'));
            var f = FieldRef(fields, key);
            if (f == null && key != "id") throw ApiError.Bad($"The field '{key}' in order_by does not exist.", "ERROR_ORDER_BY_FIELD_NOT_FOUND");
            sorts.Add((f, desc));
        }
        var ordered = rows.OrderBy(r => r, Comparer<Row>.Create((a, b) =>
        {
            foreach (var (f, desc) in sorts)
            {
                var c = f == null ? a.Id.CompareTo(b.Id) : Compare(f, a, b);
                if (c != 0) return desc ? -c : c;
            }
            return a.Order != b.Order ? a.Order.CompareTo(b.Order) : a.Id.CompareTo(b.Id);
        })).ToList();
        HashSet<int>? only = null;
        if (!string.IsNullOrEmpty(q["include"])) only = Refs(fields, q["include"]).ToHashSet();
        else if (!string.IsNullOrEmpty(q["exclude"])) only = fields.Select(f => f.Id).Except(Refs(fields, q["exclude"])).ToHashSet();
        return (ordered, r => RowJson(t, r, names, only));
    }
    static IEnumerable<int> Refs(List<Field> fields, string? list) =>
        (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(k => FieldRef(fields, k)?.Id).OfType<int>();
    int Compare(Field f, Row a, Row b)
    {
        object? x = a.Cells.GetValueOrDefault(f.Id), y = b.Cells.GetValueOrDefault(f.Id);
        return f.Type switch
        {
            "number" => Nullable.Compare(x as decimal?, y as decimal?),
            "boolean" => (x is true).CompareTo(y is true),
            "count" => Ids(a, FieldOrNull(Json.Int(f.Config["through_field_id"]))).Count.CompareTo(Ids(b, FieldOrNull(Json.Int(f.Config["through_field_id"]))).Count),
            _ => string.Compare(Text(f, a), Text(f, b), IC),
        };
    }
    Group ParseGroup(List<Field> fields, JsonNode? node)
    {
        if (node is not JsonObject o) throw ApiError.Bad("filters must be a JSON object {\"filter_type\", \"filters\", \"groups\"}.", "ERROR_FILTERS_PARAM_VALIDATION_ERROR");
        var g = new Group { Or = string.Equals(Json.Str(o["filter_type"]), "OR", IC) };
        foreach (var f in (o["filters"] as JsonArray ?? []).OfType<JsonObject>())
            g.Filters.Add(MakeFilter(fields, Json.Str(f["field"]), Json.Str(f["type"]) ?? "", Json.Str(f["value"]) ?? ""));
        foreach (var sub in o["groups"] as JsonArray ?? []) g.Groups.Add(ParseGroup(fields, sub));
        return g;
    }
    static Filter MakeFilter(List<Field> fields, string? field, string type, string value)
    {
        if (!FilterTypes.Contains(type)) throw ApiError.Bad($"The filter type '{type}' does not exist.", "ERROR_VIEW_FILTER_TYPE_DOES_NOT_EXIST");
        var f = FieldRef(fields, field) ?? throw ApiError.Bad($"The filter field '{field}' does not exist.", "ERROR_FILTER_FIELD_NOT_FOUND");
        return new Filter(f, type, value);
    }
    bool Matches(Group g, Row r)
    {
        var results = g.Filters.Select(f => Matches(f, r)).Concat(g.Groups.Select(x => Matches(x, r))).ToList();
        return results.Count == 0 || (g.Or ? results.Any(b => b) : results.All(b => b));
    }
    bool Matches(Filter x, Row r)
    {
        var (f, type, v) = (x.Field, x.Type, x.Value);
        if (v == "" && !NoValueFilters.Contains(type)) return true;   // a filter without a value filters nothing
        var cell = r.Cells.GetValueOrDefault(f.Id);
        var now = DateTime.UtcNow;
        return type switch
        {
            "equal" => EqualTo(f, r, v),
            "not_equal" => !EqualTo(f, r, v),
            "contains" => Text(f, r).Contains(v, IC),
            "contains_not" => !Text(f, r).Contains(v, IC),
            "empty" => IsEmpty(f, r),
            "not_empty" => !IsEmpty(f, r),
            "higher_than" => Json.Dec(Text(f, r)) is decimal a && Json.Dec(v) is decimal b && a > b,
            "lower_than" => Json.Dec(Text(f, r)) is decimal a && Json.Dec(v) is decimal b && a < b,
            "date_equal" => CompareDate(f, r, v) == 0,
            "date_before" => CompareDate(f, r, v) < 0,
            "date_after" => CompareDate(f, r, v) > 0,
            "date_equals_month" => DateOf(Text(f, r)) is DateTimeOffset d && d.UtcDateTime.Year == now.Year && d.UtcDateTime.Month == now.Month,
            "date_equals_year" => DateOf(Text(f, r)) is DateTimeOffset d && d.UtcDateTime.Year == now.Year,
            "link_row_has" => int.TryParse(v, out var id) && Ids(r, f).Contains(id),
            "link_row_has_not" => !(int.TryParse(v, out var id) && Ids(r, f).Contains(id)),
            "has_file_type" => FileRefs(r, f).Any(fr => Files.TryGetValue(fr.Name, out var sf) && (sf.Width != null) == (v == "image")),
            "filename_contains" => FileRefs(r, f).Any(fr => fr.VisibleName.Contains(v, IC)),
            "single_select_equal" => IsOption(f, cell as int?, v),
            "single_select_not_equal" => !IsOption(f, cell as int?, v),
            "multiple_select_has" => Ids(r, f).Any(i => IsOption(f, i, v)),
            "multiple_select_has_not" => !Ids(r, f).Any(i => IsOption(f, i, v)),
            "boolean" => !IsEmpty(f, r) == Json.Truthy(v),
            _ => false,
        };
    }
    bool EqualTo(Field f, Row r, string v) => f.Type switch
    {
        "number" or "count" => Json.Dec(Text(f, r)) is decimal a && Json.Dec(v) is decimal b && a == b,
        "boolean" => (r.Cells.GetValueOrDefault(f.Id) is true) == Json.Truthy(v),
        "single_select" => IsOption(f, r.Cells.GetValueOrDefault(f.Id) as int?, v),
        "date" or "created_on" or "last_modified" => CompareDate(f, r, v) == 0,
        _ => Text(f, r) == v,
    };
    /// <summary>An option matches a filter value given as its id or as its text (the builder sends both forms).</summary>
    static bool IsOption(Field f, int? id, string v) => id is int i &&
        (int.TryParse(v, out var n) ? n == i : string.Equals(f.Options.Find(o => o.Id == i)?.Value, v, IC));
    static DateTimeOffset? DateOf(string s) =>
        DateTimeOffset.TryParse(s.Contains('?') ? s[(s.IndexOf('?') + 1)..] : s, Json.Inv, DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    /// <summary>Compares by day when the filter value is a day, else by instant; null when either side is no date.</summary>
    int? CompareDate(Field f, Row r, string v)
    {
        if (DateOf(Text(f, r)) is not DateTimeOffset have || DateOf(v) is not DateTimeOffset want) return null;
        var day = v.Split('?')[^1].Trim().Length <= 10 || !IncludeTime(f);
        return day ? have.UtcDateTime.Date.CompareTo(want.DateTime.Date) : have.UtcDateTime.CompareTo(want.UtcDateTime);
    }

    // ---------- files ----------
    static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".bmp"] = "image/bmp", [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml", [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".csv"] = "text/csv", [".json"] = "application/json",
        [".html"] = "text/html", [".xml"] = "application/xml", [".zip"] = "application/zip",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document", [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
    };
    /// <summary>Keeps the bytes under a new unique name; images (PNG, GIF, BMP, JPEG) get their size read from the header.</summary>
    public StoredFile StoreFile(string originalName, byte[] data, string? name = null, string? contentType = null)
    {
        var ext = Path.GetExtension(originalName).ToLowerInvariant();
        name ??= $"{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}_{Convert.ToHexStringLower(SHA256.HashData(data))[..32]}{ext}";
        var mime = MimeTypes.GetValueOrDefault(ext) ?? (contentType is { Length: > 0 } and not "application/octet-stream" ? contentType : "application/octet-stream");
        var (w, h) = ImageSize(data);
        return Files[name] = new StoredFile { Name = name, OriginalName = originalName, Data = data, MimeType = mime, Width = w, Height = h };
    }
    static (int?, int?) ImageSize(byte[] b)
    {
        int Be(int i) => b[i] << 8 | b[i + 1];
        if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return (Be(16) << 16 | Be(18), Be(20) << 16 | Be(22));
        if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return (b[6] | b[7] << 8, b[8] | b[9] << 8);
        if (b.Length > 26 && b[0] == 'B' && b[1] == 'M') return (BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)));
        if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            for (var i = 2; i + 9 < b.Length && b[i] == 0xFF;)
            {
                var marker = b[i + 1];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC) return (Be(i + 7), Be(i + 5));
                i += 2 + Be(i + 2);
            }
        return (null, null);
    }
}
