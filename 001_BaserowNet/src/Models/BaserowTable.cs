namespace Baserow.Net.Models;

public class BaserowTable
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public int DatabaseId { get; set; }
}
