/*
 * Runs a sequence of checks against RealTickBuffer, TickEvaluationGate, DesktopSettings and
 * SpreadHistoryStore, and throws on the first failure. A fixed clock variable is captured by
 * lambdas, so moving it later changes what the buffer treats as fresh or future. The buffer is fed
 * with Publish under a generation token returned by Reset, drained with TryTake, and each pair is
 * confirmed with Acknowledge. Pairs are judged ready only after they are acknowledged. The gate
 * allows one evaluation at a time, once per sequence, with an optional minimum interval. A
 * temporary store checks that merging a batch keeps the open of the tick recorded first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RecoveredHed.Core;

namespace HedDesktop;

/// <summary>
/// 真实 Tick 合批没有重写报价，只检查不会改变时间顺序或跨过重连的条件。
/// </summary>
internal static class RealTickChecks
{
    /// <summary>
    /// Every failed expectation becomes an InvalidOperationException whose message starts with a
    /// fixed prefix and ends with the given reason.
    /// </summary>
    private static void Expect(bool value, string reason)
    {
        if (!value) throw new InvalidOperationException("实际Tick检查: " + reason);
    }

    /// <summary>
    /// The checks run in order and share the buffer, session and gate, so later expectations depend
    /// on the counts left by earlier steps.
    /// </summary>
    public static async Task RunAsync()
    {
        var now = new DateTime(2026, 11, 9, 12, 0, 0);
        // The clock is a closure over `now`, so the buffer sees the shifts to `now` made further
        // down.
        var buffer = new RealTickBuffer(4096, () => now);
        // Reset returns the token that every later Publish must pass; a token from an earlier
        // Reset is refused.
        var generation = buffer.Reset();
        // A host tick alone cannot form a pair, so the first Publish must return false.
        Expect(!buffer.Publish(generation, true, new BrokerTick(new(100, 100.1), now)), "未收到双端时不生成配对");
        buffer.Publish(generation, false, new BrokerTick(new(101, 101.1), now));
        // The 2000 host ticks have the same price and timestamp and arrive concurrently. Each one
        // pairs with the single hedge tick, giving 1 + 2000 = 2001 pairs.
        Parallel.For(0, 2000, i => buffer.Publish(generation, true,
            new BrokerTick(new(100, 100.1), now)));
        var session = new SimulationSession(new DesktopSettings { DataFluctuation = 3000 }, () => now);
        long expected = 0;
        TickEvaluationGate gate = new TickEvaluationGate();
        // Draining in order checks that sequence numbers run 1, 2, 3… with no gap or repeat
        // despite the parallel publishers.
        while (buffer.TryTake(out var pair))
        {
            Expect(pair.Sequence == ++expected, "并发接收的事件顺序或数量错误");
            session.UseQuotes(pair.Host, pair.Hedge, pair.ReceivedAt);
            buffer.Acknowledge(pair);
        }
        Expect(expected == 2001 && session.StrategyQuotes.Count == 2001
            && buffer.Counts is { Pending: 0, Host: 2001, Hedge: 1, Processed: 2001 },
            "同价同时间戳Tick被抽样或合并");
        // For each sequence the gate must admit it while idle and refuse it again after End, so a
        // tick is never evaluated twice.
        for (int sequence = 1; sequence <= 1000; sequence++)
        {
            Expect(gate.TryBegin(sequence), "空闲时新Tick未立即允许评估");
            gate.End();
            Expect(!gate.TryBegin(sequence), "重复评估同一Tick");
        }
        // Evaluation 1001 is left open without End, standing in for an order whose report has not
        // come back.
        Expect(gate.TryBegin(1001), "首次请求未开始");
        // RunContinuationsAsynchronously keeps the code after `await release` from running inline
        // on the thread that calls SetResult.
        var requestFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = requestFinished.Task;
        // 回报未返回时仍要读取处理最新报价，
        // 但这些旧价格不能进入第二次开仓判断。
        for (int i = 0; i < 100; i++)
        {
            // Each host tick pairs with the last hedge tick, so the 100 rounds add 100 processed
            // pairs: 2001 + 100 = 2101.
            buffer.Publish(generation, true, new BrokerTick(
                new(100 + i * 0.01, 101 + i * 0.01), now));
            while (buffer.TryTake(out var pair))
            {
                session.UseQuotes(pair.Host, pair.Hedge, pair.ReceivedAt);
                buffer.Acknowledge(pair);
            }
            Expect(!gate.TryBegin(1002 + i), "回报等待中重复评估／发单");
        }
        Expect(!release.IsCompleted && buffer.Counts.Processed == 2101,
            "回报等待期间停止了Tick接收处理");
        // Only after the request completes and End is called may a newer sequence (1102) begin.
        requestFinished.SetResult();
        await release;
        gate.End();
        Expect(gate.TryBegin(1102), "请求结束后不能处理最新Tick");
        gate.End();
        long timestamp = 0;
        // The gate reads time from `timestamp`, so the test steps Stopwatch-style ticks by hand
        // instead of waiting.
        var timedGate = new TickEvaluationGate(() => timestamp);
        foreach (var (limitedSpeed, delayMilliseconds) in new[] { (0, 200), (1, 50) })
        {
            timedGate.Reset();
            timestamp = 0;
            Expect(timedGate.TryBegin(1, limitedSpeed), "限速模式未立即处理首个Tick");
            timedGate.End();
            // One millisecond short of the interval. For example, with Frequency 10,000,000 and
            // 200 ms this is 1,990,000 ticks, which is 199 ms.
            timestamp = Stopwatch.Frequency * (delayMilliseconds - 1) / 1000;
            Expect(!timedGate.TryBegin(2, limitedSpeed), "限速间隔尚未结束就评估了Tick");
            // Adding 999 before dividing rounds up, so the value is never below the full interval
            // when Frequency × delay is not a multiple of 1000.
            timestamp = (Stopwatch.Frequency * delayMilliseconds + 999) / 1000;
            Expect(timedGate.TryBegin(3, limitedSpeed), "限速间隔结束后未评估最新Tick");
            timedGate.End();
            // 两个限速模式间切换不能保留上一个间隔；极速必须立即进入下一个报价。
            Expect(timedGate.TryBegin(4), "切换极速后仍受限速");
            timedGate.End();
        }
        // A JSON object that only carries "Speed" must still leave EvaluationSpeed at 0, and Copy
        // must carry a non-default speed across.
        Expect(new DesktopSettings().EvaluationSpeed == 0
            && JsonSerializer.Deserialize<DesktopSettings>("{\"Speed\":0}")?.EvaluationSpeed == 0
            && new DesktopSettings { EvaluationSpeed = 1 }.Copy().EvaluationSpeed == 1,
            "旧配置未默认极速或新配置未保留速度");

        // With capacity 2 and nothing taken, the three hedge publishes must fault the buffer,
        // clear what is pending and count all three as dropped.
        var overflow = new RealTickBuffer(2, () => now);
        var overflowGeneration = overflow.Reset();
        overflow.Publish(overflowGeneration, true, new BrokerTick(new(100, 101), now));
        // 溢出后必须熔断并计数，而不是继续落入缓存。
        for (int i = 0; i < 3; i++)
            overflow.Publish(overflowGeneration, false, new BrokerTick(new(101, 102), now));
        Expect(overflow.Fault is not null && overflow.Latest is null && overflow.Counts.Pending == 0
            && overflow.Counts.Dropped == 3, "溢出没有明确熔断或计数");
        var oldGeneration = overflowGeneration;
        // Reset must clear the fault and the counters; the Host count of 0 below relies on that.
        overflowGeneration = overflow.Reset();
        Expect(!overflow.Publish(oldGeneration, true, new BrokerTick(new(99, 100), now))
            && overflow.Counts.Host == 0, "旧连接事件污染新订阅");
        // A host tick 10 seconds old is rejected when the hedge side arrives, so no pair forms.
        // The fresh host tick after it then pairs normally.
        overflow.Publish(overflowGeneration, true, new BrokerTick(new(100, 101), now.AddSeconds(-10)));
        overflow.Publish(overflowGeneration, false, new BrokerTick(new(101, 102), now));
        Expect(overflow.Counts.Paired == 0 && overflow.Counts.Rejected == 1,
            "过期另一端报价仍生成配对");
        overflow.Publish(overflowGeneration, true, new BrokerTick(new(100, 101), now));
        Expect(overflow.Fault is null && overflow.Counts.Paired == 1,
            "重建后未恢复Tick接收");

        var readiness = new RealTickBuffer(10, () => now);
        var readinessGeneration = readiness.Reset();
        // 直接接收一对，但暂不取出处理；最新有效 Tick 必须仍然不可用。
        readiness.Publish(readinessGeneration, true, new BrokerTick(new(100, 101), now));
        readiness.Publish(readinessGeneration, false, new BrokerTick(new(101, 102), now));
        // A pair counts as ready only once it is both taken and acknowledged; either state alone
        // leaves ReadyLatest null.
        Expect(readiness.ReadyLatest is null, "未处理的最新Tick被当作就绪");
        Expect(readiness.TryTake(out var readyPair), "缺少第一个配对");
        Expect(readiness.ReadyLatest is null, "已取出但未提交的Tick被当作就绪");
        readiness.Acknowledge(readyPair);
        Expect(readiness.ReadyLatest?.Sequence == readyPair.Sequence, "处理完成后未就绪");
        // 再积压一对，积压期间必须停止；追平之后才恢复可用。
        readiness.Publish(readinessGeneration, true, new BrokerTick(new(102, 103), now));
        Expect(readiness.ReadyLatest is null, "积压期间仍允许旧缓存触发开仓");
        readiness.TryTake(out var latestPair);
        readiness.Acknowledge(latestPair);
        Expect(readiness.ReadyLatest?.Sequence == latestPair.Sequence, "缓存追平后未恢复");
        // Moving the clock back one second puts the latest pair in the future, so it must stop
        // being ready.
        now = now.AddSeconds(-1);
        Expect(readiness.ReadyLatest is null && !BrokerHealth.FreshQuote(readyPair.HostAt, now),
            "时钟回拨仍使用未来报价");
        now = now.AddSeconds(1);
        // 旧订阅迟到的处理完成不能改动新订阅的回补、计数或缓存。
        readinessGeneration = readiness.Reset();
        // This Acknowledge carries a pair from before the Reset and must not change the new
        // generation's counts.
        readiness.Acknowledge(latestPair);
        Expect(readiness.Counts.Processed == 0 && readiness.ReadyLatest is null,
            "旧订阅处理回调污染新订阅");

        // 这一对带有未来时间戳，不能组成有效Tick。
        readiness.Publish(readinessGeneration, true, new BrokerTick(new(100, 101),
            now.AddSeconds(1)));
        readiness.Publish(readinessGeneration, false, new BrokerTick(new(101, 102), now));
        Expect(readiness.Counts.Paired == 0, "未来时间戳仍组成有效Tick");

        // 先记录的Tick点差作为开盘价；批量合并必须保留它，
        // 并合入批量数据的极值和收盘价。
        var directory = Path.Combine(Path.GetTempPath(),
            "hed-tick-candle-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // `using var` disposes the store when the try block ends, before finally deletes its
            // file.
            using var store = new SpreadHistoryStore(Path.Combine(directory, "ticks.dat"));
            store.Record("tick", now, new SpreadFields(2, 3));
            // The Id uses the minute bucket of `now`, so the batch candle lands on the same candle
            // that Record created.
            store.MergeBatch(new[]
            {
                new SpreadCandle { Id = $"tick:{now:yyyyMMddHHmm}", Symbol = "tick", Time = now,
                    Ask = new() { Open = 4, High = 9, Low = -8, Close = 5 },
                    Bid = new() { Open = 6, High = 12, Low = -10, Close = 7 } }
            });
            var candle = store.Load("tick", now).Single();
            // Open must stay 2/3 from the recorded tick, while high, low and close come from the
            // batch (9/−8/5 ask, 12/−10/7 bid).
            Expect(candle.Ask.Open == 2 && candle.Ask.High == 9 && candle.Ask.Low == -8
                && candle.Ask.Close == 5 && candle.Bid.Open == 3 && candle.Bid.High == 12
                && candle.Bid.Low == -10 && candle.Bid.Close == 7,
                "批量保存丢失中间Tick极值或开收盘");
        }
        finally
        {
            // Files are removed first because a non-recursive Directory.Delete fails on a
            // directory that is not empty.
            foreach (var file in Directory.EnumerateFiles(directory)) File.Delete(file);
            Directory.Delete(directory);
        }
    }
}
