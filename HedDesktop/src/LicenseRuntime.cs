/*
 * Keeps the process-wide license state and blocks new trades when it does not allow access. Use
 * stores credentials and a validation result under a lock and bumps a revision counter.
 * RefreshAsync copies both, validates outside the lock, and applies the outcome only if no Use
 * call came in meanwhile. Elapsed time comes from a Stopwatch rather than the wall clock.
 * CheckPolicy runs the same state type against a hand-driven clock.
 */
using System.Diagnostics;

namespace HedDesktop;

// 授权状态的唯一可信来源：优先采用服务端已签名的 access_until，
// 并用单调计时器限制时钟回拨和本地篡改。
internal static class LicenseRuntime {
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// The state reads seconds from a monotonic stopwatch, so changing the system clock does not
    /// move its timing.
    /// </summary>
    private static readonly LicenseAccessState State = new(() => Clock.Elapsed.TotalSeconds);
    private static readonly object Sync = new();
    private static HedLauncher.LicenseCredentials? credentials;
    /// <summary>
    /// Each Use increments this, so RefreshAsync can drop results computed for credentials that
    /// were replaced during the await.
    /// </summary>
    private static long revision;
    /// <summary>
    /// Holds 1 while a refresh runs; a second RefreshAsync call during that time returns at once
    /// instead of queuing.
    /// </summary>
    private static int checking;

    /// <summary>
    /// Because this is constant true, Allowed is exactly State.Allowed and ExpiryLabel always comes
    /// from the state.
    /// </summary>
    public static bool Required => true;
    public static bool Allowed => !Required || State.Allowed;
    public static string ExpiryLabel => Required ? State.ExpiryLabel : "到期时间: 未启用授权";
    public static string Message => HedLauncher.LicenseService.Message(State.Status);

    public static void Use(HedLauncher.LicenseCredentials value, HedLauncher.LicenseValidation result) {
        lock (Sync) {
            credentials = value;
            revision++;
            State.Apply(result);
        }
    }

    public static void RequireNewTrade() {
        if (!Allowed) throw new InvalidOperationException("授权验证未通过，禁止新开仓 · " + Message);
    }

    public static async Task RefreshAsync() {
        if (!Required || Interlocked.Exchange(ref checking, 1) != 0) return;
        HedLauncher.LicenseCredentials? c;
        long generation;
        lock (Sync) {
            c = credentials;
            generation = revision;
        }
        try {
            // With no credentials, a not_activated result is applied without calling the service.
            var r = c is null
                ? new HedLauncher.LicenseValidation("not_activated", ServerTime: 0)
                : await HedLauncher.LicenseService.CheckDetailsAsync(c, false);
            lock (Sync) {
                if (generation == revision) State.Apply(r);
            }
        } catch (Exception ex) when (HedLauncher.LicenseService.IsServiceFailure(ex)) {
            lock (Sync) {
                if (generation == revision) State.Apply(new("service_error", ServerTime: 0));
            }
        } finally {
            Interlocked.Exchange(ref checking, 0);
        }
    }

    // 离线回归入口；通过断言，失败抛异常。
    public static void CheckPolicy() {
        double now = 0;
        // The lambda captures the local now, so later assignments to now move this state's clock.
        var state = new LicenseAccessState(() => now);
        if (state.Allowed) throw new InvalidOperationException("未激活不应放行");
        state.Apply(new("active", ExpiresAt: 1060, ServerTime: 1000));
        if (state.ExpiryLabel != "到期时间: 1970-01-01 08:17")
            throw new InvalidOperationException("到期时间未按北京时间显示");
        now = 59;
        if (!state.Allowed) throw new InvalidOperationException("有效授权提前失效");
        now = 60;
        if (state.Allowed) throw new InvalidOperationException("到期仍可用");
        foreach (var status in new[] { "invalid_license", "not_activated", "expired", "suspended", "revoked", "product_disabled", "service_error", "device_limit" }) {
            state.Apply(new("active", ServerTime: 1000));
            state.Apply(new(status));
            if (state.Allowed) throw new InvalidOperationException("授权异常仍放行: " + status);
        }
        state.Apply(new("active", ServerTime: 1000));
        // After 90 seconds without a new validation, an active result must stop allowing access.
        now += 90;
        if (state.Allowed) throw new InvalidOperationException("长时间无在线验证仍放行");
        state.Apply(new("active"));
        if (state.Allowed) throw new InvalidOperationException("缺少服务端时间仍放行");
        state.Apply(new("active", ServerTime: 1000));
        if (!state.Allowed) throw new InvalidOperationException("重新验证未恢复");
        if (state.ExpiryLabel != "到期时间: 永久")
            throw new InvalidOperationException("永久授权显示错误");
        now = 0;
        // The 60 seconds between ServerTime and ExpiresAt, less the 20-second request, must end
        // access at 40 with status expired.
        state.Apply(new("active", ExpiresAt: 1060, ServerTime: 1000, RequestSeconds: 20));
        now = 39;
        if (!state.Allowed) throw new InvalidOperationException("有效请求耗时计算错误");
        now = 40;
        if (state.Allowed || state.Status != "expired")
            throw new InvalidOperationException("请求耗时延长了授权有效期");
        state.Apply(new("active", ServerTime: 1000, RequestSeconds: 100));
        if (state.Allowed) throw new InvalidOperationException("过慢响应仍恢复有效窗口");
        // NaN, infinite or negative request times must each leave access blocked.
        foreach (var duration in new[] { double.NaN, double.PositiveInfinity, -1 }) {
            state.Apply(new("active", ServerTime: 1000, RequestSeconds: duration));
            if (state.Allowed) throw new InvalidOperationException("无效请求耗时仍放行");
        }
    }
}
