/*
 * Select option with id, text and color. Serialization goes through SelectOptionIdConverter, and
 * ToString gives the option's text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Baserow.Net.Models.References.ReferenceConverter;

namespace Baserow.Net.Models.References;

[JsonConverter(typeof(SelectOptionIdConverter))]
public class SelectOption
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public override string ToString() => Value;
}
