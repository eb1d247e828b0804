/*
 * Reads a LinkRow from JSON that is either a bare number or an object, and writes it back as the
 * bare id only. Object input is parsed whole into a JsonDocument so its keys can be probed in any
 * order. Value and Order are dropped on write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Baserow.Net.Models.References.ReferenceConverter
{
    public class LinkRowIdConverter : JsonConverter<LinkRow>
    {
        public override LinkRow? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A bare number such as 7 gives a LinkRow with Id 7 and empty Value and Order.
            if (reader.TokenType == JsonTokenType.Number)
            {
                return new LinkRow { Id = reader.GetInt32() };
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                using JsonDocument doc = JsonDocument.ParseValue(ref reader);
                var root = doc.RootElement;
                var result = new LinkRow();

                // Lowercase keys take precedence over capitalized ones, and a missing key keeps
                // the default of zero or empty. A non-string value or order makes GetString throw
                // InvalidOperationException.
                if (root.TryGetProperty("id", out JsonElement idElement))
                    result.Id = idElement.GetInt32();
                else if (root.TryGetProperty("Id", out JsonElement idElement2))
                    result.Id = idElement2.GetInt32();

                if (root.TryGetProperty("value", out JsonElement valueElement))
                    result.Value = valueElement.GetString() ?? string.Empty;
                else if (root.TryGetProperty("Value", out JsonElement valueElement2))
                    result.Value = valueElement2.GetString() ?? string.Empty;

                if (root.TryGetProperty("order", out JsonElement orderElement))
                    result.Order = orderElement.GetString() ?? string.Empty;
                else if (root.TryGetProperty("Order", out JsonElement orderElement2))
                    result.Order = orderElement2.GetString() ?? string.Empty;

                return result;
            }

            // Strings, booleans and null give null.
            return null;
        }

        public override void Write(Utf8JsonWriter writer, LinkRow value, JsonSerializerOptions options)
        {
            // A null instance is written as JSON null.
            if (value != null)
            {
                writer.WriteNumberValue(value.Id);
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
