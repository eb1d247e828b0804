/*
 * Response model for impersonation: token strings, user session, user, permissions, notification
 * info and active licenses. Each is nullable and mapped to its snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace Baserow.Net.Models;


public class ImpersonateUserInfo
{
	[JsonPropertyName("token")]
	public string? Token { get; set; }

	[JsonPropertyName("access_token")]
	public string? Access_token { get; set; }

	[JsonPropertyName("refresh_token")]
	public string? Refresh_token { get; set; }

	[JsonPropertyName("user_session")]
	public string? User_session { get; set; }

	[JsonPropertyName("user")]
	public ImpersonateUser? User { get; set; }

	[JsonPropertyName("permissions")]
	public List<ImpersonatePermission>? Permissions { get; set; }

	/// <summary>
	/// Nested object rather than a plain number; see ImpersonateUserNotifications.
	/// </summary>
	[JsonPropertyName("user_notifications")]
	public ImpersonateUserNotifications? User_notifications { get; set; }

	[JsonPropertyName("active_licenses")]
	public ImpersonateActiveLicenses? Active_licenses { get; set; }
}
