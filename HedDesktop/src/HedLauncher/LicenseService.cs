/*
 * Checks an email and code licence against a remote service and keeps accepted credentials on
 * disk. ValidateAndBindAsync is the entry point: CheckDetailsAsync gathers this machine's physical
 * adapter addresses, QueryAsync posts the credentials, and DecodeResponseAsync turns the
 * comma-separated reply into one status string. When the reply says the licence is not yet bound
 * and binding was requested, the first address is posted to the bind endpoint and the licence is
 * queried again. Active results are encrypted per Windows user and saved, and Load reads them back
 * on a later start.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HedDesktop;

namespace HedLauncher;

internal sealed record LicenseCredentials(
    string Email,
    string Code);

internal sealed record LicenseValidation(
    string Status,
    long? ExpiresAt = null,
    long ServerTime = 0,
    double RequestSeconds = 0.0)
{
    public string Message => LicenseService.Message(Status);
}

internal static class LicenseService
{
    /// <summary>
    /// Both fields[7] and fields[8] of the reply must equal this value; a mismatch in the first
    /// gives "wrong_product" and in the second "suspended".
    /// </summary>
    internal const string ProductCode = "1123";
    internal const string CenterUrl = "https://auth.license.example/";

    /// <summary>
    /// Fixed UTC+8 offset, used to turn the server clock into a calendar date and to place the
    /// expiry instant.
    /// </summary>
    private static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);
    /// <summary>
    /// Redirects are not followed. A 10-second timeout surfaces as TaskCanceledException, and a
    /// body over 8,192 bytes fails during buffering; IsServiceFailure maps both to "service_error".
    /// </summary>
    private static readonly HttpClient Client = new(
        new HttpClientHandler
        {
            AllowAutoRedirect = false,
        })
    {
        // The relative names "search.php" and "mac.php" resolve under this base because it ends
        // with a slash.
        BaseAddress = new("https://auth.license.example/ea/"),
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = 8_192,
    };
    private static readonly string LicensePath = Path.Combine(
        EditionStorage.DataDirectory,
        "license.dpapi");
    /// <summary>
    /// Extra entropy for DPAPI; Save and Load must use the same bytes, or saved files fail to
    /// decrypt and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Evtetor/Hedge/1123");

    /// <summary>
    /// Checks the licence, binding this machine only when reportSuccess is set. A failed request
    /// reads as "service_error"; an active result is saved and becomes the program's licence.
    /// </summary>
    internal static async Task<LicenseValidation> ValidateAndBindAsync(
        LicenseCredentials credentials,
        bool reportSuccess)
    {
        LicenseValidation result;
        try
        {
            // Exceptions not matched by IsServiceFailure propagate to the caller.
            result = await CheckDetailsAsync(credentials, reportSuccess);
        }
        catch (Exception error) when (IsServiceFailure(error))
        {
            return new LicenseValidation("service_error");
        }
        // Save runs outside the try block, so its file errors reach the caller instead of becoming
        // "service_error".
        if (result.Status == "active")
        {
            Save(credentials);
            LicenseRuntime.Use(credentials, result);
        }
        return result;
    }

    internal static async Task<LicenseValidation> CheckDetailsAsync(
        LicenseCredentials credentials,
        bool activate)
    {
        var addresses = GetAddresses();
        if (addresses.Length == 0)
        {
            return new LicenseValidation("no_network_adapter");
        }

        var result = await QueryAsync(credentials, addresses);
        // Binding happens only when activate is set and the server reports the licence as unbound;
        // every other status is returned unchanged.
        if (!activate || result.Status != "not_activated")
        {
            return result;
        }

        // Only the first filtered address is bound, and its order follows the order in which the
        // OS lists its adapters.
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["id"] = credentials.Code,
            ["mac"] = addresses[0],
        });
        using var response = await Client.PostAsync("mac.php", request);
        if (!response.IsSuccessStatusCode)
        {
            return new LicenseValidation("service_error");
        }
        // Queries again so the returned status reflects what the server now records, and not just
        // the success of the bind request.
        return await QueryAsync(credentials, addresses);
    }

    private static async Task<LicenseValidation> QueryAsync(
        LicenseCredentials credentials,
        IReadOnlyList<string> addresses)
    {
        using var request = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = credentials.Email,
            ["id"] = credentials.Code,
            ["zdupdate"] = "Y",
        });
        // The measured time covers the POST, including buffering of the response body, and is
        // carried out as RequestSeconds.
        var elapsed = Stopwatch.StartNew();
        using var response = await Client.PostAsync("search.php", request);
        return await DecodeResponseAsync(
            response,
            credentials,
            addresses,
            elapsed.Elapsed.TotalSeconds);
    }

    internal static async Task<LicenseValidation> DecodeResponseAsync(
        HttpResponseMessage response,
        LicenseCredentials credentials,
        IReadOnlyList<string> addresses,
        double requestSeconds)
    {
        // The server's Date header is required because the validity dates are judged against the
        // server clock, not the local one.
        if (!response.IsSuccessStatusCode
            || response.Headers.Date is not DateTimeOffset serverTime)
        {
            return new LicenseValidation("service_error");
        }

        var content = (await response.Content.ReadAsStringAsync()).Trim();
        if (content.EndsWith("<br>", StringComparison.OrdinalIgnoreCase))
        {
            // Drops exactly the four characters of a trailing "<br>" before splitting.
            content = content[..^4].TrimEnd();
        }
        // A valid body has 11 commas and ends with one, so Split yields 12 fields with an empty
        // last one; the code must match fields 2 and 10, and the email in field 3 matches
        // case-insensitively.
        var fields = content.Split(',');
        if (fields.Length != 12
            || fields[11].Length != 0
            || !string.Equals(fields[2], credentials.Code, StringComparison.Ordinal)
            || !string.Equals(fields[3], credentials.Email, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(fields[10], credentials.Code, StringComparison.Ordinal))
        {
            return new LicenseValidation("invalid_license");
        }
        if (fields[7] != ProductCode)
        {
            return new LicenseValidation("wrong_product");
        }
        if (fields[8] != ProductCode)
        {
            return new LicenseValidation("suspended");
        }
        // Both dates must be exact yyyy-MM-dd. Excluding DateOnly.MaxValue also keeps
        // validUntil.AddDays(1) below from overflowing.
        if (!DateOnly.TryParseExact(
                fields[4],
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var validFrom)
            || !DateOnly.TryParseExact(
                fields[5],
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var validUntil)
            || validFrom > validUntil
            || validUntil == DateOnly.MaxValue)
        {
            return new LicenseValidation("service_error");
        }
        // A server time of 17:00 UTC is 01:00 the next day at UTC+8, so the licence date moves
        // forward by one day.
        var serverDate = DateOnly.FromDateTime(serverTime.ToOffset(BeijingOffset).DateTime);
        if (serverDate < validFrom)
        {
            return new LicenseValidation("not_started");
        }
        // The last valid day is inclusive; only a date after validUntil counts as expired.
        if (serverDate > validUntil)
        {
            return new LicenseValidation("expired");
        }

        var machine = fields[9].Trim();
        // This literal in the machine field means no device is bound yet.
        if (machine.Equals("asdf", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseValidation("not_activated");
        }
        // Separators are removed on both sides before the case-insensitive comparison, so
        // "AA-BB-CC-DD-EE-FF" matches a local "aa:bb:cc:dd:ee:ff".
        machine = machine.Replace("-", "").Replace(":", "");
        if (!addresses.Any(address => address
            .Replace(":", "")
            .Equals(machine, StringComparison.OrdinalIgnoreCase)))
        {
            return new LicenseValidation("device_limit");
        }
        // Expiry is midnight UTC+8 at the start of the day after validUntil, which is 16:00 UTC on
        // validUntil itself.
        var expiresAt = new DateTimeOffset(
            validUntil.AddDays(1).ToDateTime(TimeOnly.MinValue),
            BeijingOffset);
        return new LicenseValidation(
            "active",
            expiresAt.ToUnixTimeSeconds(),
            serverTime.ToUnixTimeSeconds(),
            requestSeconds);
    }

    /// <summary>
    /// Keeps only adapters that are up and report Ethernet or Wi-Fi, and skips any whose name or
    /// description contains one of the virtual words. Addresses must be 6 bytes and not all zero,
    /// and are returned as distinct uppercase colon-separated hex.
    /// </summary>
    private static string[] GetAddresses()
    {
        string[] virtualAdapters =
        [
            "vpn", "tap-", "tun", "wireguard", "virtual", "vmware", "hyper-v",
        ];

        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter =>
                adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType is
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
                && !virtualAdapters.Any(word =>
                    (adapter.Name + " " + adapter.Description).Contains(
                        word,
                        StringComparison.OrdinalIgnoreCase)))
            .Select(adapter => adapter.GetPhysicalAddress().GetAddressBytes())
            .Where(address => address.Length == 6 && address.Any(value => value != 0))
            .Select(address => BitConverter.ToString(address).Replace('-', ':'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static LicenseCredentials? Load()
    {
        try
        {
            // A missing file raises FileNotFoundException, an IOException, so a first run yields
            // null.
            var encrypted = File.ReadAllBytes(LicensePath);
            // CurrentUser scope means another Windows account cannot decrypt this file.
            var json = ProtectedData.Unprotect(
                encrypted,
                Entropy,
                DataProtectionScope.CurrentUser);
            // A stored JSON null also yields null. Exceptions other than the four caught types
            // propagate.
            return JsonSerializer.Deserialize<LicenseCredentials>(json);
        }
        catch (Exception error) when (error is IOException ||
                                      error is UnauthorizedAccessException ||
                                      error is CryptographicException ||
                                      error is JsonException)
        {
            return null;
        }
    }

    internal static void Save(LicenseCredentials credentials)
    {
        Directory.CreateDirectory(EditionStorage.DataDirectory);
        // The file is written under a unique temporary name and then moved over the target, so an
        // existing licence file is replaced whole.
        var temporaryPath = Path.Combine(
            EditionStorage.DataDirectory,
            Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(credentials);
            var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(temporaryPath, encrypted);
            File.Move(temporaryPath, LicensePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // nothing for a missing file. After a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    internal static string Message(string status)
    {
        // "service_error" and any unlisted status fall through to the default network-retry
        // message.
        return status switch
        {
            "invalid_license" => "授权验证失败，请核对邮箱和授权码。",
            "wrong_product" => "该授权不适用于顺水鱼对冲（软件序列号 1123）。",
            "not_activated" => "该授权尚未绑定，请点击「验证并绑定本机」。",
            "device_limit" => "该授权已绑定其他设备，请联系管理员解绑。",
            "expired" => "授权已到期，请联系管理员。",
            "not_started" => "授权尚未生效。",
            "suspended" => "该授权当前已停用。",
            "no_network_adapter" => "未检测到已连接的以太网或 Wi-Fi 网卡。",
            _ => "暂时无法验证授权，请检查网络后重试。",
        };
    }

    internal static bool IsServiceFailure(Exception error)
    {
        // Timeouts from HttpClient arrive as TaskCanceledException. Adapter enumeration failures
        // arrive as NetworkInformationException.
        return error is HttpRequestException or TaskCanceledException ||
               error is InvalidOperationException or
                        IOException or
                        UnauthorizedAccessException or NetworkInformationException;
    }
}
