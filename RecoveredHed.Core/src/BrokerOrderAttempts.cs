/*
 * Calls submit up to attempts times and returns the first non-null result. A null result waits 100
 * through delay, while a thrown exception retries at once without waiting.
 */
namespace RecoveredHed.Core;

internal static class BrokerOrderAttempts
{
    public static T? Run<T>(int attempts, Func<T?> submit, Action<int> delay) where T : class
    {
        Exception? last = null;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                var result = submit();
                if (result != null) return result;
                delay(100);
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }
        // When the attempts run out, the most recent exception is rethrown, even if a later
        // attempt returned null. Zero attempts, or failures that were only nulls, give null.
        if (last != null) throw last;
        return null;
    }
}
