/*
 * Checks DesktopSettings loading and copying: a missing file gives defaults, a file with only
 * Symbol loads EvaluationSpeed as 0, truncated JSON throws, and Copy gives the draft its own
 * endpoint list and slot.
 */
using System.Text.Json;

namespace HedDesktop.Tests;

public class SettingsTests
{
    [Fact]
    public void MissingFileLoadsDefaultsAndDamagedFileThrowsWhatMainWindowCatches()
    {
        var path = Path.Combine(Path.GetTempPath(), $"hed-settings-{Guid.NewGuid():N}.json");
        try
        {
            var first = DesktopSettings.Load(path);
            Assert.Equal("XAUUSD", first.Symbol);
            Assert.True(first.HostAccount.SimulationOnly);

            File.WriteAllText(path, "{\"Symbol\":\"GOLD\"}");
            Assert.Equal(0, DesktopSettings.Load(path).EvaluationSpeed);

            File.WriteAllText(path, "{\"Symbol\":");
            // ThrowsAny also accepts subclasses of JsonException.
            Assert.ThrowsAny<JsonException>(() => DesktopSettings.Load(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CopyKeepsAccountEndpointsApart()
    {
        var settings = new DesktopSettings();
        settings.HostAccount.Endpoints.Add("127.0.0.1:443");
        var draft = settings.Copy();
        draft.HostAccount.Endpoints.Clear();
        draft.Slot.Volume = 2;

        Assert.Single(settings.HostAccount.Endpoints);
        Assert.Equal(0, settings.Slot.Volume);
    }
}
