/*
 * Watches for a supported game's processes and, when exactly one is running (or the one named with
 * --game has no rival), runs a session for it. A session reads the game's telemetry from a UDP
 * port or shared memory, has the module step each event into an output frame, and sends Dirt and
 * SRS datagrams. Prepare must run before Run: it configures each registered module and keeps those
 * that got ready as the active list. Run may take over SimHub's Dirt port first and restores it in
 * a finally block. Each session ends by sending the module's stop frames.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Evrovo.TelemetryBridge.Memory;

namespace Evrovo.TelemetryBridge;

/// <summary>What the user asked for.</summary>
public sealed class BridgeOptions
{
    /// <summary>
    /// Compared case-insensitively with module Ids; Prepare rejects the run unless that module got
    /// ready.
    /// </summary>
    public string ForcedGame;                       // null = auto-detect
    /// <summary>
    /// Parsed with IPAddress.Parse in the constructor, so it must be an address literal; anything
    /// else throws there.
    /// </summary>
    public string OutHost = "127.0.0.1";
    public int DirtPort = 20779;
    public int SrsPort = 33001;
    /// <summary>
    /// When null, each module's DefaultSrsVersion picks the layout.
    /// </summary>
    public int? SrsVersion;
    /// <summary>
    /// True also makes Run set up SimHub up front, without asking whether any game is installed.
    /// </summary>
    public bool? Dirt;                              // null = per-game default
    /// <summary>
    /// Skips the up-front SimHub setup, sidecar restore and UDP probes, and the setup at session
    /// start; modules also see AutoSetup false.
    /// </summary>
    public bool NoAuto;
    /// <summary>
    /// Honoured only without ForcedGame, and only when the session ended because the game exited.
    /// </summary>
    public bool ExitAfterGame;
    public bool Quiet;
    public bool LocalOnly;
    /// <summary>
    /// Handed to every module as ModuleContext.Args.
    /// </summary>
    public List<KeyValuePair<string, string>> ModuleArgs = new();
}

/// <summary>Everything the bridge touches outside itself, injectable for tests.</summary>
public sealed class BridgeEnvironment
{
    /// <summary>
    /// Also used for SimHubWPF and for older bridge image names.
    /// </summary>
    public Func<string, bool> IsProcessRunning = ProcessProbe.IsRunning;   // exact image name, no extension
    public string BaseDirectory = AppContext.BaseDirectory;
    public string SimHubSettingsPath = @"C:\Program Files (x86)\SimHub\PluginsData\GameSettings.json";
    public string SidecarPath;                      // null -> BaseDirectory/simhub_restore.json
    public string SteamRoot = @"C:\Program Files (x86)\Steam";
    public string UserAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    /// <summary>
    /// Applied to the module's mapping name just before a shared-memory source is built.
    /// </summary>
    public Func<string, string> MappingName = n => n;
    public Action<int, bool> UdpProbe = UdpDatagramSource.Probe;
    public Action<string> Status;                   // live line; null = no live display
    public Action<string> Say = Console.WriteLine;
    /// <summary>
    /// Reaches the modules only through ModuleContext; session timing here uses Stopwatch.
    /// </summary>
    public Func<long> TickCount64 = () => Environment.TickCount64;
    public IReadOnlyList<IGameModule> Modules;      // null = Evrovo.TelemetryBridge.Modules.CreateAll()

    /// <summary>
    /// Both the idle polling sleep and the interval between in-session exit and conflict checks.
    /// </summary>
    public double DetectIntervalSeconds = 1.0;
    /// <summary>
    /// Pause after a failed UDP open; shared-memory opens retry every 1 second instead.
    /// </summary>
    public double PortRetrySeconds = 2.0;
    /// <summary>
    /// Only enforced when the bridge itself is closing.
    /// </summary>
    public double StopBudgetSeconds = 1.5;
    /// <summary>
    /// Checked only for forced shared-memory sessions.
    /// </summary>
    public double WriterGoneSeconds = 2.0;          // a frozen region ends the session
}

/// <summary>Process-name probe.</summary>
public static class ProcessProbe
{
    /// <summary>
    /// Any exception counts as not running; the finally block disposes every returned handle on
    /// both paths.
    /// </summary>
    public static bool IsRunning(string name)
    {
        // Starts empty so the finally loop still works when GetProcessesByName throws.
        Process[] found = Array.Empty<Process>();
        try
        {
            found = Process.GetProcessesByName(name);
            return found.Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            foreach (Process p in found) p.Dispose();
        }
    }
}

/// <summary>Sends one running game's telemetry to the Dirt and SRS ports; one game at a time.</summary>
public sealed class Bridge : IDisposable
{
    readonly BridgeOptions opt;
    readonly BridgeEnvironment env;
    /// <summary>
    /// Kept beside active so unknown-id checks and older-bridge names cover modules that failed
    /// Configure.
    /// </summary>
    readonly IReadOnlyList<IGameModule> registered;
    /// <summary>
    /// Null until Prepare; Run refuses to start while it is null.
    /// </summary>
    List<IGameModule> active;
    readonly IPEndPoint dirtDest, srsDest;
    /// <summary>
    /// One unbound client sends to both destinations.
    /// </summary>
    readonly UdpClient tx = new UdpClient();
    readonly DirtExtradataWriter dirtWriter = new DirtExtradataWriter();
    readonly SimHubDirtPort simHub;
    /// <summary>
    /// Counts each datagram attempted, two per frame when Dirt is on, even when the send threw.
    /// </summary>
    public long PacketsSent;
    /// <summary>
    /// Ensures SimHub setup is attempted at most once per Bridge.
    /// </summary>
    bool simHubTried;
    /// <summary>
    /// Read and cleared at the start of every session; a match suppresses the found and listening
    /// lines.
    /// </summary>
    IGameModule quietRestart;                       // a game that just ended easing and starting a new session

    /// <summary>The games that got ready, or every registered one before Prepare.</summary>
    public IReadOnlyList<IGameModule> AllModules => active ?? registered;

    public Bridge(BridgeOptions options, BridgeEnvironment environment)
    {
        opt = options;
        env = environment;
        // Unlike the Prepare loop, a throwing module list here fails construction.
        registered = env.Modules ?? Modules.CreateAll();
        IPAddress ip = IPAddress.Parse(opt.OutHost);
        dirtDest = new IPEndPoint(ip, opt.DirtPort);
        srsDest = new IPEndPoint(ip, opt.SrsPort);
        simHub = new SimHubDirtPort(
            env.SimHubSettingsPath,
            env.SidecarPath ?? Path.Combine(env.BaseDirectory, "simhub_restore.json"),
            () => env.IsProcessRunning("SimHubWPF"),
            env.Say);
    }

    // ------------------------------------------------------------------ setup

    ModuleContext Context() => new()
    {
        BaseDirectory = env.BaseDirectory,
        Args = opt.ModuleArgs,
        TickCount64 = env.TickCount64,
        AutoSetup = !opt.NoAuto,
        SteamRoot = env.SteamRoot,
        UserAppData = env.UserAppData,
        Say = env.Say,
    };

    /// <summary>Dirt on or off for this game: the option when given, otherwise the game's default.</summary>
    bool DirtOn(IGameModule m) => opt.Dirt ?? m.DirtOnByDefault;

    /// <summary>
    /// Call once before Run. Returns null when fine, otherwise a line to show the user.
    /// A problem *specific* to one game does not take the others offline.
    /// </summary>
    public string Prepare()
    {
        // One context is shared by all Configure calls.
        ModuleContext ctx = Context();
        active = new List<IGameModule>();
        foreach (IGameModule m in registered)
        {
            try
            {
                // Configure comes before Add, so a module that throws never becomes active.
                m.Configure(ctx);
                active.Add(m);
                SayIfTuningUnreadable(m);
            }
            catch (ArgumentException ex)                            // this game's own file is unusable
            {
                // Ends Prepare at once: later modules stay unconfigured and the run is refused.
                return SafeName(m) + ": " + ex.Message;
            }
            catch (Exception ex)                                    // its install could not even be looked at
            {
                // Any other exception only drops this module; the rest carry on.
                env.Say($"{SafeName(m)} is switched off for this run: it could not get ready ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        if (opt.ForcedGame != null && !active.Any(m => string.Equals(m.Id, opt.ForcedGame, StringComparison.OrdinalIgnoreCase)))
        {
            // SafeId guards a failed module whose Id throws; no match means unknown, and the known
            // list shows active ids only.
            if (!registered.Any(m => string.Equals(SafeId(m), opt.ForcedGame, StringComparison.OrdinalIgnoreCase)))
                return $"Unknown game \"{opt.ForcedGame}\". Known: {string.Join(", ", active.Select(m => m.Id))}.";
            return $"\"{opt.ForcedGame}\" is switched off for this run (see above).";
        }
        // The final verdict comes from SelfCheck over the active and registered modules and both
        // ports.
        return SelfCheck.Check(active, opt.DirtPort, opt.SrsPort, registered);
    }

    /// <summary>One line when the module's tuning file is beside the exe but cannot be read; none
    /// when it is absent or readable.</summary>
    void SayIfTuningUnreadable(IGameModule m)
    {
        string name = m.TuningFileName;
        if (name == null) return;
        string path = Path.Combine(env.BaseDirectory, name);
        // Absent means silence; the whole file is read only to test readability and then
        // discarded.
        if (!Path.Exists(path)) return;
        try { File.ReadAllBytes(path); }
        catch (Exception ex) { env.Say($"{SafeName(m)}: {name} cannot be read ({ex.Message.TrimEnd('.')})."); }
    }

    /// <summary>
    /// DisplayName may throw or be null; both fall back to the type name.
    /// </summary>
    static string SafeName(IGameModule m) { try { return m.DisplayName ?? m.GetType().Name; } catch { return m.GetType().Name; } }
    static string SafeId(IGameModule m) { try { return m.Id; } catch { return null; } }

    // -------------------------------------------------------------- main loop

    public void Run(CancellationToken ct)
    {
        if (active == null) throw new InvalidOperationException("Prepare() first");
        // When Prepare returned null, a forced game is in active, so First finds it.
        IGameModule forced = opt.ForcedGame == null ? null : active.First(m => string.Equals(m.Id, opt.ForcedGame, StringComparison.OrdinalIgnoreCase));

        string lastWaitText = null;
        try
        {
            if (!opt.NoAuto)
            {
                ModuleContext setupCtx = Context();
                // A quick install check up front, so the Dirt port is taken over before any game runs.
                if (active.Any(m => DirtOn(m) && (m == forced || opt.Dirt == true || (SafeInstalled(m, setupCtx) ?? false))))
                {
                    simHub.Configure(opt.DirtPort);
                    simHubTried = true;
                }
                else if (simHub.SidecarExists)
                {
                    // No Dirt-on game is expected, so a sidecar left behind is restored now,
                    // without a time budget.
                    simHub.Restore(withinBudget: false);
                }

                // Prevents probing a port twice when modules share it.
                var probed = new HashSet<int>();
                foreach (IGameModule m in active)
                {
                    // The forced module and any not known to be installed are not probed.
                    if (m == forced || !(SafeInstalled(m, setupCtx) ?? false)) continue;
                    try
                    {
                        InputSpec spec = m.Input;
                        // Failures from Input or the probe are ignored so one module cannot stop
                        // the loop.
                        if (spec.IsUdp && probed.Add(spec.Port)) env.UdpProbe(spec.Port, opt.LocalOnly);
                    }
                    catch
                    {
                    }
                }
            }

            while (!ct.IsCancellationRequested)
            {
                IGameModule going = null;
                string waitText;
                // An older bridge blocks everything, forced game included.
                string busy = OtherBridgeRunning();
                if (busy != null)
                {
                    waitText = busy + ".exe is running. Close it first: two bridges would send to Sim Racing Studio at once. Nothing is sent until then.";
                }
                else if (forced != null)
                {
                    // The forced game waits while any other active game is running.
                    var conflicted = active.Where(m => m != forced && Running(m)).ToList();
                    if (conflicted.Count > 0)
                    {
                        waitText = string.Join(" and ", conflicted.Select(m => m.DisplayName)) + " is running, so " + forced.DisplayName
                                   + " (chosen with --game) is not sent until it closes.";
                    }
                    else
                    {
                        going = forced;
                        waitText = null;
                    }
                }
                else
                {
                    // Auto-detect sends only when exactly one active game runs.
                    var running = active.Where(Running).ToList();
                    if (running.Count == 1)
                    {
                        going = running[0];
                        waitText = null;
                    }
                    else if (running.Count > 1)
                    {
                        waitText = "Two supported games are running (" + string.Join(" and ", running.Select(m => m.DisplayName)) + "). Close one.";
                    }
                    else
                    {
                        waitText = "Waiting for a game...";
                    }
                }

                if (going == null)
                {
                    // Printed only on change, so the same wait line is not repeated every
                    // interval.
                    if (waitText != lastWaitText)
                    {
                        env.Say(waitText);
                        lastWaitText = waitText;
                    }

                    // Null clears the live status line while waiting.
                    env.Status?.Invoke(null);
                    Sleep(env.DetectIntervalSeconds, ct);
                }
                else
                {
                    // Reset so a wait message shown before the session is shown again after it.
                    lastWaitText = null;
                    StopReason reason = RunSession(going, forced != null, ct);
                    if (opt.ExitAfterGame && forced == null && reason == StopReason.GameExited)
                    {
                        env.Say("The game has closed, so the bridge closes too (--exit-after-game).");
                        return;
                    }
                }
            }
        }
        finally
        {
            // Runs on cancellation, on exceptions and on the --exit-after-game return alike.
            simHub.Restore(withinBudget: true);
        }
    }

    bool Running(IGameModule m)
    {
        // Any of the module's image names counts; a throwing ProcessNames counts as not running.
        try { return m.ProcessNames.Any(env.IsProcessRunning); }
        catch { return false; }
    }

    /// <summary>
    /// Null when the module throws; every caller treats null as not installed.
    /// </summary>
    static bool? SafeInstalled(IGameModule m, ModuleContext ctx) { try { return m.IsInstalled(ctx); } catch { return null; } }

    /// <summary>
    /// First running image name among the older bridges declared by all registered modules, or
    /// null.
    /// </summary>
    string OtherBridgeRunning() => SelfCheck.OlderBridges(registered).FirstOrDefault(env.IsProcessRunning);

    /// <summary>
    /// Returns early when the token is cancelled.
    /// </summary>
    static void Sleep(double seconds, CancellationToken ct) => ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(seconds));

    /// <summary>One session: start → step/send → stop (rest).</summary>
    StopReason RunSession(IGameModule m, bool forced, CancellationToken ct)
    {
        ModuleContext ctx = Context();
        bool dirtOn = DirtOn(m);
        // True when this same module ended quietly last time; quietRestart is cleared for
        // whichever module runs.
        bool back = quietRestart == m;
        quietRestart = null;
        if (!back)
            env.Say(forced ? "Sending " + m.DisplayName + " (chosen with --game)." : m.DisplayName + " found.");
        // Covers the case where the up-front check did not set SimHub up.
        if (dirtOn && !opt.NoAuto && !simHubTried)
        {
            simHub.Configure(opt.DirtPort);
            simHubTried = true;
        }

        // Lets the end of the session tell whether anything was sent.
        long sentAtStart = PacketsSent;
        bool serving = false;
        SrsApiWriter srsWriter = null;

        InputSpec spec = null;
        ITelemetrySource src = null;
        bool started = false;
        bool broken = false;
        try
        {
            // Built first; an unknown SRS version throws here and the session is broken from the
            // start.
            srsWriter = new SrsApiWriter(m.LayoutForSrsVersion(opt.SrsVersion ?? m.DefaultSrsVersion), m.Srs);
            // started is set only after Start returns, so a throwing Start owes no stop frames.
            m.Start(ctx);
            started = true;
            spec = m.Input;
            // Only constructed here; opening happens in the loop and is retried.
            src = spec.IsUdp
                ? new UdpDatagramSource(spec.Port, opt.LocalOnly, spec.Hint, 100)
                : new SharedMemorySource(env.MappingName(spec.MappingName), spec.MappingSize, spec.Hint, 250);
        }
        catch (Exception ex)
        {
            // The session keeps looping while broken, so exit and conflicts are still noticed.
            Fault(m, ex, forced);
            broken = true;
        }

        var frame = new OutputFrame();
        var reason = StopReason.BridgeClosing;
        // Set to now so the first iteration runs the checks at once.
        long stopAt = Stopwatch.GetTimestamp();
        // The first status line appears one second in.
        long shownAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
        long lastShown = PacketsSent;
        string openWorry = null;
        bool opened = false;
        try
        {
            while (true)
            {
                if (ct.IsCancellationRequested) { reason = StopReason.BridgeClosing; break; }

                // Every detect interval: has it closed (unless forced), or has another game or bridge started?
                if (Stopwatch.GetTimestamp() >= stopAt)
                {
                    // Rescheduled before the checks so a break still leaves a fresh deadline.
                    stopAt = Stopwatch.GetTimestamp() + (long)(env.DetectIntervalSeconds * Stopwatch.Frequency);

                    // Forced sessions never end on process exit; they end by cancellation,
                    // conflict or silent shared memory.
                    if (!forced && !Running(m)) { reason = StopReason.GameExited; env.Say(m.DisplayName + " closed."); break; }
                    IGameModule other = active.FirstOrDefault(o => o != m && Running(o));
                    if (other != null)
                    {
                        reason = StopReason.OtherGameStarted;
                        env.Say(other.DisplayName + " started too; pausing " + m.DisplayName + ".");
                        break;
                    }
                    string theirs = OtherBridgeRunning();
                    if (theirs != null)
                    {
                        reason = StopReason.OtherGameStarted;
                        env.Say(theirs + ".exe started; pausing " + m.DisplayName + " (two bridges would mix their packets).");
                        break;
                    }
                }
                // A faulted session keeps looping only to notice exit or conflicts and to show
                // that it stopped, sending nothing.
                if (broken) Sleep(0.25, ct);
                else if (!opened)
                {
                    // The reason text is printed only when it changes between attempts.
                    if (src.TryOpen(out string why))
                    {
                        opened = true;
                        openWorry = null;
                        if (!back) env.Say(spec.IsUdp ? $"Listening for {m.DisplayName} telemetry on port {spec.Port}." : "Reading " + m.DisplayName + " telemetry.");
                    }
                    else
                    {
                        if (why != openWorry) { env.Say(why); openWorry = why; }
                        // continue skips reading, the silence check and the status line until the
                        // source opens.
                        Sleep(spec.IsUdp ? env.PortRetrySeconds : 1.0, ct);
                        continue;
                    }
                }

                if (!broken && src.Next(out InputEvent ev))
                {
                    // The frame is reused each event; Clear also drops a previous FaultAfterDirt.
                    frame.Clear();
                    bool serves;
                    try
                    {
                        serves = m.Step(in ev, frame);
                    }
                    catch (Exception ex)        // a failure inside this game: it stops sending, others carry on
                    {
                        Fault(m, ex, forced);
                        broken = true;
                        // The source is not reopened, because the opening branch is skipped while
                        // broken.
                        src.Dispose();
                        opened = false;
                        continue;
                    }

                    if (serves)
                    {
                        // False only when FaultAfterDirt is set; the Dirt datagram has already
                        // gone.
                        if (!Send(frame, dirtOn, srsWriter))
                        {
                            Fault(m, frame.FaultAfterDirt, forced);
                            broken = true;
                            src.Dispose();
                            opened = false;
                            continue;
                        }
                        // Shown once, on the first served frame of a returning session.
                        if (back && !serving) { serving = true; env.Say("Reading " + m.DisplayName + " telemetry again."); }
                    }
                }

                // Silence is measured in Stopwatch ticks: WriterGoneSeconds 2.0 means 2 ×
                // Frequency ticks since LastNewData.
                if (forced && !broken && !spec.IsUdp && Stopwatch.GetTimestamp() - src.LastNewData > env.WriterGoneSeconds * Stopwatch.Frequency)
                {
                    reason = StopReason.GameExited;
                    // Only when this session sent something, so repeated silent restarts while the
                    // game is closed stay quiet.
                    if (PacketsSent > sentAtStart)
                        env.Say($"{m.DisplayName}: no new telemetry for {env.WriterGoneSeconds:0.#} seconds (was the game closed?). Easing to rest; sending again when it is back.");
                    // The outer loop starts this module again without repeating its found lines.
                    quietRestart = m;
                    break;
                }

                // Refreshed at most once a second.
                if (env.Status != null && Stopwatch.GetTimestamp() >= shownAt)
                {
                    long n = PacketsSent - lastShown;
                    lastShown = PacketsSent;
                    shownAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
                    // n counts datagrams over about a second: 120 with Dirt on shows as 60 packets
                    // a second.
                    int packetsPerFrame = dirtOn ? 2 : 1;
                    string detail;
                    try { detail = m.StatusLine(); }
                    catch (Exception) { detail = "status unavailable"; }
                    string line = broken
                        ? m.DisplayName + ": stopped (see above)"
                        : $"{m.DisplayName} | {n / packetsPerFrame} packets a second | {detail}";
                    env.Status(line);
                }
            }
        }
        finally
        {
            // src is null when setup failed before it was built.
            src?.Dispose();
            env.Status?.Invoke(null);
        }

        // Stop frames are sent only when Start succeeded, even if a later step faulted.
        if (!started) return reason;        // never ran, nothing owed

        // Ease into rest: send the module's stop frames, best effort and bounded by the
        // stop budget when the bridge is closing.
        try
        {
            var budget = Stopwatch.StartNew();
            // The rate is the reciprocal of the interval: 0.01 seconds gives 100 frames a second.
            using var clock = new PollTimer(1.0 / ctx.StopFrameIntervalSeconds);
            // One frame is held back so the last stop frame is always sent; after a timeout the
            // rest are drained unsent.
            OutputFrame pending = null;
            bool timedOut = false;
            // The module hears Faulted when broken, but the caller still gets the original reason.
            foreach (OutputFrame stopFrame in m.Stop(broken ? StopReason.Faulted : reason))
            {
                if (pending != null && !timedOut)
                {
                    Send(pending, dirtOn, srsWriter);
                    clock.Wait();
                }
                pending = stopFrame;
                // The budget binds only when closing; other stop reasons ease fully.
                if (reason == StopReason.BridgeClosing && budget.Elapsed.TotalSeconds > env.StopBudgetSeconds)
                    timedOut = true;
            }
            if (pending != null) Send(pending, dirtOn, srsWriter);
        }
        catch (Exception ex)
        {
            env.Say(m.DisplayName + ": could not ease to rest (" + ex.Message + ").");
        }
        return reason;
    }

    void Fault(IGameModule m, Exception ex, bool forced)
    {
        string detail = null;
        try { detail = m.DescribeFault(ex); } catch { }
        // DescribeFault may throw or return null; then the exception's type and message are used.
        detail ??= ex == null ? "unknown error" : ex.GetType().Name + ": " + ex.Message;
        // Forced sessions are not re-detected, so the advice differs.
        string tail = forced ? "Correct it, then restart the bridge." : "It tries again the next time " + m.DisplayName + " is started (or restart the bridge).";
        env.Say($"{m.DisplayName}: stopped sending because of an error: {detail}. {tail}");
    }

    /// <summary>
    /// Dirt goes first when on, then SRS unless the frame carries FaultAfterDirt; send errors are
    /// swallowed but still counted.
    /// </summary>
    bool Send(OutputFrame f, bool dirtOn, SrsApiWriter srsWriter)
    {
        if (dirtOn)
        {
            byte[] dirtBytes = dirtWriter.Serialize(f.Dirt);
            try { tx.Send(dirtBytes, dirtBytes.Length, dirtDest); } catch { }
            PacketsSent++;
        }
        if (f.FaultAfterDirt != null) return false;
        byte[] srsBytes = srsWriter.Serialize(f.Srs);
        try { tx.Send(srsBytes, srsBytes.Length, srsDest); } catch { }
        PacketsSent++;
        return true;
    }

    /// <summary>
    /// Only the socket is released; SimHub is restored by Run.
    /// </summary>
    public void Dispose() => tx.Dispose();
}
