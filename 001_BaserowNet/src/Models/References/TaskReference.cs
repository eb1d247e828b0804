/*
 * Id, text and order triple; Value and Order start empty.
 */
namespace Baserow.Net.Models.References;


public class TaskReference
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public string Order { get; set; } = string.Empty;
}
