/*
 * Declares a marker attribute with no members, usable only on classes.
 */
namespace Microsoft.Extensions.Validation.Embedded;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : Attribute
{ }
