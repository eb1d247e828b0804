using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;
using System.Collections.Generic;
using Baserow.Net.Models.Attributes;

namespace Baserow.Net.Models.References.ReferenceConverter;

/// <summary>
/// Custom JSON converter to handle properties marked with ReadOnly attribute
/// </summary>
/// <typeparam name="T"></typeparam>
public class ReadOnlyJsonConverter<T> : JsonConverter<T> where T : class, new()
{
    // Cache keyed by JSON property name
    private static readonly Dictionary<string, PropertyInfo> _propertyCache;
    // Track which JSON properties are marked as ReadOnly
    private static readonly HashSet<string> _readOnlyProperties;
    // Track DateTime format specifications
    private static readonly Dictionary<string, string> _dateTimeFormats;
    
    // Static constructor to initialize the caches
    static ReadOnlyJsonConverter()
    {
        // Initialize caches
        _propertyCache = new Dictionary<string, PropertyInfo>();
        // Property names are matched exactly on read, so JSON keys must use the same casing as the
        // JsonPropertyName attribute or the CLR property name.
        _readOnlyProperties = new HashSet<string>();
        _dateTimeFormats = new Dictionary<string, string>();
        
        foreach (var property in typeof(T).GetProperties())
        {
            // Get JSON property name
            var jsonName = GetJsonPropertyName(property);
            
            // If two properties resolve to the same JSON name, the later one in reflection order
            // replaces the earlier one in every cache.
            _propertyCache[jsonName] = property;
            
            if (property.GetCustomAttribute<ReadOnlyPropertyAttribute>() != null)
            {
                // Read-only properties are still read from JSON. They are only left out when
                // writing.
                _readOnlyProperties.Add(jsonName);
            }
            
            // Track DateTime format attributes
            var dateTimeFormatAttr = property.GetCustomAttribute<DateTimeFormatAttribute>();
            if (dateTimeFormatAttr != null)
            {
                // The format applies only on write. Reading a DateTime ignores it and uses the
                // reader's own date parsing.
                _dateTimeFormats[jsonName] = dateTimeFormatAttr.Format;
            }
        }
    }

    /// <summary>
    /// Gets the JSON property name for a given property
    /// </summary>
    /// <param name="property"> The property to have its JSON Property analysed </param>
    private static string GetJsonPropertyName(PropertyInfo property)
    {
        var jsonPropertyNameAttr = property.GetCustomAttribute<JsonPropertyNameAttribute>();
        return jsonPropertyNameAttr?.Name ?? property.Name;
    }

