using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

// Console.SetOut, the bridge's named mutex and the fixed shared-memory folder are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evrovo.TelemetryBridge.Tests;

/// <summary>
/// A Bridge as Program joins it, with what lies outside it injected through BridgeEnvironment:
/// a temporary folder for the exe's folder, SimHub's settings, the Steam root and AppData; the
/// running processes as the test sets them; SRS and DiRT receivers on free loopback ports;
/// FlatOut 4's input on a free port; unique shared-memory names; a clock the test moves; short
/// intervals.
/// </summary>
sealed class Rig : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("bridge-test-").FullName;
    public readonly BridgeOptions Opt = new();
    public readonly BridgeEnvironment Env;
    public readonly Socket Srs = Receiver(), Dirt = Receiver();
    public readonly ConcurrentQueue<string> Said = new(), Statuses = new();
    public readonly ConcurrentQueue<(int Port, bool LocalOnly)> Probes = new();
    public readonly int FlatOutPort = FreePort();
    public long Tick = 1_000_000;
    public Bridge Bridge;
    readonly HashSet<string> running = new();
    readonly string tag = "bt" + Guid.NewGuid().ToString("N")[..10];
    readonly CancellationTokenSource cts = new();
    readonly List<FrameWriter> writers = new();
    Thread thread;

    public Rig()
    {
        Opt.SrsPort = ((IPEndPoint)Srs.LocalEndPoint).Port;
        Opt.DirtPort = ((IPEndPoint)Dirt.LocalEndPoint).Port;
        Opt.ModuleArgs.Add(new("--in", FlatOutPort.ToString()));
        Env = new BridgeEnvironment
        {
            IsProcessRunning = n => { lock (running) return running.Contains(n); },
            BaseDirectory = Dir,
            SimHubSettingsPath = Path.Combine(Dir, "GameSettings.json"),
            SteamRoot = Path.Combine(Dir, "Steam"),
            UserAppData = Path.Combine(Dir, "AppData"),
            MappingName = n => tag + "_" + n[(n.LastIndexOf('\\') + 1)..],
            UdpProbe = (p, l) => { Probes.Enqueue((p, l)); UdpDatagramSource.Probe(p, l); },
            Say = Said.Enqueue,
            Status = s => { if (s != null) Statuses.Enqueue(s); },
            TickCount64 = () => Interlocked.Read(ref Tick),
            DetectIntervalSeconds = 0.05,
            PortRetrySeconds = 0.1,
            WriterGoneSeconds = 0.5,
        };
    }

    static Socket Receiver()
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return s;
    }

    public static int FreePort()
    {
        using var s = Receiver();
        return ((IPEndPoint)s.LocalEndPoint).Port;
    }

    public string File(string name) => Path.Combine(Dir, name);

    /// <summary>FlatOut 4's telemetry config in a Steam library (the Steam root unless named): the game is installed.</summary>
    public string InstallFlatOut(string library = null)
    {
        string data = Path.Combine(library ?? Env.SteamRoot, "steamapps", "common", "Project Fox", "Data");
        Directory.CreateDirectory(data);
        System.IO.File.WriteAllText(Path.Combine(data, "flatout_telemetry.cfg"), "");
        return Path.Combine(data, "flatout_telemetry.cfg");
    }

    public void SetRunning(string process, bool on)
    {
        lock (running) { if (on) running.Add(process); else running.Remove(process); }
    }

    public void Start()
    {
        Bridge = new Bridge(Opt, Env);
        Assert.Null(Bridge.Prepare());
        thread = new Thread(() => Bridge.Run(cts.Token)) { IsBackground = true };
        thread.Start();
    }

    /// <summary>Ctrl+C: the run ends once the module has eased to rest.</summary>
    public void Stop()
    {
        cts.Cancel();
        Assert.True(thread.Join(10000), "the bridge did not stop");
    }

    public bool Ended(double seconds) => thread.Join(TimeSpan.FromSeconds(seconds));

    /// <summary>Waits until a line that contains the text has been said (that many times).</summary>
    public void WaitSaid(string part, int times = 1)
    {
        var until = Stopwatch.StartNew();
        while (Said.Count(l => l.Contains(part)) < times)
        {
            if (until.Elapsed.TotalSeconds > 5) Assert.Fail($"Never said \"{part}\" {times}x. Said:\n" + string.Join("\n", Said));
            Thread.Sleep(10);
        }
    }

    /// <summary>The next packet on a receiver, or null after the timeout.</summary>
    public static byte[] Receive(Socket s, int timeoutMs = 3000)
    {
        if (!s.Poll(timeoutMs * 1000, SelectMode.SelectRead)) return null;
        var b = new byte[2048];
        return b[..s.Receive(b)];
    }

    /// <summary>One value of every packet that arrives, up to the first for which done is true.</summary>
    public static List<float> ReceiveUntil(Socket s, Func<byte[], float> value, Func<float, bool> done)
    {
        var all = new List<float>();
        var until = Stopwatch.StartNew();
        do
        {
            Assert.True(until.Elapsed.TotalSeconds < 5, "never reached: " + string.Join(" ", all.TakeLast(20)));
            if (Receive(s, 20) is { } p) all.Add(value(p));
        } while (all.Count == 0 || !done(all[^1]));
        return all;
    }

    public static void Drain(Socket s) { while (Receive(s, 0) != null) { } }

    public void SendFlatOut(string json)
    {
        using var u = new UdpClient();
        byte[] b = Encoding.UTF8.GetBytes(json);
        u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, FlatOutPort));
    }

    /// <summary>Writes frames into a module's shared memory, as its game's plugin does.</summary>
    public FrameWriter Write(string mappingName, int mappingSize, Func<uint, byte[]> frame)
    {
        var w = new FrameWriter(Memory.SharedMemorySource.FilePath(Env.MappingName(mappingName)), mappingSize, frame);
        writers.Add(w);
        return w;
    }

    public void Dispose()
    {
        if (thread != null && thread.IsAlive) Stop();
        Bridge?.Dispose();
        foreach (var w in writers) w.Dispose();
        Srs.Dispose();
        Dirt.Dispose();
        Directory.Delete(Dir, true);
    }

    // ---- the packets -------------------------------------------------------------

    public static float F(byte[] p, int offset) => BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(offset));
    public static uint U(byte[] p, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(offset));
    /// <summary>A DiRT packet's value at an index.</summary>
    public static float D(byte[] p, int index) => F(p, index * 4);

    // SRS API offsets (both layouts)
    public const int SrsSpeed = 157, SrsRpm = 161, SrsMaxRpm = 165, SrsGear = 169, SrsPitch = 173, SrsRoll = 177,
        SrsYaw = 181, SrsTraction = 185, SrsSway = 189, SrsHeave = 193, SrsSurge = 197, SrsSteer = 237;

    // ---- the games' telemetry ----------------------------------------------------

    public static string FlatOutJson(double speedMps = 20, double rollDeg = 5, int paused = 0) =>
        FormattableString.Invariant($"{{\"OutputActive\":1,\"FrameValid\":1,\"Paused\":{paused},\"SpeedMps\":{speedMps},\"SpeedKmh\":{speedMps * 3.6},") +
        FormattableString.Invariant($"\"RPM\":6000,\"RPMRatio\":0.75,\"Gear\":3,\"DeltaTime\":0.016,\"RollDegrees\":{rollDeg},\"Steering\":0.5}}");

    public const uint GalacticMagic = 0x31545247, NfsMagic = 0x3150484E, TitanMagic = 0x54324654;

    /// <summary>A mapping's bytes with the version-1 header: magic, version, header size 48, frame size, sequence.</summary>
    static byte[] Header(int mappingSize, uint magic, uint frameSize, uint seq)
    {
        var b = new byte[mappingSize];
        BinaryPrimitives.WriteUInt32LittleEndian(b, magic);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), 48);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8), frameSize);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(12), seq);
        return b;
    }

    /// <summary>A version-1 frame of the Galactic Racer plugin or EVROVO NFS Motion, on track.</summary>
    public static byte[] RacerFrame(uint magic, uint seq, float rollDeg = 10, float speedKmh = 100)
    {
        byte[] b = Header(220, magic, 216, seq);
        void P(int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), v);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(32), 1);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(36), 1);
        P(20, 0.01f); P(48, speedKmh / 3.6f); P(52, speedKmh); P(128, rollDeg);
        return b;
    }

    public const uint TitanLive = Games.Titanfall2.Titanfall2Module.FGameRunning | Games.Titanfall2.Titanfall2Module.FValidPlayer |
        Games.Titanfall2.Titanfall2Module.FAlive | Games.Titanfall2.Titanfall2Module.FIsTitan | Games.Titanfall2.Titanfall2Module.FOnGround;

    /// <summary>A Titanfall 2 VR frame stamped qpc: moving along x at 200 in/s for that many seconds.</summary>
    public static byte[] TitanFrame(uint seq, long qpc, double seconds, uint flags = TitanLive, int cinematic = 0)
    {
        byte[] b = Header(176, TitanMagic, 172, seq);
        void P(int o, float v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), v);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(16), flags);
        BinaryPrimitives.WriteDoubleLittleEndian(b.AsSpan(24), seconds);
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(32), (ulong)qpc);
        BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(40), (ulong)Stopwatch.Frequency);
        P(48, 200); P(60, (float)(200 * seconds));
        P(108, 100); P(112, 100); P(120, 100); P(124, 100);   // health, max health, max shield, dodge power
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(128), cinematic);
        return b;
    }
}

/// <summary>A game's plugin: rewrites its frame in place (never truncating the file, which the
/// bridge has mapped) about 100 times a second, with a moving sequence, until frozen.</summary>
sealed class FrameWriter : IDisposable
{
    readonly string path;
    readonly Thread thread;
    volatile bool frozen, ended;

    public FrameWriter(string path, int size, Func<uint, byte[]> frame)
    {
        this.path = path;
        using (var f = new FileStream(path, FileMode.Create)) f.SetLength(size);
        thread = new Thread(() =>
        {
            using var file = System.IO.File.OpenHandle(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            for (uint seq = 1; !ended; seq++)
            {
                if (!frozen) RandomAccess.Write(file, frame(seq), 0);
                Thread.Sleep(10);
            }
        }) { IsBackground = true };
        thread.Start();
    }

    /// <summary>The plugin stops: its last frame stays in the shared memory.</summary>
    public bool Frozen { set => frozen = value; }

    public void Dispose()
    {
        ended = true;
        thread.Join();
        System.IO.File.Delete(path);
    }
}
