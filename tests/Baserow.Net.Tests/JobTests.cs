/*
 * Drives each feature of IBaserowService against the shared server, from service registration
 * through rows, batches, search, export, files and comments. Most tests create a scratch database,
 * work inside it and delete it at the end, so the seeded tables keep the contents that later
 * assertions name by id. Tests that write to seeded table 2 instead delete their new row in a
 * finally block, so its five projects stay intact. Expected values come straight from the seed, so
 * the ids, names and orders asserted here depend on it.
 */
using System.Text;
using System.Text.Json;
using Baserow.Net.Abstractions;
using Baserow.Net.Extension;
using Baserow.Net.Models;
using Baserow.Net.Models.References;
using Baserow.Net.Services;
using Baserow.Net.Utils;
using Basrow.Net.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Tests;

/// <summary>One test for each job of Baserow.Net (PLAN.md items 1-15), run against the stand-in.</summary>
[Collection(StandInCollection.Name)]
public class JobTests(StandIn standIn)
{
    /// <summary>
    /// A single service serves the whole class, built by the fixture from its default user; the
    /// registration and mapper tests build their own providers.
    /// </summary>
    readonly IBaserowService _baserow = standIn.Baserow();

    /// <summary>
    /// Wraps a string as UTF-8 bytes in a stream for the upload calls; "hello" gives 5 bytes, the
    /// size checked after upload.
    /// </summary>
    static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// Untyped rows key their cells as field_ plus the field id, so field 6 gives "field_6".
    /// </summary>
    static string Key(BaserowField f) => $"field_{f.Id}";

