/*
 * Holds one looked-up value as an untyped RawValue beside an Id, with typed readers that convert
 * on demand. LookUpConverter fills RawValue with a string, bool, int, long, decimal, double, null
 * or JsonElement. The As methods fall back to parsing its text when the stored type doesn't match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Baserow.Net.Models.References.ReferenceConverter;

namespace Baserow.Net.Models.References;

[JsonConverter(typeof(LookUpConverter))]
public class LookUp
{
    [JsonIgnore]
    private object? _rawValue;
    public int Id { get; set; }

    [JsonIgnore]
    public object? RawValue
    {
        get => _rawValue;
        set => _rawValue = value;
    }

    /// <summary>
    /// String representation of the lookup value for the "value" property
    /// </summary>
    public string Value
    {
        get => _rawValue?.ToString() ?? string.Empty;
        // Assigning Value stores a string and replaces any typed raw value.
        set => _rawValue = value;
    }

    public bool AsBool()
    {
        if (_rawValue == null) return false;

        return _rawValue switch
        {
            bool boolValue => boolValue,
            _ when bool.TryParse(_rawValue.ToString(), out var result) => result,
            _ => false
        };
    }

    public decimal AsDecimal()
    {
        if (_rawValue == null) return decimal.Zero;

        // Text such as "12.5" is parsed with the current culture. Text that can't be parsed gives
        // zero.
        return _rawValue switch
        {
            decimal decimalValue => decimalValue,
            int intValue => intValue,
            long longValue => longValue,
            double doubleValue => (decimal)doubleValue,
            float floatValue => (decimal)floatValue,
            _ when decimal.TryParse(_rawValue.ToString(), out var result) => result,
            _ => decimal.Zero
        };
    }

    public int AsInt()
    {
        // Truncates toward zero, so 3.9 becomes 3. A decimal beyond int range throws
        // OverflowException.
        return (int)AsDecimal();
    }

    public string AsString()
    {
        return _rawValue?.ToString() ?? string.Empty;
    }
}
