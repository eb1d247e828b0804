/*
 * Converts a LookUp to and from a JSON object with an id and a value, keeping the value's JSON
 * kind in RawValue so it can be written back the same way. Read walks the object's tokens one at a
 * time and stores the value as a string, bool, int, long, decimal, double, null or JsonElement.
 * Write switches on that CLR type to pick the matching writer call. A round trip of
 * {"id":3,"value":12} gives back the int 12, not the string "12", so LookUp.AsDecimal and AsBool
 * stay on their typed paths.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Baserow.Net.Models.References.ReferenceConverter
{
    public class LookUpConverter : JsonConverter<LookUp>
    {
        public override LookUp Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Only an object is accepted. A bare number or string throws JsonException, unlike
            // LinkRowIdConverter, which accepts a bare id.
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("Expected start of object");
            }

            var result = new LookUp();
            // Each pass reads the next token at this object's top level, because nested values are
            // consumed whole by Skip or ParseValue. The matching EndObject therefore ends the
            // read.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    return result;
                }

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    var propertyName = reader.GetString();
                    // Moves from the property name to its value token, which each case below reads
                    // or skips.
                    reader.Read();

                    // Names match without regard to case, so "ID", "Id" and "id" all set Id.
                    // Values of other properties are skipped whole, nested objects and arrays
                    // included.
                    switch (propertyName?.ToLowerInvariant())
                    {
                        case "id":
                            // An id that isn't an integer token within int range throws, and so
                            // does a null id.
                            result.Id = reader.GetInt32();
                            break;
                        case "value":
                            // Store RawValue based on the actual JSON type
                            switch (reader.TokenType)
                            {
                                case JsonTokenType.String:
                                    result.RawValue = reader.GetString() ?? string.Empty;
                                    break;
                                case JsonTokenType.True:
                                    result.RawValue = true;
                                    break;
                                case JsonTokenType.False:
                                    result.RawValue = false;
                                    break;
                                // For example, 42 stays an int, 5000000000 becomes a long and 12.5
                                // becomes a decimal. Only numbers outside decimal range, such as
                                // 1e300, fall through to double.
                                case JsonTokenType.Number:
                                    // Try to preserve number type
                                    if (reader.TryGetInt32(out int intValue))
                                        result.RawValue = intValue;
                                    else if (reader.TryGetInt64(out long longValue))
                                        result.RawValue = longValue;
                                    else if (reader.TryGetDecimal(out decimal decimalValue))
                                        result.RawValue = decimalValue;
                                    else
                                        result.RawValue = reader.GetDouble();
                                    break;
                                case JsonTokenType.Null:
                                    // An explicit null leaves RawValue null, which Value reads as
                                    // empty and Write emits as null.
                                    result.RawValue = null;
                                    break;
                                // Object or array values, as from lookups of select or link
                                // fields, are kept as a JsonElement; ToString gives their JSON text.
                                default:
                                    // ParseValue copies the whole object or array and leaves the
                                    // reader on its last token, so the outer loop resumes at the
                                    // next property.
                                    result.RawValue = JsonElement.ParseValue(ref reader);
                                    break;
                            }
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            // Reached only when the tokens run out before this object's EndObject, as with
            // truncated input.
            throw new JsonException("Unexpected end of JSON");
        }

        public override void Write(Utf8JsonWriter writer, LookUp value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // The id is always written first; RawValue decides the form of the value.
            writer.WriteNumber("id", value.Id);

            // A null RawValue, whether from JSON null or never set, writes "value": null rather
            // than an empty string.
            if (value.RawValue == null)
            {
                writer.WriteNull("value");
            }
            else
            {
                // These cases mirror the types Read stores, so reading and then writing keeps
                // numbers as numbers. A float appears only if code sets one.
                switch (value.RawValue)
                {
                    case bool boolValue:
                        writer.WriteBoolean("value", boolValue);
                        break;
                    case int intValue:
                        writer.WriteNumber("value", intValue);
                        break;
                    case long longValue:
                        writer.WriteNumber("value", longValue);
                        break;
                    case decimal decimalValue:
                        writer.WriteNumber("value", decimalValue);
                        break;
                    case double doubleValue:
                        writer.WriteNumber("value", doubleValue);
                        break;
                    case float floatValue:
                        writer.WriteNumber("value", floatValue);
                        break;
                    // Object and array values are written verbatim from the stored element.
                    case JsonElement elementValue:
                        writer.WritePropertyName("value");
                        elementValue.WriteTo(writer);
                        break;
                    default:
                        // Anything else, including strings and values set through the Value
                        // setter, is written as its ToString text.
                        writer.WriteString("value", value.RawValue.ToString());
                        break;
                }
            }

            writer.WriteEndObject();
        }
    }
}
