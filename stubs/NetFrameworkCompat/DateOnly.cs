// Stand-in for a newer .NET API on net48/Mono: System.DateOnly, the members called (FromDateTime,
// TryParseExact, Year/Month/Day, comparison).
using System.Globalization;

namespace System;

/// <summary>
/// Unlike System.DateOnly, the constructor checks no range, so an impossible date is kept, and
/// default is year 0, not 0001-01-01.
/// </summary>
internal readonly record struct DateOnly(int Year, int Month, int Day) : IComparable<DateOnly>
{
    public static DateOnly FromDateTime(DateTime value) => new(value.Year, value.Month, value.Day);

    public static bool TryParseExact(string? text, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly date)
    {
        var parsed = DateTime.TryParseExact(text, format, provider, style, out var value);
        date = parsed ? FromDateTime(value) : default;
        return parsed;
    }

    public int CompareTo(DateOnly other) => (Year, Month, Day).CompareTo((other.Year, other.Month, other.Day));

    public static bool operator <(DateOnly left, DateOnly right) => left.CompareTo(right) < 0;
    public static bool operator >(DateOnly left, DateOnly right) => left.CompareTo(right) > 0;
    public static bool operator <=(DateOnly left, DateOnly right) => left.CompareTo(right) <= 0;
    public static bool operator >=(DateOnly left, DateOnly right) => left.CompareTo(right) >= 0;
}
