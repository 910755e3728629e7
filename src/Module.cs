namespace Evrovo.TelemetryBridge;

// ============================================================================
//  The bridge is generic; the games are modules. What follows is the whole
//  contract between them.
// ============================================================================

/// <summary>One piece of a game's telemetry.</summary>
public readonly struct InputEvent
{
    public InputKind Kind { get; init; }
    /// <summary>Datagram bytes, or one frame's words little-endian. Valid until the next Next call.</summary>
    public ReadOnlyMemory<byte> Data { get; init; }
    public long Timestamp { get; init; }
}

/// <summary>How the bridge finds the game. Exactly one per module.</summary>
public sealed class InputSpec
{
    public bool IsUdp { get; private init; }
    public int Port { get; private init; }
    public string MappingName { get; private init; }
    public int MappingSize { get; private init; }
    public string Hint { get; private init; }

    /// <summary>
    /// Exactly one of the two factories sets the fields; the other kind's fields stay default.
    /// </summary>
    public static InputSpec Udp(int port, string busyHint = null) => new() { IsUdp = true, Port = port, Hint = busyHint };
    public static InputSpec SharedMemory(string name, int size, string waitingHint = null)
        => new() { IsUdp = false, MappingName = name, MappingSize = size, Hint = waitingHint };

    public override string ToString() => IsUdp ? "UDP port " + Port : "shared memory " + MappingName;
}

/// <summary>The game, vehicle and location reported to Sim Racing Studio.</summary>
public sealed class SrsIdentity
{
    public string Game { get; }
    public string Vehicle { get; }
    public string Location { get; }
    public SrsIdentity(string game, string vehicle, string location) { Game = game; Vehicle = vehicle; Location = location; }
}

public sealed class ModuleContext
{
    public string BaseDirectory { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>> Args { get; init; } = Array.Empty<KeyValuePair<string, string>>();
    public Func<long> TickCount64 { get; init; } = () => Environment.TickCount64;
    /// <summary>
    /// Turned off by the bridge's NoAuto option.
    /// </summary>
    public bool AutoSetup { get; init; } = true;     // writing the game's settings is opt-out
    public string SteamRoot { get; init; } = @"C:\Program Files (x86)\Steam";
    public string UserAppData { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public Action<string> Say { get; init; } = s => Console.WriteLine(s);
    /// <summary>How fast the stop frame eases, seconds between one frame and the next.</summary>
    public double StopFrameIntervalSeconds { get; init; } = 0.01;
}

public interface IGameModule
{
    /// <summary>For --game and the list of known games.</summary>
    string Id { get; }
    string DisplayName { get; }

    /// <summary>Exact image names (no ".exe") whose running means a session.</summary>
    IReadOnlyList<string> ProcessNames { get; }

    /// <summary>Flags owned by this game, each taking one following value (for the shared CLI pre-parse).</summary>
    IReadOnlyList<string> CliFlagsWithValue { get; }
    /// <summary>Lines for --help, in display order.</summary>
    IReadOnlyList<string> CliHelp { get; }

    InputSpec Input { get; }
    SrsIdentity Srs { get; }

    /// <summary>The layout to write when --srs-ver is not given.</summary>
    int DefaultSrsVersion { get; }
    /// <summary>Layout for a version number. Throws ArgumentOutOfRangeException for unknown versions.</summary>
    SrsLayout LayoutForSrsVersion(int version);

    /// <summary>When --dirt is not given.</summary>
    bool DirtOnByDefault { get; }

    /// <summary>Read the tuning file and anything else (saved settings, install health). Throw ArgumentException for bad input.</summary>
    void Configure(ModuleContext ctx);
    /// <summary>Once the game is found. Failures here are this game's session's to report, not the bridge's to hide.</summary>
    void Start(ModuleContext ctx);
    /// <summary>One input event. Fill frame.Dirt first, then frame.Srs; frame.FaultAfterDirt means Srs is not to be sent.</summary>
    bool Step(in InputEvent input, OutputFrame frame);
    /// <summary>Eased stop: zero or more frames, paced by ctx.StopFrameIntervalSeconds.</summary>
    IEnumerable<OutputFrame> Stop(StopReason why);

    /// <summary>Line for the status display; must never throw (the bridge guards it anyway).</summary>
    string StatusLine();

    // ---- optional capabilities: defaults are being unable to do that ---------

    /// <summary>Short cause text for a fault (Step threw, payload rejected). Null = use the exception's type and message.</summary>
    string DescribeFault(Exception error) => null;

    /// <summary>
    /// Is this game installed, for the *other* games' purposes (who owns the Dirt port, and whether
    /// to attempt SimHub). Null = no opinion; say true only for real evidence, never on a guess,
    /// because it decides whether SimHub's settings file is written.
    /// </summary>
    bool? IsInstalled(ModuleContext ctx) => null;

    /// <summary>Ports this game owns that another program may be using.</summary>
    IReadOnlyList<KeyValuePair<int, string>> ForeignPorts => Array.Empty<KeyValuePair<int, string>>();

    /// <summary>Image names of an earlier bridge by this game (without .exe) to warn about; empty for ones with none.</summary>
    IReadOnlyList<string> OlderBridgeProcesses => Array.Empty<string>();

    /// <summary>
    /// The module's one user-editable file, named for the self-check's warning when it cannot be
    /// read, or null when there isn't one.
    /// </summary>
    string TuningFileName => null;
}

/// <summary>The fixed order the games are listed in.</summary>
public static class Modules
{
    /// <summary>
    /// Order matters: when a forced or other game conflicts, the first running one in this list is
    /// reported.
    /// </summary>
    public static IReadOnlyList<IGameModule> CreateAll() => new IGameModule[]
    {
        new Games.FlatOut4.FlatOut4Module(),
        new Games.GalacticRacer.GalacticRacerModule(),
        new Games.NfsHpr.NfsHprModule(),
        new Games.Titanfall2.Titanfall2Module(),
    };
}
