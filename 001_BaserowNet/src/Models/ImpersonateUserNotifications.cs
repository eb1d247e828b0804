/*
 * Maps unread_count; a missing key leaves the count at zero.
 */
using System.Text.Json.Serialization;

namespace Baserow.Net.Models;


public class ImpersonateUserNotifications
{
	[JsonPropertyName("unread_count")]
	public int Unread_count { get; set; }
}
