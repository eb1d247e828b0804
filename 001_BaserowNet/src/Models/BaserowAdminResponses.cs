namespace Baserow.Net.Models;

public class BaserowUsersInfoResponse
{
    public int Count { get; set; }
    public List<BaserowUserInfo> Results { get; set; } = new List<BaserowUserInfo>();
}

public class BaserowWorkspacesResponse
{
    public int Count { get; set; }
    public List<BaserowWorkspace> Results { get; set; } = new List<BaserowWorkspace>();
}

public class BaserowDatabasesResponse
{
    public int Count { get; set; }
    public List<BaserowDatabase> Results { get; set; } = new List<BaserowDatabase>();
}

/// <summary>
/// Counts of the admin dashboard.
/// </summary>
public class BaserowDashboard
{
    public int TotalUsers { get; set; }
    public int TotalWorkspaces { get; set; }
    public int TotalApplications { get; set; }
}
