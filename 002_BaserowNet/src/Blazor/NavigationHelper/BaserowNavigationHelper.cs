/*
 * Builds app-relative URLs for Baserow tables and navigates to them, preferring a named route from
 * the Baserow:Routes configuration over the generic table/{databaseId}/{tableId} path. Route names
 * map to database and table id pairs in one dictionary. The constructor fills it once, and the
 * register and unregister methods change it at runtime.
 */
using Baserow.Net.Blazor.NavigationHelper.Interface;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace Baserow.Net.Blazor.NavigationHelper;

public class BaserowNavigationHelper : IBaserowNavigationHelper
{
    private readonly NavigationManager _navigationManager;
    private readonly IConfiguration _configuration;
    private readonly Dictionary<string, (int databaseId, int tableId)> _routeMappings;

    public BaserowNavigationHelper(NavigationManager navigationManager, IConfiguration configuration)
    {
        _navigationManager = navigationManager;
        _configuration = configuration;
        _routeMappings = new Dictionary<string, (int, int)>();
        LoadRoutesFromConfiguration();
    }

    private void LoadRoutesFromConfiguration()
    {
        var routesSection = _configuration.GetSection("Baserow:Routes");
        if (routesSection.Exists())
        {
            foreach (var route in routesSection.GetChildren())
            {
                var key = route.Key; // The route name (e.g., "manufacturer", "product", etc.)
                var value = route.Value; // The "databaseId:tableId" format (e.g., "225:5692")
                
                if (!string.IsNullOrEmpty(value) && value.Contains(':'))
                {
                    var parts = value.Split(':');
                    // A value such as "225:5692" becomes (225, 5692); entries without exactly one
                    // colon, or with non-numeric parts, are skipped without error.
                    if (parts.Length == 2 && int.TryParse(parts[0], out int dbId) && int.TryParse(parts[1], out int tableId))
                    {
                        _routeMappings[key] = (dbId, tableId);
                    }
                }
            }
        }
    }

    public void NavigateToHome()
    {
        _navigationManager.NavigateTo("");
    }

    public void NavigateToTable(int databaseId, int tableId)
    {
        var tableUrl = GetTableUrl(databaseId, tableId);
        _navigationManager.NavigateTo(tableUrl);
    }

    public void NavigateToRoute(string route)
    {
        var routeUrl = GetRouteUrl(route);
        _navigationManager.NavigateTo(routeUrl);
    }

    public string GetTableUrl(int databaseId, int tableId)
    {
        // Check if there's a pre-defined route for this database/table combination
        var mapping = _routeMappings.FirstOrDefault(x => 
            x.Value.databaseId == databaseId && x.Value.tableId == tableId);
        
        // A found entry always has a non-null key, so comparing with the default pair separates
        // "not found" from a match. For example, (225, 5692) mapped as "product" returns
        // "product", while an unmapped (1, 2) returns "table/1/2".
        if (!mapping.Equals(default(KeyValuePair<string, (int, int)>)))
        {
            return mapping.Key;
        }
        
        // Default format: table/{databaseId}/{tableId}
        return $"table/{databaseId}/{tableId}";
    }

    public string GetRouteUrl(string route)
    {
        // Leading slashes are removed, so "/admin/logs" becomes "admin/logs", which
        // NavigationManager resolves relative to the app base URI.
        return route.TrimStart('/');
    }

    /// <summary>
    /// Registers a custom route mapping
    /// </summary>
    /// <param name="databaseId">The database ID</param>
    /// <param name="tableId">The table ID</param>
    /// <param name="route">The custom route</param>
    public void RegisterTableRoute(int databaseId, int tableId, string route)
    {
        // Overwrites any existing route of the same name; a pair can end up under several names,
        // and lookups then return whichever one matches first.
        var cleanRoute = route.TrimStart('/');
        _routeMappings[cleanRoute] = (databaseId, tableId);
    }

    /// <summary>
    /// Removes a route mapping
    /// </summary>
    /// <param name="databaseId">The database ID</param>
    /// <param name="tableId">The table ID</param>
    public void UnregisterTableRoute(int databaseId, int tableId)
    {
        // Removes only the first route found for the pair, so any other names mapped to it remain.
        var mapping = _routeMappings.FirstOrDefault(x => 
            x.Value.databaseId == databaseId && x.Value.tableId == tableId);
        
        if (!mapping.Equals(default(KeyValuePair<string, (int, int)>)))
        {
            _routeMappings.Remove(mapping.Key);
        }
    }
}
