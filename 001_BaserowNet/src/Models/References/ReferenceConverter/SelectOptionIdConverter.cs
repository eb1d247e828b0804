using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Baserow.Net.Models.References.ReferenceConverter;

/// <summary>
/// Custom JSON converter to ensure SelectOption deserializes correctly from just the ID
/// </summary>
public class SelectOptionIdConverter : JsonConverter<SelectOption>
{
    // Deserializes the SelectOption from an ID number or an object containing Id, Value, and Color properties.
    public override SelectOption? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt32 throws for fractional or out-of-range numbers such as 1.5.
            var selectOptionId = reader.GetInt32();
            // An ID-only option leaves Value and Color at their default values.
            return new SelectOption { Id = selectOptionId };
        }
        
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            // ParseValue reads the whole object, so the reader ends on its closing brace as a
            // converter requires.
            using var jsonDoc = JsonDocument.ParseValue(ref reader);
            var root = jsonDoc.RootElement;
            
            var result = new SelectOption();
            
            // Extract Id from either a lower- or upper-case property name
            if (root.TryGetProperty("id", out var idElement))
                result.Id = idElement.GetInt32();
            else if (root.TryGetProperty("Id", out var idUpperElement))
                result.Id = idUpperElement.GetInt32();
            
            // Extract Value from either a lower- or upper-case property name
            if (root.TryGetProperty("value", out var valueElement))
                result.Value = valueElement.GetString() ?? string.Empty;
            else if (root.TryGetProperty("Value", out var valueUpperElement))
                result.Value = valueUpperElement.GetString() ?? string.Empty;
            
            // Extract Color from either a lower- or upper-case property name
            if (root.TryGetProperty("color", out var colorElement))
                result.Color = colorElement.GetString() ?? string.Empty;
            else if (root.TryGetProperty("Color", out var colorUpperElement))
                result.Color = colorUpperElement.GetString() ?? string.Empty;
            
            // An object without any of these keys still produces an option with default fields.
            return result;
        }
        
        // If it's neither a number nor an object, return null
        return null;
    }
    
    // Serializes the SelectOption to its ID value as a JSON number.

    public override void Write(Utf8JsonWriter writer, SelectOption value, JsonSerializerOptions options)
    {
        // Only the ID is sent back, so any Value or Color changes are not written.
        if (value != null)
        {
            // Simply write the ID value directly as a number
            writer.WriteNumberValue(value.Id);
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
