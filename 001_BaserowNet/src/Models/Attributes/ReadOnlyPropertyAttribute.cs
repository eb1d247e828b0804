/*
 * Marker attribute for properties that carries no data beyond its presence.
 */
namespace Baserow.Net.Models.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyPropertyAttribute : Attribute
    {
        public ReadOnlyPropertyAttribute()
        {
        }
    }
}
