namespace Baserow.Net.Models;

/// <summary>
/// The answer of the upload endpoint. Name is the stored name that a file field references.
/// </summary>
public class BaserowUploadedFile
{
    public int? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long Size { get; set; }
    public string MimeType { get; set; } = string.Empty;
    public bool IsImage { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
}
