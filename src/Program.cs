/*
 * Reads the command line into BridgeOptions, answers --help and --list-games, then takes a
 * per-session named mutex so only one instance runs, opens the optional log, and builds a
 * ConsoleUi and a Bridge. Prepare must succeed before Run is called, and Run gets a token that
 * Ctrl+C, process exit and SIGHUP all cancel. A shared event tells those outside handlers when
 * cleanup has finished. ConsoleUi sends all console output through one queue that a single writer
 * thread drains. SelfCheck tests the game modules against each other and against the output ports,
 * and returns the first failed rule as a sentence, or null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Evrovo.TelemetryBridge
{
    // Sends the running game's motion to Sim Racing Studio and, for the games that have it on, to SimHub
    // as DiRT Rally packets. One game at a time, chosen when its process appears or with --game; only one
    // bridge runs at a time. Runs as a console app and stops when its window is closed.
    public static class Program
    {
        public const string Version = "1.2";

        /// <summary>
        /// Exit codes: 0 for a normal end, --help or --list-games; 2 for a bad command line or when
        /// Prepare refuses; 3 when another instance holds the mutex; 1 when Run throws. Only
        /// nonzero codes pass through EarlyExit, which may wait for a key.
        /// </summary>
        public static int Main(string[] args)
        {
            var opt = new BridgeOptions();
            bool listGames = false, showHelp = false, writeLog = false;

            // The modules are built before parsing so their CliFlagsWithValue can be recognised
            // below, and so help and the game list can describe them.
            var modules = Modules.CreateAll();

            // from here on, an odd command line is reported in words rather than with a stack trace;
            // a mistyped flag must never crash the bridge before it has said anything.
            // a module's own extra flag takes the next word too
            var moduleFlags = new HashSet<string>(modules.SelectMany(m => m.CliFlagsWithValue), StringComparer.Ordinal);
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    switch (a)
                    {
                        case "--game": opt.ForcedGame = Value(args, ref i, a); break;
                        case "--list-games": listGames = true; break;
                        case "--out":
                        {
                            var v = Value(args, ref i, a).Split(':');
                            opt.OutHost = v[0];
                            if (v.Length > 1) opt.DirtPort = Port(v[1], "--out");
                            break;
                        }
                        case "--srs-port": opt.SrsPort = Port(Value(args, ref i, a), "--srs-port"); break;
                        case "--srs-ver":
                        {
                            string v = Value(args, ref i, a);
                            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sv))
                                throw new ArgumentException("--srs-ver needs a whole number (103, or 102 for older Sim Racing Studio installs), got \"" + v + "\".");
                            opt.SrsVersion = sv;
                            break;
                        }
                        // Only the exact lowercase words "on" and "off" are accepted; anything
                        // else throws ArgumentException, which the catch below reports. Leaving
                        // the flag out keeps Dirt null, which means each module's own default.
                        case "--dirt": { string v = Value(args, ref i, a); opt.Dirt = v == "on" ? true : v == "off" ? false : throw new ArgumentException("--dirt takes on or off."); break; }
                        case "--local-only": opt.LocalOnly = true; break;
                        case "--no-auto": opt.NoAuto = true; break;
                        case "--exit-after-game": opt.ExitAfterGame = true; break;
                        case "--quiet": opt.Quiet = true; break;
                        case "--log": writeLog = true; break;
                        case "--help": case "-h": case "/?": showHelp = true; break;
                        default:
                            // a module's flag? take its value and hand it to that module
                            if (moduleFlags.Contains(a)) opt.ModuleArgs.Add(new KeyValuePair<string, string>(a, Value(args, ref i, a)));
                            else Console.WriteLine("Unknown option " + a + " (ignored). --help lists the options.");
                            break;
                    }
                }
                // Runs after the loop, so it checks the default OutHost as well as one given with
                // --out.
                if (!IPAddress.TryParse(opt.OutHost, out _)) throw new ArgumentException("--out needs an IP address, got \"" + opt.OutHost + "\".");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                Console.WriteLine("Could not read the command line: " + ex.Message);
                return EarlyExit(2);
            }

            // When both are given, help wins over --list-games.
            if (showHelp) { PrintHelp(modules); return 0; }
            if (listGames)
            {
                foreach (var m in modules)
                {
                    // Each module is described inside its own try, so one module whose property
                    // throws still leaves the rest of the list printed.
                    try { Console.WriteLine(m.Id.PadRight(16) + " " + m.DisplayName + " (process " + string.Join(", ", m.ProcessNames) + "; input " + m.Input + ")"); }
                    catch (Exception ex) { Console.WriteLine(m.GetType().Name + ": cannot describe (" + ex.Message + ")"); }
                }
                return 0;
            }

            // The Local\ prefix scopes the mutex to the current session. "using var" keeps the
            // mutex alive until Main returns, and WaitOne(0) asks for ownership without blocking.
            using var mutex = new Mutex(false, @"Local\EVROVO-Telemetry-Bridge", out _);
            bool owner;
            // An AbandonedMutexException means the previous holder ended without releasing the
            // mutex; this thread owns it anyway, so the run goes ahead.
            try { owner = mutex.WaitOne(0); } catch (AbandonedMutexException) { owner = true; }
            if (!owner)
            {
                Console.WriteLine("Another EVROVO Telemetry Bridge is already running. Close it first (only one can send at a time).");
                return EarlyExit(3);
            }

            StreamWriter log = null;
            if (writeLog)
                try { log = new StreamWriter(Path.Combine(AppContext.BaseDirectory, "bridge-log.txt"), append: true) { AutoFlush = true }; }
                catch (Exception ex) { Console.WriteLine("Could not open bridge-log.txt: " + ex.Message); }
            using var ui = new ConsoleUi(opt.Quiet, log);
            // Under --quiet, Status is passed as null; ConsoleUi.Status also returns early when
            // quiet.
            var env = new BridgeEnvironment { Say = ui.Line, Status = opt.Quiet ? null : ui.Status };
            using var bridge = new Bridge(opt, env);
            // Prepare returns null to go ahead, or a sentence that explains why not. On a refusal
            // the UI is disposed first so its writer drains the queued lines and stops; the reason
            // is then written directly and appears after them.
            string stopReason = bridge.Prepare();
            if (stopReason != null)
            {
                ui.Dispose();
                Console.WriteLine(stopReason);
                log?.Dispose();
                return EarlyExit(2);
            }
            ui.Line("EVROVO Telemetry Bridge " + Version + " - close this window to stop.");
            ui.Line("Games:  " + string.Join(", ", bridge.AllModules.Select(m => m.DisplayName)));
            ui.Line("Sends:  Sim Racing Studio -> " + opt.OutHost + ":" + opt.SrsPort);
            // With --dirt on, every module is listed; with --dirt off, none is; with no --dirt,
            // only modules with DirtOnByDefault. For example, three modules with two on by default
            // give a list of two, and the line ends "(A, B only)".
            var dirtList = bridge.AllModules.Where(m => opt.Dirt == true || (opt.Dirt == null && m.DirtOnByDefault)).Select(m => m.DisplayName).ToList();
            if (dirtList.Count > 0)
                ui.Line("        SimHub (as DiRT Rally) -> " + opt.OutHost + ":" + opt.DirtPort +
                    (dirtList.Count < bridge.AllModules.Count ? "  (" + string.Join(", ", dirtList) + " only)" : ""));
            if (opt.ForcedGame != null) ui.Line("Game chosen with --game: " + opt.ForcedGame);
            if (opt.ExitAfterGame)
                ui.Line(opt.ForcedGame != null
                    ? "Note: --exit-after-game has no effect with --game (a game chosen with --game has no process to watch)."
                    : "Closes by itself when the game it sends has closed and the rig is back at rest (--exit-after-game).");
            // A version other than 102 or 103 is not rejected; it only produces this note.
            if (opt.SrsVersion != null && opt.SrsVersion != 102 && opt.SrsVersion != 103)
                ui.Line("Note: --srs-ver " + opt.SrsVersion + " sends version " + opt.SrsVersion + " in the 102 layout. Sim Racing Studio reads 102 and 103 packets; it may ignore these (sent anyway, as v2.1 did).");

            // stop cleanly on Ctrl+C, when the process is ending, or on SIGHUP (the terminal closed),
            // so the outputs and the console log are closed before the bridge goes.
            using var cts = new CancellationTokenSource();
            using var done = new ManualResetEventSlim(false);
            // Setting e.Cancel keeps the process alive, so Run can return and the finally block
            // can close the outputs. The catch covers a key press that arrives after cts has been
            // disposed at the end of Main.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; try { cts.Cancel(); } catch (ObjectDisposedException) { } };
            // Cancels the run, then blocks the ProcessExit or SIGHUP handler for up to waitMs
            // (2500 ms below) until done is set. This gives the finally block time to close
            // everything before the handler returns.
            void StopFromOutside(int waitMs)
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
                try { done.Wait(waitMs); } catch (ObjectDisposedException) { }
            }
            AppDomain.CurrentDomain.ProcessExit += (_, __) => StopFromOutside(2500);
            PosixSignalRegistration stopSignal = null;
            // If registration throws, the bridge runs without a SIGHUP handler.
            try { stopSignal = PosixSignalRegistration.Create(PosixSignal.SIGHUP, _ => StopFromOutside(2500)); }
            catch (Exception) { }
            int exit = 0;
            try { bridge.Run(cts.Token); }
            catch (Exception ex) { ui.Line("The bridge stopped because of an internal error (" + ex.GetType().Name + ": " + ex.Message +")."); exit = 1; }
            finally
            {
                // done is set first so a waiting StopFromOutside returns at once. done and cts are
                // disposed later through using, which is why the handlers catch
                // ObjectDisposedException.
                done.Set();
                stopSignal?.Dispose();
                ui.Dispose();
                log?.Dispose();
            }
            // Only the error path goes through EarlyExit, so a normal close never waits for a key.
            return exit == 0 ? 0 : EarlyExit(exit);
        }

        static int Port(string s, string flag)
        {
            // NumberStyles.Integer allows surrounding spaces and a sign, so " +80 " parses to 80.
            // Zero, negative numbers and values above 65535 throw.
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) || p <= 0 || p > 65535)
                throw new ArgumentException(flag + ": \"" + s + "\" is not a port number (1-65535).");
            return p;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetConsoleProcessList(uint[] processList, uint processCount);

        // hold the window open ("Press any key") when the console window was ours alone (started by
        // double-click); started from a console there is nothing to wait for, because the console
        // already shows what happened.
        static int EarlyExit(int code)
        {
            try
            {
                // GetConsoleProcessList counts the processes attached to this console, using a
                // 4-entry buffer. A count of 1 means the window belongs to this process alone; a
                // shell that started the bridge makes it 2 or more. The redirect checks keep
                // ReadKey away from piped input. If the P/Invoke throws, as on platforms without
                // kernel32, the catch returns the code without waiting.
                if (!Console.IsInputRedirected && !Console.IsOutputRedirected && GetConsoleProcessList(new uint[4], 4) == 1)
                {
                    Console.WriteLine("Press any key to close this window.");
                    Console.ReadKey(true);
                }
            }
            catch (Exception) { }
            return code;
        }

        static void PrintHelp(IReadOnlyList<IGameModule> modules)
        {
            // Joins the display names of the modules that match the predicate.
            string Names(Func<IGameModule, bool> f) => string.Join(", ", modules.Where(f).Select(m => m.DisplayName));
            string dirtOn = Names(m => m.DirtOnByDefault), dirtOff = Names(m => !m.DirtOnByDefault);
            Console.WriteLine("EVROVO Telemetry Bridge " + Version + " (EVROVO Studios)");
            Console.WriteLine("Sends the running game's motion to Sim Racing Studio (and SimHub as DiRT Rally). One game at a time.");
            Console.WriteLine();
            Console.WriteLine("  --game <name>        send this game without waiting for its process (" + string.Join(", ", modules.Select(m => m.Id)) + ");");
            Console.WriteLine("                       still sends nothing while another supported game or another bridge is running");
            Console.WriteLine("  --list-games         list the supported games and exit");
            Console.WriteLine("  --out <ip:port>      SimHub DiRT Rally output (default 127.0.0.1:20779); the IP is used for SRS too");
            Console.WriteLine("  --srs-port <port>    Sim Racing Studio port (default 33001)");
            Console.WriteLine("  --srs-ver 103|102    SRS packet version (default 103; 102 for older SRS installs)");
            // With dirtOn "A" and dirtOff "B" this prints "on for A, off for B"; when every module
            // is on it prints just "on for A, B".
            Console.WriteLine("  --dirt on|off        SimHub DiRT Rally output (default: " + (dirtOn.Length > 0 ? "on for " + dirtOn : "") + (dirtOn.Length > 0 && dirtOff.Length > 0 ? ", " : "") + (dirtOff.Length > 0 ? "off for " + dirtOff : "") + ")");
            Console.WriteLine("  --local-only         listen for game telemetry on 127.0.0.1 only");
            Console.WriteLine("  --no-auto            do not look at the game folders or the motion plugin's settings, never set SimHub's");
            Console.WriteLine("                       DiRT Rally port and do not open the input ports at start (a SimHub setting left");
            Console.WriteLine("                       behind by an earlier run that did not close normally is still put back when the");
            Console.WriteLine("                       bridge closes, as in v2.1)");
            Console.WriteLine("  --exit-after-game    close by itself once the game it was sending has closed and the rig is back at");
            Console.WriteLine("                       rest (no effect with --game)");
            Console.WriteLine("  --quiet              no status line");
            Console.WriteLine("  --log                write events (not telemetry) to bridge-log.txt beside the exe");
            // each game's own extra lines
            foreach (var m in modules)
                foreach (var line in m.CliHelp)
                    Console.WriteLine("  " + line);
        }

        // --------------------------------------------------------------- command line --
        static string Value(string[] args, ref int i, string flag)
        {
            // Throws when the flag is the last word. Otherwise it advances i past the value, so
            // the loop does not read the value as a flag.
            if (i + 1 >= args.Length) throw new ArgumentException(flag + " needs a value.");
            return args[++i];
        }
    }

    // The window text. One writer thread owns the console so output from other threads cannot overlap
    // the status line. In an interactive console the status line is redrawn in place; when output is
    // redirected it is written as a line of its own, at most once every five seconds.
    public sealed class ConsoleUi : IDisposable
    {
        /// <summary>
        /// Bounded to 1000 items. TryAdd without a timeout returns false when the queue is full, so
        /// a line is dropped rather than blocking the caller. After CompleteAdding, TryAdd throws
        /// InvalidOperationException, which Line and Status catch.
        /// </summary>
        readonly BlockingCollection<(bool status, string text)> queue = new(1000);
        readonly Thread writer;
        readonly bool quiet, redirected;
        readonly StreamWriter logFile; // the console lines, one after the other, with a time stamp
        readonly object statusGate = new();
        /// <summary>
        /// Length of the status text now shown in place; 0 means nothing to erase.
        /// </summary>
        int statusLen;
        /// <summary>
        /// TickCount64 at the last status line written while redirected; it is used for the
        /// five-second limit.
        /// </summary>
        long lastPlain;
        string pendingStatus;
        /// <summary>
        /// pendingStatus holds only the newest text, and statusPending stays true while a status
        /// marker waits in the queue. For example, 100 Status calls between two writer turns put
        /// one marker in the queue, and the writer shows the hundredth text.
        /// </summary>
        bool statusPending;

        public ConsoleUi(bool quiet, StreamWriter logFile = null)
        {
            this.quiet = quiet;
            this.logFile = logFile;
            // If the query itself throws, the output is treated as redirected, so no
            // carriage-return redrawing is tried.
            try { redirected = Console.IsOutputRedirected; } catch { redirected = true; }
            // A background thread does not keep the process alive if Dispose is never reached.
            writer = new Thread(Loop) { IsBackground = true, Name = "console" };
            writer.Start();
        }

        public void Line(string s) { try { queue.TryAdd((false, s)); } catch (InvalidOperationException) { } }

        public void Status(string s)
        {
            if (quiet) return;
            lock (statusGate)
            {
                pendingStatus = s;
                if (statusPending) return; // the writer will pick up the latest text
                statusPending = true;
            }
            try { queue.TryAdd((true, null)); } catch (InvalidOperationException) { } // a signal through the queue so the writer can tell the lines apart
        }

        void Loop()
        {
            // The enumeration ends once CompleteAdding has been called and the queue is empty,
            // which lets Dispose's Join finish.
            foreach (var item in queue.GetConsumingEnumerable())
            {
                var (status, txt) = item;
                try
                {
                    if (status)
                    {
                        string snapshot;
                        // The flag is cleared under the lock before writing, so a Status call that
                        // arrives during WriteStatus queues a fresh marker instead of being lost.
                        lock (statusGate) { snapshot = pendingStatus; statusPending = false; }
                        WriteStatus(snapshot);
                    }
                    else
                    {
                        // Erasing the status first keeps an ordinary line from running into the
                        // status text; the status comes back on the next Status call.
                        ClearStatus();
                        Console.WriteLine(txt);
                        // Only ordinary lines reach the log file; status text never does.
                        try { logFile?.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + txt); }
                        catch { }
                    }
                }
                catch (Exception) { /* a console problem is not worth crashing the bridge */ }
            }
        }

        void WriteStatus(string s)
        {
            // A null status clears the line instead of drawing one.
            if (s == null) { ClearStatus(); return; }
            if (redirected)
            {
                // at most once every five seconds, so a log feed does not fill up with status lines
                if (Environment.TickCount64 - lastPlain < 5000) return;
                lastPlain = Environment.TickCount64;
                Console.WriteLine("  " + s);
                return;
            }
            int width = 79;
            // Keeps one column free so the line does not wrap, with a floor of 20. If the console
            // width cannot be read, it falls back to 79.
            try { width = Math.Max(20, Console.WindowWidth - 1); } catch { }
            string text = "  " + s;
            if (text.Length > width) text = text.Substring(0, width);
            // Pads to the previous length so a shorter status overwrites what is left of a longer
            // one. For example, going from 30 characters to 12 adds 18 spaces after the new text.
            Console.Write("\r" + text.PadRight(Math.Max(statusLen, text.Length)));
            statusLen = text.Length;
        }

        void ClearStatus()
        {
            // In redirected output each status is a full line of its own, so there is nothing to
            // erase.
            if (statusLen == 0 || redirected) return;
            Console.Write("\r" + new string(' ', statusLen) + "\r");
            statusLen = 0;
        }

        public void Dispose()
        {
            // CompleteAdding lets the writer print what is already queued and then leave its loop.
            // Join waits at most 1.5 s, so a stuck console cannot hold up shutdown.
            try { queue.CompleteAdding(); } catch (ObjectDisposedException) { }
            writer.Join(1500);
        }
    }

    // --------------------------------------------------------------- self-check ---

    /// <summary>Checks the game modules and the output ports against each other: game names, process names,
    /// command-line flags, telemetry inputs, Sim Racing Studio names and layouts.</summary>
    public static class SelfCheck
    {
        /// <summary>
        /// These match the flags handled in Main's switch. CheckCore reserves them, so no module
        /// can claim one of them.
        /// </summary>
        public static readonly string[] ShellFlags = { "--game", "--list-games", "--out", "--srs-port", "--srs-ver",
            "--dirt", "--local-only", "--no-auto", "--exit-after-game", "--quiet", "--log", "--help", "-h", "/?" };

        /// <summary>Ports that the modules list as used by someone else, with who uses each; the bridge never
        /// sends to them. Collected from the modules' ForeignPorts entries.</summary>
        public static IReadOnlyDictionary<int, string> NeverSendTo(IEnumerable<IGameModule> modules)
        {
            // Port users are kept once each by exact string match. A module whose ForeignPorts
            // throws or is null is skipped.
            var byPort = new SortedDictionary<int, List<string>>();
            foreach (var m in modules)
            {
                IReadOnlyList<KeyValuePair<int, string>> pairs;
                try { pairs = m.ForeignPorts; }
                catch { continue; }
                if (pairs == null) continue;
                foreach (var kv in pairs)
                {
                    if (!byPort.TryGetValue(kv.Key, out var users)) byPort[kv.Key] = users = new List<string>();
                    if (!users.Contains(kv.Value)) users.Add(kv.Value);
                }
            }
            // Each port's users become one phrase, for example ["X", "Y"] becomes "X and Y".
            return byPort.ToDictionary(kv => kv.Key, kv => Join(kv.Value));
        }

        /// <summary>The process names of older bridges that the modules list, each once.</summary>
        public static IReadOnlyList<string> OlderBridges(IEnumerable<IGameModule> modules)
        {
            var names = new List<string>();
            foreach (var m in modules)
            {
                try
                {
                    // Names are deduplicated ignoring case, and the first spelling seen is the one
                    // kept.
                    foreach (string p in m.OlderBridgeProcesses ?? Array.Empty<string>())
                        if (!names.Contains(p, StringComparer.OrdinalIgnoreCase)) names.Add(p);
                }
                catch { }
            }
            return names;
        }

        // "A" | "A and B" | "A, B and C"
        static string Join(IReadOnlyList<string> parts) => parts.Count > 1
            ? string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1]
            : parts.FirstOrDefault() ?? "";

        /// <summary>null, or the sentence that says which rule failed.</summary>
        public static string Check(IReadOnlyList<IGameModule> modules, int dirtPort, int srsPort, IReadOnlyList<IGameModule> registered = null)
        {
            // registered defaults to modules. Any exception from a module property becomes a
            // sentence instead of stopping the caller.
            try { return CheckCore(modules, dirtPort, srsPort, registered ?? modules); }
            catch (Exception ex) { return "A game module could not be checked (" + ex.GetType().Name + ": " + ex.Message + ")."; }
        }

        static string CheckCore(IReadOnlyList<IGameModule> modules, int dirtPort, int srsPort, IReadOnlyList<IGameModule> registered)
        {
            // Rules are checked in order, and the first failure is returned; the port ranges come
            // first.
            if (dirtPort <= 0 || dirtPort > 65535) return "SimHub output port " + dirtPort + " is not a port number.";
            if (srsPort <= 0 || srsPort > 65535) return "Sim Racing Studio port " + srsPort + " is not a port number.";

            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // process names of older bridges, then of each game in turn
            var procChecks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Older bridge process names are loaded first, so a game that looks for one of them is
            // reported as a clash.
            foreach (string p in OlderBridges(registered)) procChecks[p] = "an older telemetry bridge";
            var flags = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string f in ShellFlags) flags[f] = "the bridge itself";
            foreach (var m in modules)
            {
                // Ids are compared ignoring case, so "Foo" and "foo" count as the same name; an
                // empty or whitespace Id is reported with the same sentence.
                if (string.IsNullOrWhiteSpace(m.Id) || !ids.Add(m.Id)) return "Two games share the name \"" + m.Id + "\".";
                if (m.ProcessNames == null || m.ProcessNames.Count == 0) return m.DisplayName + " has no process name to look for.";
                foreach (var pn in m.ProcessNames)
                {
                    // Names are compared ignoring case across all games. A module that lists the
                    // same name twice is reported as clashing with itself.
                    if (procChecks.TryGetValue(pn, out var other)) return m.DisplayName + " and " + other + " both look for the process \"" + pn + "\".";
                    procChecks[pn] = m.DisplayName;
                }
                foreach (var flag in m.CliFlagsWithValue ?? Array.Empty<string>())
                {
                    // The suggested name is built from the module Id; for example, Id "abc" and
                    // flag "--port" give "--abc-port".
                    if (flags.TryGetValue(flag, out var other)) return m.DisplayName + " and " + other + " both use the command-line flag " + flag + ". Give the new game its own flag name (for example --" + m.Id + "-" + flag.TrimStart('-') + ").";
                    flags[flag] = m.DisplayName;
                }
                var input = m.Input;
                if (input == null) return m.DisplayName + " has no telemetry input.";
                if (input.IsUdp)
                {
                    if (input.Port <= 0 || input.Port > 65535) return m.DisplayName + ": input port " + input.Port + " is not a port.";
                    // A UDP input must not share a port with either output, because those are the
                    // ports this bridge sends to.
                    if (input.Port == dirtPort || input.Port == srsPort) return m.DisplayName + " would listen on port " + input.Port + ", which this bridge sends to.";
                }
                else if (string.IsNullOrWhiteSpace(input.MappingName) || input.MappingSize <= 4) return m.DisplayName + ": shared memory input is incomplete.";

                if (m.Srs == null) return m.DisplayName + " has no Sim Racing Studio names.";
                try
                {
                    // Only the ArgumentException from CheckName is turned into a sentence here;
                    // any other exception reaches the catch in Check.
                    SrsApiWriter.CheckName(m.Srs.Game); SrsApiWriter.CheckName(m.Srs.Vehicle);
                    SrsApiWriter.CheckName(m.Srs.Location);
                }
                catch (ArgumentException ex) { return m.DisplayName + ": " + ex.Message; }
                // Only the layout for the module's default version is validated. A null layout is
                // turned into an InvalidOperationException so the same catch reports it.
                try { (m.LayoutForSrsVersion(m.DefaultSrsVersion) ?? throw new InvalidOperationException("no SRS layout")).Validate(); }
                catch (InvalidOperationException ex) { return m.DisplayName + ": " + ex.Message; }
            }
            // Checked after the module loop, so module errors are reported before this one.
            if (dirtPort == srsPort) return "SimHub and Sim Racing Studio would both get port " + srsPort + ".";
            // Uses every registered module, not only the ones being checked, so a port that any of
            // them reserves blocks both outputs.
            foreach (var kv in NeverSendTo(registered))
                if (dirtPort == kv.Key || srsPort == kv.Key)
                    return "Port " + kv.Key + " is used by " + kv.Value + ", so this bridge never sends to it. " +
                        "Pick another port (the SimHub output's default is 20779 and SimHub is set up for it automatically).";
            return null;
        }
    }
}
