using System.Text.Json;

namespace Baserow.Net.Models;

/// <summary>
/// One entry of the workspace permissions answer: the permission manager's name and its
/// permissions object, e.g. {"name": "basic", "permissions": {"is_admin": true}}.
/// </summary>
public class BaserowPermission
{
    public string Name { get; set; } = string.Empty;
    public JsonElement? Permissions { get; set; }
}
