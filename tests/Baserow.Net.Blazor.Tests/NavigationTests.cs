/*
 * Tests the navigation menu, the table routing service, TableRouter and the navigation helper
 * against the shared server, with one configured route and the logging test feature switched on.
 * Table names become claims named baserow_table_<name>_id. Loading the menu or calling
 * ExtendUserClaimsAsync fills those claims, and the routing service and auth state read them
 * afterwards. Clicks are verified through the URL the host recorded as navigated to.
 */
using System.Security.Claims;
using Baserow.Net.Abstractions;
using Baserow.Net.Blazor.Components;
using Baserow.Net.Blazor.NavigationHelper;
using Baserow.Net.Blazor.NavigationHelper.Interface;
using Baserow.Net.Blazor.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Baserow.Net.Blazor.Tests;

/// <summary>Job 18: BaserowNavigation, BaserowNavigationHelper, TableRouter, TableRoutingService.</summary>
public class NavigationTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>
    /// The customers route maps database 1, table 1 to the path customers, which the tests expect
    /// from both a menu click and GetTableUrl(1, 1).
    /// </summary>
    private static readonly Dictionary<string, string?> Routes = new()
    {
        ["Baserow:Routes:customers"] = "1:1",
        ["Features:LoggingTestEnabled"] = "true",
    };

    /// <summary>
    /// Menu texts pass through an upper-casing TableName formatter, tables starting with "__" stay
    /// out of the menu, and each click must navigate to its configured route, the generic table
    /// page or a fixed page.
    /// </summary>
    [Fact]
    public async Task Navigation_ListsTheTables_AddsTheirClaims_AndOpensRoutesOrTablePages()
    {
        using var host = new BlazorHost(server.BaseUrl, Routes);
        await host.SignInAsync();
        // __Settings exists only to show that a hidden table still gets its claim.
        await host.Services.GetRequiredService<IBaserowService>().CreateTableAsync(1, "__Settings");
        var overview = await host.Services.GetRequiredService<IBaserowService>().CreateTableAsync(1, "Kunden Übersicht");
        // TableName upper-cases table names only; the fixed entries "Logging Test" and "Übersicht"
        // are matched below in their own spelling.
        var menu = host.Render<BaserowNavigation>(p => p.Add(x => x.TableName, name => name.ToUpperInvariant()));

        menu.WaitForAssertion(() => Assert.Contains("PROJECTS", menu.Markup), AuthTests.Wait);
        // Waiting until the loading text is gone ensures every table entry is in the menu before
        // any is clicked.
        menu.WaitForAssertion(() => Assert.DoesNotContain("Tabellen laden", menu.Markup), AuthTests.Wait);
        Assert.DoesNotContain("__SETTINGS", menu.Markup);
        Task Click(string text) => menu.InvokeAsync(() =>
            menu.FindAll("li.rz-navigation-item").Single(e => e.QuerySelector(".rz-navigation-item-text")?.TextContent == text).Click());

        await Click("CUSTOMERS");
        host.AssertNavigatedTo("http://localhost/customers");   // the route of Baserow:Routes
        await Click("PROJECTS");
        // Projects has no configured route, so it falls back to table/{databaseId}/{tableId}, here
        // table/1/2.
        host.AssertNavigatedTo("http://localhost/table/1/2");
        await Click("Logging Test");
        host.AssertNavigatedTo("http://localhost/logging-test");
        await Click("Übersicht");
        host.AssertNavigatedTo("http://localhost/");

        var user = (await host.Auth.GetAuthenticationStateAsync()).User;
        // The logs table's claim holds id 3, which is only known because the menu load wrote
        // claims for every table.
        Assert.Equal("3", user.FindFirst("baserow_table_logs_id")?.Value);
        Assert.NotNull(user.FindFirst("baserow_table___settings_id"));   // hidden from the menu, still a claim
        Assert.Equal(2, await host.Services.GetRequiredService<ITableRoutingService>().GetTableIdByNameAsync("Projects"));
        // Writers and readers spell a name alike: "Kunden Übersicht" is baserow_table_kunden_uebersicht_id.
        Assert.Equal(overview.Id, await host.Services.GetRequiredService<ITableRoutingService>().GetTableIdByNameAsync("Kunden Übersicht"));
        // The auth provider's lookup and the routing service must agree on the same id for a name
        // containing a space and an umlaut.
        Assert.Equal(overview.Id, await host.Auth.GetTableIdAsync("Kunden Übersicht"));
    }

    /// <summary>
    /// Claims are set directly, without loading the menu, and then read back by id, by name and as
    /// a full mapping. The test then renders TableRouter with and without a mapped view, changes
    /// helper routes, and checks the login redirect once signed out.
    /// </summary>
    [Fact]
    public async Task TableRouter_RoutingService_AndHelper_ResolveNamesIdsAndRoutes()
    {
        using var host = new BlazorHost(server.BaseUrl, Routes);
        await host.SignInAsync();
        await host.Auth.ExtendUserClaimsAsync([new Claim("baserow_table_customers_id", "1"), new Claim("baserow_table_user_ids_id", "7")]);

        var routing = host.Services.GetRequiredService<ITableRoutingService>();
        // The reverse lookup strips the claim prefix and suffix, turning baserow_table_user_ids_id
        // into user_ids; an id with no claim, such as 99, gives null.
        Assert.Equal("user_ids", await routing.GetTableNameAsync(7));
        Assert.Null(await routing.GetTableNameAsync(99));
        var mappings = await routing.GetTableMappingsAsync();
        Assert.Equal(1, mappings["customers"]);
        Assert.Equal(7, mappings["user_ids"]);
        // "Customers" resolves to the lower-case customers claim, while a name with no claim
        // returns (0, false) instead of throwing.
        Assert.Equal((1, true), await routing.TryGetTableIdByNameAsync("Customers"));
        Assert.Equal((0, false), await routing.TryGetTableIdByNameAsync("Invoices"));

        // Only "customers" maps to a view; returning null for other names makes table 7 fall
        // through to the router's alert.
        Type Map(string name) => name == "customers" ? typeof(CustomersView) : null!;
        var mapped = host.Render<TableRouter>(p => p.Add(x => x.DatabaseId, 1).Add(x => x.TableId, 1).Add(x => x.ComponentMapper, Map));
        mapped.WaitForElement(".customers-view", AuthTests.Wait);
        var view = mapped.FindComponent<CustomersView>().Instance;
        await Task.Delay(1000);   // the table is loaded once: a second load would make the view anew
        Assert.Same(view, mapped.FindComponent<CustomersView>().Instance);
        var fallback = host.Render<TableRouter>(p => p.Add(x => x.DatabaseId, 1).Add(x => x.TableId, 7).Add(x => x.ComponentMapper, Map));
        fallback.WaitForAssertion(() => Assert.Contains("Tabelle 7", fallback.Find(".rz-alert").TextContent), AuthTests.Wait);

        var helper = (BaserowNavigationHelper)host.Services.GetRequiredService<IBaserowNavigationHelper>();
        // A configured route comes back as the bare path without a leading slash.
        Assert.Equal("customers", helper.GetTableUrl(1, 1));
        helper.RegisterTableRoute(1, 2, "/projects");
        helper.NavigateToTable(1, 2);
        host.AssertNavigatedTo("http://localhost/projects");
        // Once the registered route is removed, the URL falls back to the generic table/1/2 form.
        helper.UnregisterTableRoute(1, 2);
        Assert.Equal("table/1/2", helper.GetTableUrl(1, 2));

        await host.Auth.LogoutAsync();
        // Rendering the router after logout must redirect to the login page instead of loading the
        // table.
        host.Render<TableRouter>(p => p.Add(x => x.DatabaseId, 1).Add(x => x.TableId, 1).Add(x => x.ComponentMapper, Map));
        host.AssertNavigatedTo("http://localhost/login");
    }

    private sealed class CustomersView : ComponentBase
    {
        /// <summary>
        /// Renders a single marker element so tests can wait for the view by its class.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddMarkupContent(0, "<p class=\"customers-view\">Customers</p>");
    }
}
