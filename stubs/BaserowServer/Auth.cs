// Stand-in for the Baserow server (not Baserow itself): passwords, access and refresh tokens.
// Tokens are random opaque strings kept in memory with an expiry (no JWT library).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BaserowServer;

public sealed partial class Store
{
    public int AccessSeconds = 600, RefreshSeconds = 7 * 24 * 3600;
    readonly Dictionary<string, (int UserId, DateTime Expires)> accessTokens = [], refreshTokens = [];

    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32))}";
    }
    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split(':');
        return parts.Length == 2 && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(parts[1]),
            Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), 10000, HashAlgorithmName.SHA256, 32));
    }
    public static void CheckPassword(string? password)
    {
        if (password == null || password.Length < 8) throw ApiError.Bad("The password must be at least 8 characters long.");
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public string IssueAccess(User u) { var t = NewToken(); accessTokens[t] = (u.Id, DateTime.UtcNow.AddSeconds(AccessSeconds)); return t; }
    public string IssueRefresh(User u) { var t = NewToken(); refreshTokens[t] = (u.Id, DateTime.UtcNow.AddSeconds(RefreshSeconds)); return t; }
    public void RevokeTokens(User u)
    {
        foreach (var k in accessTokens.Where(x => x.Value.UserId == u.Id).Select(x => x.Key).ToList()) accessTokens.Remove(k);
        foreach (var k in refreshTokens.Where(x => x.Value.UserId == u.Id).Select(x => x.Key).ToList()) refreshTokens.Remove(k);
    }

    /// <summary>The user of an "Authorization: JWT &lt;access token&gt;" header (Bearer is taken too); 401 otherwise.</summary>
    public User Authenticate(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            throw new ApiError(401, "ERROR_NOT_AUTHENTICATED", "Authentication credentials were not provided (Authorization: JWT <access token>).");
        var parts = header.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !(parts[0].Equals("JWT", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(401, "ERROR_INVALID_ACCESS_TOKEN", "The Authorization header must read 'JWT <access token>'.");
        return UserOfToken(accessTokens, parts[1]) ?? throw new ApiError(401, "ERROR_INVALID_ACCESS_TOKEN", "The access token is invalid or has expired.");
    }
    User? UserOfToken(Dictionary<string, (int UserId, DateTime Expires)> tokens, string token)
    {
        if (!tokens.TryGetValue(token, out var t)) return null;
        if (t.Expires <= DateTime.UtcNow) { tokens.Remove(token); return null; }
        return Users.Find(u => u.Id == t.UserId && u.IsActive);
    }

    /// <summary>The answer of token-auth: both tokens, their lifetime and the user.</summary>
    public JsonObject SignIn(string? email, string? password)
    {
        var u = Users.Find(x => string.Equals(x.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (u == null || password == null || !Verify(password, u.PasswordHash))
            throw new ApiError(401, "ERROR_INVALID_CREDENTIALS", "No active account found with the given credentials.");
        if (!u.IsActive) throw new ApiError(401, "ERROR_DEACTIVATED_USER", "The user account is deactivated.");
        u.LastLogin = DateTime.UtcNow;
        return TokenAnswer(u, IssueRefresh(u));
    }
    public JsonObject Refresh(string? refreshToken)
    {
        var u = refreshToken == null ? null : UserOfToken(refreshTokens, refreshToken);
        return u == null
            ? throw new ApiError(401, "ERROR_INVALID_REFRESH_TOKEN", "The refresh token is invalid or has expired.")
            : TokenAnswer(u, null);
    }
    public JsonObject TokenAnswer(User u, string? refresh)
    {
        var access = IssueAccess(u);
        var o = new JsonObject
        {
            ["user"] = UserJson(u), ["token"] = access, ["access_token"] = access, ["expires_in"] = AccessSeconds,
            ["user_session"] = NewToken()[..16], ["permissions"] = PermissionsOf(u, null),
        };
        if (refresh != null) o["refresh_token"] = refresh;
        return o;
    }
    /// <summary>The permission managers' answer; "basic" carries is_admin for the workspace.</summary>
    public JsonArray PermissionsOf(User u, Workspace? w) =>
    [
        new JsonObject { ["name"] = "view_ownership", ["permissions"] = new JsonObject() },
        new JsonObject { ["name"] = "staff", ["permissions"] = new JsonObject { ["staff_only_operations"] = new JsonArray("settings.update", "invitation.read"), ["is_staff"] = u.IsStaff } },
        new JsonObject { ["name"] = "basic", ["permissions"] = new JsonObject
        {
            ["admin_only_operations"] = new JsonArray("workspace.update", "workspace.delete", "workspace.list_invitations", "workspace.create_invitation",
                "workspace.list_workspace_users", "workspace_user.update", "workspace_user.delete"),
            ["is_admin"] = w != null && Membership(u, w.Id)?.Permissions == "ADMIN",
        } },
    ];
}
