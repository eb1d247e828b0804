/*
 * Property attribute that records a Baserow field name, plus an optional numeric ID, type,
 * required flag and default value. Only the name is fixed at construction.
 */
using System;

namespace Baserow.Net.Models.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class BaserowFieldAttribute : Attribute
    {
        public string FieldName { get; }
        /// <summary>
        /// Null after the name-only constructor unless it is set as a named argument.
        /// </summary>
        public int? FieldId { get; set; }
        public string? FieldType { get; set; }
        public bool IsRequired { get; set; }
        public object? DefaultValue { get; set; }

        // Constructor with field name only
        public BaserowFieldAttribute(string fieldName)
        {
            FieldName = fieldName;
        }

        // Constructor with both field ID and name (recommended)
        public BaserowFieldAttribute(int fieldId, string fieldName)
        {
            FieldName = fieldName;
            FieldId = fieldId;
        }
    }
}
