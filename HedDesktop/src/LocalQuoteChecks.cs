/*
 * Runs self-checks of the quote cache that gates automatic entries and manual closes, and throws
 * on the first failed expectation. Each scenario feeds quotes through UseQuotes into a
 * SimulationSession that shares a frozen clock with its strategy. It then ticks the strategy or
 * closes a pair and checks the pair and cache counts. Order matters because only the latest
 * DataFluctuation quotes are kept, and every kept quote must pass the check.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using RecoveredHed.Core;
using LiteDB;

namespace HedDesktop;

internal static class LocalQuoteChecks
{
    public static async Task RunAsync()
    {
        // One fixed instant is used everywhere, so results depend only on what the cache holds.
        var now = new DateTime(2026, 11, 8, 12, 0, 0);
        var settings = new DesktopSettings { DataFluctuation = 2, FluctuationCount = 1, EntryInterval = 0 };
        settings.Slot.Volume = 0.1m;
        settings.Slot.EntrySide = 2;
        settings.Slot.EntryThreshold = 10;
        var session = new SimulationSession(settings, () => now);
        var strategy = new LocalAutomaticStrategy(session, () => now);
        // Diff(12) gives a host price of 100.12 against a hedge price of 100, and width raises the
        // host ask.
        void Diff(double difference, double width = 0) => session.UseQuotes(
            new QuoteFields(100 + difference / 100, 100 + difference / 100 + width),
            new QuoteFields(100, 100), now, false);
        // 9 is under the threshold of 10, so this quote only adds a cache entry.
        Diff(9);
        await strategy.TickAsync(settings, TimeSpan.Zero);
        Require(session.Pairs.Count == 0 && session.StrategyQuotes.Count == 1, "低于门槛不应开仓");
        // The cache now holds 9 and 12, and the 9 still blocks entry.
        Diff(12);
        await strategy.TickAsync(settings, TimeSpan.Zero);
        Require(session.Pairs.Count == 0 && session.StrategyQuotes.Count == 2, "不能只检查最后一个报价");
        // An identical quote must not add an entry or push out the 9.
        Diff(12);
        await strategy.TickAsync(settings, TimeSpan.Zero);
        Require(session.StrategyQuotes.Count == 2 && session.Pairs.Count == 0, "未变化的报价不应填满或替换缓存");
        // 12.5 evicts the 9, leaving 12 and 12.5, both over 10, so a pair opens.
        Diff(12.5);
        await strategy.TickAsync(settings, TimeSpan.Zero);
        Require(session.Pairs.Count == 1, "旧报价移出且连续满足后应进单");
        var widths = settings.Copy();
        widths.DataFluctuation = 2;
        // Against this 0.5 limit, the spread is 1 for 101/102 and 0.1 for 101/101.1.
        widths.HostSpread = .5m;
        widths.FluctuationCount = 0;
        var wideSession = new SimulationSession(widths, () => now);
        var wideStrategy = new LocalAutomaticStrategy(wideSession, () => now);
        wideSession.UseQuotes(new QuoteFields(101, 102), new QuoteFields(100, 100), now, false);
        wideSession.UseQuotes(new QuoteFields(101, 101.1), new QuoteFields(100, 100), now, false);
        // The spread-1 quote is still cached, so entry is refused.
        await wideStrategy.TickAsync(widths, TimeSpan.Zero);
        Require(wideSession.Pairs.Count == 0 && wideStrategy.Status.Contains("超限"), "缓存里的旧超限点差仍应阻止进单");
        wideSession.UseQuotes(new QuoteFields(101.01, 101.11), new QuoteFields(100, 100), now, false);
        await wideStrategy.TickAsync(widths, TimeSpan.Zero);
        Require(wideSession.Pairs.Count == 1, "旧超限点差移出后应恢复");
        // The wide quote must also block a manual close.
        wideSession.UseQuotes(new QuoteFields(101, 102), new QuoteFields(100, 100), now, false);
        Require((await wideSession.CloseAsync(wideSession.Pairs[0], false)).Contains("超限") && !wideSession.Pairs[0].Closed, "手动平仓应使用相同缓存点差检查");
        // It takes two narrow quotes to evict the wide entry from a two-entry cache.
        wideSession.UseQuotes(new QuoteFields(101.02, 101.12), new QuoteFields(100, 100), now, false);
        wideSession.UseQuotes(new QuoteFields(101.03, 101.13), new QuoteFields(100, 100), now, false);
        Require((await wideSession.CloseAsync(wideSession.Pairs[0], false)).Contains("双边模拟平仓") && wideSession.Pairs[0].Closed, "缓存点差恢复后未能正常平仓");
        var zeroCapacity = settings.Copy();
        zeroCapacity.DataFluctuation = 0;
        // Capacity 0 caches nothing, and an empty history must block entry.
        var empty = new SimulationSession(zeroCapacity, () => now);
        empty.UseQuotes(new QuoteFields(101, 101), new QuoteFields(100, 100), now, false);
        await new LocalAutomaticStrategy(empty, () => now).TickAsync(zeroCapacity, TimeSpan.Zero);
        Require(empty.StrategyQuotes.Count == 0 && empty.Pairs.Count == 0, "缓存条数0不应绕过历史门控");
        var fractional = settings.Copy();
        fractional.DataFluctuation = 1.5m;
        // If 1.5 is accepted, the InvalidOperationException escapes the catch and fails the run.
        try { new SimulationSession(fractional); throw new InvalidOperationException("非整数缓存未拒绝"); } catch (InvalidDataException) { }
        var otherHedge = settings.Copy();
        otherHedge.HedgeSymbol = "OTHER";
        session.ApplySettings(otherHedge);
        Require(session.StrategyQuotes.Count == 0, "切换报价来源后不能沿用旧历史");
        // The same prices from the new source must still be recorded as a first entry.
        session.UseQuotes(session.HostQuote, session.HedgeQuote, now, false);
        Require(session.StrategyQuotes.Count == 1, "新来源相同价格也应重新记录首条报价");
    }
    /// <summary>
    /// Prefixes the message so that failures read as quote-cache checks.
    /// </summary>
    internal static void Require(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException("报价缓存: " + message);
    }
}
