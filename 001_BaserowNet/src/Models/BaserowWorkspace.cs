/*
 * Workspace record with member users, a permissions string, an unread notification count and a
 * loosely typed map of enabled AI models. Collections default to empty.
 */
using System.Collections.Generic;

namespace Baserow.Net.Models;



public class BaserowWorkspace
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public List<BaserowUser> Users { get; set; } = new List<BaserowUser>();
    public string Permissions { get; set; } = string.Empty;
    public int UnreadNotificationsCount { get; set; }
    public Dictionary<string, object> GenerativeAiModelsEnabled { get; set; } = new Dictionary<string, object>();
}
