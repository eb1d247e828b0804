/*
 * Builds BaserowFilter objects through one static factory per condition, each pairing a field name
 * with a fixed filter-type string and an optional value. No method checks its arguments or keeps
 * state, so filters can be created in any order and gathered into a list such as
 * BaserowQueryOptions.Filters. Several methods emit the same type string and differ only in the
 * static type of the value they accept.
 */
using Baserow.Net.Utils;

namespace Basrow.Net.Utils;

public static class BaserowFilterBuilder
{
    public static BaserowFilter Equal(string field, object value) =>
        new() { Field = field, Type = "equal", Value = value };

    public static BaserowFilter NotEqual(string field, object value) =>
        new() { Field = field, Type = "not_equal", Value = value };

    public static BaserowFilter Contains(string field, string value) =>
        new() { Field = field, Type = "contains", Value = value };

    public static BaserowFilter NotContains(string field, string value) =>
        new() { Field = field, Type = "contains_not", Value = value };

    /// <summary>
    /// The empty and not_empty conditions take no operand, so Value is left null; InThisMonth and
    /// InThisYear below do the same.
    /// </summary>
    public static BaserowFilter Empty(string field) =>
        new() { Field = field, Type = "empty", Value = null };

    public static BaserowFilter NotEmpty(string field) =>
        new() { Field = field, Type = "not_empty", Value = null };

    public static BaserowFilter HigherThan(string field, object value) =>
        new() { Field = field, Type = "higher_than", Value = value };

    public static BaserowFilter LowerThan(string field, object value) =>
        new() { Field = field, Type = "lower_than", Value = value };

    /// <summary>
    /// The date string is stored exactly as given, so it must already be in a format the receiving
    /// end accepts.
    /// </summary>
    public static BaserowFilter DateEqual(string field, string date) =>
        new() { Field = field, Type = "date_equal", Value = date };

    public static BaserowFilter DateBefore(string field, string date) =>
        new() { Field = field, Type = "date_before", Value = date };

    public static BaserowFilter DateAfter(string field, string date) =>
        new() { Field = field, Type = "date_after", Value = date };

    /// <summary>
    /// Link-row filters take the integer id of the linked row, not its displayed text.
    /// </summary>
    public static BaserowFilter LinkRowHas(string field, int linkId) =>
        new() { Field = field, Type = "link_row_has", Value = linkId };

    public static BaserowFilter LinkRowHasNot(string field, int linkId) =>
        new() { Field = field, Type = "link_row_has_not", Value = linkId };

    public static BaserowFilter HasFileType(string field, string fileType) =>
        new() { Field = field, Type = "has_file_type", Value = fileType };

    public static BaserowFilter FilenameContains(string field, string filename) =>
        new() { Field = field, Type = "filename_contains", Value = filename };

    public static BaserowFilter InThisMonth(string field) => new() { Field = field, Type = "date_equals_month", Value = null };

    public static BaserowFilter InThisYear(string field) => new() { Field = field, Type = "date_equals_year", Value = null };

    public static BaserowFilter SingleSelectEqual(string field, string value) =>
        new() { Field = field, Type = "single_select_equal", Value = value };

    /// <summary>
    /// Emits the same single_select_equal type as SingleSelectEqual but boxes an int option id as
    /// Value, so the two results differ only in the value's runtime type.
    /// </summary>
    public static BaserowFilter SingleSelectEqualById(string field, int optionId) =>
        new() { Field = field, Type = "single_select_equal", Value = optionId };

    public static BaserowFilter SingleSelectNotEqual(string field, string value) =>
        new() { Field = field, Type = "single_select_not_equal", Value = value };

    /// <summary>
    /// This emits the generic contains type, giving the same result as Contains and TextContains
    /// for the same arguments.
    /// </summary>
    public static BaserowFilter SingleSelectContains(string field, string value) =>
        new() { Field = field, Type = "contains", Value = value };

    public static BaserowFilter MultipleSelectHas(string field, string value) =>
        new() { Field = field, Type = "multiple_select_has", Value = value };

    public static BaserowFilter MultipleSelectHasNot(string field, string value) =>
        new() { Field = field, Type = "multiple_select_has_not", Value = value };

    /// <summary>
    /// The bool is boxed into Value, so it stays a boolean rather than becoming text.
    /// </summary>
    public static BaserowFilter BooleanEqual(string field, bool value) =>
        new() { Field = field, Type = "boolean", Value = value };

    /// <summary>
    /// NumberEqual, NumberHigherThan and NumberLowerThan reuse the equal, higher_than and
    /// lower_than types of the object-typed methods, only narrowing the value to decimal.
    /// </summary>
    public static BaserowFilter NumberEqual(string field, decimal value) =>
        new() { Field = field, Type = "equal", Value = value };

    public static BaserowFilter NumberHigherThan(string field, decimal value) =>
        new() { Field = field, Type = "higher_than", Value = value };

    public static BaserowFilter NumberLowerThan(string field, decimal value) =>
        new() { Field = field, Type = "lower_than", Value = value };

    /// <summary>
    /// Gives the same result as Equal with a string value; only the parameter type is narrower.
    /// </summary>
    public static BaserowFilter TextEqual(string field, string value) =>
        new() { Field = field, Type = "equal", Value = value };

    public static BaserowFilter TextContains(string field, string value) =>
        new() { Field = field, Type = "contains", Value = value };
}
