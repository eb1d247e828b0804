namespace Baserow.Net.Models;

public class BaserowCommentResponse
{
    public int Count { get; set; }
    public string? Next { get; set; }
    public string? Previous { get; set; }
    public List<BaserowComment> Results { get; set; } = new List<BaserowComment>();
}
