using System.Text.Json;
using Baserow.Net.Abstractions;
using Baserow.Net.Blazor.Components;
using Baserow.Net.Components.HelperModels;
using Baserow.Net.Models.References;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using DialogsUploadFilesDialog = Baserow.Net.Blazor.Components.Dialogs.UploadFilesDialog;

namespace Baserow.Net.Blazor.Tests;

/// <summary>Job 20: both upload-files dialogs and the controls ActionBar, SearchPopup, FilterPopup,
/// BaserowStateBadge, LinkRowBadge and BaserowDateWithPicker.</summary>
public class ControlTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>
    /// The row's existing file entry, passed to both dialogs as their starting list; its visible
    /// name is what the markup checks and the final check look for.
    /// </summary>
    private static readonly List<FileReference> Brief = [new() { VisibleName = "project-brief.txt", Name = "seedfile0001_project_brief.txt", MimeType = "text/plain", Size = 43 }];

    /// <summary>
    /// Serializes the raw field value, so the test can search for quoted visible names without
    /// depending on the value's shape.
    /// </summary>
    private static async Task<string> FilesOfProjectAsync(BlazorHost host) =>
        JsonSerializer.Serialize((await host.Services.GetRequiredService<IBaserowService>().GetRowAsync(2, 1))!["field_12"]);

    [Fact]
    public async Task UploadDialogs_ListTheRowsFiles_AndUploadNewOnesToItsFileField()
    {
        using var host = new BlazorHost(server.BaseUrl);
        await host.SignInAsync();

        // Components.UploadFilesDialog: the browser hands the chosen file over as a blob URL.
        var blobDialog = host.Render<UploadFilesDialog>(p => p.Add(x => x.Files, Brief).Add(x => x.FieldId, "field_12").Add(x => x.TableId, 2).Add(x => x.RowId, 1));
        Assert.Contains("project-brief.txt", blobDialog.Markup);
        blobDialog.FindAll("i").First(i => i.TextContent == "download").Click();   // downloads the file, and does not also open it
        var upload = blobDialog.FindComponent<RadzenUpload>();
        // Feeds the Radzen upload a preview carrying a blob URL, as if the browser had picked a
        // file; no real file content exists at this point.
        await blobDialog.InvokeAsync(() => upload.Instance.OnChange([new PreviewFileInfo { Name = "from-blob.txt", Url = "blob:http://localhost/1", Size = 5 }]));
        await blobDialog.InvokeAsync(() => blobDialog.FindAll("button").First(b => b.TextContent == "Hochladen").Click());
        // In loose JS mode the uploadFromBlobUrl call is only recorded: argument 0 is the blob URL
        // and argument 2 is the dialog's .NET reference.
        var call = host.JSInterop.Invocations["uploadFromBlobUrl"].Single();
        Assert.Equal("blob:http://localhost/1", call.Arguments[0]);
        var dialog = ((DotNetObjectReference<UploadFilesDialog>)call.Arguments[2]!).Value;   // what the dialog's script calls back
        // Plays the script's part by calling back with the base64 of "hello"; the final read of
        // the row shows that from-blob.txt was stored.
        await blobDialog.InvokeAsync(() => dialog.ReceiveFileFromJs(Convert.ToBase64String("hello"u8.ToArray()), "from-blob.txt"));

        // Components.Dialogs.UploadFilesDialog: the chosen file is read through InputFile.
        var fileDialog = host.Render<DialogsUploadFilesDialog>(p => p.Add(x => x.Files, Brief).Add(x => x.FieldId, "field_12").Add(x => x.TableId, 2).Add(x => x.RowId, 1));
        Assert.Contains("project-brief.txt", fileDialog.Markup);
        fileDialog.FindAll("i").First(i => i.TextContent == "download").Click();
        // The download goes through navigation with a dl query parameter, not through a JS open
        // call.
        Assert.DoesNotContain(host.JSInterop.Invocations, i => i.Identifier == "open");
        Assert.EndsWith("?dl=project-brief.txt", host.Services.GetRequiredService<NavigationManager>().Uri);
        // bUnit's InputFile helper supplies the chosen file's content as text.
        fileDialog.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("chosen", "chosen.txt"));
        await fileDialog.InvokeAsync(() => fileDialog.FindAll("button").First(b => b.TextContent == "Hochladen").Click());
        fileDialog.WaitForAssertion(() => Assert.Contains("Erfolgreich hochgeladen", fileDialog.Markup), AuthTests.Wait);
        fileDialog.WaitForAssertion(() => Assert.DoesNotContain("Erfolgreich hochgeladen", fileDialog.Markup), AuthTests.Wait);   // the selection is reset
        Assert.Contains("chosen.txt", fileDialog.FindAll(".rz-card").Last().TextContent);   // the refreshed list of the row's files

        // A file chosen while the result of an upload is shown stays chosen afterwards.
        fileDialog.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("again", "again.txt"));
        await fileDialog.InvokeAsync(() => fileDialog.FindAll("button").First(b => b.TextContent == "Hochladen").Click());
        fileDialog.WaitForAssertion(() => Assert.Contains("Erfolgreich hochgeladen", fileDialog.Markup), AuthTests.Wait);
        fileDialog.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("next", "next.txt"));
        // Gives the upload result time to clear, as it did after the first upload, before checking
        // that the later choice is still listed.
        await Task.Delay(3500);
        Assert.Contains("next.txt", fileDialog.Markup);

        // Reads the row back through IBaserowService to confirm that the original file and all
        // three uploads are in field_12.
        var files = await FilesOfProjectAsync(host);
        Assert.Contains("\"project-brief.txt\"", files);
        Assert.Contains("\"from-blob.txt\"", files);
        Assert.Contains("\"chosen.txt\"", files);
        Assert.Contains("\"again.txt\"", files);
    }

    [Fact]
    public void ActionBar_SearchPopup_AndFilterPopup_RunTheirActions()
    {
        using var host = new BlazorHost(server.BaseUrl);
        var done = new List<string>();
        var bar = host.Render<ActionBar>(p => p
            .Add(x => x.OnSearchClick, () => done.Add("search"))
            .Add(x => x.OnFilterClick, () => done.Add("filter"))
            .Add(x => x.MoreActions, [new ActionBar.FilterAction { Text = "Export", Icon = "download", OnClick = EventCallback.Factory.Create(this, () => done.Add("export")) }]));
        bar.FindAll("button").First(b => b.TextContent.Contains("Suchen")).Click();
        bar.FindAll("button").First(b => b.TextContent.Contains("Export")).Click();
        bar.FindAll("li").First(i => i.TextContent.Contains("Filter")).Click();       // the menu on small screens
        bar.FindAll("li").First(i => i.TextContent.Contains("Export")).Click();
        // The callbacks follow click order: the toolbar buttons first, then the small-screen menu
        // items, with Export reached both ways.
        Assert.Equal(["search", "export", "filter", "export"], done);

        string? searched = null;
        var search = host.Render<SearchPopup>(p => p.Add(x => x.OnSearch, text => searched = text));
        // Opens the popup so its input box is rendered.
        search.InvokeAsync(() => search.Instance.ToggleAsync(default));
        var box = search.Find("input");
        box.Input("Acme");          // typed ...
        box.KeyDown(Key.Enter);     // ... and Enter pressed before the box loses focus
        Assert.Equal("Acme", searched);

        List<FilterOption>? chosen = null;
        var filter = host.Render<FilterPopup>(p => p
            .Add(x => x.FilterOptions, [new FilterOption { Text = "Planned", Value = "1" }, new FilterOption { Text = "Running", Value = "2" }, new FilterOption { Text = "Done", Value = "3" }])
            .Add(x => x.OnFilter, options => chosen = options));
        filter.FindAll("li[role=option]").First(i => i.TextContent.Contains("Done")).Click();
        filter.FindAll("li[role=option]").First(i => i.TextContent.Contains("Planned")).Click();
        filter.FindAll("button").First(b => b.TextContent == "Anwenden").Click();
        // Done is clicked before Planned, yet the options come back as Planned then Done, so the
        // result follows list order, not click order.
        Assert.Equal(["Planned", "Done"], chosen!.Select(o => o.Text));
    }

    private sealed record Customer(int Id, string Name);

    [Fact]
    public void Badges_AndDatePicker_ShowTheValue_AndReportThePick()
    {
        using var host = new BlazorHost(server.BaseUrl);

        SelectOption? status = null;
        List<SelectOption> options = [new() { Id = 1, Value = "Planned", Color = "blue" }, new() { Id = 2, Value = "Running", Color = "green" }];
        var state = host.Render<BaserowStateBadge>(p => p.Add(x => x.Options, options).Add(x => x.SelectedOption, options[0]).Add(x => x.OnSelectionChanged, o => status = o));
        Assert.Equal("Planned", state.Find(".rz-badge").TextContent);
        state.Find(".rz-badge").Click();
        // The popup lists every option as a badge; picking Running reports option 2 and also
        // changes the main badge's text.
        state.FindAll(".status-popup .rz-badge").First(b => b.TextContent == "Running").Click();
        Assert.Equal(2, status?.Id);
        Assert.Equal("Running", state.Find(".rz-badge").TextContent);

        // Starts from a placeholder customer, so the check proves that the callback replaced it.
        Customer? customer = new(0, "unset");
        List<Customer> customers = [new(1, "Acme Corp"), new(2, "Globex")];
        var link = host.Render<LinkRowBadge<Customer>>(p => p.Add(x => x.Items, customers).Add(x => x.TextSelector, c => c.Name)
            .Add(x => x.ValueSelector, c => c.Id).Add(x => x.OnSelectionChanged, c => customer = c));
        // With no item selected, the badge shows the no-selection text.
        Assert.Equal("Keine Auswahl", link.Find(".rz-badge").TextContent);
        link.Find(".rz-badge").Click();
        Assert.Equal(["Acme Corp", "Globex"], link.FindAll(".linkrow-popup .rz-badge").Select(b => b.TextContent));
        link.FindAll(".linkrow-popup .rz-badge").First(b => b.TextContent == "Globex").Click();
        Assert.Equal(2, customer?.Id);
        Assert.Equal("Globex", link.Find(".rz-badge").TextContent);

        DateTime? picked = null;
        var date = host.Render<BaserowDateWithPicker>(p => p.Add(x => x.SelectedDateTime, new DateTime(2031, 1, 2, 10, 30, 0)).Add(x => x.OnDateTimeUpdated, d => picked = d));
        // The value is shown day first with hours and minutes: 2 January 2031 10:30 becomes
        // 02.01.2031 10:30.
        Assert.Contains("02.01.2031 10:30", date.Markup);
        // Clicking the stack opens the picker.
        date.Find(".rz-stack").Click();
        // The date is typed in the same day-first form; only the date part of the picked value is
        // compared.
        date.FindComponent<RadzenDatePicker<DateTime?>>().Find("input").Change("24.12.2031");
        date.FindAll("button").First(b => b.TextContent == "Übernehmen").Click();
        Assert.Equal(new DateTime(2031, 12, 24), picked?.Date);
        Assert.Contains("24.12.2031", date.Markup);
    }
}
