/*
 * Builds a Radzen side menu with a home entry, an optional logging-test entry and one entry for
 * each table of the configured database. On initialization it reads the current user from the
 * authentication state, and only for an authenticated user does it fetch the tables from the
 * Baserow service. When the user holds no table claims yet, the fetch also shows a loading entry,
 * turns the tables into claims and passes them to the custom authentication provider. A click on a
 * table entry goes through the navigation helper and falls back to a generic route if the helper
 * throws, with a notification either way. Parents may supply delegates that replace each table's
 * label and icon.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Baserow.Net.Models;
using Radzen;
using Radzen.Blazor;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;
using Baserow.Net.Abstractions;
using Baserow.Net.Blazor.Auth;
using Microsoft.Extensions.Configuration;
using Baserow.Net.Blazor.NavigationHelper.Interface;

namespace Baserow.Net.Blazor.Components
{
    public class BaserowNavigation : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
        [Inject] private IBaserowService BaserowService { get; set; } = null!;
        [Inject] private IBaserowNavigationHelper NavigationHelper { get; set; } = null!;
        [Inject] private NotificationService NotificationService { get; set; } = null!;
        [Inject] private IConfiguration Configuration { get; set; } = null!;

        /// <summary>
        /// Receives the raw table name and returns an icon name; when unset, every table gets the
        /// icon "table".
        /// </summary>
        [Parameter]
        public Func<string, string>? TableIcon { get; set; }

        /// <summary>
        /// Maps the raw table name to the menu label; when unset, the raw name is shown.
        /// </summary>
        [Parameter]
        public Func<string, string>? TableName { get; set; }

        /// <summary>
        /// Stays null until a fetch succeeds, and also when the database id is missing or not
        /// positive; while null, only the static entries render.
        /// </summary>
        private List<BaserowTable>? tables;
        /// <summary>
        /// True only while LoadTables awaits the service; it drives the disabled placeholder entry.
        /// </summary>
        private bool isLoading = false;
        private ClaimsPrincipal? user;
        private bool isWorkspaceAdmin = false;

        /// <summary>
        /// Read on every render; a missing key yields false, which hides the logging-test entry.
        /// </summary>
        private bool IsLoggingTestEnabled => Configuration.GetValue<bool>("Features:LoggingTestEnabled");

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per source position rather than per item, so the
            // per-table loop reuses 10 to 13 for each entry, as the render-tree diff expects.
            builder.OpenComponent<RadzenPanelMenu>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<RadzenPanelMenuItem>(2);
                menu.AddComponentParameter(3, "Text", "Übersicht");
                menu.AddComponentParameter(4, "Icon", "home");
                menu.AddComponentParameter(5, "Click", EventCallback.Factory.Create<MenuItemEventArgs>(this, () => NavigationHelper.NavigateToHome()));
                menu.CloseComponent();

                if (IsLoggingTestEnabled)
                {
                    menu.OpenComponent<RadzenPanelMenuItem>(6);
                    menu.AddComponentParameter(7, "Text", "Logging Test");
                    menu.AddComponentParameter(8, "Icon", "bug_report");
                    menu.AddComponentParameter(9, "Click", EventCallback.Factory.Create<MenuItemEventArgs>(this, () => NavigateToLoggingTest()));
                    menu.CloseComponent();
                }

                if (tables != null && tables.Any())
                {
                    // Names starting with "__" are left out of the menu only; AddTableClaimsAsync
                    // still creates claims for them.
                    foreach (var table in tables.Where(t => !t.Name.StartsWith("__")))
                    {
                        var icon = GetTableIcon(table.Name);
                        var displayName = GetTableName(table.Name);
                        menu.OpenComponent<RadzenPanelMenuItem>(10);
                        menu.AddComponentParameter(11, "Text", displayName);
                        menu.AddComponentParameter(12, "Icon", icon);
                        // A foreach declares a fresh variable on each pass, so every Click lambda
                        // keeps its own table's id and name.
                        menu.AddComponentParameter(13, "Click", EventCallback.Factory.Create<MenuItemEventArgs>(this, () => NavigateToTable(table.Id, table.Name)));
                        menu.CloseComponent();
                    }
                }

                // The placeholder is appended after any table entries, so it sits at the bottom of
                // the menu while loading.
                if (isLoading)
                {
                    menu.OpenComponent<RadzenPanelMenuItem>(14);
                    menu.AddComponentParameter(15, "Text", "Tabellen laden...");
                    menu.AddComponentParameter(16, "Icon", "refresh");
                    menu.AddComponentParameter(17, "Disabled", true);
                    menu.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            user = authState.User;

            if (user?.Identity?.IsAuthenticated == true)
            {
                // Any one of three signals marks a workspace admin: the WorkspaceAdmin role, the
                // Admin role, or an is_workspace_admin claim whose value is exactly "true".
                isWorkspaceAdmin = user.IsInRole("WorkspaceAdmin") ||
                                  user.FindFirst("is_workspace_admin")?.Value == "true" ||
                                  user.IsInRole("Admin");

                // Claims shaped like "baserow_table_..._id" are the ones AddTableClaimsAsync
                // writes, so their presence means claims were already added for this user.
                var hasTableClaims = user.Claims.Any(c => c.Type.StartsWith("baserow_table_") && c.Type.EndsWith("_id"));

                if (!hasTableClaims)
                {
                    await LoadTables();
                }
                else
                {
                    // When claims already exist, tables are fetched only to fill the menu: no
                    // loading entry, no claim extension, and a failure goes to the console instead
                    // of a notification. Blazor re-renders after OnInitializedAsync completes, so
                    // the fetched list still appears.
                    var databaseId = Configuration.GetValue<int>("Baserow:DatabaseId");
                    if (databaseId > 0)
                    {
                        try
                        {
                            tables = await BaserowService.GetTablesAsync(databaseId);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Fehler beim Laden der Tabellen für Navigation: {ex.Message}");
                        }
                    }
                }
            }
        }

        private async Task LoadTables()
        {
            var databaseId = Configuration.GetValue<int>("Baserow:DatabaseId");
            // A missing key reads as 0, so nothing is fetched and the menu keeps only its static
            // entries.
            if (databaseId <= 0) return;

            isLoading = true;
            // Renders once before the await so the loading entry is visible while the service call
            // runs.
            StateHasChanged();

            try
            {
                tables = await BaserowService.GetTablesAsync(databaseId);
                // Runs after the assignment because AddTableClaimsAsync reads the tables field.
                await AddTableClaimsAsync();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Fehler beim Laden der Tabellen",
                    Detail = $"Datenbank-ID {databaseId}: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                // Runs on success and failure alike, so the loading entry never stays behind.
                isLoading = false;
                StateHasChanged();
            }
        }

        private void NavigateToTable(int tableId, string tableName)
        {
            // Read on every click; a missing key gives 0, which then goes into the route.
            var databaseId = Configuration.GetValue<int>("Baserow:DatabaseId");

            try
            {
                try
                {
                    // The info notification is shown only when the helper returns without
                    // throwing.
                    NavigationHelper.NavigateToTable(databaseId, tableId);
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Info,
                        Summary = "Navigation",
                        Detail = $"Navigiere zu Tabelle '{tableName}'",
                        Duration = 2000
                    });
                }
                catch
                {
                    // Example: database 5 and table 12 produce the relative route "table/5/12".
                    Navigation.NavigateTo($"table/{databaseId}/{tableId}");
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Warning,
                        Summary = "Fallback-Navigation",
                        Detail = $"Spezielle Seite für '{tableName}' nicht verfügbar - Fallback-Seite wird angezeigt",
                        Duration = 3000
                    });
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from the fallback branch itself, such as from NavigateTo or
                // the warning notification.
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Navigationsfehler",
                    Detail = $"Fehler beim Navigieren zu Tabelle '{tableName}': {ex.Message}",
                    Duration = 5000
                });
            }
        }

        private void NavigateToLoggingTest()
        {
            Navigation.NavigateTo("logging-test");
        }

        private string GetTableName(string tableName)
        {
            return TableName != null ? TableName.Invoke(tableName) : tableName;
        }

        private string GetTableIcon(string tableName)
        {
            return TableIcon != null ? TableIcon.Invoke(tableName) : "table";
        }

        private async Task AddTableClaimsAsync()
        {
            // With no tables there is nothing to add, and the provider is left untouched.
            if (tables == null || !tables.Any())
                return;

            try
            {
                var tableClaims = new List<Claim>();

                foreach (var table in tables)
                {
                    // Each table gives two claims keyed by its normalized name, one for the id and
                    // one for the unnormalized name; tables whose names normalize alike produce
                    // claims of the same type.
                    var normalizedName = BaserowAuthenticationStateProvider.NormalizeTableName(table.Name);
                    tableClaims.Add(new Claim($"baserow_table_{normalizedName}_id", table.Id.ToString()));
                    tableClaims.Add(new Claim($"baserow_table_{normalizedName}_name", table.Name));
                }

                // Claims reach the user only through BaserowAuthenticationStateProvider; with any
                // other provider the list is dropped, and the next initialization loads with the
                // placeholder again.
                var customProvider = AuthenticationStateProvider as BaserowAuthenticationStateProvider;
                if (customProvider != null)
                {
                    await customProvider.ExtendUserClaimsAsync(tableClaims);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and the menu keeps the tables it has already
                // loaded.
                Console.WriteLine($"Fehler beim Hinzufügen der Tabellen-Claims: {ex.Message}");
            }
        }

    }
}
