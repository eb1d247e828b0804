/*
 * Checks the rules that the service's higher-level calls rest on, partly against seeded projects
 * table 2 and partly on in-memory data. It covers how filters combine under AND and OR, how paging
 * reads every page or one page, how the reference converters read and write JSON, and how the
 * field mapper finds cells. It also covers how missing resources, missing tokens and non-staff
 * users fail. The Ids helper runs a filter set through the typed list call, so filter results are
 * compared as project ids in table order.
 */
using System.Security.Claims;
using System.Text.Json;
using Baserow.Net.Abstractions;
using Baserow.Net.Models;
using Baserow.Net.Models.Attributes;
using Baserow.Net.Models.Log;
using Baserow.Net.Models.References;
using Baserow.Net.Models.References.ReferenceConverter;
using Baserow.Net.Services;
using Baserow.Net.Utils;
using Basrow.Net.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Tests;

/// <summary>The rules the jobs rest on: filters, paging, converters, the mapper, and the error paths.</summary>
[Collection(StandInCollection.Name)]
public class RuleTests(StandIn standIn)
{
    readonly IBaserowService _baserow = standIn.Baserow();

    /// <summary>
    /// The list call reads every page, so the ids are complete whatever the page size.
    /// </summary>
    async Task<IEnumerable<int>> Ids(string filterType, params BaserowFilter[] filters) =>
        (await _baserow.GetRowsTypedListAsync<Project>(2, new BaserowQueryOptions { Filters = [.. filters], FilterType = filterType })).Select(p => p.Id);

    [Fact]
    public async Task Filters_AndSelectsRowsMatchingAll_OrRowsMatchingAny()
    {
        // Projects: 1 Website Relaunch, 2 Mobile App, 3 Internal Wiki, 4 Data Migration, 5 Support Portal
        BaserowFilter[] narrowing =
        [
            BaserowFilterBuilder.NumberHigherThan("Budget", 10000),          // 1, 2, 4
            BaserowFilterBuilder.MultipleSelectHas("Tags", "External"),      // 1, 2
            BaserowFilterBuilder.LinkRowHas("Customer", 1),                  // 1, 2
            BaserowFilterBuilder.DateBefore("Deadline", "2024-04-01"),       // 1, 3
            BaserowFilterBuilder.NotEmpty("Files"),                          // 1, 2
        ];
        // AND keeps the rows in every set, and only project 1 is in all five; OR keeps the union,
        // 1 to 4.
        Assert.Equal([1], await Ids("AND", narrowing));
        Assert.Equal([1, 2, 3, 4], await Ids("OR", narrowing));

        BaserowFilter[] widening =
        [
            BaserowFilterBuilder.Contains("Notes", "crm"),                   // 4
            BaserowFilterBuilder.BooleanEqual("Active", false),              // 3, 5
            BaserowFilterBuilder.SingleSelectEqualById("Status", 2),         // 1, 4
            BaserowFilterBuilder.Empty("Deadline"),                          // 5
        ];
        // The union of {4}, {3, 5}, {1, 4} and {5} is 1, 3, 4, 5, and no project is in all four
        // sets.
        Assert.Equal([1, 3, 4, 5], await Ids("OR", widening));
        Assert.Empty(await Ids("AND", widening));

        var options = new BaserowQueryOptions { Filters = [BaserowFilterBuilder.TextEqual("Name", "Mobile App")] };   // FilterType defaults to AND
        // GetRowsDetailedAsync accepts the same filters as the typed list call.
        Assert.Equal([2], (await _baserow.GetRowsDetailedAsync(2, options))!.Results.Select(r => r.Id));
    }

    [Fact]
    public async Task Paging_ReadsEveryPageOrTheOneAskedFor()
    {
        // Size 2 over five rows takes three pages, and both calls still return all five ids in
        // order.
        Assert.Equal([1, 2, 3, 4, 5], (await _baserow.GetRowsAsync(2, size: 2)).Select(r => r.Id));
        Assert.Equal([1, 2, 3, 4, 5], (await _baserow.GetRowsTypedListAsync<Project>(2, new BaserowQueryOptions { Size = 2 })).Select(p => p.Id));

        // A single page: page 3 of size 2 holds only row 5, Next is null and Previous is set.
        var last = await _baserow.GetRowsDetailedAsync(2, new BaserowQueryOptions { Page = 3, Size = 2 });
        Assert.Equal((5, null, true), (last!.Count, last.Next, last.Previous != null));
        Assert.Equal(5, last.Results.Single().Id);
    }

