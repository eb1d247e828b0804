using System.Text.Json;

namespace Baserow.Net.Models;

/// <summary>
/// Represents a row from a Baserow table with dynamic field access.
/// </summary>
public class BaserowRow : Dictionary<string, object?>
{
    /// <summary>
    /// Gets the row ID.
    /// </summary>
    public int Id
    {
        // A missing key gives 0. A JsonElement from deserialization is read as a number; boxed
        // numbers and numeric strings go through Convert.ToInt32.
        get => ContainsKey("id") ? (this["id"] is JsonElement el ? el.GetInt32() : Convert.ToInt32(this["id"])) : 0;
        set => this["id"] = value;
    }

    /// <summary>
    /// Gets the created date of the row.
    /// </summary>
    public DateTime CreatedOn
    {
        // A missing key gives DateTime.MinValue instead of throwing.
        get => ContainsKey("created_on") ? ToDateTime(this["created_on"]) : DateTime.MinValue;
        set => this["created_on"] = value;
    }

    /// <summary>
    /// Gets the last updated date of the row.
    /// </summary>
    public DateTime UpdatedOn
    {
        get => ContainsKey("updated_on") ? ToDateTime(this["updated_on"]) : DateTime.MinValue;
        set => this["updated_on"] = value;
    }

    private static DateTime ToDateTime(object? value) =>
        value is JsonElement el ? el.GetDateTime() : Convert.ToDateTime(value);

    /// <summary>
    /// Gets a field value by name with type conversion.
    /// </summary>
    /// <typeparam name="T">The expected type of the field value.</typeparam>
    /// <param name="fieldName">The name of the field.</param>
    /// <returns>The field value converted to type T, or default(T) if not found.</returns>
    public T? GetValue<T>(string fieldName)
    {
        // A missing key and a stored null both return default(T).
        if (ContainsKey(fieldName) && this[fieldName] != null)
        {
            if (this[fieldName] is JsonElement el)
            {
                // Parsed JSON values are deserialized again from their raw text, so T can be any
                // type the serializer maps.
                return JsonSerializer.Deserialize<T>(el.GetRawText());
            }

            // A direct unboxing cast, so the boxed type must match T exactly: a boxed int read as
            // long throws InvalidCastException.
            return (T)this[fieldName]!;
        }
        return default(T);
    }

    /// <summary>
    /// Sets a field value by name.
    /// </summary>
    /// <typeparam name="T">The type of the field value.</typeparam>
    /// <param name="fieldName">The name of the field.</param>
    /// <param name="value">The value to set.</param>
    public void SetValue<T>(string fieldName, T value)
    {
        this[fieldName] = value;
    }
}
