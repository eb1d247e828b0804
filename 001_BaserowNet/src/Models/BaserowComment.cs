/*
 * Maps a row comment from snake_case JSON: table and row ids, author, timestamps and trashed flag.
 * The comment body is typed as object, so System.Text.Json reads it as a JsonElement.
 */
using System.Text.Json.Serialization;

namespace Baserow.Net.Models;

public class BaserowComment
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("table_id")]
    public int TableId { get; set; }

    [JsonPropertyName("row_id")]
    public int RowId { get; set; }

    [JsonPropertyName("user")]
    public BaserowUser? User { get; set; }

    [JsonPropertyName("comment")]
    public object? Comment { get; set; }

    [JsonPropertyName("created_on")]
    public DateTime CreatedOn { get; set; }

    [JsonPropertyName("updated_on")]
    public DateTime UpdatedOn { get; set; }

    [JsonPropertyName("trashed")]
    public bool Trashed { get; set; }
}
