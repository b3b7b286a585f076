/*
 * Maps DataFluctuation to the quote-cache entry count and FluctuationCount to the amplitude.
 */
using System.IO;

namespace HedDesktop;

/// <summary>本机报价缓存的设置入口。</summary>
internal static class LocalQuotePolicy
{
    public static int Capacity(DesktopSettings settings)
    {
        var value = settings.DataFluctuation;
        // 1.5 truncates to 1, which differs, so it throws, while 0 is accepted.
        if (value < 0 || value > 1000000 || decimal.Truncate(value) != value)
            throw new InvalidDataException("数据波动第一项必须是非负整数缓存条数");
        return (int)value;
    }
    public static double Amplitude(DesktopSettings settings) => (double)settings.FluctuationCount;
}
