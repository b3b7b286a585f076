/*
 * Grants one running desktop instance per configuration directory through a named mutex whose name
 * is derived from that directory. TryAcquire takes the mutex and creates a paired auto-reset
 * activation event. A later launch that fails to acquire calls SignalExisting to set that event.
 * Attach listens for the event on the thread pool and marshals window restoration to the UI
 * thread. Dispose unregisters the listener, closes the event and releases the mutex, so the
 * directory can be acquired again.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace HedDesktop;

/// <summary>
/// 同一配置目录只有一个桌面实例拥有交易配置、会话和恢复状态的写权限。
/// 第二次启动只唤醒已有窗口，而不是并发读写同一份账号状态。
/// </summary>
internal sealed class SingleInstanceLease : IDisposable
{
    readonly Mutex mutex;
    readonly EventWaitHandle activation;
    RegisteredWaitHandle? listener;
    bool disposed;

    SingleInstanceLease(Mutex mutex, string key)
    {
        this.mutex = mutex;
        activation = new EventWaitHandle(false,
            EventResetMode.AutoReset, key + "-activate");
    }

    static string Key(string directory)
    {
        // The path is made absolute, its trailing separator trimmed and its case folded, so "dir",
        // "dir\" and "DIR" all map to one key.
        var normalized = Path.GetFullPath(directory)
            .TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        // Hashing keeps the name short and free of path separators; the Local\ prefix scopes both
        // kernel objects to the current login session.
        return "Local\\EvtetorHedge-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>获取本配置目录的唯一运行权；已有实例仍运行时返回 null。</summary>
    public static SingleInstanceLease? TryAcquire(string directory)
    {
        var key = Key(directory);
        var mutex = new Mutex(true, key, out bool owner);
        // Another instance already owns the mutex, so only the handle is closed and the lock is
        // left alone.
        if (!owner) {mutex.Dispose(); return null;}
        try {return new SingleInstanceLease(mutex, key);}
        catch {mutex.ReleaseMutex(); mutex.Dispose(); throw;}
    }

    /// <summary>通知已有实例显示窗口，激活事件尚不可用时短暂重试。</summary>
    public static bool SignalExisting(string directory)
    {
        // Up to five tries spaced 100 ms apart give the owner about half a second to create its
        // event.
        for (int attempt = 0; attempt < 5; attempt++) {
            try {
                using var handle = EventWaitHandle.OpenExisting(Key(directory) + "-activate");
                return handle.Set();
            } catch (WaitHandleCannotBeOpenedException) {
                // 已有实例可能尚未创建激活事件，稍后重试。
                Thread.Sleep(100);
            }
        }
        return false;
    }

    /// <summary>事件等待在线程池执行，真正显示窗口总是回到 UI 线程。</summary>
    public void Attach(Form window)
    {
        // Calling Attach again replaces the earlier listener, so one Set never restores two
        // windows.
        listener?.Unregister(null);
        // executeOnlyOnce is false and the timeout is infinite, so the callback runs for every
        // signal for the lifetime of the lease.
        listener = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => {
            if (window.IsDisposed || !window.IsHandleCreated) return;
            try {
                window.BeginInvoke(() => {
                    if (window.IsDisposed) return;
                    if (window.WindowState == FormWindowState.Minimized)
                        window.WindowState = FormWindowState.Normal;
                    window.Show();
                    window.BringToFront();
                    window.Activate();
                });
            } catch (InvalidOperationException) {}
        }, null, Timeout.Infinite, false);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Waits are unregistered before the event is closed, so the callback cannot fire on a
        // disposed handle.
        listener?.Unregister(null);
        activation.Dispose();
        // ReleaseMutex must run on the thread that acquired the mutex, so the lease should be
        // disposed on the startup thread.
        mutex.ReleaseMutex();
        mutex.Dispose();
    }

    internal static void Check()
    {
        var directory = Path.Combine(Path.GetTempPath(), "hed-instance-check-" + Guid.NewGuid().ToString("N"));
        using (var first = TryAcquire(directory) ?? throw new InvalidOperationException("首次启动获取失败"))
        using (var second = TryAcquire(directory.ToUpperInvariant())) {
            if (second != null || !SignalExisting(directory))
                throw new InvalidOperationException("重复启动未阻止");
        }
        // Reacquiring after both leases are disposed proves that the mutex was released.
        var replacement = TryAcquire(directory) ?? throw new InvalidOperationException("关闭后无法重新启动");
        replacement.Dispose();
    }
}
