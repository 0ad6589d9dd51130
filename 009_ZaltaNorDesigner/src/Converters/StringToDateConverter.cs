/*
 * Parses bound text into a nullable DateTime and writes dates back as two-digit day, month and
 * four-digit year, separated by dots.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZaltaNor.Designer.Converters;

[ValueConversion(typeof(string), typeof(DateTime?))]
public sealed class StringToDateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-string or whitespace-only input gives null, which leaves the date empty.
        if (value is not string s || string.IsNullOrWhiteSpace(s)) return null;
        // The fixed day-first dotted forms and ISO year-month-day are tried first with the
        // invariant culture, so they parse the same in any UI language.
        if (DateTime.TryParseExact(s, new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return dt;
        // Otherwise the current culture's formats apply. Text neither step can parse gives null.
        return DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt) ? dt : null;
    }

    /// <summary>
    /// Non-DateTime values, null included, give an empty string.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DateTime dt ? dt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : string.Empty;
}
