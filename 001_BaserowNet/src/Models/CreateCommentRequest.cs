/*
 * Request body with snake_case JSON names. Comment defaults to a bare object, which serializes as
 * {}.
 */
using System.Text.Json.Serialization;

namespace Baserow.Net.Models;

public class CreateCommentRequest
{
    [JsonPropertyName("table_id")]
    public int TableId { get; set; }

    [JsonPropertyName("row_id")]
    public int RowId { get; set; }

    [JsonPropertyName("comment")]
    public object Comment { get; set; } = new object();
}
