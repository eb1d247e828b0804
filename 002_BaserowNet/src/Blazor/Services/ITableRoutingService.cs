namespace Baserow.Net.Blazor.Services;

/// <summary>
/// Table routing and mapping via JWT claims (baserow_table_{tableName}_id).
/// </summary>
public interface ITableRoutingService
{
    /// <summary>
    /// Gets a table name by ID from JWT claims, or null if not found.
    /// </summary>
    Task<string?> GetTableNameAsync(int tableId);

    /// <summary>
    /// Gets all table mappings (name to ID) from JWT claims.
    /// </summary>
    Task<Dictionary<string, int>> GetTableMappingsAsync();

    /// <summary>
    /// Gets a table ID by name; throws <see cref="InvalidOperationException"/> when the table is not found.
    /// </summary>
    Task<int> GetTableIdByNameAsync(string tableName);

    /// <summary>
    /// Gets a table ID by name; success is false (and the ID 0) when the table is not found.
    /// </summary>
    Task<(int tableId, bool success)> TryGetTableIdByNameAsync(string tableName);
}
