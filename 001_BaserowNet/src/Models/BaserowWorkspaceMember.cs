/*
 * Workspace member record whose first and last names are worked out from Name on every read by
 * splitting at the first space.
 */
using System;

namespace Baserow.Net.Models;

public class BaserowWorkspaceMember
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Name { get; set; } = string.Empty;

    public string FirstName => ParseFirstName();
    public string? LastName => ParseLastName();

    public string Email { get; set; } = string.Empty;
    public string Permissions { get; set; } = string.Empty;
    public DateTime CreatedOn { get; set; }
    public int Workspace { get; set; }
    public bool ToBeDeleted { get; set; }

    private string ParseFirstName()
    {
        if (string.IsNullOrEmpty(Name))
            return string.Empty;

        // A limit of two cuts only at the first space, so "Jo Ann Lee" gives the first name "Jo".
        var nameParts = Name.Split(' ', 2);
        return nameParts.Length > 0 ? nameParts[0] : string.Empty;
    }

    private string? ParseLastName()
    {
        if (string.IsNullOrEmpty(Name))
            return null;

        var nameParts = Name.Split(' ', 2);
        // The remainder becomes LastName, here "Ann Lee". A name with no space, such as "Jo",
        // gives null, as does an empty Name.
        return nameParts.Length > 1 ? nameParts[1] : null;
    }
}
