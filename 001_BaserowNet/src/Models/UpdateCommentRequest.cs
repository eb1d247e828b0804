/*
 * Body with only the comment; the default serializes as an empty object.
 */
using System.Text.Json.Serialization;

namespace Baserow.Net.Models;

public class UpdateCommentRequest
{
    [JsonPropertyName("comment")]
    public object Comment { get; set; } = new object();
}