    /// <summary>
    /// Custom deserialization method to handle type conversions reliably
    /// </summary>
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A null or non-object token throws here instead of returning null.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException();
        }

        var result = new T();
        
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return result;
            }
            
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new JsonException();
            }
            
            // A null property name becomes an empty key, which only matches a property whose JSON
            // name is empty.
            var propertyName = reader.GetString() ?? "";
            // This moves the reader to the property's value token so that the deserializer and
            // Skip both start there.
            reader.Read();
            
            if (_propertyCache.TryGetValue(propertyName, out var prop))
            {
                try
                {
                    // If conversion throws partway through a nested value, Skip in the catch runs
                    // from where the reader stopped. That may not be the start of the value.
                    var value = DeserializeProperty(ref reader, prop, options);
                    // Properties without a setter are still parsed, so the reader moves past their
                    // value, but the value is thrown away.
                    if (prop.CanWrite)
                    {
                        prop.SetValue(result, value);
                    }
                }
                catch
                {
                    // Skip properties that fail to convert
                    reader.Skip();
                }
            }
            else
            {
                // Keys with no matching property are skipped whole, including nested objects and
                // arrays.
                reader.Skip();
            }
        }
        
        // The reader ran out of input before the closing brace, which happens with truncated JSON.
        throw new JsonException("Unexpected end of JSON input");
    }

    /// <summary>
    /// Deserializes a single property with proper error handling and type conversion
    /// </summary>
    private object? DeserializeProperty(ref Utf8JsonReader reader, PropertyInfo property, JsonSerializerOptions options)
    {
        var propertyType = property.PropertyType;

        // For a Nullable<T> property, a JSON null yields null. Other types fall through to the
        // type-specific branches below.
        Type? underlyingType = Nullable.GetUnderlyingType(propertyType);
        if (underlyingType != null)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }
            // After unwrapping, an int? property is handled by the "Int32" branch.
            propertyType = underlyingType;
        }

        // Matching on Type.Name means a user type named like "Decimal" in another namespace is
        // also routed to these branches.
        return propertyType.Name switch
        {
            "Int32" => (reader.TokenType == JsonTokenType.String && int.TryParse(reader.GetString(), out var int32Value)) 
                ? int32Value : reader.GetInt32(),
            "Decimal" => HandleDecimalDeserialization(ref reader),
            "DateTime" => (reader.TokenType == JsonTokenType.Null) 
                ? null 
                : (DateTime?)reader.GetDateTime(),
            "String" => reader.GetString() ?? string.Empty,
            _ => JsonSerializer.Deserialize(ref reader, propertyType, options)
        };
    }

    /// <summary>
    /// Handles decimal deserialization with comprehensive error handling and type conversion
    /// </summary>
    private decimal HandleDecimalDeserialization(ref Utf8JsonReader reader)
    {
        // Case 1: String value that needs parsing
        if (reader.TokenType == JsonTokenType.String && 
            decimal.TryParse(reader.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            // NumberStyles.Any with the invariant culture accepts "1,234.50" as 1234.50 and "$5"
            // as 5. Any culture-specific separators fail and fall to GetDecimal.
            return result;
        }
        
        // Case 2: Numeric value directly from JSON
        return reader.GetDecimal();
    }

    /// <summary>
    /// Writes object to JSON, skipping read-only properties and handling DateTime formatting
    /// </summary>
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Write has no null check, so a null root value throws when the first property's getter is
        // called.
        writer.WriteStartObject();
        
        // Iterate through cached properties and skip read-only ones
        foreach (var kvp in _propertyCache)
        {
            var propertyName = kvp.Key;
            var property = kvp.Value;
            
            // Skip read-only properties
            if (_readOnlyProperties.Contains(propertyName))
                continue;
                
            if (!property.CanRead)
                continue;
            
            // Properties are written in the cache's enumeration order, not in a guaranteed
            // declaration order.
            var propertyValue = property.GetValue(value);
            
            WriteProperty(writer, propertyName, propertyValue, property.PropertyType, options);
        }
        
        writer.WriteEndObject();
    }

    /// <summary>
    /// Serializes a single property with type-safe handling and DateTime formatting
    /// </summary>
    private void WriteProperty(Utf8JsonWriter writer, string propertyName, object? value, 
        Type propertyType, JsonSerializerOptions options)
    {
        if (value == null)
        {
            // Null properties are written as an explicit JSON null and are not left out.
            writer.WriteNull(propertyName);
            return;
        }
        
        var underlyingType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        
        switch (underlyingType.Name)
        {
            case "String":
                writer.WriteString(propertyName, (string)value);
                break;
                
            case "Int32":
                writer.WriteNumber(propertyName, (int)value);
                break;
            
            case "Decimal":
                writer.WriteNumber(propertyName, (decimal)value);
                break;
            
            case "DateTime":
                // Handle DateTime with custom format if specified
                if (_dateTimeFormats.TryGetValue(propertyName, out var format))
                {
                    // The invariant culture keeps separators such as '/' and ':' the same on
                    // every machine.
                    writer.WriteString(propertyName, ((DateTime)value).ToString(format, CultureInfo.InvariantCulture));
                }
                else
                {
                    // Fall back to standard ISO format
                    writer.WriteString(propertyName, ((DateTime)value).ToString("O"));
                }
                break;
                
            default:
                writer.WritePropertyName(propertyName);
                // Passing options lets registered converters handle nested types such as
                // SelectOption. If ReadOnlyJsonConverter is registered for this same type, it is
                // called again for nested instances.
                JsonSerializer.Serialize(writer, value, underlyingType, options);
                break;
        }
    }
}
