namespace Baserow.Net.Models;

/// <summary>
/// The paged envelope of list endpoints. Next is null on the last page.
/// </summary>
public class BaserowResponse<T>
{
    public int Count { get; set; }
    public string? Next { get; set; }
    public string? Previous { get; set; }
    public List<T> Results { get; set; } = new List<T>();
}
