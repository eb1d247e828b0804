/*
 * Drives the user management page as different accounts against the shared server. An admin sees a
 * members grid and an other-users grid, a plain member is refused, and a promoted member sees the
 * members grid alone. OpenPageAsync renders RadzenComponents beside the page so its dialogs and
 * notifications appear, and every action opens a dialog from a row button found by its title and
 * confirms through ClickInDialogAsync. Changes made here, such as the promotion, the new account
 * and the new password, stay on the server fixture the class shares.
 */
using AngleSharp.Dom;
using Baserow.Net.Blazor.Components.Pages;
using Bunit;
using Bunit.Rendering;
using Radzen.Blazor;

namespace Baserow.Net.Blazor.Tests;

/// <summary>Job 19: the user management page /baserow-users and its dialogs.</summary>
public class UserManagementTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>The page with the dialog and notification hosts the host's layout brings.</summary>
    private static async Task<IRenderedComponent<ContainerFragment>> OpenPageAsync(BlazorHost host, string email, string password)
    {
        await host.SignInAsync(email, password);
        var cut = host.Render(b =>
        {
            // Without RadzenComponents in the tree, dialogs and notifications opened by the page
            // would have no host, and .rz-dialog and .rz-notification would never appear.
            b.OpenComponent<RadzenComponents>(0);
            b.CloseComponent();
            b.OpenComponent<UserManagementPage>(1);
            b.CloseComponent();
        });
        // The page is ready only once its loading text is gone; rows queried earlier would be
        // missing.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Benutzerdaten werden geladen", cut.Markup), AuthTests.Wait);
        return cut;
    }

    /// <summary>The grid row of a user (members grid first, then the other users).</summary>
    private static IElement Row(IRenderedComponent<ContainerFragment> cut, string email) =>
        cut.FindAll("tr.rz-data-row").First(r => r.TextContent.Contains(email));

    /// <summary>Clicks a button of the open dialog, once the dialog shows it.</summary>
    private static async Task ClickInDialogAsync(IRenderedComponent<ContainerFragment> cut, string text)
    {
        // Dialog content renders asynchronously, so the button is waited for first; the click then
        // takes the first button whose text contains the given words.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".rz-dialog button"), b => b.TextContent.Contains(text)), AuthTests.Wait);
        await cut.InvokeAsync(() => cut.FindAll(".rz-dialog button").First(b => b.TextContent.Contains(text)).Click());
    }

    /// <summary>
    /// Expects exactly two grids: the first holds workspace members only and the second holds only
    /// users outside the workspace.
    /// </summary>
    [Fact]
    public async Task Page_ListsTheWorkspaceMembers_AndTheOtherUsers()
    {
        using var host = new BlazorHost(server.BaseUrl);
        var cut = await OpenPageAsync(host, "admin@example.com", "admin123");

        var grids = cut.FindAll(".rz-data-grid");
        Assert.Equal(2, grids.Count);
        Assert.Contains("admin@example.com", grids[0].TextContent);
        Assert.Contains("member@example.com", grids[0].TextContent);
        Assert.DoesNotContain("outsider@example.com", grids[0].TextContent);
        Assert.Contains("outsider@example.com", grids[1].TextContent);
        Assert.DoesNotContain("member@example.com", grids[1].TextContent);
    }

    /// <summary>
    /// A plain member first gets the no-permission text. The admin then promotes that member to
    /// ADMIN and sends a password reset, and the promoted member must then see the members grid
    /// without an error notification.
    /// </summary>
    [Fact]
    public async Task MemberDialogs_MakeAMemberWorkspaceAdmin_AndSendThePasswordMail()
    {
        // Each host lives in its own using block, so one account's session is disposed before the
        // next account signs in.
        using (var member = new BlazorHost(server.BaseUrl))
            Assert.Contains("Keine Berechtigung", (await OpenPageAsync(member, "member@example.com", "member123")).Markup);

        using (var host = new BlazorHost(server.BaseUrl))
        {
            var cut = await OpenPageAsync(host, "admin@example.com", "admin123");
            await cut.InvokeAsync(() => Row(cut, "member@example.com").QuerySelector("button[title='Berechtigungen ändern']")!.Click());
            cut.WaitForAssertion(() => Assert.Contains("Berechtigungen für member@example.com", cut.Find(".rz-dialog").TextContent), AuthTests.Wait);
            // The role is picked by clicking the selectbar radio whose text contains ADMIN; the
            // grid row must show the new role after saving.
            await cut.InvokeAsync(() => cut.FindAll(".rz-dialog .rz-selectbar [role=radio]").First(o => o.TextContent.Contains("ADMIN")).Click());
            await ClickInDialogAsync(cut, "Speichern");
            cut.WaitForAssertion(() => Assert.Contains("ADMIN", Row(cut, "member@example.com").TextContent), AuthTests.Wait);

            await cut.InvokeAsync(() => Row(cut, "member@example.com").QuerySelector("button[title='Passwort zurücksetzen']")!.Click());
            await ClickInDialogAsync(cut, "Passwort zurücksetzen");
            // The dialog must close before the notification naming the member's address is
            // checked.
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".rz-dialog")), AuthTests.Wait);
            Assert.Contains("member@example.com gesendet", cut.Find(".rz-notification").TextContent);
        }

        using (var promoted = new BlazorHost(server.BaseUrl))
        {
            // A workspace admin who is not staff manages the members; the staff-only user list stays away.
            var cut = await OpenPageAsync(promoted, "member@example.com", "member123");
            Assert.Contains("admin@example.com", cut.Find(".rz-data-grid").TextContent);
            // Only one grid may render for a workspace admin who is not staff, and no error
            // notification may appear from the withheld user list.
            Assert.Single(cut.FindAll(".rz-data-grid"));
            Assert.Empty(cut.FindAll(".rz-notification-error"));
        }
    }

    /// <summary>
    /// Creates an account through the new-user dialog, renames an existing user, changes that
    /// user's password, and proves the change by signing in at the server fixture with the new
    /// password.
    /// </summary>
    [Fact]
    public async Task UserDialogs_CreateAUser_EditAUser_AndChangeAPassword()
    {
        using var host = new BlazorHost(server.BaseUrl);
        var cut = await OpenPageAsync(host, "admin@example.com", "admin123");

        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Neuen Benutzer anlegen")).Click());
        cut.WaitForElement(".rz-dialog input", AuthTests.Wait);
        // Dialog inputs are addressed by position: 0 gets the name, 2 the address and 3 the
        // password, while input 1 is left empty, so reordering the dialog's fields breaks these
        // indexes.
        await cut.InvokeAsync(() => cut.FindAll(".rz-dialog input")[0].Change("Nora"));
        await cut.InvokeAsync(() => cut.FindAll(".rz-dialog input")[2].Change("nora@example.com"));
        await cut.InvokeAsync(() => cut.FindAll(".rz-dialog input")[3].Change("welcome123"));
        await ClickInDialogAsync(cut, "Benutzer anlegen");
        // The new account is expected in the first grid, which holds workspace members.
        cut.WaitForAssertion(() => Assert.Contains("nora@example.com", cut.FindAll(".rz-data-grid")[0].TextContent), AuthTests.Wait);

        await cut.InvokeAsync(() => Row(cut, "outsider@example.com").QuerySelector("button[title='Benutzer bearbeiten']")!.Click());
        cut.WaitForElement(".rz-dialog input", AuthTests.Wait);
        await cut.InvokeAsync(() => cut.FindAll(".rz-dialog input")[0].Change("Otto"));
        await ClickInDialogAsync(cut, "Speichern");
        cut.WaitForAssertion(() => Assert.Contains("Otto", Row(cut, "outsider@example.com").TextContent), AuthTests.Wait);

        await cut.InvokeAsync(() => Row(cut, "outsider@example.com").QuerySelector("button[title='Passwort ändern']")!.Click());
        cut.WaitForElement(".rz-dialog input[type=password]", AuthTests.Wait);
        await cut.InvokeAsync(() => cut.Find(".rz-dialog input[type=password]").Change("changed123"));
        await ClickInDialogAsync(cut, "Ändern");
        cut.WaitForAssertion(() => Assert.Contains("Passwort geändert", cut.Find(".rz-notification").TextContent), AuthTests.Wait);
        // Signing in with the changed password throws if the server refuses it, which fails the
        // test.
        await server.SignInAsync("outsider@example.com", "changed123");
    }
}