    [Fact]
    public async Task Registration_AllOverloadsGiveWorkingServices()
    {
        var user = StandIn.User(standIn.AdminToken);
        var url = standIn.Server.BaseUrl;
#pragma warning disable CS0618 // the obsolete forwarders are part of the job
        // Two paths pass the URL to the registration call, and the other two set the base address
        // through ConfigureHttpClientDefaults. Every path must resolve the mapper, the plain
        // service and AdminBaserowService.
        var ways = new Action<IServiceCollection>[]
        {
            s => s.AddBaserow(url),
            s => s.AddBaserowServices(url),
            s => s.AddBaserowServices().AddBaserowFieldMapper()
                .ConfigureHttpClientDefaults(b => b.ConfigureHttpClient(c => c.BaseAddress = new Uri(url))),
            s => s.AddBaserow().ConfigureHttpClientDefaults(b => b.ConfigureHttpClient(c => c.BaseAddress = new Uri(url))),
        };
        foreach (var register in ways)
        {
            // Each registration gets a fresh provider for the same user, so a service that one
            // path fails to register shows up as a failure for that path alone.
            var provider = standIn.Provider(user, register: register);
            Assert.IsType<BaserowFieldMapper>(provider.GetRequiredService<IBaserowFieldMapper>());
            Assert.Contains(await provider.GetRequiredService<IBaserowService>().GetWorkspacesAsync(), w => w.Name == "Demo Workspace");
            Assert.Contains(await provider.GetRequiredService<AdminBaserowService>().GetUsersAsync(), u => u.Email == "member@example.com");
        }
        // Whitespace-only and empty base URLs are rejected with ArgumentException at registration
        // time.
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddBaserow(" "));
        Assert.Throws<ArgumentException>(() => new ServiceCollection().AddBaserowServices(""));
#pragma warning restore CS0618
    }

    [Fact]
    public async Task Workspaces_ListGetCreateRenameDelete()
    {
        // The creator of a workspace holds ADMIN permission on it.
        var created = await _baserow.CreateWorkspaceAsync("Job 2");
        Assert.Equal("ADMIN", created.Permissions);
        var renamed = await _baserow.UpdateWorkspaceAsync(created.Id, "Job 2 renamed");
        Assert.Equal("Job 2 renamed", renamed.Name);
        Assert.Contains(await _baserow.GetWorkspacesAsync(), w => w.Id == created.Id && w.Name == "Job 2 renamed");
        Assert.Equal("Job 2 renamed", (await _baserow.GetWorkspaceAsync(created.Id))?.Name);

        var demo = await _baserow.GetWorkspaceAsync(1);
        // Workspace 1 is the seeded one, and its user list must include the seeded member account.
        Assert.Contains(demo!.Users, u => u.email == "member@example.com");

        await _baserow.DeleteWorkspaceAsync(created.Id);
        Assert.Null(await _baserow.GetWorkspaceAsync(created.Id));
        // A deleted workspace reads back as null, but deleting it a second time throws, so the
        // getter and the delete treat a missing workspace differently.
        await Assert.ThrowsAsync<HttpRequestException>(() => _baserow.DeleteWorkspaceAsync(created.Id));
    }

    [Fact]
    public async Task Databases_ListGetCreateRenameDelete()
    {
        var created = await _baserow.CreateDatabaseAsync(1, "Job 3");
        Assert.Equal(1, created.Workspace.Id);
        Assert.Equal("Job 3 renamed", (await _baserow.UpdateDatabaseAsync(created.Id, "Job 3 renamed")).Name);
        Assert.Contains(await _baserow.GetDatabasesAsync(1), d => d.Id == created.Id && d.Name == "Job 3 renamed");
        var demo = await _baserow.GetDatabaseAsync(1);
        // Seeded database 1 lists its tables in this order, and the tests address them by id:
        // table 1 is Customers and table 2 is Projects.
        Assert.Equal(["Customers", "Projects", "Logs"], demo!.Tables.Select(t => t.Name));

        await _baserow.DeleteDatabaseAsync(created.Id);
        Assert.Null(await _baserow.GetDatabaseAsync(created.Id));
        Assert.DoesNotContain(await _baserow.GetDatabasesAsync(1), d => d.Id == created.Id);
    }

    [Fact]
    public async Task Tables_ListGetCreateRenameDeleteAndSchema()
    {
        // A scratch database that this test deletes again at the end.
        var db = await standIn.NewDatabaseAsync("Job 4");
        var created = await _baserow.CreateTableAsync(db.Id, "Orders");
        Assert.Equal(db.Id, created.DatabaseId);
        Assert.Equal("Invoices", (await _baserow.UpdateTableAsync(created.Id, "Invoices")).Name);
        // The new database holds no other table, so exactly one name is expected.
        Assert.Equal(["Invoices"], (await _baserow.GetTablesAsync(db.Id)).Select(t => t.Name));
        Assert.Equal("Invoices", (await _baserow.GetTableAsync(created.Id))?.Name);

        // Table and fields arrive together, the fields in table order, and the lookup field Cities
        // is flagged read-only.
        var (table, fields) = await _baserow.GetTableSchemaAsync(2);
        Assert.Equal("Projects", table.Name);
        Assert.Equal(["Name", "Budget", "Active", "Deadline", "Status", "Tags", "Customer", "Files", "Notes", "Cities"], fields.Select(f => f.Name));
        Assert.True(fields.Single(f => f.Name == "Cities").ReadOnly);

        await _baserow.DeleteTableAsync(created.Id);
        Assert.Null(await _baserow.GetTableAsync(created.Id));
        await _baserow.DeleteDatabaseAsync(db.Id);
    }

    [Fact]
    public async Task Fields_ListGetCreateUpdateDeleteByNameAndSelectOptions()
    {
        var db = await standIn.NewDatabaseAsync("Job 5");
        var table = await _baserow.CreateTableAsync(db.Id, "Tasks");
        var state = await _baserow.CreateFieldAsync(table.Id, "State", "single_select",
            new { select_options = new[] { new { value = "Open", color = "blue" }, new { value = "Closed", color = "red" } } });
        var points = await _baserow.CreateFieldAsync(table.Id, "Points", "number", new { number_decimal_places = 1 });
        // TypeConfig comes back as a JsonElement holding the type settings, so the decimal places
        // set at creation can be read from it.
        Assert.Equal(1, points.TypeConfig!.Value.GetProperty("number_decimal_places").GetInt32());

        // Only the name is passed, and the type stays number, so the arguments left out are not
        // changed.
        var renamed = await _baserow.UpdateFieldAsync(points.Id, name: "Score");
        Assert.Equal("number", renamed.Type);
        Assert.Equal("Score", (await _baserow.GetFieldAsync(points.Id))?.Name);
        // A new table already has its primary Name field, which comes before the fields created
        // here.
        Assert.Equal(["Name", "State", "Score"], (await _baserow.GetFieldsAsync(table.Id)).Select(f => f.Name));
        // Name lookup ignores case ("state" finds State) and returns the field_ key; the old name
        // after a rename yields an empty string rather than null or an exception.
        Assert.Equal($"field_{state.Id}", await _baserow.GetFieldIdByNameAsync(table.Id, "state"));
        Assert.Equal("", await _baserow.GetFieldIdByNameAsync(table.Id, "Points"));

        // The options come back in creation order with their ids, and the id of the first option
        // is needed below to update it in place.
        var options = await _baserow.GetSelectOptionsOfFieldName(table.Id, "State");
        Assert.Equal(["Open", "Closed"], options!.Select(o => o.Value));
        Assert.Equal("red", options![1].Color);
        Assert.Equal(["Planned", "Running", "Done"], (await _baserow.GetSelectOptionsOfFieldName(2, "Status"))!.Select(o => o.Value));

        // Sending select_options replaces the whole list: the option given by id keeps its value
        // and takes the new colour, and the option left out disappears.
        await _baserow.UpdateFieldAsync(state.Id, typeConfig: new { select_options = new[] { new { id = options[0].Id, value = "Open", color = "green" } } });
        Assert.Equal(["Open/green"], (await _baserow.GetSelectOptionsOfFieldName(table.Id, "State"))!.Select(o => $"{o.Value}/{o.Color}"));

        await _baserow.DeleteFieldAsync(points.Id);
        Assert.Null(await _baserow.GetFieldAsync(points.Id));
        await _baserow.DeleteDatabaseAsync(db.Id);
    }

    [Fact]
    public async Task UntypedRows_ListGetCreateUpdateDeleteMoveLinkedAndDetailedPage()
    {
        var db = await standIn.NewDatabaseAsync("Job 6");
        var table = await _baserow.CreateTableAsync(db.Id, "Notes");
        // A fresh table has only its primary field, and every row call below uses that field's
        // field_ key.
        var key = Key((await _baserow.GetFieldsAsync(table.Id)).Single());

        var a = await _baserow.CreateRowAsync(table.Id, new BaserowRow { [key] = "a" });
        var b = await _baserow.CreateRowAsync(table.Id, new BaserowRow { [key] = "b" });
        var c = await _baserow.CreateRowAsync(table.Id, new BaserowRow { [key] = "c" });
        Assert.Equal("c", c.GetValue<string>(key));
        // Row ids grow with creation order, so a, b, c is also the starting order of the table.
        Assert.True(c.Id > b.Id && b.Id > a.Id);
        // The ten-minute window around the current UTC time tolerates clock differences between
        // the test and the server.
        Assert.InRange(c.CreatedOn, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));

        var updated = await _baserow.UpdateRowAsync(table.Id, b.Id, new BaserowRow { [key] = "b2" });
        Assert.Equal("b2", updated.GetValue<string>(key));
        Assert.True(updated.UpdatedOn >= updated.CreatedOn);
        Assert.Equal("b2", (await _baserow.GetRowAsync(table.Id, b.Id))!.GetValue<string>(key));

        // Passing a before id places c in front of a, so the order becomes c, a, b.
        var moved = await _baserow.MoveRowAsync(table.Id, c.Id, a.Id);
        Assert.Equal(c.Id, moved.Id);
        Assert.Equal([c.Id, a.Id, b.Id], (await _baserow.GetRowsAsync(table.Id)).Select(r => r.Id));
        // With size 2, page 2 holds only the third row, b.
        Assert.Equal([b.Id], (await _baserow.GetRowsAsync(table.Id, page: 2, size: 2)).Select(r => r.Id));
        // Without a before id the row moves to the end, which restores the order a, b2, c.
        await _baserow.MoveRowAsync(table.Id, c.Id);
        Assert.Equal(["a", "b2", "c"], (await _baserow.GetRowsAsync(table.Id)).Select(r => r.GetValue<string>(key)));

        // UserFieldNames keys the cells by field name (Name) instead of field_ ids. Count reports
        // all 3 rows while Results holds only page 1's two, and Next is set because a further page
        // remains.
        var page = await _baserow.GetRowsDetailedAsync(table.Id, new BaserowQueryOptions { Page = 1, Size = 2, UserFieldNames = true });
        Assert.Equal(3, page!.Count);
        Assert.NotNull(page.Next);
        Assert.Equal(["a", "b2"], page.Results.Select(r => r.GetValue<string>("Name")));

        // The result is a bool: true for the first delete and false once the row is gone, with no
        // exception either time.
        Assert.True(await _baserow.DeleteRowAsync(table.Id, a.Id));
        Assert.Null(await _baserow.GetRowAsync(table.Id, a.Id));
        Assert.False(await _baserow.DeleteRowAsync(table.Id, a.Id));

        // projects (table 2) whose link field "Customer" (field 11) holds customer 1
        Assert.Equal([1, 2], (await _baserow.GetLinkedRowsOfIdAsync(2, "field_11", 1)).Select(r => r.Id));
        // Deleting the scratch database also removes its table and rows.
        await _baserow.DeleteDatabaseAsync(db.Id);
    }

    [Fact]
    public async Task TypedRows_ReadWithReferenceTypes_CreateUpdateMoveLinked()
    {
        // Typed calls bind cells to Project properties by field name; with Size 2 the page holds
        // two of the five rows, and Next points onward.
        var page = await _baserow.GetRowsTypedAsync<Project>(2, new BaserowQueryOptions { Size = 2 });
        Assert.Equal(5, page.Count);
        Assert.Equal([1, 2], page.Results.Select(p => p.Id));
        Assert.NotNull(page.Next);

        var app = (await _baserow.GetRowTypedAsync<Project>(2, 2))!;
        // Seeded project 2 is decoded into native types: a decimal budget, a bool and a date.
        Assert.Equal(("Mobile App", 45000m, true, new DateTime(2024, 6, 15)), (app.Name, app.Budget, app.Active, app.Deadline));
        Assert.Equal((1, "Planned", "blue"), (app.Status!.Id, app.Status.Value, app.Status.Color));
        Assert.Equal(["External", "Urgent"], app.Tags.Select(t => t.Value));
        // The Customers property reads the Customer field through JsonPropertyName, and each link
        // keeps both its id and its display value.
        Assert.Equal([(1, "Acme Corp"), (2, "Globex")], app.Customers.Select(c => (c.Id, c.Value)));
        Assert.Equal(("logo.png", "image/png", true, 1), (app.Files[0].VisibleName, app.Files[0].MimeType, app.Files[0].IsImage, app.Files[0].ImageWidth));
        // Cities is a lookup field, and AsString reads each looked-up value as text.
        Assert.Equal(["Berlin", "Hamburg"], app.Cities.Select(c => c.AsString()));

        Assert.Equal([1, 2, 3, 4, 5], (await _baserow.GetRowsTypedListAsync<Project>(2)).Select(p => p.Id));
        // The typed variant takes the field name, whereas GetLinkedRowsOfIdAsync above takes a
        // field_ key; customer 2 is linked from projects 2 and 5.
        Assert.Equal([2, 5], (await _baserow.GetLinkedRowsTypedAsync<Project>(2, "Customer", 2)).Select(p => p.Id));

        // References are written as bare ids, and the row returned by the server carries the
        // values of option 3, option 4 and customer 3.
        var created = await _baserow.CreateRowTypedAsync(2, new Project
        {
            Name = "Typed", Budget = 1.5m, Active = true, Deadline = new DateTime(2025, 1, 2),
            Status = new SelectOption { Id = 3 }, Tags = [new SelectOption { Id = 4 }], Customers = [new LinkRow { Id = 3 }],
        });
        // The row lands in seeded table 2, so the finally block must remove it even when an
        // assertion fails; otherwise later tests that expect five projects would see six.
        try
        {
            Assert.Equal(("Typed", 1.5m, new DateTime(2025, 1, 2), "Done"), (created!.Name, created.Budget, created.Deadline, created.Status?.Value));
            Assert.Equal(["Internal"], created.Tags.Select(t => t.Value));
            Assert.Equal(["Initech"], created.Customers.Select(c => c.Value));
            Assert.Equal(["Munich"], created.Cities.Select(c => c.AsString()));

            created.Name = "Typed 2";
            created.Status = new SelectOption { Id = 1 };
            // The whole object is written back with the new name and status id 1, and the existing
            // customer link stays.
            var updated = await _baserow.UpdateRowTypedAsync(2, created.Id, created);
            Assert.Equal(("Typed 2", "Planned", "Initech"), (updated!.Name, updated.Status?.Value, updated.Customers.Single().Value));

            // Moving the row before row 1 puts it first in table order, which the full list
            // confirms.
            var moved = await _baserow.MoveRowTypedAsync<Project>(2, created.Id, 1);
            Assert.Equal("Typed 2", moved.Name);
            Assert.Equal([created.Id, 1, 2, 3, 4, 5], (await _baserow.GetRowsTypedListAsync<Project>(2)).Select(p => p.Id));
        }
        finally
        {
            await _baserow.DeleteRowAsync(2, created!.Id);
        }
    }

    [Fact]
    public async Task FieldMapper_MapsRowsToObjectsAndBack()
    {
        // The mapper is taken from a provider, so the registered instance is the one under test.
        var mapper = standIn.Provider(StandIn.User(standIn.AdminToken)).GetRequiredService<IBaserowFieldMapper>();
        var fields = await _baserow.GetFieldsAsync(2);
        var rows = await _baserow.GetRowsAsync(2);

        // Rows from GetRowsAsync are keyed field_{id}, and the ProjectRecord attributes resolve
        // each property to a cell; records[1] is project 2.
        var records = mapper.MapToObjects<ProjectRecord>(rows, fields);
        var app = records[1];
        Assert.Equal((2, "Mobile App", 45000m, true, new DateTime(2024, 6, 15)), (app.Id, app.Name, app.Budget, app.Active, app.Deadline));
        Assert.Equal("Planned", app.Status?.Value);
        // Tags map to plain strings rather than SelectOption objects, and the Cities lookup
        // flattens into one comma-separated string.
        Assert.Equal(["External", "Urgent"], app.Tags);
        Assert.Equal([1, 2], app.Customer.Select(c => c.Id));
        Assert.Equal(("iOS and Android.", "Berlin, Hamburg"), (app.Notes, app.Cities));
        // Project 5 has no Notes, so the attribute's DefaultValue "none" fills the property.
        Assert.Equal("none", records[4].Notes);

        // MapToFieldNames re-keys the field_ cells by field name, so Name can be read directly.
        var named = mapper.MapToFieldNames(rows, fields);
        Assert.Equal("Mobile App", named[1].GetValue<string>("Name"));
        // The property expression resolves through the attribute id 6 to "field_6".
        Assert.Equal("field_6", mapper.GetFieldIdForProperty<ProjectRecord>(r => r.Budget));
        Assert.Equal(["field_6"], mapper.MapSinglePropertyToRawData(app, r => r.Budget, fields).Keys);

        app.Name = "Mapped copy";
        var raw = mapper.MapToRawData(app, fields);
        Assert.DoesNotContain("field_14", raw.Keys);   // Cities is a read-only lookup
        // The raw dictionary goes straight into the untyped create, and reading the row back typed
        // checks that each mapped value survived the round trip, including Cities through the
        // copied customer links.
        var created = await _baserow.CreateRowAsync(2, raw);
        try
        {
            var copy = (await _baserow.GetRowTypedAsync<Project>(2, created.Id))!;
            Assert.Equal(("Mapped copy", 45000m, true, new DateTime(2024, 6, 15), "Planned", "iOS and Android."),
                (copy.Name, copy.Budget, copy.Active, copy.Deadline, copy.Status?.Value, copy.Notes));
            Assert.Equal(["External", "Urgent"], copy.Tags.Select(t => t.Value));
            Assert.Equal(["Berlin", "Hamburg"], copy.Cities.Select(c => c.AsString()));
        }
        finally
        {
            await _baserow.DeleteRowAsync(2, created.Id);
        }
    }

    [Fact]
    public async Task Batch_CreateAndUpdateInChunksOf200_Delete()
    {
        var db = await standIn.NewDatabaseAsync("Job 9");
        var table = await _baserow.CreateTableAsync(db.Id, "Batch");
        var budget = await _baserow.CreateFieldAsync(table.Id, "Budget", "number");
        await _baserow.CreateFieldAsync(table.Id, "Owners", "multiple_collaborators");

        // 250 rows exceed one chunk of 200, so the batch calls must split the work and still
        // return every result in input order.
        var items = Enumerable.Range(1, 250).Select(i => new BatchItem { Name = $"Item {i}" }).ToList();
        // Only the first item gets a collaborator, user 2, whose name Member comes back in the
        // result.
        items[0].Owners = [new CollaboratorReference { Id = 2 }];
        var created = await _baserow.CreateRowsBatchTypedAsync(table.Id, items);
        Assert.Equal(250, created.Count);
        Assert.Equal("Item 250", created[249].Name);
        Assert.Equal(["Member"], created[0].Owners.Select(o => o.Name));

        // Untyped batch updates carry each row's id under "id"; every budget is set to its own row
        // id, so row 250's budget equals its id.
        var raw = await _baserow.UpdateRowsBatchAsync(table.Id, created.Select(r => new BaserowRow { ["id"] = r.Id, [Key(budget)] = r.Id }).ToList());
        Assert.Equal(250, raw.Count);
        Assert.Equal(created[249].Id, raw[249].GetValue<decimal>(Key(budget)));
        // The typed update sends whole objects with budget = id + 1, split into chunks in the same
        // way.
        created.ForEach(r => r.Budget = r.Id + 1);
        var typed = await _baserow.UpdateRowsBatchTypedAsync(table.Id, created);
        Assert.Equal(250, typed.Count);
        Assert.Equal(created[249].Id + 1, typed[249].Budget);

        var extra = await _baserow.CreateRowsBatchAsync(table.Id, [new BaserowRow { [Key(budget)] = 7 }, new BaserowRow { [Key(budget)] = 8 }]);
        Assert.Equal([7m, 8m], extra.Select(r => r.GetValue<decimal>(Key(budget))));
        // Deleting the two extra rows and the first batch row leaves 250 + 2 - 3 = 249, read from
        // the detailed page's Count.
        Assert.True(await _baserow.DeleteRowsBatchAsync(table.Id, [.. extra.Select(r => r.Id), created[0].Id]));
        Assert.Equal(249, (await _baserow.GetRowsDetailedAsync(table.Id))!.Count);
        await _baserow.DeleteDatabaseAsync(db.Id);
    }

    [Fact]
    public async Task Search_UntypedAndTyped_AllFieldsOrOneField()
    {
        // Without a field name the search covers all fields, so "crm" finds project 4 through its
        // notes; restricted to Name, the second term matches no project.
        Assert.Equal([4], (await _baserow.SearchRowsAsync(2, "crm")).Select(r => r.Id));
        Assert.Empty(await _baserow.SearchRowsAsync(2, "acme", "Name"));
        // A search on the link field matches the text of the linked rows and returns projects 1
        // and 2 in table order.
        Assert.Equal(["Website Relaunch", "Mobile App"], (await _baserow.SearchRowsTypedAsync<Project>(2, "Acme", "Customer")).Select(p => p.Name));
        Assert.Equal(["Internal Wiki"], (await _baserow.SearchRowsTypedAsync<Project>(2, "wiki")).Select(p => p.Name));
    }

    [Fact]
    public async Task QueryOptions_OrderSearchIncludeExcludePaging()
    {
        // OrderBy takes field names, with a leading minus for descending; by budget descending,
        // page 2 of size 2 holds ids 1 and 5.
        var byBudget = await _baserow.GetRowsTypedAsync<Project>(2, new BaserowQueryOptions { OrderBy = "-Budget", Page = 2, Size = 2 });
        Assert.Equal([1, 5], byBudget.Results.Select(p => p.Id));
        // Sort keys are comma-separated and apply left to right: Status first, then Name
        // descending.
        Assert.Equal([5, 3, 2, 1, 4], (await _baserow.GetRowsTypedListAsync<Project>(2, new BaserowQueryOptions { OrderBy = "Status,-Name" })).Select(p => p.Id));

        var search = await _baserow.GetRowsTypedListAsync<Project>(2, new BaserowQueryOptions { Search = "and" });
        Assert.Equal([1, 2], search.Select(p => p.Id));   // "New design and CMS.", "iOS and Android."

        var only = await _baserow.GetRowsDetailedAsync(2, new BaserowQueryOptions { UserFieldNames = true, Include = "Name,Budget" });
        // Include keeps only the named fields; the fixed keys id, order, created_on and updated_on
        // are filtered out, and Order() makes the check independent of key order.
        Assert.Equal(["Budget", "Name"], only!.Results[0].Keys.Where(k => k is not ("id" or "order" or "created_on" or "updated_on")).Order());
        // Exclude drops only the named fields, so Tags stays.
        var without = await _baserow.GetRowsDetailedAsync(2, new BaserowQueryOptions { UserFieldNames = true, Exclude = "Notes,Files" });
        Assert.DoesNotContain("Notes", without!.Results[0].Keys);
        Assert.Contains("Tags", without.Results[0].Keys);
    }

    [Fact]
    public async Task CsvExport_HeaderAndQuotedCellsOfAllRowsOrOfMaxRows()
    {
        // With maxRows 2 the export holds the header and two rows; trimming the trailing newline
        // before splitting keeps an empty last element out of the count.
        Assert.Equal(3, (await _baserow.ExportTableToCsvAsync(1, maxRows: 2)).TrimEnd().Split(Environment.NewLine).Length);
        var lines = (await _baserow.ExportTableToCsvAsync(1)).TrimEnd().Split(Environment.NewLine);
        // Every cell is quoted, header cells included.
        Assert.Equal("\"Name\",\"Email\",\"City\",\"Projects\"", lines[0]);
        // The header plus the three seeded customers.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("\"Acme Corp\",\"contact@acme.example\",\"Berlin\",\"[", lines[1]);
        // Link cells are exported as JSON text, and CSV quoting doubles each quote inside it.
        Assert.Contains("\"\"value\"\":", lines[1]);   // a link cell, its quotes doubled
        Assert.StartsWith("\"Initech\",", lines[3]);
    }

    [Fact]
    public async Task Files_UploadUploadToRowAndBatchCreateWithFiles()
    {
        var uploaded = await _baserow.UploadFileAsync(Text("hello"), "hello.txt");
        // The upload reports the size in bytes, a text/plain type for the .txt name, and a URL
        // that a plain HttpClient with no token can read the same bytes from.
        Assert.Equal((5L, "text/plain", false), (uploaded.Size, uploaded.MimeType, uploaded.IsImage));
        using (var http = new HttpClient())
            Assert.Equal("hello", await http.GetStringAsync(uploaded.Url));

        var db = await standIn.NewDatabaseAsync("Job 13");
        var table = await _baserow.CreateTableAsync(db.Id, "Docs");
        var files = await _baserow.CreateFieldAsync(table.Id, "Files", "file");
        var row = await _baserow.CreateRowTypedAsync(table.Id, new Doc { Name = "Report" });
        // Each upload adds to the files already in the cell, so after two calls the cell holds two
        // entries in upload order.
        await _baserow.UploadFileToRowAsync(table.Id, row!.Id, Key(files), Text("one"), "one.txt");
        var withTwo = await _baserow.UploadFileToRowAsync(table.Id, row.Id, Key(files), Text("two!"), "two.txt");
        Assert.Equal(2, withTwo.GetValue<JsonElement>(Key(files)).GetArrayLength());
        Assert.Equal(["one.txt", "two.txt"], (await _baserow.GetRowTypedAsync<Doc>(table.Id, row.Id))!.Files.Select(f => f.VisibleName));

        // Each entry pairs row data with uploads addressed by field name; a row with no uploads
        // gets an empty Files list.
        var docs = await _baserow.CreateRowsBatchWithFilesTypedAsync(table.Id, new List<RowWithFiles<Doc>>
        {
            new() { RowData = new Doc { Name = "Spec" }, Files = [new RowFileUpload { FieldName = "Files", FileName = "spec.txt", FileStream = Text("spec") }] },
            new() { RowData = new Doc { Name = "Plain" } },
        });
        Assert.Equal(["Spec", "Plain"], docs.Select(d => d.Name));
        // A size of 4 is the byte length of "spec".
        Assert.Equal([("spec.txt", 4L)], docs[0].Files.Select(f => (f.VisibleName, f.Size)));
        Assert.Empty(docs[1].Files);
        await _baserow.DeleteDatabaseAsync(db.Id);
    }

    [Fact]
    public async Task RowComments_ListGetCreateUpdateDelete()
    {
        // The comment goes on row 3 of seeded table 1 and names the signed-in admin as its author.
        var comment = await _baserow.CreateRowCommentAsync(1, 3, "First note");
        Assert.Equal((1, 3, "Admin"), (comment.TableId, comment.RowId, comment.User?.Name));
        // Comment holds a JsonElement behind an object type, so it must be cast before the text
        // can be read.
        Assert.Equal("First note", ((JsonElement)comment.Comment!).GetString());

        var updated = await _baserow.UpdateRowCommentAsync(comment.Id, "Second note");
        Assert.Equal("Second note", ((JsonElement)updated.Comment!).GetString());
        Assert.Equal("Second note", ((JsonElement)(await _baserow.GetRowCommentAsync(comment.Id))!.Comment!).GetString());
        // The new comment must appear within the first page of ten.
        var list = await _baserow.GetRowCommentsAsync(1, 3, page: 1, size: 10);
        Assert.Contains(list.Results, c => c.Id == comment.Id);

        // After the delete, the getter throws rather than returning null, and a second delete
        // returns false.
        Assert.True(await _baserow.DeleteRowCommentAsync(comment.Id));
        Assert.DoesNotContain((await _baserow.GetRowCommentsAsync(1, 3)).Results, c => c.Id == comment.Id);
        await Assert.ThrowsAsync<HttpRequestException>(() => _baserow.GetRowCommentAsync(comment.Id));
        Assert.False(await _baserow.DeleteRowCommentAsync(comment.Id));
    }
}
