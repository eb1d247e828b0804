/*
 * Linked-row entry handled by LinkRowIdConverter: it is read from a bare id or an object and
 * written back as the id only.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Baserow.Net.Models.References.ReferenceConverter;

namespace Baserow.Net.Models.References;

[JsonConverter(typeof(LinkRowIdConverter))]
public class LinkRow
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public string Order { get; set; } = string.Empty;

    public override string ToString() => Value;
}
