/*
 * Describes a table field by id, name, type and flags. Type config and select options stay as
 * unparsed, nullable JSON elements.
 */
using System.Text.Json;

namespace Baserow.Net.Models;

public class BaserowField
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int TableId { get; set; }
    public bool Primary { get; set; }
    public bool ReadOnly { get; set; }

    public JsonElement? TypeConfig { get; set; }

    public JsonElement? SelectOptions { get; set; }
}
