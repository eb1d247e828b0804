using System.Text.Json;
using System.Text.Json.Serialization;

namespace Baserow.Net.Models;


public class ImpersonateUser
{
	[JsonPropertyName("id")]
	public int Id { get; set; }

	[JsonPropertyName("username")]
	public string? Username { get; set; }

	[JsonPropertyName("first_name")]
	public string? First_name { get; set; }

	[JsonPropertyName("is_staff")]
	public bool Is_staff { get; set; }
}

public class ImpersonatePermission
{
	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("permissions")]
	public JsonElement? Permissions { get; set; }
}
