/*
 * Id and name pair whose text form is just the name.
 */
namespace Baserow.Net.Models.References;


public class CollaboratorReference
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public override string ToString() => Name;
}
