namespace RecoveredHed.Core;

// .NET Framework 4.8 lacks these; only the members the library calls.
internal static class FrameworkCompat
{
    extension(int)
    {
        public static int CreateSaturating(double value)
            => value >= int.MaxValue ? int.MaxValue : value <= int.MinValue ? int.MinValue : (int)value;
    }
}
