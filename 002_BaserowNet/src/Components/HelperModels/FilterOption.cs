using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Baserow.Net.Components.HelperModels;

/// <summary>
/// Plain option model; IsSelected defaults to false, so new options start unselected.
/// </summary>
public class FilterOption
{
    /// <summary>
    /// Display text for the filter option
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Field name or value for filtering
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Indicates if this specific filter is currently selected
    /// </summary>
    public bool IsSelected { get; set; } = false;

}
