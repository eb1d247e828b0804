// Stand-in for the Baserow server (not Baserow itself): sign-in, sign-up, the signed-in user,
// workspace members, invitations and permissions, and the staff-only admin endpoints
// (AdminBaserowService and BaserowAuthenticationStateProvider).
using System.Text.Json.Nodes;
using static BaserowServer.Http;

namespace BaserowServer;

/// <summary>
/// Maps minimal-API endpoints onto a shared Store: sign-in and token refresh, sign-up, the
/// signed-in user's dashboard, workspace members and invitations, and staff-only administration of
/// users, workspaces and databases. Handlers with a body read it before their work, and most of
/// them run that work through S.Run with the HttpContext, getting the caller through Me(c). The
/// helpers at the end trim and check emails for uniqueness and normalize permissions to ADMIN or
/// MEMBER. They also refuse any change or removal that would leave a workspace without an ADMIN
/// member.
/// </summary>
public static class UserApi
{
    public static void Map(WebApplication app, Store S)
    {
        // ---- sign-in, sign-up, password mail, the signed-in user ----
        app.MapPost("/api/user/token-auth/", async (HttpContext c) =>
        {
            var b = await Body(c);
            return S.Run(c, () => S.SignIn(Json.Str(b["email"]) ?? Json.Str(b["username"]), Json.Str(b["password"])));
        });
        app.MapPost("/api/user/token-refresh/", async (HttpContext c) =>
        {
            var b = await Body(c);
            return S.Run(c, () => S.Refresh(Json.Str(b["refresh_token"]) ?? Json.Str(b["refresh"]) ?? Json.Str(b["token"])));
        });
        app.MapPost("/api/user/", async (HttpContext c) =>
        {
            var b = await Body(c);
            return S.Run(c, () =>
            {
                var name = Required(b, "name");
                var email = CheckEmail(S, Required(b, "email"), null);
                Store.CheckPassword(Json.Str(b["password"]));
                var u = new User { Id = S.NewId("user"), Email = email, FirstName = name, PasswordHash = Store.Hash(Json.Str(b["password"])!) };
                S.Users.Add(u);
                if (Json.Bool(b["authenticate"]) == false) return new JsonObject { ["user"] = Store.UserJson(u) };
                var answer = S.TokenAnswer(u, S.IssueRefresh(u));
                answer.Remove("permissions");
                return answer;
            });
        });
        app.MapPost("/api/user/send-reset-password-email/", async (HttpContext c) =>
        {
            var b = await Body(c);
            var email = Required(b, "email");
            lock (S.Gate) S.ResetPasswordRequests.Add((email, DateTime.UtcNow));   // no mail is sent; the request is only recorded
            app.Logger.LogInformation("Reset-password mail requested for {Email} (not sent by the stand-in)", email);
            return Results.NoContent();
        });
        app.MapGet("/api/user/dashboard/", (HttpContext c) => S.Run(c, () =>
        {
            var o = Store.UserJson(Me(c));
            o["workspace_invitations"] = Json.Arr(S.Invitations.Where(i => string.Equals(i.Email, Me(c).Email, StringComparison.OrdinalIgnoreCase)).Select(Store.InvitationJson));
            return o;
        }));

        // ---- workspace permissions, members, invitations ----
        app.MapGet("/api/workspaces/{ws:int}/permissions/", (HttpContext c, int ws) => S.Run(c, () => S.PermissionsOf(Me(c), S.WorkspaceFor(Me(c), ws))));
        app.MapGet("/api/workspaces/users/workspace/{ws:int}/", (HttpContext c, int ws) => S.Run(c, () =>
        {
            S.WorkspaceFor(Me(c), ws, admin: true);
            return Json.Arr(S.Members.Where(m => m.WorkspaceId == ws).OrderBy(m => m.Id).Select(S.MemberJson));
        }));
        app.MapPatch("/api/workspaces/users/{id:int}/", async (HttpContext c, int id) =>
        {
            var b = await Body(c);
            return S.Run(c, () =>
            {
                var m = MemberFor(S, Me(c), id);
                var permissions = Permission(Required(b, "permissions"));
                if (permissions != "ADMIN") KeepAnAdmin(S, m);
                m.Permissions = permissions;
                return S.MemberJson(m);
            });
        });
        app.MapDelete("/api/workspaces/users/{id:int}/", (HttpContext c, int id) => S.Run(c, () =>
        {
            var m = MemberFor(S, Me(c), id);
            if (m.UserId == Me(c).Id) throw ApiError.Bad("You cannot remove yourself from the workspace.", "ERROR_CANNOT_DELETE_YOURSELF_FROM_GROUP");
            KeepAnAdmin(S, m);
            S.Members.Remove(m);
            return Deleted(id);
        }));
        app.MapGet("/api/workspaces/invitations/workspace/{ws:int}/", (HttpContext c, int ws) => S.Run(c, () =>
        {
            S.WorkspaceFor(Me(c), ws, admin: true);
            return Json.Arr(S.Invitations.Where(i => i.WorkspaceId == ws).Select(Store.InvitationJson));
        }));
        app.MapPost("/api/workspaces/invitations/workspace/{ws:int}/", async (HttpContext c, int ws) =>
        {
            var b = await Body(c);
            return S.Run(c, () =>
            {
                S.WorkspaceFor(Me(c), ws, admin: true);
                var email = Required(b, "email");
                if (!email.Contains('@')) throw ApiError.Bad($"'{email}' is not an email address.");
                if (S.Users.Find(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)) is User u && S.Membership(u, ws) != null)
                    throw ApiError.Bad($"{email} is already a member of the workspace.", "ERROR_GROUP_USER_ALREADY_EXISTS");
                var inv = S.Invitations.Find(i => i.WorkspaceId == ws && string.Equals(i.Email, email, StringComparison.OrdinalIgnoreCase));
                if (inv == null) S.Invitations.Add(inv = new Invitation { Id = S.NewId("invitation"), WorkspaceId = ws, Email = email });
                inv.Permissions = Permission(Json.Str(b["permissions"]) ?? "MEMBER");
                inv.Message = Json.Str(b["message"]) ?? "";
                return Store.InvitationJson(inv);
            });
        });
        app.MapPost("/api/workspaces/invitations/{id:int}/accept/", (HttpContext c, int id) => S.Run(c, () =>
        {
            var inv = S.Invitations.Find(i => i.Id == id) ?? throw ApiError.NotFound("ERROR_GROUP_INVITATION_DOES_NOT_EXIST", $"The invitation {id} does not exist.");
            if (!string.Equals(inv.Email, Me(c).Email, StringComparison.OrdinalIgnoreCase))
                throw ApiError.Bad("The invitation was sent to another email address.", "ERROR_GROUP_INVITATION_EMAIL_MISMATCH");
            if (S.Membership(Me(c), inv.WorkspaceId) == null)
                S.Members.Add(new Member { Id = S.NewId("member"), WorkspaceId = inv.WorkspaceId, UserId = Me(c).Id, Permissions = inv.Permissions });
            S.Invitations.Remove(inv);
            return S.WorkspaceJson(S.Workspace(inv.WorkspaceId), Me(c));
        }));

