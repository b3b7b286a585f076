/*
 * Holds every user setting as one plain object tree that System.Text.Json reads and writes with
 * default options. JSON property names must therefore match the C# names exactly, including case;
 * a name spelt otherwise is ignored and that property keeps its initializer. Load returns a fresh
 * default object when the file is missing and otherwise deserializes the whole file. Save creates
 * the parent folder and overwrites the file with indented JSON. EditionStorage only computes the
 * per-user folder path and creates nothing.
 */
using System.Text.Json;

namespace HedDesktop;

/// <summary>
/// The settings the program keeps in simulation-settings.json. A missing file loads as defaults; a
/// damaged one throws JsonException.
/// </summary>
public sealed class DesktopSettings
{
    public string Symbol { get; set; } = "XAUUSD";
    public string HostSymbol { get; set; } = "XAUUSD";
    public string HedgeSymbol { get; set; } = "XAUUSD";
    // "HH:mm"; 00:00 to 00:00 is always open (TradingTimeWindow).
    public string EntryStart { get; set; } = "00:00";
    public string EntryEnd { get; set; } = "00:00";
    public string OpenStart { get; set; } = "00:00";
    public string OpenEnd { get; set; } = "00:00";
    public decimal HostLotMultiplier { get; set; } = 1;
    public decimal HedgeLotMultiplier { get; set; } = 1;
    public decimal HostDataMultiplier { get; set; } = 1;
    public decimal HedgeDataMultiplier { get; set; } = 1;
    public decimal HostDigits { get; set; } = 2;
    public decimal HedgeDigits { get; set; } = 2;
    /// <summary>
    /// DataOffset, and every numeric setting after it that has no initializer, starts at 0 in a new
    /// object or when a file omits it.
    /// </summary>
    public decimal DataOffset { get; set; }
    public decimal EntryCount { get; set; } = 1;
    public decimal DataFluctuation { get; set; } = 1;
    public decimal FluctuationCount { get; set; }
    public decimal SyncSeconds { get; set; } = 3;
    public decimal SyncCount { get; set; }
    public decimal HostMargin { get; set; }
    public decimal HedgeMargin { get; set; }
    public decimal UnitsPerLot { get; set; }
    public decimal FeePerLot { get; set; }
    public decimal HostSpread { get; set; }
    public decimal HedgeSpread { get; set; }
    public decimal Slippage { get; set; }
    public decimal SlippagePause { get; set; }
    public decimal HoldingSeconds { get; set; }
    public decimal EntryInterval { get; set; }
    public decimal PerOrderInterval { get; set; }
    public int EntryMode { get; set; }
    public int ExitMode { get; set; }
    public int EvaluationSpeed { get; set; }
    public bool AutoClear { get; set; }
    public bool Saturday { get; set; }
    public bool Sunday { get; set; }
    public bool VoiceDisplay { get; set; }
    public bool SmartPrediction { get; set; } = true;
    public bool SmartProfitButton { get; set; }
    public bool EntryProfit { get; set; }
    public bool EntryWait { get; set; }
    public bool ForcedBalance { get; set; }
    public bool PointsExit { get; set; }
    public bool ShowQuotes { get; set; } = true;
    public bool SmartIp { get; set; }
    public bool LoopOrders { get; set; }
    /// <summary>
    /// These start as fresh objects, but a file that stores null for one of them deserializes to
    /// null, which the initializer does not prevent.
    /// </summary>
    public AccountSettings HostAccount { get; set; } = new();
    public AccountSettings HedgeAccount { get; set; } = new();
    public SlotSettings Slot { get; set; } = new();

    /// <summary>A deep copy: a draft edited by a dialog never touches the original.</summary>
    public DesktopSettings Copy() => JsonSerializer.Deserialize<DesktopSettings>(JsonSerializer.Serialize(this))!;

    public static DesktopSettings Load(string path)
    {
        // Nothing is written here; a missing file stays missing until Save is called.
        if (!File.Exists(path)) return new();
        // A file holding the JSON literal null deserializes to null and is rejected here; an empty
        // file already throws JsonException inside Deserialize.
        return JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("配置文件为空");
    }

    public void Save(string path)
    {
        // GetFullPath first makes a bare name like settings.json resolve against the current
        // directory; otherwise GetDirectoryName would give an empty string, which CreateDirectory
        // rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // WriteAllText replaces any existing file whole, and the names it writes are the same
        // default ones Load expects.
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>The order slot: volume, entry side (0 off, 1 both, 2 left, 3 right) and exit points.</summary>
public sealed class SlotSettings
{
    public decimal Volume { get; set; }
    public decimal EntryThreshold { get; set; }
    public decimal ProfitThreshold { get; set; }
    public decimal LossThreshold { get; set; }
    public int EntrySide { get; set; }
    public bool ProfitExit { get; set; }
    public bool LossExit { get; set; }
    public bool AutomaticLots { get; set; }
    public bool AutoExitCalculation { get; set; }
    public bool Voice { get; set; }
}

/// <summary>One broker account. A new one is the local simulated account.</summary>
public sealed class AccountSettings
{
    public int Platform { get; set; }
    public int UnitMode { get; set; }
    public decimal UserId { get; set; }
    /// <summary>
    /// A default account names the local simulation, has SimulationOnly set and lists no endpoints;
    /// the broker tests clear SimulationOnly and list host:port endpoints to reach a real server.
    /// </summary>
    public string Broker { get; set; } = "本地模拟";
    public string Server { get; set; } = "Local simulation";
    public decimal LotLimit { get; set; }
    public List<string> Endpoints { get; set; } = [];
    public bool SimulationOnly { get; set; } = true;
}

/// <summary>The per-user folder where the program keeps its files.</summary>
internal static class EditionStorage
{
    /// <summary>
    /// Recomputed on every read and never created here; Save's CreateDirectory makes the folder
    /// when a path inside it is saved.
    /// </summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HedDesktop");
}
