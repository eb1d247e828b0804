namespace Baserow.Net.Utils;

/// <summary>
/// One filter condition. Field is a field name or id, Type a filter code such as "equal", and
/// Value the operand, null for filters that take none.
/// </summary>
public class BaserowFilter
{
    public string Field { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public object? Value { get; set; }
}
