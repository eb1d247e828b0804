/*
 * Exercises AdminBaserowService end to end through the shared StandIn fixture. Each test builds an
 * admin service from a principal that carries the admin token, sometimes with extra claims. It
 * then walks one resource through listing, creating, reading, updating and deleting. Each step
 * reads back what the step before it changed, so the order of calls inside a test matters. The
 * tests rely on seeded data such as the staff account and workspace 1, and new users get unique
 * addresses so that repeated runs against the same server do not collide.
 */
using System.Security.Claims;
using Baserow.Net.Models;

namespace Baserow.Net.Tests;

/// <summary>Job 15: AdminBaserowService, signed in as the seed's staff user, against the stand-in.</summary>
[Collection(StandInCollection.Name)]
public class AdminTests(StandIn standIn)
{
    /// <summary>
    /// Appends a fresh GUID in "N" format (32 hex digits, no dashes) to the prefix, so each call
    /// yields an address that no earlier run has used.
    /// </summary>
    static string NewEmail(string who) => $"{who}.{Guid.NewGuid():N}@example.com";

    [Fact]
    public async Task Users_ListGetCreateUpdatePasswordResetMailImpersonateDelete()
    {
        // This principal carries only the admin token and no extra claims, yet the seeded staff
        // account must still appear in the user list.
        var admin = standIn.Admin(StandIn.User(standIn.AdminToken));
        Assert.Contains(await admin.GetUsersAsync(), u => u.Email == "admin@example.com" && u.Is_staff);

        var email = NewEmail("ann");
        // The response bundles the created user with a token, and the next assertion checks that
        // the token is not empty.
        var created = await admin.CreateUserAsync(new CreateUserRequest { Name = "Ann", Email = email, Password = "first-pass" });
        Assert.Equal(email, created.User.email);
        Assert.NotEmpty(created.Token);
        var id = created.User.Id;
        var info = await admin.GetUserAsync(id);
        Assert.Equal(("Ann", true, false), (info.First_name, info.Is_active, info.Is_staff));

        var updated = await admin.UpdateUserAsync(id, new UpdateUserRequest { FirstName = "Annie", LastName = "Smith", IsActive = true });
        // Username is expected to stay equal to the email while the first and last names change.
        Assert.Equal(("Annie", "Smith", email), (updated.First_name, updated.Last_name, updated.Username));

        // The updated user object is passed along with the new password, and signing in with that
        // password afterwards proves the change reached the server.
        await admin.ChangeUserPasswordAsync(id, updated, "second-pass");
        Assert.NotEmpty(await standIn.Server.SignInAsync(email, "second-pass"));
        // The address is padded with spaces and upper-cased; only completion without an exception
        // is checked here.
        await admin.SendResetPasswordEmailAsync($" {email.ToUpperInvariant()} ");

        // The token returned by the impersonation drives a plain service, which must see exactly
        // workspace 1 with MEMBER rights.
        var asMember = await admin.ImpersonateUserAsync(2);
        var seen = await standIn.Baserow(asMember).GetWorkspacesAsync();
        Assert.Equal([(1, "MEMBER")], seen.Select(w => (w.Id, w.Permissions)));

        await admin.DeleteUserAsync(id);
        Assert.DoesNotContain(await admin.GetUsersAsync(), u => u.Id == id);
        // After deletion the admin getter throws HttpRequestException instead of returning null,
        // unlike the plain getters in RuleTests.NotFound_GivesNull.
        await Assert.ThrowsAsync<HttpRequestException>(() => admin.GetUserAsync(id));
    }

