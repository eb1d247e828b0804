/*
 * Property attribute carrying a date/time format string that is fixed in the constructor.
 */
using System;

namespace Baserow.Net.Models.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DateTimeFormatAttribute : Attribute
    {
        public string Format { get; }
        public DateTimeFormatAttribute(string format)
        {
            Format = format;
        }
    }
}
