/*
 * Holds optional settings for a row query, whose Filters list holds BaserowFilter items such as
 * BaserowFilterBuilder returns.
 */
using Baserow.Net.Utils;

namespace Basrow.Net.Utils;

public class BaserowQueryOptions
{
    public int? Page { get; set; }
    public int? Size { get; set; }
    public string? Search { get; set; }
    public string? OrderBy { get; set; }
    public bool? UserFieldNames { get; set; }
    public List<BaserowFilter>? Filters { get; set; }
    /// <summary>
    /// Unlike the other properties, this starts as AND rather than null.
    /// </summary>
    public string? FilterType { get; set; } = "AND";
    public string? Include { get; set; }
    public string? Exclude { get; set; }
    public int? ViewId { get; set; }
}
