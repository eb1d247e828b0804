using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Baserow.Net.Components.HelperModels;

/// <summary>
/// Text and Value default to empty strings, never null.
/// </summary>
public class SortOption
{
    /// <summary>
    /// Display text for the sort option
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Field name or value for sorting
    /// </summary>
    public string Value { get; set; } = string.Empty;
}
