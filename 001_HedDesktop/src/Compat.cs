using System.Globalization;

namespace HedDesktop;

// .NET Framework 4.8 (and Mono's Windows Forms) lack these; only the members the program calls.

internal readonly record struct DateOnly(DateTime Date) : IComparable<DateOnly>
{
    public static readonly DateOnly MaxValue = new(DateTime.MaxValue.Date);

    public static bool TryParseExact(string? value, string format, IFormatProvider provider, DateTimeStyles styles, out DateOnly result)
    {
        var parsed = DateTime.TryParseExact(value, format, provider, styles, out var date);
        result = new(date.Date);
        return parsed;
    }

    public static DateOnly FromDateTime(DateTime value) => new(value.Date);

    public DateOnly AddDays(int days) => new(Date.AddDays(days));

    public DateTime ToDateTime(TimeOnly time) => Date + time.Time;

    public int CompareTo(DateOnly other) => Date.CompareTo(other.Date);

    public static bool operator <(DateOnly left, DateOnly right) => left.Date < right.Date;
    public static bool operator >(DateOnly left, DateOnly right) => left.Date > right.Date;
    public static bool operator <=(DateOnly left, DateOnly right) => left.Date <= right.Date;
    public static bool operator >=(DateOnly left, DateOnly right) => left.Date >= right.Date;
}

internal readonly record struct TimeOnly(TimeSpan Time)
{
    public static readonly TimeOnly MinValue = new(TimeSpan.Zero);

    public static bool TryParseExact(string? value, string format, IFormatProvider provider, DateTimeStyles styles, out TimeOnly result)
    {
        var parsed = DateTime.TryParseExact(value, format, provider, styles, out var time);
        result = new(time.TimeOfDay);
        return parsed;
    }
}