    [Fact]
    public void ReferenceConverters_ReadIdsOrObjects_WriteIds_LookUpKeepsValueType()
    {
        // A select option reads from either a full object or a bare id, and writes back only the
        // id, so option 2 serializes as 2.
        var option = JsonSerializer.Deserialize<SelectOption>("""{"id":2,"value":"Running","color":"green"}""")!;
        Assert.Equal((2, "Running", "green"), (option.Id, option.Value, option.Color));
        Assert.Equal(3, JsonSerializer.Deserialize<SelectOption>("3")!.Id);
        Assert.Equal("2", JsonSerializer.Serialize(option));

        // Link arrays may mix bare ids and objects; a bare id reads with an empty value, and
        // writing produces only ids.
        var links = JsonSerializer.Deserialize<List<LinkRow>>("""[7, {"id":1,"value":"Acme Corp","order":"1.00"}]""")!;
        Assert.Equal([(7, ""), (1, "Acme Corp")], links.Select(l => (l.Id, l.Value)));
        Assert.Equal("1.00", links[1].Order);
        Assert.Equal("[7,1]", JsonSerializer.Serialize(links));

        var lookups = JsonSerializer.Deserialize<List<LookUp>>("""[{"id":1,"value":"Berlin"},{"id":2,"value":42},{"id":3,"value":2.5},{"id":4,"value":true},{"id":5,"value":null}]""")!;
        // LookUp keeps the JSON type of its value, so each As method reads its own kind.
        Assert.Equal(("Berlin", 42, 2.5m, true), (lookups[0].AsString(), lookups[1].AsInt(), lookups[2].AsDecimal(), lookups[3].AsBool()));
        // The fallbacks: a null value reads as "" and 0, and a string value reads as false through
        // AsBool.
        Assert.Equal(("", 0m, false), (lookups[4].AsString(), lookups[4].AsDecimal(), lookups[0].AsBool()));
        Assert.Equal("""[{"id":1,"value":"Berlin"},{"id":2,"value":42},{"id":3,"value":2.5},{"id":4,"value":true},{"id":5,"value":null}]""",
            JsonSerializer.Serialize(lookups));

        // Lookups of select or link fields carry objects or arrays, and other keys may hold nested ids.
        var nested = JsonSerializer.Deserialize<List<LookUp>>("""[{"id":6,"ids":{"id":99},"value":{"id":2,"value":"Running"}},{"id":7,"value":[1,2]}]""")!;
        // An object or array value is kept as raw JSON text, and keys other than id and value,
        // such as ids, are dropped on write.
        Assert.Equal([(6, """{"id":2,"value":"Running"}"""), (7, "[1,2]")], nested.Select(l => (l.Id, l.AsString())));
        Assert.Equal("""[{"id":6,"value":{"id":2,"value":"Running"}},{"id":7,"value":[1,2]}]""", JsonSerializer.Serialize(nested));

        // The log row's timestamp format is written on the 24-hour clock.
        var log = new LogDTO { Timestamp = new DateTime(2026, 12, 13, 15, 30, 5), Id = 4 };
        // The converter writes Timestamp as date, T, time on the 24-hour clock and a Z suffix, so
        // 15:30:05 stays 15:30:05, and it omits the id property.
        var written = JsonSerializer.SerializeToNode(log, new JsonSerializerOptions { Converters = { new ReadOnlyJsonConverter<LogDTO>() } })!;
        Assert.Equal("2026-12-13T15:30:05Z", (string?)written["Timestamp"]);
        Assert.Null(written["id"]);
    }

