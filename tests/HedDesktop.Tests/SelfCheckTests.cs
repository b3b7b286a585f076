/*
 * Runs the built executable under mono with --self-check and judges the result file it writes; the
 * old file is deleted first so a stale pass cannot count.
 */
using System.Diagnostics;

namespace HedDesktop.Tests;

public class SelfCheckTests
{
    [Fact]
    public void SelfCheckRunPassesEveryBuiltInCheck()
    {
        var result = Path.Combine(AppContext.BaseDirectory, "self-check-result.txt");
        File.Delete(result);
        using var process = Process.Start(new ProcessStartInfo("mono",
            $"\"{Path.Combine(AppContext.BaseDirectory, "HedDesktop.exe")}\" --self-check")
        { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory })!;
        // Up to five minutes are allowed; on a nonzero exit the file text becomes the failure
        // message.
        Assert.True(process.WaitForExit(300_000), "self-check did not finish");
        var text = File.ReadAllText(result);
        Assert.True(process.ExitCode == 0, text);
        Assert.StartsWith("PASS - ", text);
        Assert.DoesNotContain("FAIL", text);
    }
}
