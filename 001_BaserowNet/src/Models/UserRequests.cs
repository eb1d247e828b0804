namespace Baserow.Net.Models;

/// <summary>
/// Signup body. Password stays null when left blank. Authenticate asks the server for a token in
/// the answer, which CreateUserAndAddToWorkspaceAsync needs to accept the invitation.
/// </summary>
public class CreateUserRequest
{
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Password { get; set; }
    public bool Authenticate { get; set; } = true;
}

public class UpdateUserRequest
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Username { get; set; }
    public bool IsActive { get; set; }
    public bool IsStaff { get; set; }
}

public class InviteUserRequest
{
    public string Email { get; set; } = string.Empty;
    public string Permissions { get; set; } = "MEMBER";
    public string Message { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
}

public class BaserowWorkspaceInvitation
{
    public int Id { get; set; }
    public int Workspace { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Permissions { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
