/*
 * Describes an uploaded file by URL, names, size, MIME type and image metadata. ToString gives
 * VisibleName.
 */
using System;

namespace Baserow.Net.Models.References;


public class FileReference
{
    public string Url { get; set; } = string.Empty;
    public string VisibleName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
    public string MimeType { get; set; } = string.Empty;
    public bool IsImage { get; set; }
    /// <summary>
    /// Width, height and upload time are nullable, so a missing value stays null instead of zero.
    /// </summary>
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public DateTime? UploadedAt { get; set; }
    public object? Thumbnails { get; set; }

    public override string ToString() => VisibleName;
}