    [Fact]
    public void FieldMapper_LooksUpIdThenNameThenRawKey_DefaultsAndLeavesOutNullAndReadOnly()
    {
        // Built directly with no server, from hand-made fields whose ids match the ProjectRecord
        // attributes.
        var mapper = new BaserowFieldMapper();
        List<BaserowField> fields =
        [
            new() { Id = 5, Name = "Name", Type = "text" }, new() { Id = 6, Name = "Budget", Type = "number" },
            new() { Id = 8, Name = "Deadline", Type = "date" }, new() { Id = 9, Name = "Status", Type = "single_select" },
            new() { Id = 13, Name = "Notes", Type = "long_text" }, new() { Id = 14, Name = "Cities", Type = "lookup", ReadOnly = true },
        ];
        // The row mixes field_ keys with plain names and omits some fields, so that each lookup
        // path is reached.
        var row = JsonSerializer.Deserialize<BaserowRow>("""
            {"id": 9, "field_5": "By id", "field_6": "12.5", "Customer": [{"id": 3, "value": "Initech"}],
             "field_9": {"id": 2, "value": "Running", "color": "green"}, "Cities": [{"id": 3, "value": "Munich"}]}
            """)!;

        // Name and Budget are found by id key, and Budget's string "12.5" becomes a decimal.
        // Cities is found by its name and Customer by its raw key, since no field matches it.
        // Notes is absent, so it takes its default, and Deadline, absent with no default, stays
        // null.
        var record = mapper.MapToObject<ProjectRecord>(row, fields);
        Assert.Equal((9, "By id", 12.5m, "Running", "none", "Munich"), (record.Id, record.Name, record.Budget, record.Status?.Value, record.Notes, record.Cities));
        Assert.Equal(["Initech"], record.Customer.Select(c => c.Value));
        Assert.Null(record.Deadline);

        record.Deadline = new DateTime(2024, 2, 29);
        // Cities is read-only, while Customer, Active and Tags have no field in the list, so all
        // four are left out. The date is written as yyyy-MM-dd and the select option as its id.
        var raw = mapper.MapToRawData(record, fields);
        Assert.Equal(["field_13", "field_5", "field_6", "field_8", "field_9"], raw.Keys.Order());
        Assert.Equal(("2024-02-29", 2, "none"), (raw["field_8"], raw["field_9"], raw["field_13"]));
        // A read-only property yields an empty dictionary rather than an exception.
        Assert.Empty(mapper.MapSinglePropertyToRawData(record, r => r.Cities, fields));

        var counter = mapper.MapToObject<Counter>(JsonSerializer.Deserialize<BaserowRow>("""{"id": 1, "field_1": 3, "field_2": 12}""")!,
            [new() { Id = 1, Name = "Count", Type = "number" }, new() { Id = 2, Name = "Label", Type = "number" }]);
        // Values convert to each property's own type: 3 becomes a short and 12 becomes "12".
        Assert.Equal(((short)3, "12"), (counter.Count, counter.Label));
    }

    class Counter
    {
        [BaserowField(1, "Count")] public short Count { get; set; }
        [BaserowField(2, "Label")] public string Label { get; set; } = "";
    }

    [Fact]
    public async Task NotFound_GivesNull()
    {
        // Single-item getters turn a missing item into null.
        Assert.Null(await _baserow.GetWorkspaceAsync(999));
        Assert.Null(await _baserow.GetDatabaseAsync(999));
        Assert.Null(await _baserow.GetTableAsync(999));
        Assert.Null(await _baserow.GetFieldAsync(999));
        Assert.Null(await _baserow.GetRowAsync(1, 999));
        Assert.Null(await _baserow.GetRowTypedAsync<Project>(2, 999));
        // A list call for a missing table throws instead, with the status code in the message.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _baserow.GetFieldsAsync(999));
        Assert.Contains("404", error.Message);
    }

    [Fact]
    public async Task NoSignedInUserOrNoToken_ThrowsUnauthorizedAccess()
    {
        // A ClaimsIdentity built without an authentication type reports IsAuthenticated as false,
        // even though the token claim is present.
        var anonymous = new ClaimsPrincipal(new ClaimsIdentity([new Claim("api_token", standIn.AdminToken)]));   // not authenticated
        foreach (var user in new[] { anonymous, StandIn.User(null, new Claim(ClaimTypes.Name, "admin")) })
        {
            var provider = standIn.Provider(user);
            // Reads, lists, uploads and admin calls all fail the same way, with
            // UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => provider.GetRequiredService<IBaserowService>().GetWorkspacesAsync());
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => provider.GetRequiredService<IBaserowService>().GetRowsAsync(2));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => provider.GetRequiredService<IBaserowService>().UploadFileAsync(new MemoryStream([1]), "x.bin"));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => provider.GetRequiredService<AdminBaserowService>().GetUsersAsync());
        }
    }

    [Fact]
    public async Task AdminCalls_RefusedForNonStaffUser()
    {
        var member = StandIn.User(standIn.MemberToken);
        var admin = standIn.Admin(member);
        Assert.False(await admin.IsCurrentUserStaffAsync());
        Assert.False(await admin.IsCurrentUserWorkspaceAdminAsync());

        // The server's refusal surfaces as HttpRequestException with Forbidden in the message,
        // which differs from the missing-token case.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => admin.GetUsersAsync());
        Assert.Contains("Forbidden", refused.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => admin.DeleteUserAsync(1));

        var email = $"never.{Guid.NewGuid():N}@example.com";
        // The combined call refuses the member with UnauthorizedAccessException, and the admin's
        // list then shows that no account was created.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            admin.CreateUserAndAddToWorkspaceAsync(new CreateUserRequest { Name = "Never", Email = email, Password = "never-pass" }, 1, "Hi"));
        Assert.DoesNotContain(await standIn.Admin(StandIn.User(standIn.AdminToken)).GetUsersAsync(), u => u.Email == email);
    }
}
