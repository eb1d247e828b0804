namespace Baserow.Net.Blazor.NavigationHelper.Interface;

/// <summary>
/// Navigates to the home page, to tables (by a registered route or "table/{databaseId}/{tableId}")
/// and to named routes.
/// </summary>
public interface IBaserowNavigationHelper
{
    void NavigateToHome();
    void NavigateToTable(int databaseId, int tableId);
    void NavigateToRoute(string route);
    string GetTableUrl(int databaseId, int tableId);
    string GetRouteUrl(string route);

    /// <summary>
    /// Registers a custom route mapping
    /// </summary>
    void RegisterTableRoute(int databaseId, int tableId, string route);

    /// <summary>
    /// Removes a route mapping
    /// </summary>
    void UnregisterTableRoute(int databaseId, int tableId);
}
