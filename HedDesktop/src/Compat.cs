/*
 * Grafts missing static members onto existing framework types through C# extension blocks, each
 * computed from older APIs. It also supplies DateOnly, TimeOnly and HighDpiMode as minimal types,
 * placed in the namespaces where callers look for them. The date and time structs wrap a DateTime
 * and a TimeSpan and parse through DateTime.TryParseExact, so they accept whatever that method
 * accepts for the given format and styles. None of these types keep shared state.
 */
using System.Globalization;

namespace HedDesktop
{
    // .NET Framework 4.8 (and Mono's Windows Forms) lack these; only the members the program calls.

    internal static class FrameworkCompat
    {
        extension(double)
        {
            // NaN and both infinities give false; every other value, including double.MaxValue,
            // gives true.
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(Environment)
        {
            // Converts Stopwatch ticks to milliseconds, multiplying before dividing so whole
            // milliseconds are not lost: at a frequency of 10,000,000, a timestamp of 25,000,000
            // gives 2500.
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }

        // Mono's TextBox draws no cue banner: the hint goes to the accessible description.
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                // Reading gives an empty string rather than null when no hint was set.
                get => box.AccessibleDescription ?? "";
                set => box.AccessibleDescription = value;
            }
        }
    }

    /// <summary>
    /// Every factory here strips the time with .Date, so values built through them hold midnight
    /// and compare by calendar day.
    /// </summary>
    internal readonly record struct DateOnly(DateTime Date) : IComparable<DateOnly>
    {
        public static readonly DateOnly MaxValue = new(DateTime.MaxValue.Date);

        public static bool TryParseExact(string? value, string format, IFormatProvider provider, DateTimeStyles styles, out DateOnly result)
        {
            // When parsing fails, DateTime.TryParseExact outputs DateTime.MinValue, so result is
            // then that date and only the returned bool tells success.
            var parsed = DateTime.TryParseExact(value, format, provider, styles, out var date);
            result = new(date.Date);
            return parsed;
        }

        public static DateOnly FromDateTime(DateTime value) => new(value.Date);

        public DateOnly AddDays(int days) => new(Date.AddDays(days));

        /// <summary>
        /// Adds the time span to the stored midnight, so a date with 09:30 gives that day at 09:30.
        /// </summary>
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
            // Keeps only the time of day of the parsed value; a failed parse leaves 00:00.
            result = new(time.TimeOfDay);
            return parsed;
        }
    }
}

// ApplicationConfiguration.cs sits in the global namespace, so these stand where Windows Forms keeps them.
namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class HighDpiCompat
    {
        /// <summary>
        /// SetHighDpiMode ignores the mode and always reports false, so no call changes scaling.
        /// </summary>
        extension(Application)
        {
            // Mono scales by the system DPI on its own; there is nothing to switch.
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}
