/*
 * Pairs row data with files to upload. Each file names its target field and file name and carries
 * a stream that may be null.
 */
using System.IO;

namespace Baserow.Net.Models;

public class RowFileUpload
{
    public string FileName { get; set; } = string.Empty;
    public Stream? FileStream { get; set; }
    public string FieldName { get; set; } = string.Empty;
}

public class RowWithFiles<T> where T : class
{
    public T? RowData { get; set; }
    public List<RowFileUpload> Files { get; set; } = new();
}
