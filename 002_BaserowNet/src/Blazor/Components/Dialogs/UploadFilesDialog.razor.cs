/*
 * Renders a dialog body for one file field of one table row: a drag-and-drop picker, a list of the
 * picked files with a status line for each, a grid of the files already stored in the field, and a
 * close button. Picking files runs OnChange, which stores them and resets all statuses. Pressing
 * the upload button runs OnUpload, which sends the picked files one at a time through
 * UploadToBaserow to the row addressed by TableId, RowId and FieldId. UploadToBaserow first
 * removes a stored file with the same visible name, then uploads, then reads the row back and
 * refills the Files list in place. The fileUploadStatus list, matched to picked files by name,
 * drives the status lines during a run. Three seconds after a run ends, the picker and the
 * statuses are cleared, unless a new selection or a new run has started by then.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using Baserow.Net.Abstractions;
using Baserow.Net.Models;
using Baserow.Net.Models.References;
using System.Collections.Generic;
using Microsoft.JSInterop;
using FileInfo = Radzen.FileInfo;

namespace Baserow.Net.Blazor.Components.Dialogs
{
    /// <summary>
    /// The markup is built by hand in BuildRenderTree and its helpers. The integer passed with each
    /// builder call is a sequence number that the renderer uses to match frames between renders, so
    /// each call site keeps its own fixed number.
    /// </summary>
    public class UploadFilesDialog : ComponentBase
    {
        [Inject]
        private NotificationService NotificationService { get; set; } = default!;
        [Inject]
        private IBaserowFieldMapper BaserowFieldMapper { get; set; } = default!;
        [Inject]
        private IBaserowService BaserowService { get; set; } = default!;
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        /// <summary>
        /// This list is changed in place, by RemoveExistingFileAsync and by RefreshFileListAsync,
        /// so a caller that passes its own list sees the new contents. When it is null, the
        /// existing-files section is not rendered and uploads skip the same-name check.
        /// </summary>
        [Parameter]
        public List<FileReference>? Files { get; set; }
        /// <summary>
        /// FieldId is the key looked up in the row dictionary when the row is read back. It is also
        /// the only key of the row sent in the removal update.
        /// </summary>
        [Parameter]
        public string FieldId { get; set; } = string.Empty;
        /// <summary>
        /// TableId and RowId address the row for every read, update and upload call made by this
        /// component.
        /// </summary>
        [Parameter]
        public int TableId { get; set; }
        [Parameter]
        public int RowId { get; set; }
        /// <summary>
        /// The close button invokes this callback. The dialog never closes itself.
        /// </summary>
        [Parameter]
        public EventCallback OnClose { get; set; }

        // Verwenden Sie IList<FileInfo> statt List<FileInfo>
        private IList<FileInfo> selectedFiles = new List<FileInfo>();
        /// <summary>
        /// Set by the reference capture in BuildUploadRow. The cleanup at the end of OnUpload calls
        /// ClearFiles on it, so it relies on the picker having rendered at least once.
        /// </summary>
        private RadzenUpload upload;
        /// <summary>
        /// True from the start of an upload run until its loop ends. It disables the upload button,
        /// and it tells a pending cleanup from an earlier run that a newer run is under way.
        /// </summary>
        private bool isUploading;
        /// <summary>
        /// Holds one entry per file of the current run, added just before that file is processed.
        /// BuildUploadRow finds an entry by file name and takes the first match.
        /// </summary>
        private List<FileUploadStatus> fileUploadStatus = new();

        /// <summary>
        /// BuildSelectedFile checks these flags in the order IsUploading, IsCompleted, HasError and
        /// shows only the first one that is set. An entry with all three false shows no status
        /// line.
        /// </summary>
        public class FileUploadStatus
        {
            public string FileName { get; set; } = string.Empty;
            /// <summary>
            /// Stays true while the file's stream is read and sent. It is set back to false
            /// whatever the outcome.
            /// </summary>
            public bool IsUploading { get; set; }
            public bool IsCompleted { get; set; }
            public bool HasError { get; set; }
            public string? ErrorMessage { get; set; }
        }

        /// <summary>
        /// Builds a stack of rows: the upload card, the existing files when there are any, and the
        /// close row. The helpers write into the stack's child-content builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Radzen draws its own list of picked files. This rule hides that list, because
            // BuildUploadRow draws a list with status lines in its place.
            builder.AddMarkupContent(0, "<style>\n    /* Verstecke die Standard-Dateiliste von RadzenUpload */\n    .rz-fileupload-files {\n        display: none !important;\n    }\n</style>\n\n");
            builder.OpenComponent<RadzenStack>(1);
            builder.AddComponentParameter(2, "Gap", "1rem");
            builder.AddComponentParameter(3, "class", "rz-h-100 rz-w-100");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                BuildUploadRow(stack);

                // Files is null-checked before Any, so a null list is treated like an empty one
                // and the whole existing-files row is left out.
                if (Files?.Any() ?? false)
                {
                    BuildExistingFilesRow(stack);
                }

                BuildCloseRow(stack);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Draws the upload card: a heading, the picker, the list of picked files when there are
        /// any, and the upload button.
        /// </summary>
        private void BuildUploadRow(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenRow>(5);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<RadzenColumn>(7);
                row.AddComponentParameter(8, "Size", 12);
                row.AddAttribute(9, "ChildContent", (RenderFragment)(column =>
                {
                    column.OpenComponent<RadzenCard>(10);
                    column.AddComponentParameter(11, "Variant", Variant.Text);
                    column.AddAttribute(12, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<RadzenText>(13);
                        card.AddComponentParameter(14, "TextStyle", TextStyle.Subtitle2);
                        card.AddComponentParameter(15, "TagName", TagName.H3);
                        card.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, "Dateien hochladen")));
                        card.CloseComponent();

                        // The picker only collects files. Their contents are read later, when
                        // OnUpload opens each file's Source stream.
                        card.OpenComponent<RadzenUpload>(19);
                        card.AddComponentParameter(20, "id", "uploadWithDragAndDrop");
                        card.AddComponentParameter(21, "ChooseText", "Dateien hier hineinziehen oder klicken zum Auswählen");
                        // Auto is false, so picking files does not start a transfer by itself.
                        // Only the upload button does.
                        card.AddComponentParameter(22, "Auto", false);
                        card.AddComponentParameter(23, "Multiple", true);
                        card.AddComponentParameter(24, "InputAttributes", new Dictionary<string, object> { { "aria-label", "Datei auswählen" } });
                        // Progress is wired to OnProgress, which only writes to the console.
                        // Change is wired to OnChange, which replaces the selection.
                        card.AddComponentParameter(25, "Progress", EventCallback.Factory.Create<UploadProgressArgs>(this, OnProgress));
                        card.AddComponentParameter(26, "Change", EventCallback.Factory.Create<UploadChangeEventArgs>(this, OnChange));
                        // The captured reference is what OnUpload uses later to clear the picker.
                        card.AddComponentReferenceCapture(27, value => upload = (RadzenUpload)value);
                        card.CloseComponent();

                        // The list is only drawn when there are picked files. When there are many,
                        // it scrolls once it is taller than 250px.
                        if (selectedFiles.Any())
                        {
                            card.OpenElement(28, "div");
                            card.AddAttribute(29, "class", "rz-mt-3");
                            card.AddAttribute(30, "style", "max-height: 250px; overflow-y: auto;");
                            foreach (var file in selectedFiles)
                            {
                                // Before a run, and right after OnChange, no entry matches, so
                                // fileStatus is null and the file shows only its name and size.
                                var fileStatus = fileUploadStatus.FirstOrDefault(f => f.FileName == file.Name);
                                var isCurrentlyUploading = fileStatus?.IsUploading ?? false;

                                card.OpenElement(31, "div");
                                card.AddAttribute(32, "class", "rz-mb-2");
                                card.AddAttribute(33, "style", "padding: 0.75rem; background-color: var(--rz-base-100); border-radius: 4px; border: 1px solid var(--rz-border-color);");
                                card.OpenComponent<RadzenStack>(34);
                                card.AddComponentParameter(35, "Gap", "0.5rem");
                                card.AddAttribute(36, "ChildContent", (RenderFragment)(item => BuildSelectedFile(item, file, fileStatus, isCurrentlyUploading)));
                                card.CloseComponent();
                                card.CloseElement();
                            }
                            card.CloseElement();
                        }

                        card.OpenComponent<RadzenButton>(93);
                        card.AddComponentParameter(94, "Text", "Hochladen");
                        card.AddComponentParameter(95, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnUpload));
                        card.AddComponentParameter(96, "class", "rz-mt-4");
                        // While a run is in progress the button is disabled, so the same selection
                        // cannot be sent a second time at the same moment.
                        card.AddComponentParameter(97, "Disabled", isUploading);
                        card.CloseComponent();
                    }));
                    column.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Draws one picked file: a line with its name and formatted size, then at most one status
        /// line chosen from the flags of its status entry.
        /// </summary>
        private void BuildSelectedFile(RenderTreeBuilder builder, FileInfo file, FileUploadStatus? fileStatus, bool isCurrentlyUploading)
        {
            builder.OpenComponent<RadzenStack>(37);
            builder.AddComponentParameter(38, "Orientation", Orientation.Horizontal);
            builder.AddComponentParameter(39, "JustifyContent", JustifyContent.SpaceBetween);
            builder.AddComponentParameter(40, "AlignItems", AlignItems.Center);
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(line =>
            {
                line.OpenComponent<RadzenText>(42);
                line.AddComponentParameter(43, "TextStyle", TextStyle.Body2);
                line.AddComponentParameter(44, "Style", "flex: 1;");
                line.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddContent(46, file.Name)));
                line.CloseComponent();

                line.OpenComponent<RadzenText>(48);
                line.AddComponentParameter(49, "TextStyle", TextStyle.Caption);
                line.AddComponentParameter(50, "Class", "rz-color-secondary");
                line.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, GetFileSize(file.Size))));
                line.CloseComponent();
            }));
            builder.CloseComponent();

            if (isCurrentlyUploading)
            {
                // Indeterminate mode animates the bar without a measured value. Value 100 and
                // ShowValue false keep a number from being displayed.
                builder.OpenComponent<RadzenProgressBar>(53);
                builder.AddComponentParameter(54, "ProgressBarStyle", ProgressBarStyle.Info);
                builder.AddComponentParameter(55, "Value", 100d);
                builder.AddComponentParameter(56, "ShowValue", false);
                builder.AddComponentParameter(57, "Mode", ProgressBarMode.Indeterminate);
                builder.AddComponentParameter(58, "Style", "height: 4px;");
                builder.CloseComponent();

                builder.OpenComponent<RadzenText>(60);
                builder.AddComponentParameter(61, "TextStyle", TextStyle.Caption);
                builder.AddComponentParameter(62, "Style", "color: var(--rz-info); font-size: 0.75rem;");
                builder.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, "Wird hochgeladen...")));
                builder.CloseComponent();
            }
            else if (fileStatus?.IsCompleted ?? false)
            {
                builder.OpenComponent<RadzenStack>(65);
                builder.AddComponentParameter(66, "Orientation", Orientation.Horizontal);
                builder.AddComponentParameter(67, "AlignItems", AlignItems.Center);
                builder.AddComponentParameter(68, "Gap", "0.25rem");
                builder.AddAttribute(69, "ChildContent", (RenderFragment)(state =>
                {
                    state.OpenComponent<RadzenIcon>(70);
                    state.AddComponentParameter(71, "Icon", "check_circle");
                    state.AddComponentParameter(72, "Style", "color: var(--rz-success); font-size: 1rem;");
                    state.CloseComponent();

                    state.OpenComponent<RadzenText>(74);
                    state.AddComponentParameter(75, "TextStyle", TextStyle.Caption);
                    state.AddComponentParameter(76, "Style", "color: var(--rz-success); font-size: 0.75rem;");
                    state.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, "Erfolgreich hochgeladen")));
                    state.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else if (fileStatus?.HasError ?? false)
            {
                builder.OpenComponent<RadzenStack>(79);
                builder.AddComponentParameter(80, "Orientation", Orientation.Horizontal);
                builder.AddComponentParameter(81, "AlignItems", AlignItems.Center);
                builder.AddComponentParameter(82, "Gap", "0.25rem");
                builder.AddAttribute(83, "ChildContent", (RenderFragment)(state =>
                {
                    state.OpenComponent<RadzenIcon>(84);
                    state.AddComponentParameter(85, "Icon", "error");
                    state.AddComponentParameter(86, "Style", "color: var(--rz-danger); font-size: 1rem;");
                    state.CloseComponent();

                    state.OpenComponent<RadzenText>(88);
                    state.AddComponentParameter(89, "TextStyle", TextStyle.Caption);
                    state.AddComponentParameter(90, "Style", "color: var(--rz-danger); font-size: 0.75rem;");
                    // The message is either the fixed no-source text set in OnUpload or the
                    // message of the exception that was caught for this file.
                    state.AddAttribute(91, "ChildContent", (RenderFragment)(text => text.AddContent(92, fileStatus?.ErrorMessage)));
                    state.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Draws the card of files already stored in the field, with a heading and a scrolling row
        /// of file cards. The row is at most 300px tall, or half the viewport height when that is
        /// smaller.
        /// </summary>
        private void BuildExistingFilesRow(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenRow>(98);
            builder.AddComponentParameter(99, "class", "rz-h-100 rz-w-100 rz-overflow-auto");
            builder.AddAttribute(100, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<RadzenColumn>(101);
                row.AddComponentParameter(102, "Size", 12);
                row.AddAttribute(103, "ChildContent", (RenderFragment)(column =>
                {
                    column.OpenComponent<RadzenCard>(104);
                    column.AddComponentParameter(105, "class", "rz-h-100 rz-w-100");
                    column.AddAttribute(106, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<RadzenText>(107);
                        card.AddComponentParameter(108, "TextStyle", TextStyle.Body2);
                        card.AddAttribute(109, "ChildContent", (RenderFragment)(text => text.AddContent(110, "Bereits hochgeladene Dateien:")));
                        card.CloseComponent();

                        card.OpenComponent<RadzenRow>(112);
                        card.AddComponentParameter(113, "class", "rz-overflow-auto");
                        card.AddComponentParameter(114, "Style", "max-height: min(300px, 50vh);");
                        card.AddAttribute(115, "ChildContent", (RenderFragment)(fileRow =>
                        {
                            // The null-forgiving operator relies on BuildRenderTree adding this
                            // row only when Files has at least one item.
                            foreach (var file in Files!)
                            {
                                BuildExistingFile(fileRow, file);
                            }
                        }));
                        card.CloseComponent();
                    }));
                    column.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Draws one stored file as a card with a type icon, its visible name and its size. With
        /// sizes 12, 6 and 4, the cards fill one, two or three to a line on small, medium and large
        /// screens.
        /// </summary>
        private void BuildExistingFile(RenderTreeBuilder builder, FileReference file)
        {
            builder.OpenComponent<RadzenColumn>(116);
            builder.AddComponentParameter(117, "Size", 12);
            builder.AddComponentParameter(118, "SizeMD", 6);
            builder.AddComponentParameter(119, "SizeLG", 4);
            builder.AddAttribute(120, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenComponent<RadzenCard>(121);
                column.AddComponentParameter(122, "Style", "position: relative; border: 1px solid var(--rz-border-color); padding: 1rem; cursor: pointer;");
                // The whole card opens the file in a new tab. The download icon inside it has its
                // own click handler, and its click does not reach the card.
                column.AddComponentParameter(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFileInNewTab(file.Url)));
                column.AddAttribute(124, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<RadzenStack>(125);
                    card.AddComponentParameter(126, "Gap", "0.5rem");
                    card.AddComponentParameter(127, "AlignItems", AlignItems.Center);
                    card.AddAttribute(128, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<RadzenIcon>(129);
                        // The icon name is chosen from the MIME type string by GetMimeIcon.
                        stack.AddComponentParameter(130, "Icon", GetMimeIcon(file.MimeType));
                        stack.AddComponentParameter(131, "Style", "font-size: 2rem; color: var(--rz-primary);");
                        stack.CloseComponent();

                        stack.OpenComponent<RadzenText>(133);
                        stack.AddComponentParameter(134, "TextStyle", TextStyle.Body2);
                        stack.AddComponentParameter(135, "Style", "word-break: break-word; text-align: center;");
                        stack.AddAttribute(136, "ChildContent", (RenderFragment)(text => text.AddContent(137, file.VisibleName)));
                        stack.CloseComponent();

                        stack.OpenComponent<RadzenText>(139);
                        stack.AddComponentParameter(140, "TextStyle", TextStyle.Caption);
                        stack.AddComponentParameter(141, "Class", "rz-color-secondary");
                        stack.AddAttribute(142, "ChildContent", (RenderFragment)(text => text.AddContent(143, GetFileSize(file.Size))));
                        stack.CloseComponent();
                    }));
                    card.CloseComponent();

                    // The download icon sits in the card's top-right corner and starts a download
                    // through DownloadFile under the file's visible name.
                    card.OpenComponent<RadzenIcon>(145);
                    card.AddComponentParameter(146, "Icon", "download");
                    card.AddComponentParameter(147, "Style", "position: absolute; top: 0.5rem; right: 0.5rem; color: var(--rz-primary); font-size: 1.25rem;");
                    card.AddComponentParameter(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DownloadFile(file.Url, file.VisibleName)));
                    card.AddEventStopPropagationAttribute(149, "onclick", true);
                    card.CloseComponent();
                }));
                column.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Draws a right-aligned row with a single text button that closes the dialog.
        /// </summary>
        private void BuildCloseRow(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenRow>(149);
            builder.AddAttribute(150, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<RadzenColumn>(151);
                row.AddComponentParameter(152, "Size", 12);
                row.AddAttribute(153, "ChildContent", (RenderFragment)(column =>
                {
                    column.OpenComponent<RadzenStack>(154);
                    column.AddComponentParameter(155, "Orientation", Orientation.Horizontal);
                    column.AddComponentParameter(156, "JustifyContent", JustifyContent.End);
                    column.AddComponentParameter(157, "Gap", "0.5rem");
                    column.AddAttribute(158, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<RadzenButton>(159);
                        stack.AddComponentParameter(160, "Text", "Schließen");
                        stack.AddComponentParameter(161, "Variant", Variant.Text);
                        // The button forwards its click straight to the OnClose parameter, with no
                        // other work.
                        stack.AddComponentParameter(162, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
                        stack.CloseComponent();
                    }));
                    column.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Replaces the selection with a new list rather than filling the old one. That new
        /// reference is what the delayed cleanup in OnUpload compares to notice a newer selection.
        /// Clearing the statuses removes the results of an earlier run from the display. The rest
        /// of the method only writes to the console.
        /// </summary>
        private void OnChange(UploadChangeEventArgs args)
        {
            // Konvertieren Sie die Dateien in eine IList<FileInfo>
            selectedFiles = args.Files.ToList();

            // Bestehende Status-Einträge löschen
            fileUploadStatus.Clear();

            // Debug-Information
            Console.WriteLine($"[Upload] Dateien ausgewählt: {string.Join(", ", selectedFiles.Select(f => f.Name))}");

            // Zusätzliche Debug-Info für jede Datei
            foreach (var file in selectedFiles)
            {
                // A file whose Source is null is still kept in the selection. It fails later in
                // OnUpload with the no-source error.
                Console.WriteLine($"[Upload] Datei: {file.Name}, Source: {(file.Source != null ? "vorhanden" : "NULL")}, Size: {file.Size}");

                // Prüfen, ob es eine PreviewFileInfo ist
                if (file is PreviewFileInfo previewFileInfo)
                {
                    Console.WriteLine($"[Upload] Preview-Datei: Url={previewFileInfo.Url}");
                }
            }
        }

        /// <summary>
        /// The method returns void while it awaits, so the click callback does not wait for it to
        /// finish. That is why it calls StateHasChanged itself after each step that changes what is
        /// shown.
        /// </summary>
        private async void OnUpload()
        {
            // With nothing picked, it shows an info notice for three seconds and leaves all state
            // unchanged.
            if (selectedFiles == null || !selectedFiles.Any())
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Info,
                    Summary = "Keine Dateien ausgewählt",
                    Detail = "Bitte wählen Sie zuerst Dateien zum Hochladen aus.",
                    Duration = 3000
                });
                return;
            }

            isUploading = true;
            // Keeps the reference of the list being sent. After the delay, the reference check
            // below uses it to tell whether OnChange has replaced the selection in the meantime.
            var uploadedFiles = selectedFiles;
            fileUploadStatus.Clear();

            // Files are sent one after another, in picking order. Each file has its own try block,
            // so one failed file does not stop the ones after it.
            foreach (var file in selectedFiles)
            {
                var status = new FileUploadStatus { FileName = file.Name, IsUploading = true };
                fileUploadStatus.Add(status);
                // This render shows the progress bar for the current file before the first await
                // hands control back.
                StateHasChanged();

                try
                {
                    Console.WriteLine($"[Upload] Verarbeite Datei: {file.Name}, Type: {file.GetType().Name}");

                    if (file.Source != null)
                    {
                        // Standard-Datei-Verarbeitung
                        Console.WriteLine($"[Upload] Verwende file.Source für {file.Name}");
                        // The limit is 20 * 1024 * 1024 = 20,971,520 bytes. Reading a larger file
                        // fails, and the catch below marks only that file as failed. The using
                        // declaration disposes the stream when this branch ends.
                        using var stream = file.Source.OpenReadStream(maxAllowedSize: 20 * 1024 * 1024);
                        await UploadToBaserow(stream, file.Name);

                        // Status aktualisieren
                        status.IsUploading = false;
                        status.IsCompleted = true;
                        StateHasChanged();
                    }
                    else
                    {
                        // A missing Source does not throw. This branch sets the error status and
                        // shows its own error notice, and the loop goes on with the next file.
                        Console.WriteLine($"[Upload] FEHLER: Datei {file.Name} hat keine gültige Source - Type: {file.GetType().Name}");

                        // Status aktualisieren
                        status.IsUploading = false;
                        status.HasError = true;
                        status.ErrorMessage = "Keine gültige Dateiquelle";
                        StateHasChanged();

                        NotificationService.Notify(new NotificationMessage
                        {
                            Severity = NotificationSeverity.Error,
                            Summary = "Upload fehlgeschlagen",
                            Detail = $"'{file.Name}' konnte nicht hochgeladen werden - keine gültige Dateiquelle. Versuchen Sie es erneut.",
                            Duration = 5000
                        });
                    }
                }
                catch (Exception ex)
                {
                    // This catch covers opening the stream, removing a same-named file, and the
                    // upload itself. Errors from RefreshFileListAsync never reach it, because that
                    // method logs them and returns.
                    Console.WriteLine($"[Upload] Fehler bei '{file.Name}': {ex}");

                    // Status aktualisieren
                    status.IsUploading = false;
                    status.HasError = true;
                    status.ErrorMessage = ex.Message;
                    StateHasChanged();

                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Fehler beim Upload",
                        Detail = $"'{file.Name}': {ex.Message}",
                        Duration = 5000
                    });
                }
            }

            // The button is enabled again before the delay, so a new run can start while the
            // results of this one are still on screen.
            isUploading = false;
            StateHasChanged();

            // Zeige "Erfolgreich hochgeladen" für 3 Sekunden an
            await Task.Delay(3000);
            // A new selection or a new run during the delay keeps its files and statuses.
            if (isUploading || !ReferenceEquals(selectedFiles, uploadedFiles)) return;
            // Removing the statuses takes away the success and error lines of the finished run.
            fileUploadStatus.Clear();

            // Upload-Komponente zurücksetzen
            await upload.ClearFiles();
            // This list is the same instance as uploadedFiles, since the reference check above
            // passed, so clearing it only empties the finished selection.
            selectedFiles.Clear();
            StateHasChanged();
        }

        /// <summary>
        /// Replaces a stored file that has the same visible name, uploads the stream into the row's
        /// field, then reloads the field's file list. The name match ignores case, so "Report.PDF"
        /// replaces a stored "report.pdf". Any exception propagates to OnUpload, which marks the
        /// file as failed, and then the success notice is not shown.
        /// </summary>
        private async Task UploadToBaserow(Stream stream, string filename)
        {
            // Prüfen, ob eine Datei mit diesem Namen bereits existiert
            var existingFile = Files?.FirstOrDefault(f =>
                f.VisibleName.Equals(filename, StringComparison.OrdinalIgnoreCase));

            if (existingFile != null)
            {
                // Bestehende Datei löschen
                Console.WriteLine($"[Upload] Datei mit Namen '{filename}' existiert bereits. Entferne alte Version.");
                // RemoveExistingFileAsync logs its errors and rethrows them, so a failed removal
                // stops this upload.
                await RemoveExistingFileAsync(existingFile);

                // This notice appears right after the removal, before the new file has been
                // uploaded.
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Info,
                    Summary = "Datei ersetzt",
                    Detail = $"Die existierende Datei '{filename}' wurde durch die neue Version ersetzt.",
                    Duration = 4000
                });
            }

            // Datei hochladen
            await BaserowService.UploadFileToRowAsync(TableId, RowId, FieldId, stream, filename);

            // Dateiliste aktualisieren, damit die Tabellenanzeige aktualisiert wird
            await RefreshFileListAsync();

            // This point is only reached when the upload call has returned without an exception. A
            // refresh that failed quietly still leads here.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Upload erfolgreich",
                Detail = $"'{filename}' wurde hochgeladen.",
                Duration = 4000
            });
            Console.WriteLine($"[Upload] Erfolgreich: {filename}");
        }

        /// <summary>
        /// Entfernt eine bestehende Datei aus der Baserow-Zeile
        /// </summary>
        private async Task RemoveExistingFileAsync(FileReference fileToRemove)
        {
            // The try block only logs and rethrows, so any error still reaches UploadToBaserow and
            // from there OnUpload.
            try
            {
                // Hole die aktuelle Zeile
                var row = await BaserowService.GetRowAsync(TableId, RowId);
                // A missing row ends the method without an exception, so the upload goes ahead and
                // nothing is removed.
                if (row == null)
                {
                    Console.WriteLine($"[Upload] Fehler: Row {RowId} nicht gefunden");
                    return;
                }

                // Überprüfe, ob das FieldId in der Zeile existiert
                if (row.TryGetValue(FieldId, out var fieldValue) && fieldValue != null)
                {
                    // Konvertiere zu einer List<object> für die Manipulation
                    var currentFiles = new List<object>();

                    // Bestehende Dateien holen
                    if (fieldValue is System.Text.Json.JsonElement jsonElement)
                    {
                        if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            // Each kept entry is the JsonElement as read from the server, so it is
                            // sent back in the update unchanged. Every entry whose name matches is
                            // dropped, not only the first.
                            foreach (var item in jsonElement.EnumerateArray())
                            {
                                // Prüfe, ob diese Datei entfernt werden soll (nach visible_name vergleichen)
                                if (item.TryGetProperty("visible_name", out var visibleNameEl))
                                {
                                    var visibleName = visibleNameEl.GetString();
                                    // The comparison is ordinal and ignores case, the same rule
                                    // UploadToBaserow uses to find the match in Files.
                                    if (!string.Equals(visibleName, fileToRemove.VisibleName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Diese Datei behalten
                                        currentFiles.Add(item);
                                    }
                                    else
                                    {
                                        Console.WriteLine($"[Upload] Entferne Datei: {visibleName}");
                                    }
                                }
                            }
                        }
                    }

                    // Aktualisiere die Zeile mit der neuen Dateiliste
                    var updatedRow = new BaserowRow
                    {
                        [FieldId] = currentFiles
                    };

                    // Aktualisiere die Zeile auf dem Server
                    await BaserowService.UpdateRowAsync(TableId, RowId, updatedRow);

                    // Aktualisiere auch die lokale Dateiliste
                    Files?.Remove(fileToRemove);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Upload] Fehler beim Entfernen der existierenden Datei: {ex.Message}");
                // The rethrow keeps the original exception and its stack, so OnUpload reports the
                // real cause.
                throw;
            }
        }

        /// <summary>
        /// Only writes to the console. It does not touch any status or trigger a render.
        /// </summary>
        private void OnProgress(UploadProgressArgs args)
        {
            Console.WriteLine($"[Upload] Fortschritt: {args.Progress}% / {args.Loaded} von {args.Total} Bytes.");
        }

        /// <summary>
        /// Reads the row again and rebuilds Files from the field's JSON array, so the dialog and
        /// the caller's list match the server. Any error is logged and swallowed, so a failed
        /// refresh does not turn a finished upload into a failure.
        /// </summary>
        private async Task RefreshFileListAsync()
        {
            try
            {
                // Aktuelle Zeile abrufen
                var row = await BaserowService.GetRowAsync(TableId, RowId);
                if (row == null)
                {
                    Console.WriteLine($"[Upload] Fehler: Row {RowId} nicht gefunden beim Aktualisieren der Dateiliste");
                    return;
                }

                // Prüfen, ob das FieldId existiert
                if (row.TryGetValue(FieldId, out var fieldValue) && fieldValue != null)
                {
                    // The new entries are collected apart from Files. If parsing fails halfway,
                    // the exception is thrown before Files is cleared, and the old list stays as
                    // it was.
                    var fileReferences = new List<FileReference>();

                    // Zeilenwert in FileReference-Liste konvertieren
                    if (fieldValue is System.Text.Json.JsonElement jsonElement)
                    {
                        if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var item in jsonElement.EnumerateArray())
                            {
                                // Each property is read only when it is present. A missing
                                // property leaves the default value of FileReference.
                                var fileRef = new FileReference();

                                // URL-Eigenschaft
                                if (item.TryGetProperty("url", out var urlElement))
                                {
                                    fileRef.Url = urlElement.GetString() ?? string.Empty;
                                }

                                // Visible name
                                if (item.TryGetProperty("visible_name", out var visibleNameElement))
                                {
                                    fileRef.VisibleName = visibleNameElement.GetString() ?? string.Empty;
                                }

                                // Name
                                if (item.TryGetProperty("name", out var nameElement))
                                {
                                    fileRef.Name = nameElement.GetString() ?? string.Empty;
                                }

                                // Size
                                if (item.TryGetProperty("size", out var sizeElement))
                                {
                                    // GetInt64 throws when the size is not a JSON number that fits
                                    // a long. The catch below then keeps the old list.
                                    fileRef.Size = sizeElement.GetInt64();
                                }

                                // MIME type
                                if (item.TryGetProperty("mime_type", out var mimeTypeElement))
                                {
                                    fileRef.MimeType = mimeTypeElement.GetString() ?? string.Empty;
                                }

                                // isImage
                                if (item.TryGetProperty("is_image", out var isImageElement))
                                {
                                    fileRef.IsImage = isImageElement.GetBoolean();
                                }

                                // Image dimensions
                                if (item.TryGetProperty("image_width", out var imageWidthElement) &&
                                    imageWidthElement.ValueKind != System.Text.Json.JsonValueKind.Null)
                                {
                                    fileRef.ImageWidth = imageWidthElement.GetInt32();
                                }

                                if (item.TryGetProperty("image_height", out var imageHeightElement) &&
                                    imageHeightElement.ValueKind != System.Text.Json.JsonValueKind.Null)
                                {
                                    fileRef.ImageHeight = imageHeightElement.GetInt32();
                                }

                                // Uploaded at
                                if (item.TryGetProperty("uploaded_at", out var uploadedAtElement) &&
                                    uploadedAtElement.ValueKind != System.Text.Json.JsonValueKind.Null &&
                                    DateTime.TryParse(uploadedAtElement.GetString(), out var uploadedAt))
                                {
                                    fileRef.UploadedAt = uploadedAt;
                                }

                                fileReferences.Add(fileRef);
                            }
                        }
                    }

                    // Lokale Dateiliste aktualisieren
                    Files?.Clear();
                    // With a null Files there is nowhere to store the result. The parsed list is
                    // only counted for the log line.
                    if (Files != null)
                    {
                        foreach (var fileRef in fileReferences)
                        {
                            // The entries are added to the same list instance, so the caller's
                            // reference stays valid.
                            Files.Add(fileRef);
                        }
                    }

                    Console.WriteLine($"[Upload] Dateiliste aktualisiert: {fileReferences.Count} Dateien");

                    // UI aktualisieren
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Upload] Fehler beim Aktualisieren der Dateiliste: {ex.Message}");
            }
        }

        // Hilfsmethoden für die Datei-Vorschau
        private void OpenFileInNewTab(string url)
        {
            // Calls the browser's window.open with target _blank. The returned task is not
            // awaited, so a failure inside the JS call does not come back here.
            JSRuntime.InvokeVoidAsync("open", url, "_blank");
        }

        /// <summary>
        /// Starts a download by navigating the browser to the file URL with a dl query parameter
        /// that carries the name to save it under.
        /// </summary>
        private void DownloadFile(string url, string name)
        {
            // forceLoad makes the browser request the URL directly instead of routing inside the
            // app. The name is escaped, so "a b.pdf" is sent as "dl=a%20b.pdf", and joins a query
            // that the URL already has.
            Navigation.NavigateTo($"{url}{(url.Contains('?') ? '&' : '?')}dl={Uri.EscapeDataString(name ?? string.Empty)}", forceLoad: true);
        }

        /// <summary>
        /// Uses binary steps of 1024. For example, 500 gives "500 B", 1536 gives 1536 / 1024 = 1.5,
        /// shown as "1.5 KB", and 5,242,880 gives 5,242,880 / 1024 / 1024 = 5, shown as "5.0 MB".
        /// The "0.0" format uses the current culture's decimal separator.
        /// </summary>
        private string GetFileSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:0.0} KB";
            return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        }

        /// <summary>
        /// The checks run in order and the first match wins, all with case-sensitive substring or
        /// prefix tests. For example, "application/pdf" gives picture_as_pdf, "image/png" gives
        /// image, and the Word and Excel Open XML types, which contain "wordprocessingml" and
        /// "spreadsheetml", give description and table_chart. Any other type gives the generic file
        /// icon.
        /// </summary>
        private string GetMimeIcon(string mimeType)
        {
            if (mimeType.Contains("pdf"))
                return "picture_as_pdf";
            if (mimeType.StartsWith("image/"))
                return "image";
            if (mimeType.Contains("word"))
                return "description";
            if (mimeType.Contains("excel") || mimeType.Contains("spreadsheet"))
                return "table_chart";
            if (mimeType.Contains("zip") || mimeType.Contains("compressed"))
                return "archive";

            return "insert_drive_file";
        }
    }
}
