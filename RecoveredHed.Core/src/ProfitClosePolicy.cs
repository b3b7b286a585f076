/*
 * Works out the profit a close requires, then checks forecast profit after fees against it.
 */
namespace RecoveredHed.Core;

public static class ProfitCloseThreshold
{
    public static double Calculate(double slotValue, double multiplier, double offset, bool adjustmentEnabled, double intervalValue)
    {
        var configured = slotValue * multiplier;
        double threshold;
        // Example with slotValue 2, multiplier 3 (configured 6) and offset 20: an interval of
        // 15,000 gives 10, an interval of 30,000 gives 9, and adjustment off gives 26; negative
        // results clamp to 0.
        if (adjustmentEnabled && intervalValue > 10_800)
        {
            threshold = intervalValue <= 21_600 && configured <= offset * 0.5
                ? offset * 0.5
                : (configured == 0 ? offset : configured * 1.5);
        }
        else
        {
            threshold = configured + offset;
        }
        return threshold < 0 ? 0 : threshold;
    }
}

public static class ProfitForecastGate
{
    public static bool Matches<T>(T sample, double feeAmount, double threshold, Func<T, double> hostForecast, Func<T, double> hedgeForecast)
    {
        var hostProfit = hostForecast(sample);
        // The comparison is strict, so profit exactly at the threshold does not match.
        return hedgeForecast(sample) + hostProfit - feeAmount > threshold;
    }
}