        // ---- admin (staff only) ----
        app.MapGet("/api/admin/users/", (HttpContext c) => S.Run(c, () =>
        {
            Store.RequireStaff(Me(c));
            var search = c.Request.Query["search"].ToString();
            var users = S.Users.Where(u => search == "" || $"{u.Email} {u.FirstName} {u.LastName}".Contains(search, StringComparison.OrdinalIgnoreCase)).OrderBy(u => u.Id).ToList();
            return Page(c, users, S.AdminUserJson);
        }));
        app.MapGet("/api/admin/users/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { Store.RequireStaff(Me(c)); return S.AdminUserJson(S.UserById(id)); }));
        app.MapPatch("/api/admin/users/{id:int}/", async (HttpContext c, int id) =>
        {
            var b = await Body(c);
            return S.Run(c, () =>
            {
                Store.RequireStaff(Me(c));
                var u = S.UserById(id);
                var email = Json.Str(b["username"]) ?? Json.Str(b["email"]);
                var (active, staff, password) = (Json.Bool(b["is_active"]), Json.Bool(b["is_staff"]), Json.Str(b["password"]));
                if (u == Me(c) && (active == false || staff == false)) throw ApiError.Bad("You cannot deactivate yourself or take away your own staff rights.", "ERROR_CANNOT_DEACTIVATE_YOURSELF");
                if (password != null) Store.CheckPassword(password);
                if (email != null) u.Email = CheckEmail(S, email, u);
                if ((Json.Str(b["name"]) ?? Json.Str(b["first_name"])) is string first) u.FirstName = first;
                if (Json.Str(b["last_name"]) is string last) u.LastName = last;
                if (staff != null) u.IsStaff = staff.Value;
                if (active != null) { u.IsActive = active.Value; if (!u.IsActive) S.RevokeTokens(u); }
                if (password != null) u.PasswordHash = Store.Hash(password);
                return S.AdminUserJson(u);
            });
        });
        app.MapDelete("/api/admin/users/{id:int}/", (HttpContext c, int id) => S.Run(c, () =>
        {
            Store.RequireStaff(Me(c));
            var u = S.UserById(id);
            if (u == Me(c)) throw ApiError.Bad("You cannot delete yourself.", "ERROR_CANNOT_DELETE_YOURSELF");
            S.DeleteUser(u);
            return Deleted(id);
        }));
        app.MapPost("/api/admin/users/impersonate/", async (HttpContext c) =>
        {
            var b = await Body(c);
            return S.Run(c, () =>
            {
                Store.RequireStaff(Me(c));
                var u = S.UserById(Json.Int(b["user_id"]) ?? throw ApiError.Bad("'user_id' is required."));
                if (!u.IsActive) throw ApiError.Bad("A deactivated user cannot be impersonated.", "ERROR_DEACTIVATED_USER");
                var answer = S.TokenAnswer(u, S.IssueRefresh(u));
                answer["user_notifications"] = new JsonObject { ["unread_count"] = 0 };
                answer["active_licenses"] = new JsonObject { ["instance_wide"] = new JsonObject(), ["per_workspace"] = new JsonObject() };
                return answer;
            });
        });
        app.MapGet("/api/admin/dashboard/", (HttpContext c) => S.Run(c, () =>
        {
            Store.RequireStaff(Me(c));
            var now = DateTime.UtcNow;
            var o = new JsonObject
            {
                ["total_users"] = S.Users.Count, ["total_workspaces"] = S.Workspaces.Count, ["total_applications"] = S.Databases.Count,
                ["total_tables"] = S.Tables.Count, ["total_rows"] = S.Tables.Sum(t => t.Rows.Count),
            };
            foreach (var (label, days) in new[] { ("24_hours", 1), ("7_days", 7), ("30_days", 30) })
            {
                o[$"new_users_last_{label}"] = S.Users.Count(u => u.DateJoined > now.AddDays(-days));
                o[$"active_users_last_{label}"] = S.Users.Count(u => u.LastLogin > now.AddDays(-days));
            }
            return o;
        }));
        app.MapGet("/api/admin/workspaces/", (HttpContext c) => S.Run(c, () =>
        {
            Store.RequireStaff(Me(c));
            var search = c.Request.Query["search"].ToString();
            return Page(c, S.Workspaces.Where(w => w.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).OrderBy(w => w.Id).ToList(), S.AdminWorkspaceJson);
        }));
        app.MapGet("/api/admin/workspaces/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { Store.RequireStaff(Me(c)); return S.AdminWorkspaceJson(S.Workspace(id)); }));
        app.MapDelete("/api/admin/workspaces/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { Store.RequireStaff(Me(c)); S.DeleteWorkspace(S.Workspace(id)); return Deleted(id); }));
        app.MapGet("/api/admin/applications/", (HttpContext c) => S.Run(c, () =>
        {
            Store.RequireStaff(Me(c));
            var (search, type) = (c.Request.Query["search"].ToString(), c.Request.Query["type"].ToString());
            var list = S.Databases.Where(d => (type is "" or "database") && d.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).OrderBy(d => d.Id).ToList();
            return Page(c, list, S.DatabaseJson);
        }));
        app.MapGet("/api/admin/applications/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { Store.RequireStaff(Me(c)); return S.DatabaseJson(S.Database(id)); }));
        app.MapDelete("/api/admin/applications/{id:int}/", (HttpContext c, int id) => S.Run(c, () => { Store.RequireStaff(Me(c)); S.DeleteDatabase(S.Database(id)); return Deleted(id); }));
    }

    static string CheckEmail(Store S, string email, User? self)
    {
        email = email.Trim();
        if (!email.Contains('@')) throw ApiError.Bad($"'{email}' is not an email address.");
        if (S.Users.Any(u => u != self && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
            throw ApiError.Bad($"A user with the email {email} already exists.", "ERROR_EMAIL_ALREADY_EXISTS");
        return email;
    }
    static string Permission(string p) => p.ToUpperInvariant() is "ADMIN" or "MEMBER" ? p.ToUpperInvariant() : throw ApiError.Bad($"'{p}' is not a permission (ADMIN or MEMBER).");
    /// <summary>The workspace-user entry, if the signed-in user is ADMIN of its workspace.</summary>
    static Member MemberFor(Store S, User me, int id)
    {
        var m = S.Members.Find(x => x.Id == id) ?? throw ApiError.NotFound("ERROR_GROUP_USER_DOES_NOT_EXIST", $"The workspace user {id} does not exist.");
        S.WorkspaceFor(me, m.WorkspaceId, admin: true);
        return m;
    }
    static void KeepAnAdmin(Store S, Member m)
    {
        if (m.Permissions == "ADMIN" && !S.Members.Any(x => x != m && x.WorkspaceId == m.WorkspaceId && x.Permissions == "ADMIN"))
            throw ApiError.Bad("The workspace must keep at least one ADMIN.", "ERROR_GROUP_USER_IS_LAST_ADMIN");
    }
}
