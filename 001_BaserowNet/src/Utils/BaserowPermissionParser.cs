using System.Text.Json;
using Baserow.Net.Models;
using Microsoft.Extensions.Logging;

namespace Baserow.Net.Utils;

/// <summary>
/// Reads the answer of GET /api/workspaces/{id}/permissions/. The "basic" permission manager
/// carries is_admin for the signed-in user.
/// </summary>
public static class BaserowPermissionParser
{
    private static ILogger? _logger;

    public static void SetLogger(ILogger logger) => _logger = logger;

    public static bool IsWorkspaceAdmin(List<BaserowPermission> permissions) =>
        IsWorkspaceAdmin(permissions, _logger);

    public static bool IsWorkspaceAdmin(List<BaserowPermission> permissions, ILogger? logger)
    {
        var basic = permissions.FirstOrDefault(p => p.Name == "basic");
        var isAdmin = basic?.Permissions is { ValueKind: JsonValueKind.Object } value
                      && value.TryGetProperty("is_admin", out var flag)
                      && flag.ValueKind == JsonValueKind.True;

        logger?.LogDebug("Workspace admin from {Count} permission entries: {IsAdmin}", permissions.Count, isAdmin);
        return isAdmin;
    }
}
