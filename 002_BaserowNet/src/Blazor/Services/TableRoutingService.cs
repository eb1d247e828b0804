using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Baserow.Net.Blazor.Auth;
using Baserow.Net.Blazor.Logging;

namespace Baserow.Net.Blazor.Services;

/// <summary>
/// Service for table routing and mapping via JWT claims.
/// Extracts table names and IDs from JWT claims.
/// </summary>
public class TableRoutingService(
    AuthenticationStateProvider authenticationStateProvider,
    ILogger<TableRoutingService> logger,
    LoggingCoordinator loggingCoordinator)
    : ITableRoutingService
{
    /// <summary>
    /// Gets a table name by ID from JWT claims.
    /// </summary>
    /// <param name="tableId">The table ID to search for.</param>
    /// <returns>The table name or null if not found.</returns>
    public async Task<string?> GetTableNameAsync(int tableId)
    {
        var authState = await authenticationStateProvider.GetAuthenticationStateAsync();
        var claims = authState.User.Claims;
        
        // Find all table claims
        var tableClaims = claims.Where(c => c.Type.StartsWith("baserow_table_") && c.Type.EndsWith("_id"));
        
        // Search for the claim that matches the table ID
        foreach (var claim in tableClaims)
        {
            // Compared as strings, so a claim value like "007" does not match table ID 7.
            if (claim.Value == tableId.ToString())
            {
                // Extract table name from claim type (baserow_table_{tableName}_id)
                return claim.Type["baserow_table_".Length..^"_id".Length];
            }
        }
        
        return null;
    }

    /// <summary>
    /// Gets all table mappings from JWT claims.
    /// </summary>
    /// <returns>Dictionary with table names and their IDs.</returns>
    public async Task<Dictionary<string, int>> GetTableMappingsAsync()
    {
        var authState = await authenticationStateProvider.GetAuthenticationStateAsync();
        var claims = authState.User.Claims;
        
        // Find all table claims
        var tableClaims = claims.Where(c => c.Type.StartsWith("baserow_table_") && c.Type.EndsWith("_id"));
        
        var mappings = new Dictionary<string, int>();
        
        foreach (var claim in tableClaims)
        {
            var tableName = claim.Type["baserow_table_".Length..^"_id".Length];
            // Claims whose value is not an integer are skipped; with a repeated name the last one
            // wins.
            if (int.TryParse(claim.Value, out var tableId))
            {
                mappings[tableName] = tableId;
            }
        }
        
        return mappings;
    }

    /// <summary>
    /// Gets a specific table ID by table name with error handling.
    /// </summary>
    /// <param name="tableName">The table name to search for.</param>
    /// <returns>The table ID.</returns>
    /// <exception cref="InvalidOperationException">Thrown when table is not found.</exception>
    public async Task<int> GetTableIdByNameAsync(string tableName)
    {
        var authState = await authenticationStateProvider.GetAuthenticationStateAsync();
        var currentUser = authState.User;
        var username = currentUser.Identity?.Name ?? "Unknown";
        
        // The name is normalized as the writers of the claims do.
        var normalizedTableName = BaserowAuthenticationStateProvider.NormalizeTableName(tableName);
        var claimType = $"baserow_table_{normalizedTableName}_id";
        var tableClaim = currentUser.Claims.FirstOrDefault(c => c.Type == claimType);

        // A missing claim and a non-numeric value are both reported as not found.
        if (tableClaim == null || !int.TryParse(tableClaim.Value, out var tableId))
        {
            // The error lists every table claim type the user has.
            var availableTables = currentUser.Claims
                .Where(c => c.Type.StartsWith("baserow_table_") && c.Type.EndsWith("_id"))
                .Select(c => c.Type)
                .ToList();
            var errorMessage = $"Tabelle '{tableName}' nicht in Claims gefunden. " +
                             $"Erwarteter Claim: {claimType}. " +
                             $"Verfügbare Tabellen-Claims: {string.Join(", ", availableTables)}";
            
            // Logged through the coordinator before throwing, so callers do not need to log the
            // failure.
            await loggingCoordinator.LogAsync(
                LogLevel.Error,
                "TableRoutingService",
                errorMessage,
                null,
                username);
            
            throw new InvalidOperationException(errorMessage);
        }

        logger.LogDebug("Tabelle '{TableName}' erfolgreich geladen: ID = {TableId}", tableName, tableId);
        return tableId;
    }

    /// <summary>
    /// Gets a table ID by name, but allows the method to continue if not found.
    /// </summary>
    /// <param name="tableName">The table name to search for.</param>
    /// <returns>A tuple with the table ID and success flag.</returns>
    public async Task<(int tableId, bool success)> TryGetTableIdByNameAsync(string tableName)
    {
        try
        {
            // Only InvalidOperationException is caught; other failures, including from the auth
            // provider, propagate.
            var tableId = await GetTableIdByNameAsync(tableName);
            return (tableId, true);
        }
        catch (InvalidOperationException ex)
        {
            // The failure is logged twice, as an error inside GetTableIdByNameAsync and as a
            // warning here.
            var authState = await authenticationStateProvider.GetAuthenticationStateAsync();
            var username = authState.User.Identity?.Name ?? "Unknown";
            
            await loggingCoordinator.LogAsync(
                LogLevel.Warning,
                "TableRoutingService",
                $"Tabelle '{tableName}' konnte nicht geladen werden: {ex.Message}",
                ex,
                username);
            
            // ID 0 with success false means not found; callers must check the flag.
            return (0, false);
        }
    }
}
