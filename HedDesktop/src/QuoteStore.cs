/*
 * Pairs the latest host and hedge quotes into sequenced ticks, queues them for a consumer, and
 * throttles how often a strategy evaluation may start. Publish stores each validated side quote,
 * and once both sides are present and fresh it enqueues a PairedTick stamped with the current
 * generation. The consumer drains the queue with TryTake, checks IsLatest, and calls Acknowledge
 * so that ReadyLatest can report the pair. A fault, from overflow or Fail, empties the queue and
 * stops new pairs until Reset starts a new generation.
 */
using System;
using System.Collections.Generic;

namespace HedDesktop;

internal sealed record BrokerTick(RecoveredHed.Core.QuoteFields Quote, DateTime ReceivedAt);

internal sealed record PairedTick(
    long Generation,
    long Sequence,
    RecoveredHed.Core.QuoteFields Host,
    RecoveredHed.Core.QuoteFields Hedge,
    DateTime HostAt,
    DateTime HedgeAt)
{
    /// <summary>
    /// The pair counts as received when its later side arrived: a host at 10:00:01 and a hedge at
    /// 10:00:02 give 10:00:02.
    /// </summary>
    public DateTime ReceivedAt => HostAt > HedgeAt ? HostAt : HedgeAt;
}

internal sealed record TickCounts(
    long Host, long Hedge, long Paired, long Processed,
    long Evaluated, long Rejected, long Dropped, int Pending);

/// <summary>主/对冲两侧必须配对的实时流；出错即停止。</summary>
internal sealed class RealTickBuffer
{
    private readonly Func<DateTime> clock;
    private readonly object sync = new();
    private readonly Queue<PairedTick> queue = new();
    private readonly int limit;
    private BrokerTick? host;
    private BrokerTick? hedge;
    private PairedTick? latest;
    private PairedTick? processedLatest;
    private long generation;
    private long sequence;
    private long hostCount;
    private long hedgeCount;
    private long processed;
    private long evaluated;
    private long rejected;
    private long dropped;
    private string? fault;

    public RealTickBuffer(int capacity = 16_384, Func<DateTime>? clock = null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        limit = capacity;
        this.clock = clock ?? (() => DateTime.Now);
    }

    public string? Fault
    {
        get { lock (sync) return fault; }
    }

    public PairedTick? Latest
    {
        get { lock (sync) return latest; }
    }

    /// <summary>仅当最新实时对已被处理确认且两侧报价仍新鲜时返回。</summary>
    public PairedTick? ReadyLatest
    {
        get
        {
            lock (sync)
            {
                // A pair is ready only when there is no fault, every queued pair has been taken,
                // the acknowledged pair is the newest one created, and both of its sides are still
                // fresh now.
                if (fault is null && queue.Count == 0 && processedLatest is { } lastProcessed
                    && latest?.Generation == lastProcessed.Generation
                    && latest.Sequence == lastProcessed.Sequence
                    && BrokerHealth.FreshQuote(lastProcessed.HostAt, clock())
                    && BrokerHealth.FreshQuote(lastProcessed.HedgeAt, clock()))
                    return lastProcessed;
                return null;
            }
        }
    }

    public TickCounts Counts
    {
        // Paired reports the sequence counter, which is the number of pairs created since the last
        // Reset.
        get { lock (sync) return new TickCounts(hostCount, hedgeCount, sequence, processed, evaluated, rejected, dropped, queue.Count); }
    }

    public long Reset()
    {
        lock (sync)
        {
            // Publishers and acknowledgements that pass an older generation are ignored after
            // this, so in-flight work from before the reset cannot leak in.
            generation++;
            queue.Clear();
            host = hedge = null;
            latest = processedLatest = null;
            fault = null;
            sequence = hostCount = hedgeCount = processed = evaluated = rejected = dropped = 0;
            return generation;
        }
    }

