/*
 * JSON converter for decimal that reads either a quoted string or a bare number, and always writes
 * a bare number.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Baserow.Net.Models.Log.Converter
{
    public class StringToDecimalConverter : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Handle string values (preferred for logs)
            if (reader.TokenType == JsonTokenType.String)
            {
                string? value = reader.GetString();
                // NumberStyles.Any with the invariant culture parses "1.00000000000000000000" from
                // the sample to 1 on any machine culture.
                if (decimal.TryParse(
                        value,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out decimal result))
                {
                    return result;
                }
                // A string that is null or cannot be parsed yields 0 instead of throwing.
                return 0m;
            }

            // Handle numeric values as fallback
            if (reader.TokenType == JsonTokenType.Number)
            {
                return reader.GetDecimal();
            }

            // Any other token type, such as a boolean, also yields 0.
            return 0m;
        }

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
        {
            // A value that was read from a string goes back out unquoted.
            writer.WriteNumberValue(value);
        }
    }
}
