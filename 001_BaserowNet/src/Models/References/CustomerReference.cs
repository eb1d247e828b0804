/*
 * Plain id and name pair; Name starts empty instead of null.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace Baserow.Net.Models.References;

public class CustomerReference
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
