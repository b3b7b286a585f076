/*
 * Asks a remote update endpoint whether a newer release exists and returns its version and
 * download URI only when both pass checks. CheckAsync fetches the JSON into a Release and passes
 * it to SelectRelease along with the version stamped into this assembly's metadata. SelectRelease
 * does no I/O, so CheckPolicy can run it against fixed inputs. A null result means updates are
 * disabled or nothing newer exists, while a malformed version or URL throws.
 */
using System.Net.Http.Json;
using System.Reflection;

namespace HedDesktop;

internal static class SoftwareUpdate
{
    /// <summary>
    /// One shared client for every check: redirects are not followed, a request gives up after 8
    /// seconds, and a buffered response body above 8192 bytes fails the call.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// Single throws when the ReleaseVersion metadata entry is missing or repeated, and that
    /// failure appears the first time the type is used.
    /// </summary>
    internal static string LocalVersion { get; } =
        typeof(SoftwareUpdate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "ReleaseVersion").Value!;

    private static HttpClient CreateClient()
    {
        // With redirects off, a 3xx answer reaches EnsureSuccessStatusCode as a non-success status
        // and throws.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        return new HttpClient(handler) { BaseAddress = new Uri("https://auth.vendor.example/ea/"), Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 8192 };
    }

    internal static async Task<(string Version, Uri DownloadUrl)?> CheckAsync()
    {
        using HttpResponseMessage response = await Client.GetAsync(
            "software-delivery.php?software=1123&kind=update");
        response.EnsureSuccessStatusCode();
        // A JSON body of null deserializes to null and is turned into an exception here, so only
        // real network or parse results continue.
        Release release = await response.Content.ReadFromJsonAsync<Release>() ??
            throw new System.Text.Json.JsonException("更新响应为空。");
        return SelectRelease(release, LocalVersion);
    }

    internal static (string Version, Uri DownloadUrl)? SelectRelease(Release release, string localVersion)
    {
        if (!release.Enabled) return null;
        // Either version failing to parse throws rather than quietly skipping the update.
        if (!TryParseVersion(release.LatestVersion, out DateOnly latest) || !TryParseVersion(localVersion, out DateOnly current))
            throw new InvalidOperationException("更新版本号无效。");
        // An equal or older release gives null.
        if (latest <= current) return null;
        // The link must be an absolute https URL on the default port with no user info and a .zip
        // path. Its host must be one of two fixed names, and each name requires its own path
        // prefix; any mismatch throws.
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out Uri? download) ||
            download.Scheme != Uri.UriSchemeHttps || !download.IsDefaultPort ||
            download.UserInfo.Length != 0 || !download.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            download.Host != "hed.vendor.example" && download.Host != "dl.vendor.example" ||
            download.Host == "hed.vendor.example" && !download.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
            download.Host == "dl.vendor.example" && !download.AbsolutePath.StartsWith("/hed/", StringComparison.Ordinal))
            throw new InvalidOperationException("更新下载地址无效。");
        return (release.LatestVersion, download);
    }

    private static bool TryParseVersion(string value, out DateOnly version)
    {
        // The value is prefixed with "20" and parsed exactly as yyyy.MM.dd, so it must be yy.MM.dd
        // with two-digit fields and no spaces, and only years 2000 to 2099 can be expressed.
        return DateOnly.TryParseExact("20" + value, "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out version);
    }

    /// <summary>
    /// Self-test of SelectRelease: a newer release is returned, and the disabled, equal and
    /// older-than-local cases give null. It returns normally only when a foreign download host is
    /// rejected.
    /// </summary>
    internal static void CheckPolicy()
    {
        var release = new Release(true, "26.12.02", "https://hed.vendor.example/downloads/Evtetor-Hedge-26.12.02.zip");
        if (SelectRelease(release, "26.12.01")?.Version != "26.12.02" || SelectRelease(release with { Enabled = false }, "26.12.01") is not null ||
            SelectRelease(release with { LatestVersion = "26.12.01" }, "26.12.01") is not null || SelectRelease(release, "26.12.03") is not null)
            throw new InvalidOperationException("自动更新版本判断错误。");
        // The expected outcome is the InvalidOperationException; falling through to the next throw
        // means the foreign host was accepted.
        try { SelectRelease(release with { DownloadUrl = "https://example.invalid/downloads/update.zip" }, "26.12.01"); }
        catch (InvalidOperationException) { return; }
        throw new InvalidOperationException("自动更新接受了外部下载域名。");
    }

    internal sealed record Release(bool Enabled, string LatestVersion, string DownloadUrl);
}
