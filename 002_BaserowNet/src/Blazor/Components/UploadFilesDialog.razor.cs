/*
 * Lets a user pick files in a Radzen upload control and stores each one in a single Baserow row's
 * file field. It also formats existing file entries for display, opening and download. OnChange
 * keeps the current selection in selectedFiles, and OnUpload walks it. A file with a browser
 * source is streamed straight into UploadToBaserow. A file with only a blob: URL is handed to a
 * JavaScript function together with a reference to this component, and that function reports back
 * through ReceiveFileFromJs or ReceiveFileFromJsError. Each outcome is logged to the console and
 * shown as a notification.
 */
using Radzen;
using Radzen.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Baserow.Net.Models.References;
using Baserow.Net.Abstractions;
using System.Security.Claims;
using FileInfo = Radzen.FileInfo;

namespace Baserow.Net.Blazor.Components
{
    public partial class UploadFilesDialog
    {
        [Inject] private NotificationService NotificationService { get; set; } = null!;
        [Inject] private IBaserowFieldMapper BaserowFieldMapper { get; set; } = null!;
        [Inject] private IBaserowService BaserowService { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Parameter] public List<FileReference>? Files { get; set; }
        /// <summary>
        /// FieldId, TableId and RowId together address the one cell that UploadToBaserow writes
        /// every uploaded file into.
        /// </summary>
        [Parameter] public string FieldId { get; set; } = string.Empty;
        [Parameter] public int TableId { get; set; }
        [Parameter] public int RowId { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }

        /// <summary>
        /// OnUpload calls ClearFiles on this control after its loop, so the reference must be bound
        /// before an upload runs.
        /// </summary>
        private RadzenUpload upload = null!;

        /// <summary>
        /// Starts empty, so an upload with nothing selected skips the loop and only clears the
        /// control.
        /// </summary>
        private IList<FileInfo> selectedFiles = new List<FileInfo>();

        private void OnChange(UploadChangeEventArgs args)
        {
            // Each change replaces the whole selection with a new list rather than adding to it.
            selectedFiles = args.Files.ToList();
            Console.WriteLine("[Upload] Dateien ausgewählt: " + string.Join(", ", selectedFiles.Select(f => f.Name)));
        }

        private async void OnUpload()
        {

            foreach (FileInfo file in selectedFiles)
            {
                try
                {
                    if (file.Source != null)
                    {
                        // The read is capped at 20 * 1024 * 1024 = 20,971,520 bytes. A larger file
                        // throws here and ends up in the catch below as an error notification.
                        using var stream = file.Source.OpenReadStream(20 * 1024 * 1024);
                        await UploadToBaserow(stream, file.Name);
                        // Skips the blob and warning branches for this file.
                        continue;
                    }

                    // With no browser source, only a URL starting with "blob:" is read, and the
                    // JavaScript side does the reading.
                    if (!string.IsNullOrEmpty(((PreviewFileInfo)file).Url) && ((PreviewFileInfo)file).Url.StartsWith("blob:"))
                    {
                        Console.WriteLine("[Upload] Hole Datei aus Blob-URL: " + ((PreviewFileInfo)file).Url);
                        // The object reference lets the script call the JSInvokable methods below
                        // on this same component instance.
                        await JSRuntime.InvokeVoidAsync("uploadFromBlobUrl", ((PreviewFileInfo)file).Url, file.Name, DotNetObjectReference.Create(this));
                        continue;
                    }

                    // A file with neither a source nor a blob URL is only reported and never
                    // uploaded.
                    Console.WriteLine($"[Upload] Warnung: Datei {file.Name} hat keine Quelle.");
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Warning,
                        Summary = "Unvollständige Datei",
                        Detail = $"'{file.Name}' konnte nicht hochgeladen werden.",
                        Duration = 5000
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Upload] Fehler bei '{file.Name}': {ex}");
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Fehler beim Upload",
                        Detail = $"'{file.Name}': {ex.Message}",
                        Duration = 5000
                    });
                }
            }

            // Runs once after all files were tried, including the ones that failed.
            await upload.ClearFiles();
        }

        /// <summary>
        /// Shared by the stream path and the JavaScript callback. The success notice follows only a
        /// completed service call, and any exception goes to the caller's catch.
        /// </summary>
        private async Task UploadToBaserow(Stream stream, string filename)
        {
            await BaserowService.UploadFileToRowAsync(TableId, RowId, FieldId, stream, filename);
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Upload erfolgreich",
                Detail = $"'{filename}' wurde hochgeladen.",
                Duration = 4000
            });
            Console.WriteLine("[Upload] Erfolgreich: " + filename);
        }

        private void OnProgress(UploadProgressArgs args)
        {
            Console.WriteLine($"[Upload] Fortschritt: {args.Progress}% / {args.Loaded} von {args.Total} Bytes.");
        }

        /// <summary>
        /// The whole file arrives as one base64 string and is decoded into memory. Bad base64
        /// throws FormatException, which is caught below.
        /// </summary>
        [JSInvokable]
        public async Task ReceiveFileFromJs(string base64, string filename)
        {
            try
            {
                var bytes = Convert.FromBase64String(base64);
                using var stream = new MemoryStream(bytes);
                await UploadToBaserow(stream, filename);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BlobUpload] Fehler bei '{filename}': {ex}");
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Blob-Upload fehlgeschlagen",
                    Detail = $"Fehler bei '{filename}': {ex.Message}",
                    Duration = 5000
                });
            }
        }

        /// <summary>
        /// Nothing here is awaited, so it hands back an already completed task.
        /// </summary>
        [JSInvokable]
        public Task ReceiveFileFromJsError(string filename, string error)
        {
            Console.WriteLine($"[BlobUpload] JS-Fehler bei '{filename}': {error}");
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "JavaScript-Fehler",
                Detail = $"'{filename}': {error}",
                Duration = 5000
            });
            return Task.CompletedTask;
        }

        private void OpenFileInNewTab(string url) => JSRuntime.InvokeVoidAsync("open", url, "_blank");

        private void DownloadFile(string url, string name)
        {
            // forceLoad makes the browser request the URL itself instead of routing it inside the
            // app. The name is escaped and joins a query that the URL already has.
            Navigation.NavigateTo($"{url}{(url.Contains('?') ? '&' : '?')}dl={Uri.EscapeDataString(name ?? string.Empty)}", forceLoad: true);
        }

        /// <summary>
        /// Uses 1024-based steps: 1536 gives "1.5 KB" and 1048576 gives "1.0 MB". The decimal mark
        /// follows the current culture.
        /// </summary>
        private string GetFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.0} KB";
            return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        }

        /// <summary>
        /// Checks are case-sensitive and the first match wins, so a wordprocessingml type gives
        /// "description" and a spreadsheetml type gives "table_chart".
        /// </summary>
        private string GetMimeIcon(string mimeType)
        {
            if (mimeType.Contains("pdf")) return "picture_as_pdf";
            if (mimeType.StartsWith("image/")) return "image";
            if (mimeType.Contains("word")) return "description";
            if (mimeType.Contains("excel") || mimeType.Contains("spreadsheet")) return "table_chart";
            if (mimeType.Contains("zip") || mimeType.Contains("compressed")) return "archive";
            return "insert_drive_file";
        }
    }
}
