/// <summary>
/// Holds the documentation texts as settable strings and searches two of them: Search scans
/// FullReadme joined to FullHowto line by line and returns up to five markdown code blocks of
/// surrounding context, or a hint listing suggested terms when nothing matches.
/// </summary>
class Documentation
{
    public string FullReadme { get; set; } = "";
    public string FullHowto { get; set; } = "";
    public string QuickStart { get; set; } = "";
    public string RowsApi { get; set; } = "";
    public string TablesApi { get; set; } = "";
    public string FieldsApi { get; set; } = "";
    public string FilteringApi { get; set; } = "";
    public string BatchApi { get; set; } = "";
    public string FilesApi { get; set; } = "";
    public string CommentsApi { get; set; } = "";
    public string AdminApi { get; set; } = "";
    public string WorkspacesApi { get; set; } = "";
    public string Models { get; set; } = "";
    public string Config { get; set; } = "";

    public string Search(string query)
    {
        var fullText = FullReadme + "\n" + FullHowto;
        var lines = fullText.Split('\n');
        var matches = new List<string>();

        for (int i = 0; i < lines.Length; i++)
        {
            // Only the line is lowercased, so the caller must pass an already lowercased query; an
            // empty query matches every line, giving the first five lines.
            if (lines[i].ToLowerInvariant().Contains(query))
            {
                var start = Math.Max(0, i - 2);
                var end = Math.Min(lines.Length - 1, i + 5);
                var chunk = string.Join("\n", lines[start..(end + 1)]);
                // Numbers are 1-based over the combined text, so HOWTO lines continue after the
                // README's count.
                matches.Add($"**Line {i + 1}:**\n```\n{chunk}\n```\n");
                if (matches.Count >= 5) break;
            }
        }

        return matches.Count > 0
            ? $"## Found {matches.Count} match(es) for '{query}':\n\n{string.Join("\n---\n", matches)}"
            : $"No matches for '{query}'. Try: GetRowsAsync, CreateRowAsync, BaserowFilter, authentication, batch";
    }
}