    [Fact]
    public async Task WorkspacesMembersInvitations_CreateUserIntoWorkspaceChangeRemoveInviteAcceptDelete()
    {
        var workspace = await standIn.Baserow().CreateWorkspaceAsync("Team");
        // The second argument is expected to become the default workspace, which the next
        // assertion checks.
        var admin = standIn.Admin(StandIn.User(standIn.AdminToken, new Claim("is_workspace_admin", "true")), workspace.Id);
        Assert.Equal(workspace.Id, (await admin.GetDefaultWorkspaceAsync()).Id);
        Assert.Contains(await admin.GetWorkspacesAsync(), w => w.Id == workspace.Id);
        // Unlike GetWorkspacesAsync, this call must also list a seeded workspace that the admin
        // did not create here.
        Assert.Contains(await admin.GetAllWorkspacesAsync(), w => w.Name == "Outsider Workspace");
        Assert.Equal("Team", (await admin.GetWorkspaceByIdAsync(workspace.Id)).Name);

        var bob = NewEmail("bob");
        // The invitation returned alongside the user carries the default workspace id set above
        // and the message that was passed in.
        var (user, invitation) = await admin.CreateUserAndAddToDefaultWorkspaceAsync(
            new CreateUserRequest { Name = "Bob", Email = bob, Password = "bob-secret" }, "Welcome");
        Assert.Equal((bob, workspace.Id, "Welcome"), (user.email, invitation.Workspace, invitation.Message));
        var carl = NewEmail("carl");
        await admin.CreateUserAndAddToWorkspaceAsync(new CreateUserRequest { Name = "Carl", Email = carl, Password = "carl-secret" }, workspace.Id, "Hi", "ADMIN");

        var members = await admin.GetWorkspaceMembersAsync(workspace.Id);
        // The order is checked too: the creating admin comes first, then the two new users in
        // creation order; the default overload gave MEMBER and the explicit one ADMIN.
        Assert.Equal([("admin@example.com", "ADMIN"), (bob, "MEMBER"), (carl, "ADMIN")], members.Select(m => (m.Email, m.Permissions)));
        var bobMember = members.Single(m => m.Email == bob);
        Assert.Equal((user.Id, "Bob"), (bobMember.UserId, bobMember.FirstName));

        // The membership id, not the user id, identifies the member for the permission change and
        // the removal.
        Assert.Equal("ADMIN", (await admin.UpdateWorkspaceMemberPermissionsAsync(bobMember.Id, "ADMIN")).Permissions);
        await admin.RemoveUserFromWorkspaceAsync(bobMember.Id);
        Assert.DoesNotContain(await admin.GetWorkspaceMembersAsync(workspace.Id), m => m.Email == bob);

        var invite = await admin.InviteUserToWorkspaceAsync(workspace.Id, new InviteUserRequest { Email = "member@example.com", Message = "Join us" });
        Assert.Equal(("member@example.com", "MEMBER"), (invite.Email, invite.Permissions));
        // Accepting uses the invited account's own token rather than the admin's, and the call
        // returns the workspace that was joined.
        Assert.Equal(workspace.Id, (await admin.AcceptUserByInvitedWorkspoce(standIn.MemberToken, invite.Id))!.Id);
        Assert.Contains(await admin.GetWorkspaceMembersAsync(workspace.Id), m => m.Email == "member@example.com");

        await admin.DeleteWorkspaceAsync(workspace.Id);
        await Assert.ThrowsAsync<HttpRequestException>(() => admin.GetWorkspaceByIdAsync(workspace.Id));
    }

    [Fact]
    public async Task DashboardDatabasesAndStaffChecks()
    {
        var user = StandIn.User(standIn.AdminToken, new Claim("is_staff", bool.TrueString), new Claim("is_workspace_admin", "true"));
        var admin = standIn.Admin(user);
        Assert.True(await admin.IsCurrentUserStaffAsync());
        Assert.True(await admin.IsCurrentUserWorkspaceAdminAsync());

        var dashboard = await admin.GetDashboardAsync();
        // Lower bounds rather than exact counts, because other tests on the same server may have
        // added or left behind users, workspaces and databases.
        Assert.True(dashboard.TotalUsers >= 3 && dashboard.TotalWorkspaces >= 2 && dashboard.TotalApplications >= 1);

        var db = await standIn.NewDatabaseAsync("Admin job");
        // The admin listing reports each database together with its owning workspace, which here
        // is workspace 1.
        Assert.Contains(await admin.GetAllDatabasesAsync(), d => d.Id == db.Id && d.Workspace.Id == 1);
        Assert.Equal("Admin job", (await admin.GetDatabaseByIdAsync(db.Id)).Name);
        await admin.DeleteDatabaseAsync(db.Id);
        // The deletion is read back through the plain service, which gives null for a missing
        // database.
        Assert.Null(await standIn.Baserow().GetDatabaseAsync(db.Id));
    }
}
