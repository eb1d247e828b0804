/*
 * Gives each filter type a C# name and pairs it with the exact lowercase string set in its
 * EnumMember attribute. A serializer that honours EnumMember writes and reads that string instead
 * of the member name, so the attribute value is what matters when values cross into or out of
 * text. No member sets a number, so each one's integer value is its position in the list. Both the
 * strings and the order therefore have to be kept stable.
 */
using System.Runtime.Serialization;

namespace Baserow.Net.Utils;

/// <summary>
/// Members have implicit values counting up from zero in declaration order. Inserting or removing a
/// member in the middle renumbers every member after it, which changes any value that is stored or
/// sent as an integer. Add new members at the end.
/// </summary>
public enum BaserowFilterType
{
    /// <summary>
    /// Equal is 0 and NotEqual is 1. Counting down the list, Contains is 5 and the last member,
    /// HasNotDateWithin, is 90.
    /// </summary>
    [EnumMember(Value = "equal")] Equal,
    [EnumMember(Value = "not_equal")] NotEqual,
    /// <summary>
    /// The C# names are PascalCase forms of the snake_case strings. Lookup goes only through the
    /// attribute, so renaming a member alone does not change what is serialized.
    /// </summary>
    [EnumMember(Value = "filename_contains")] FilenameContains,
    [EnumMember(Value = "files_lower_than")] FilesLowerThan,
    [EnumMember(Value = "has_file_type")] HasFileType,
    [EnumMember(Value = "contains")] Contains,
    [EnumMember(Value = "contains_not")] ContainsNot,
    [EnumMember(Value = "contains_word")] ContainsWord,
    /// <summary>
    /// The wire string has no apostrophe and does not follow the "contains_not" pattern used two
    /// lines above. The attribute value must match it character for character, or the value will
    /// not round-trip.
    /// </summary>
    [EnumMember(Value = "doesnt_contain_word")] DoesntContainWord,
    [EnumMember(Value = "length_is_lower_than")] LengthIsLowerThan,
    [EnumMember(Value = "higher_than")] HigherThan,
    [EnumMember(Value = "higher_than_or_equal")] HigherThanOrEqual,
    [EnumMember(Value = "lower_than")] LowerThan,
    [EnumMember(Value = "lower_than_or_equal")] LowerThanOrEqual,
    [EnumMember(Value = "is_even_and_whole")] IsEvenAndWhole,
    /// <summary>
    /// From here on, the date_ strings are separate members and separate strings. None of them
    /// aliases another, so DateEqual and DateIs serialize to different values.
    /// </summary>
    [EnumMember(Value = "date_equal")] DateEqual,
    [EnumMember(Value = "date_before")] DateBefore,
    [EnumMember(Value = "date_before_or_equal")] DateBeforeOrEqual,
    [EnumMember(Value = "date_after_days_ago")] DateAfterDaysAgo,
    [EnumMember(Value = "date_after")] DateAfter,
    [EnumMember(Value = "date_after_or_equal")] DateAfterOrEqual,
    [EnumMember(Value = "date_not_equal")] DateNotEqual,
    [EnumMember(Value = "date_equals_today")] DateEqualsToday,
    [EnumMember(Value = "date_before_today")] DateBeforeToday,
    [EnumMember(Value = "date_after_today")] DateAfterToday,
    [EnumMember(Value = "date_within_days")] DateWithinDays,
    [EnumMember(Value = "date_within_weeks")] DateWithinWeeks,
    [EnumMember(Value = "date_within_months")] DateWithinMonths,
    [EnumMember(Value = "date_equals_days_ago")] DateEqualsDaysAgo,
    [EnumMember(Value = "date_equals_months_ago")] DateEqualsMonthsAgo,
    [EnumMember(Value = "date_equals_years_ago")] DateEqualsYearsAgo,
    [EnumMember(Value = "date_equals_week")] DateEqualsWeek,
    [EnumMember(Value = "date_equals_month")] DateEqualsMonth,
    [EnumMember(Value = "date_equals_day_of_month")] DateEqualsDayOfMonth,
    [EnumMember(Value = "date_equals_year")] DateEqualsYear,
    /// <summary>
    /// The date_is family sits beside the older-looking date_ comparisons as its own members.
    /// Choosing one over the other changes the string that is produced.
    /// </summary>
    [EnumMember(Value = "date_is")] DateIs,
    [EnumMember(Value = "date_is_not")] DateIsNot,
    [EnumMember(Value = "date_is_before")] DateIsBefore,
    [EnumMember(Value = "date_is_on_or_before")] DateIsOnOrBefore,
    [EnumMember(Value = "date_is_after")] DateIsAfter,
    [EnumMember(Value = "date_is_on_or_after")] DateIsOnOrAfter,
    [EnumMember(Value = "date_is_within")] DateIsWithin,
    /// <summary>
    /// Members with the single_select_, link_row_, multiple_select_ and multiple_collaborators_
    /// prefixes are grouped by prefix. Only the attribute string, not the grouping, reaches the
    /// wire.
    /// </summary>
    [EnumMember(Value = "single_select_equal")] SingleSelectEqual,
    [EnumMember(Value = "single_select_not_equal")] SingleSelectNotEqual,
    [EnumMember(Value = "single_select_is_any_of")] SingleSelectIsAnyOf,
    [EnumMember(Value = "single_select_is_none_of")] SingleSelectIsNoneOf,
    [EnumMember(Value = "link_row_has")] LinkRowHas,
    [EnumMember(Value = "link_row_has_not")] LinkRowHasNot,
    [EnumMember(Value = "link_row_contains")] LinkRowContains,
    [EnumMember(Value = "link_row_not_contains")] LinkRowNotContains,
    /// <summary>
    /// "boolean", "empty" and "not_empty" have no prefix. Their member names match the string apart
    /// from case and underscores.
    /// </summary>
    [EnumMember(Value = "boolean")] Boolean,
    [EnumMember(Value = "empty")] Empty,
    [EnumMember(Value = "not_empty")] NotEmpty,
    [EnumMember(Value = "multiple_select_has")] MultipleSelectHas,
    [EnumMember(Value = "multiple_select_has_not")] MultipleSelectHasNot,
    [EnumMember(Value = "multiple_collaborators_has")] MultipleCollaboratorsHas,
    [EnumMember(Value = "multiple_collaborators_has_not")] MultipleCollaboratorsHasNot,
    [EnumMember(Value = "user_is")] UserIs,
    [EnumMember(Value = "user_is_not")] UserIsNot,
    /// <summary>
    /// The has_ and has_not_ members run to the end of the list.
    /// </summary>
    [EnumMember(Value = "has_value_equal")] HasValueEqual,
    [EnumMember(Value = "has_not_value_equal")] HasNotValueEqual,
    [EnumMember(Value = "has_value_contains")] HasValueContains,
    [EnumMember(Value = "has_not_value_contains")] HasNotValueContains,
    [EnumMember(Value = "has_value_contains_word")] HasValueContainsWord,
    [EnumMember(Value = "has_not_value_contains_word")] HasNotValueContainsWord,
    [EnumMember(Value = "has_value_length_is_lower_than")] HasValueLengthIsLowerThan,
    [EnumMember(Value = "has_all_values_equal")] HasAllValuesEqual,
    [EnumMember(Value = "has_empty_value")] HasEmptyValue,
    [EnumMember(Value = "has_not_empty_value")] HasNotEmptyValue,
    [EnumMember(Value = "has_any_select_option_equal")] HasAnySelectOptionEqual,
    [EnumMember(Value = "has_none_select_option_equal")] HasNoneSelectOptionEqual,
    [EnumMember(Value = "has_value_lower")] HasValueLower,
    [EnumMember(Value = "has_value_lower_or_equal")] HasValueLowerOrEqual,
    [EnumMember(Value = "has_value_higher")] HasValueHigher,
    [EnumMember(Value = "has_value_higher_or_equal")] HasValueHigherOrEqual,
    /// <summary>
    /// The has_not_value_ comparisons are listed higher_or_equal, higher, lower_or_equal, lower.
    /// This is the reverse of the has_value_ block above, so a negated member's integer cannot be
    /// found by adding a fixed offset.
    /// </summary>
    [EnumMember(Value = "has_not_value_higher_or_equal")] HasNotValueHigherOrEqual,
    [EnumMember(Value = "has_not_value_higher")] HasNotValueHigher,
    [EnumMember(Value = "has_not_value_lower_or_equal")] HasNotValueLowerOrEqual,
    [EnumMember(Value = "has_not_value_lower")] HasNotValueLower,
    [EnumMember(Value = "has_date_equal")] HasDateEqual,
    [EnumMember(Value = "has_not_date_equal")] HasNotDateEqual,
    [EnumMember(Value = "has_date_before")] HasDateBefore,
    [EnumMember(Value = "has_not_date_before")] HasNotDateBefore,
    [EnumMember(Value = "has_date_on_or_before")] HasDateOnOrBefore,
    [EnumMember(Value = "has_not_date_on_or_before")] HasNotDateOnOrBefore,
    [EnumMember(Value = "has_date_on_or_after")] HasDateOnOrAfter,
    [EnumMember(Value = "has_not_date_on_or_after")] HasNotDateOnOrAfter,
    [EnumMember(Value = "has_date_after")] HasDateAfter,
    [EnumMember(Value = "has_not_date_after")] HasNotDateAfter,
    [EnumMember(Value = "has_date_within")] HasDateWithin,
    /// <summary>
    /// The last member takes value 90 and ends with a trailing comma, so a new member can be added
    /// after it without changing this line.
    /// </summary>
    [EnumMember(Value = "has_not_date_within")] HasNotDateWithin,
}
