/*
 * Pairs a chosen sort option with a direction string, both defaulting to empty non-null values.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Baserow.Net.Components.HelperModels;

public class SortResult
{
    public SortOption SortOption { get; set; } = new SortOption();
    public string Direction { get; set; } = string.Empty;
}
