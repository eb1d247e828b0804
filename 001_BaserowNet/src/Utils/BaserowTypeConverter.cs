using System.Collections;
using System.Globalization;
using System.Text.Json;
using Baserow.Net.Models.References;

namespace Baserow.Net.Utils;

/// <summary>
/// Converts between the JSON values of Baserow rows and the reference types, in both directions.
/// Reading accepts the object form that the API returns as well as bare ids.
/// </summary>
public static class BaserowTypeConverter
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Converts a property value into what the API takes for a field of the given type: ids for
    /// select options, link rows and collaborators, file names for files, ISO text for dates.
    /// </summary>
    public static object? ConvertToBaserowValue(object value, string fieldType)
    {
        switch (value)
        {
            case SelectOption option:
                return option.Id;
            case LinkRow link:
                return new[] { link.Id };
            case FileReference file:
                return new[] { new { name = file.Name, visible_name = file.VisibleName } };
            case CollaboratorReference collaborator:
                return new[] { new { id = collaborator.Id } };
            case DateTime date:
                return fieldType == "date" && date.TimeOfDay == TimeSpan.Zero
                    ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            case DateTimeOffset dateOffset:
                return dateOffset.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            case string or bool:
                return value;
            case IEnumerable items:
                var list = items.Cast<object?>().Where(i => i != null).ToList();
                return list.Select(i => i switch
                {
                    SelectOption o => (object)o.Id,
                    LinkRow l => l.Id,
                    FileReference f => new { name = f.Name, visible_name = f.VisibleName },
                    CollaboratorReference c => new { id = c.Id },
                    _ => i!
                }).ToList();
        }

        if (fieldType == "link_row" && value is int id)
        {
            return new[] { id };
        }

        return value;
    }

    public static SelectOption? ConvertToSelectOption(JsonElement element) =>
        element.ValueKind is JsonValueKind.Object or JsonValueKind.Number
            ? element.Deserialize<SelectOption>()
            : null;

    public static List<SelectOption> ConvertToSelectOptionList(JsonElement element) =>
        Items(element).Select(ConvertToSelectOption).OfType<SelectOption>().ToList();

    public static FileReference? ConvertToFileReference(JsonElement element) =>
        OneOf(element, e => e.ValueKind == JsonValueKind.Object ? e.Deserialize<FileReference>(ReadOptions) : null);

    public static List<FileReference> ConvertToFileReferenceList(JsonElement element) =>
        Items(element).Select(ConvertToFileReference).OfType<FileReference>().ToList();

    public static LinkRow? ConvertToLinkRow(JsonElement element) =>
        OneOf(element, e => e.ValueKind is JsonValueKind.Object or JsonValueKind.Number ? e.Deserialize<LinkRow>() : null);

    public static List<LinkRow> ConvertToLinkRowList(JsonElement element) =>
        Items(element).Select(ConvertToLinkRow).OfType<LinkRow>().ToList();

    public static CollaboratorReference? ConvertToCollaboratorReference(JsonElement element) =>
        OneOf(element, e => e.ValueKind == JsonValueKind.Object ? e.Deserialize<CollaboratorReference>(ReadOptions) : null);

    public static List<CollaboratorReference> ConvertToCollaboratorReferenceList(JsonElement element) =>
        Items(element).Select(ConvertToCollaboratorReference).OfType<CollaboratorReference>().ToList();

    /// <summary>
    /// Joins the "value" of each item (or the item itself when it is plain) with ", ".
    /// </summary>
    public static string ConvertToCommaSeparatedString(JsonElement element) =>
        string.Join(", ", ConvertToStringList(element));

    public static List<string> ConvertToStringList(JsonElement element) =>
        Items(element).Select(item => item.ValueKind switch
        {
            JsonValueKind.Object when item.TryGetProperty("value", out var v) =>
                v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.ToString(),
            JsonValueKind.String => item.GetString() ?? string.Empty,
            _ => item.ToString()
        }).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Reads one reference; these fields hold a list, so the single form takes its first item.
    /// </summary>
    private static T? OneOf<T>(JsonElement element, Func<JsonElement, T?> read) where T : class =>
        element.ValueKind == JsonValueKind.Array
            ? Items(element).Select(read).FirstOrDefault(item => item != null)
            : read(element);

    private static IEnumerable<JsonElement> Items(JsonElement element) =>
        element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
