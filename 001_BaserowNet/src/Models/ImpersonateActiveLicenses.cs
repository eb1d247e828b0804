/*
 * License maps read from the instance_wide and per_workspace keys. Each stays null when its key is
 * absent.
 */
using System.Text.Json.Serialization;

namespace Baserow.Net.Models;


public class ImpersonateActiveLicenses
{
	[JsonPropertyName("instance_wide")]
	public Dictionary<string, object>? Instance_wide { get; set; }

	[JsonPropertyName("per_workspace")]
	public Dictionary<string, object>? Per_workspace { get; set; }
}