    /// <summary>Publish 只记录已验证的快照，FIFO 与队列增长严格使用同一把锁。</summary>
    public bool Publish(long expectedGeneration, bool hostSide, BrokerTick tick)
    {
        lock (sync)
        {
            if (expectedGeneration != generation) return false;
            // Rejects non-finite prices, a bid of zero or less, and crossed quotes where ask is
            // below bid; bid equal to ask is accepted.
            if (!double.IsFinite(tick.Quote.Bid) || !double.IsFinite(tick.Quote.Ask) ||
                tick.Quote.Bid <= 0 || tick.Quote.Ask < tick.Quote.Bid)
            {
                rejected++;
                return false;
            }
            if (hostSide) { host = tick; hostCount++; }
            else { hedge = tick; hedgeCount++; }
            // Under a fault, side quotes still update and are counted, but each one counts as
            // dropped and no pair is built.
            if (fault is not null)
            {
                dropped++;
                return true;
            }
            // Each update of either side pairs with the other side's last stored quote, so one
            // side can produce many pairs against a single quote from the other.
            if (host is null || hedge is null) return false;
            if (!BrokerHealth.FreshQuote(host.ReceivedAt, clock())
                || !BrokerHealth.FreshQuote(hedge.ReceivedAt, clock()))
            {
                rejected++;
                return false;
            }
            var candidate = new PairedTick(
                generation, ++sequence, host.Quote, hedge.Quote, host.ReceivedAt, hedge.ReceivedAt);
            // With the default limit, a full queue of 16384 raises dropped by 16385, the queued
            // pairs plus this candidate, whose sequence number is already consumed.
            if (queue.Count >= limit)
            {
                dropped += queue.Count + 1;
                queue.Clear();
                latest = null;
                fault = "Tick队列溢出，已停止策略及新开仓，请重建Tick接收";
                return true;
            }
            queue.Enqueue(candidate);
            latest = candidate;
            return true;
        }
    }

    public bool TryTake(out PairedTick tick)
    {
        lock (sync) return queue.TryDequeue(out tick!);
    }

    public bool IsLatest(PairedTick tick)
    {
        lock (sync) return fault is null && latest?.Generation == tick.Generation && latest.Sequence == tick.Sequence;
    }

    public void Acknowledge(PairedTick tick)
    {
        lock (sync)
        {
            // Acknowledgements for pairs from before a Reset are discarded.
            if (tick.Generation != generation) return;
            processed++;
            // Processing still counts under a fault, but the pair is not recorded, so ReadyLatest
            // stays empty.
            if (fault is null) processedLatest = tick;
        }
    }

    public void Evaluated()
    {
        lock (sync) evaluated++;
    }

    public void Fail(string message)
    {
        lock (sync)
        {
            fault = message;
            dropped += queue.Count;
            queue.Clear();
            latest = null;
        }
    }
}

/// <summary>每个序号最多触发一次评估；按速度档位限制评估间隔。</summary>
internal sealed class TickEvaluationGate
{
    private readonly Func<long> timestamp;
    private bool running;
    private long last;
    private long lastStarted;

    public TickEvaluationGate(Func<long>? clock = null) => timestamp = clock ?? (() => System.Diagnostics.Stopwatch.GetTimestamp());

    public bool Running => running;

    public bool TryBegin(long sequence, int speed = 2)
    {
        // Sequences must strictly increase, and only one evaluation may run until End is called.
        if (running || sequence <= last) return false;
        // Speed 0 requires 200 ms between starts, speed 1 requires 50 ms, and any other value has
        // no minimum interval.
        var minimumMs = speed switch { 0 => 200, 1 => 50, _ => 0 };
        var now = timestamp();
        if (minimumMs > 0 && last != 0 && System.Diagnostics.Stopwatch.GetElapsedTime(lastStarted, now).TotalMilliseconds < minimumMs) return false;
        running = true;
        last = sequence;
        lastStarted = now;
        return true;
    }

    public void End() => running = false;

    public void Reset()
    {
        if (running) throw new InvalidOperationException("Tick策略正在执行，不能重置");
        // Clearing last lets lower sequence numbers through again, and because last is zero, the
        // next start also skips the interval check.
        last = 0;
    }
}
