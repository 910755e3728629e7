using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evrovo.TelemetryBridge.Games.FlatOut4
{
    /// <summary>
    /// FlatOut 4: smooth, always-there motion that follows the sustained forces and softens
    /// the instant ones.
    ///
    ///   heave          mean suspension velocity of the four corners, smoothed, plus road grain
    ///   surge          longitudinal acceleration from the speed change, filtered 80 ms, then
    ///                  slew-limited on its rise and fall
    ///   surge pitch    the slew-limited surge added on top of the body pitch
    ///   sway           speed * yaw rate through the glide filter; impulses above impact_g
    ///                  go through the faster smoothing filter
    ///   roll / pitch   body angles
    ///   traction       mean rear lateral slip plus the brake slide, above a gate
    /// </summary>
    public sealed class FlatOut4Module : IGameModule
    {
        // ---- identity ----
        public string Id => "flatout4";
        public string DisplayName => "FlatOut 4 VR";
        public InputSpec Input => InputSpec.Udp(
            inPort, $"Close the old FlatOut 4 bridge (FlatOut4-Telemetry-Bridge.exe), YawVR GameLink if its FlatOut 4 plugin is on, " +
            $"or SimHub if its DiRT Rally reader is set to port {inPort}.");
        public int DefaultSrsVersion => 103;
        public SrsLayout LayoutForSrsVersion(int version) => SrsLayout.ForVersion(version);
        public bool DirtOnByDefault => true;
        public string TuningFileName => TuningFile;

        /// <summary>FlatOut 4 VR's own file; the old bridge-tuning.cfg name is kept as a
        /// fallback for existing users.</summary>
        public const string TuningFile = "flatout4-tuning.cfg";
        public const string OldTuningFile = "bridge-tuning.cfg";

        public IReadOnlyList<string> ProcessNames { get; } = new[] { "Flatout" };
        public IReadOnlyList<string> CliFlagsWithValue { get; } = new[] { "--in", "--srs-gain", "--srs-smooth" };
        public IReadOnlyList<string> CliHelp { get; } = new[]
        {
            "--in <port>           FlatOut 4 VR: port the game's JSON telemetry arrives on (default 20777)",
            "--srs-gain axis=mult  FlatOut 4 VR: heave, pitch, roll, sway, surge or traction strength (tuning file wins)",
            "--srs-smooth <ms>     FlatOut 4 VR: smoothing time for road texture (tuning file wins)",
        };
        public SrsIdentity Srs { get; } = new SrsIdentity("FlatOut 4 VR", "FlatOut", "Track");
        public IReadOnlyList<KeyValuePair<int, string>> ForeignPorts { get; } = new[]
        {
            new KeyValuePair<int, string>(20777, "FlatOut 4 VR's own telemetry"),
        };
        public IReadOnlyList<string> OlderBridgeProcesses { get; } = new[] { "FlatOut4-Telemetry-Bridge" };

        private int inPort = 20777;

        // CLI tuning, file wins: a flag only replaces a compiled default, applied in CLI order.
        private readonly List<object> cliOrder = new(); // smooth (float) and gains (pair), CLI order
        private const float CompiledGHeave = 7, CompiledGPitch = 2, CompiledGRoll = 1.5f, CompiledGSway = 1.5f, CompiledGSurge = 1.5f, CompiledGTraction = 10;
        private const float CompiledSmoothMs = 60, CompiledGlideMs = 120, CompiledGSurgePitch = 15, CompiledGBrakeSlide = 6, CompiledTractionGate = 30;
        private const float CompiledImpactG = 0.8f, CompiledBrakeSurgeX = 2, CompiledSurgeMs = 80, CompiledSurgeSlew = 4, CompiledSurgeRelease = 16;
        private const float CompiledStopBounce = 0.35f, CompiledRoadGrain = 0.8f;

        // Compiled tuning defaults, the single source every fresh-process reset assigns from.
        private void SetCompiledDefaults()
        {
            gHeave = CompiledGHeave; gPitch = CompiledGPitch; gRoll = CompiledGRoll; gSway = CompiledGSway;
            gSurge = CompiledGSurge; gTraction = CompiledGTraction;
            smoothMs = CompiledSmoothMs; glideMs = CompiledGlideMs; gSurgePitch = CompiledGSurgePitch;
            gBrakeSlide = CompiledGBrakeSlide; tractionGate = CompiledTractionGate;
            impactG = CompiledImpactG; brakeSurgeX = CompiledBrakeSurgeX; surgeMs = CompiledSurgeMs;
            surgeSlew = CompiledSurgeSlew; surgeRelease = CompiledSurgeRelease;
            stopBounce = CompiledStopBounce; roadGrain = CompiledRoadGrain;
        }

        /// <summary>
        /// The fresh-process reset of every field a Start would otherwise see with the previous
        /// run's value. The module instance is reused for a relaunch, so Start runs this when
        /// the previous run faulted.
        /// </summary>
        private void FreshProcessState()
        {
            SetCompiledDefaults();
            // The gains are rebuilt from the compiled defaults and then the command-line values in
            // the order given, so a later flag for the same axis wins. Values from a tuning file
            // are dropped until the next read.
            foreach (var cli in cliOrder)       // a faulted start's edits never survive
                if (cli is float f) smoothMs = f;
                else if (cli is KeyValuePair<string, float> g)
                    switch (g.Key)
                    {
                        case "heave": gHeave = g.Value; break;
                        case "pitch": gPitch = g.Value; break;
                        case "roll": gRoll = g.Value; break;
                        case "sway": gSway = g.Value; break;
                        case "surge": gSurge = g.Value; break;
                        // An unknown axis name is ignored here without any error, since Configure
                        // accepts any text before the equals sign.
                        case "traction": gTraction = g.Value; break;
                    }
            // Behaviour state: a relaunch must not resume mid-dive or mid-stop with the
            // previous run's history.
            prevSpeed = 0; havePrev = false;
            // bounceT starts at 99, so it is already past the one-second window and no rebound is
            // treated as recent.
            surgeG = 0; swayG = 0; heaveV = 0; tracS = 0; surgeOut = 0; diveHeld = 0; bounceAmp = 0; bounceT = 99f;
            // lastTuneRead set to 0 makes the next ReadTuning read the file at once, and
            // tuningEverRead set to false restores the text used when no file has been seen yet.
            lastTuneRead = 0; tuningEverRead = false; tuningInUse = null;
        }

        public void Configure(ModuleContext c)
        {
            ctx = c;
            cliOrder.Clear();
            foreach (var a in c.Args)
                switch (a.Key)
                {
                    case "--in":
                        // The port must be from 1 to 65535. TryParse writes 0 into inPort on
                        // failure, but the throw stops the bad value from being used.
                        if (!int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out inPort) ||
                            inPort <= 0 || inPort > 65535)
                            throw new ArgumentException("--in needs a port number, got \"" + a.Value + "\".");
                        break;
                    case "--srs-smooth":
                        try
                        {
                            cliOrder.Add(float.Parse(a.Value, CultureInfo.InvariantCulture));
                        }
                        catch (Exception e) when (e is FormatException || e is OverflowException) // float.Parse: letter or bare word
                        { throw new ArgumentException("--srs-smooth needs a number, got \"" + a.Value + "\"."); }
                        break;
                    case "--srs-gain":
                        // Split on '=' keeps only the first two pieces, so "surge=1=2" is read as
                        // surge 1.
                        var kv = a.Value.Split('=');
                        if (kv.Length < 2)
                            throw new ArgumentException("--srs-gain needs axis=number, got \"" + a.Value + "\".");
                        float gv;
                        try { gv = float.Parse(kv[1], CultureInfo.InvariantCulture); }
                        catch (Exception e) when (e is FormatException || e is OverflowException) // float.Parse: letter or bare word
                        { throw new ArgumentException("--srs-gain needs axis=number, got \"" + a.Value + "\"."); }
                        cliOrder.Add(new KeyValuePair<string, float>(kv[0], gv));
                        break;
                }
            // Configure starts from the fresh-process state, so a Configure-then-Start never
            // sees whatever the previous run left behind.
            FreshProcessState();
        }

        // ---- state ----
        private ModuleContext ctx;
        private float gHeave, gPitch, gRoll, gSway, gSurge, gTraction;
        private float smoothMs, glideMs, gSurgePitch, gBrakeSlide, tractionGate;
        private float impactG;       // sway impulses above this (G) go through the smoothing filter instead of the glide
        private float brakeSurgeX;   // multiplier on the deceleration while the brake is pressed
        private float surgeMs;       // own filter time for the SURGE channel
        private float surgeSlew;     // surge output's maximum rate while its magnitude grows, G/s
        private float surgeRelease;  // and its maximum rate while its magnitude shrinks, G/s
        private float stopBounce;    // fraction of the held dive stored as the rebound when the car comes to rest
        private float roadGrain;     // low-amplitude vertical seat texture, clean zero-mean wave sum
        private float prevSpeed;
        private bool havePrev;
        private float surgeG, swayG, heaveV, tracS;
        private float surgeOut;   // surge channel AFTER its own slew: this signal drives the surge channel AND surge pitch
        private float diveHeld;   // the most dive seen this stop
        private float bounceAmp, bounceT; // the rebound amplitude and the time since it was set
        private long lastTuneRead;

        // Diagnostics: we write the SrsFrame ourselves, so keep the raw min/max we wrote.
        private long frames;
        private bool lastLive;
        private float lastSpeed;
        private string tuningSource;               // which file the session opened on: new / old (v2.1) / both / none
        private bool tuningEverRead;
        private string tuningInUse;                 // the file to NAME on a live-params error: the new name normally,
                                                   // the old name on a v2.1 install, so the file that was read is the
                                                   // one named
        private bool sentThisSession;
        private bool freshNextStart;
        private readonly float[] srsMin = new float[6], srsMax = new float[6];

        // ---- install check ----
        public bool? IsInstalled(ModuleContext c) => FindGameCfg(c.SteamRoot) != null;

        public void Start(ModuleContext c)
        {
            ctx = c;
            if (freshNextStart)
            {
                // The previous run FAULTED and its instance is being reused: reset
                // everything to the fresh-process state.
                freshNextStart = false;
                FreshProcessState();
            }
            frames = 0; lastLive = false; lastSpeed = 0; sentThisSession = false;
            tuningSource = null;    // re-inspect on the first live frame, so a config change is seen
            ResetExtremes();
            if (c.AutoSetup) CheckGameFolder(c);
        }

        /// <summary>
        /// Two cases. Faulted: the next Start begins from the fresh-process state.
        ///
        /// OtherGameStarted, after this module sent a frame this session: clear the motion
        /// filters, so resuming in a later session starts from a level car with fresh
        /// filtering, then send ONE SAFETY FRAME: flat motion, terrain code 2 on all four
        /// corners and 8000 as the maximum rpm.
        /// </summary>
        public IEnumerable<OutputFrame> Stop(StopReason why)
        {
            if (why == StopReason.Faulted)
            {
                freshNextStart = true;
                yield break;
            }
            // The safety frame is sent only when another game takes over and this module has sent
            // at least one frame. It is not sent when the game exits or the bridge closes.
            if (why != StopReason.OtherGameStarted || !sentThisSession) yield break;
            // diveHeld and the rebound state are kept here; only a fault leads to a full reset.
            havePrev = false; surgeG = swayG = heaveV = tracS = surgeOut = 0f;
            var safety = new OutputFrame();
            safety.Srs.MaxRpm = 8000f;
            safety.Srs.TerrainFL = 2; safety.Srs.TerrainFR = 2; safety.Srs.TerrainRL = 2; safety.Srs.TerrainRR = 2;
            yield return safety;
        }

        /// <summary>The reason shown for a fault: the tuning values that are not usable and where
        /// they came from, or a fixed text for bad telemetry; null when neither applies.</summary>
        public string DescribeFault(Exception error)
        {
            // REASONS ARE THE LABELLED VALUES, NEVER THE ERROR TEXT: an exception's message
            // could carry anything.
            var bad = new List<string>();
            void Dial(string k, float v)
            {
                if (float.IsNaN(v)) bad.Add(k + " is not a number");
                else if (float.IsInfinity(v)) bad.Add(k + " is too large");
            }
            Dial("heave", gHeave); Dial("pitch", gPitch); Dial("roll", gRoll);
            Dial("sway", gSway); Dial("surge", gSurge); Dial("traction", gTraction);
            Dial("smooth_ms", smoothMs); Dial("glide_ms", glideMs); Dial("surge_pitch", gSurgePitch);
            Dial("brake_slide", gBrakeSlide); Dial("traction_gate", tractionGate); Dial("impact_g", impactG);
            Dial("brake_surge", brakeSurgeX); Dial("surge_ms", surgeMs); Dial("surge_slew", surgeSlew);
            Dial("surge_release", surgeRelease); Dial("stop_bounce", stopBounce); Dial("road_grain", roadGrain);
            // A slew or release below 0 inverts the surge limiter's clamp range, and Math.Clamp
            // throws on min > max inside Step, so such values are reported too.
            if (surgeSlew < 0) bad.Add("surge_slew is " + surgeSlew.ToString(CultureInfo.InvariantCulture) + " (it must be 0 or more)");
            if (surgeRelease < 0) bad.Add("surge_release is " + surgeRelease.ToString(CultureInfo.InvariantCulture) + " (it must be 0 or more)");
            // A value that is not usable is reported first, ahead of the exception type, because
            // such values are what make the exception types below appear. The source text names
            // the command line when no tuning file has been seen yet.
            if (bad.Count > 0)
                return (tuningInUse == null ? "on the command line" :
                        cliOrder.Count > 0 ? "in " + tuningInUse + " or on the command line" : "in " + tuningInUse)
                    + ", " + string.Join("; ", bad);
            if (error is InvalidOperationException)
                return "something sent data to the FlatOut port that is not a FlatOut 4 telemetry record";
            if (error is ArithmeticException) return "a value in the game's telemetry was infinite, so a motion value became not-a-number";
            return null;                              // the caller shows its generic text
        }

        private void ReadTuning()   // once a second, never per frame
        {
            // The tuning is read at most once every 1000 ms of ctx ticks, so file access stays off
            // the per-frame path.
            if (ctx.TickCount64() - lastTuneRead < 1000) return;
            lastTuneRead = ctx.TickCount64();
            try
            {
                string path = Path.Combine(ctx.BaseDirectory, TuningFile);
                if (!File.Exists(path))
                    path = Path.Combine(ctx.BaseDirectory, OldTuningFile);   // v2.x name kept as a fallback
                SayTuningSource();
                if (!File.Exists(path)) return;
                foreach (string raw in File.ReadAllLines(path))
                {
                    // Everything after a '#' is a comment. A line is a key and a value separated
                    // by spaces, tabs or '='. A line whose value does not parse is skipped, which
                    // keeps the previous value.
                    string line = raw.Split('#')[0].Trim();
                    if (line.Length == 0) continue;
                    var parts = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 &&
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        switch (parts[0])
                        {
                            case "heave": gHeave = v; break;
                            case "pitch": gPitch = v; break;
                            case "roll": gRoll = v; break;
                            case "sway": gSway = v; break;
                            case "surge": gSurge = v; break;
                            case "traction": gTraction = v; break;
                            case "smooth_ms": smoothMs = v; break;
                            case "glide_ms": glideMs = v; break;
                            case "surge_pitch": gSurgePitch = v; break;
                            case "brake_slide": gBrakeSlide = v; break;
                            case "traction_gate": tractionGate = v; break;
                            case "impact_g": impactG = v; break;
                            case "brake_surge": brakeSurgeX = v; break;
                            case "surge_ms": surgeMs = v; break;
                            case "surge_slew": surgeSlew = v; break;
                            case "surge_release": surgeRelease = v; break;
                            case "stop_bounce": stopBounce = v; break;
                            case "road_grain": roadGrain = v; break;
                        }
                }
                // This is set only after a file was fully read. An IO error leaves the earlier
                // values, because of the empty catch below.
                tuningEverRead = true;
            }
            catch { /* keep current values */ }
        }

        /// <summary>
        /// Which tuning file the values come from, said at most once per change. On a v2.1
        /// install with no new-named file this says bridge-tuning.cfg (the old name), which is
        /// what is read and what the live-params error then names. After the first read, a
        /// vanished file keeps the last values.
        /// </summary>
        private void SayTuningSource()
        {
            bool hasNew = File.Exists(Path.Combine(ctx.BaseDirectory, TuningFile));
            bool hasOld = File.Exists(Path.Combine(ctx.BaseDirectory, OldTuningFile));
            string source = hasNew ? (hasOld ? "both" : "new") : (hasOld ? "old" : "none");
            // A message is given only when the source changes. Start sets tuningSource to null, so
            // each session repeats the message once.
            if (source == tuningSource) return;
            tuningSource = source;
            switch (source)
            {
                case "new":
                    tuningInUse = TuningFile;
                    ctx.Say("FlatOut 4 VR: live dials from " + TuningFile + ".");
                    break;
                case "old":
                    tuningInUse = OldTuningFile;   // a faulted value is fixed IN THIS FILE
                    ctx.Say("FlatOut 4 VR: live dials from " + OldTuningFile + " (the v2.1 name).");
                    break;
                case "both":
                    tuningInUse = TuningFile;
                    ctx.Say("FlatOut 4 VR: live dials from " + TuningFile + ". " + OldTuningFile +
                        " (the v2.1 name) is also here and is NOT used: copy any values you changed there into " +
                        TuningFile + ", or delete " + TuningFile + " to keep using the old file.");
                    break;
                // In the "none" case tuningInUse is left as it was, so a later fault still names
                // the file that was last read.
                default:
                    ctx.Say(tuningEverRead
                        ? "FlatOut 4 VR: " + TuningFile + " is gone; keeping the values last read from it."
                        : "FlatOut 4 VR: no " + TuningFile + " beside the exe, so the built-in values are used. " +
                          "They are NOT the flown v2.1 feel: put " + TuningFile + " (shipped with the bridge) back beside EVROVO-Telemetry-Bridge.exe.");
                    break;
            }
        }

        private static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>
        /// One telemetry datagram into the frame's Dirt and Srs buffers. True for a parsed
        /// datagram (the pipeline writes frame.Srs); false for any other input or data that
        /// is not JSON.
        /// </summary>
        public bool Step(in InputEvent input, OutputFrame frame)
        {
            if (input.Kind != InputKind.Datagram) return false;   // FlatOut 4 has no shared-memory source
            var dirt = frame.Dirt.Values;
            var srs = frame.Srs;
            ReadTuning();
            JsonDocument json;
            // Input that is not JSON is dropped with false, not faulted. Reading the tuning
            // happens first, so it is still rate-checked even on a bad packet.
            try { json = JsonDocument.Parse(input.Data); } catch { return false; }
            using (json)
            {
                var r = json.RootElement;
                // A missing field or one that is not a number reads as 0, so absent telemetry
                // fields give zeros rather than exceptions.
                float J(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? (float)e.GetDouble() : 0f;

            // A frame is live only when output is active, the game is not paused and the frame is
            // marked valid. Any missing flag reads as 0 and makes the frame not live.
            bool live = J("OutputActive") > 0.5f && J("Paused") < 0.5f && J("FrameValid") > 0.5f;
            Array.Clear(dirt, 0, dirt.Length);
            if (live)
            {
                float yaw = J("Yaw"), pitch = J("Pitch"), roll = J("Roll");
                dirt[0] = J("RaceTimeMS") / 1000f;
                dirt[1] = J("CurrentLapTimeMS") / 1000f;
                dirt[2] = 0;
                dirt[3] = J("DistToEndOfRace");
                dirt[4] = J("PositionX"); dirt[5] = J("PositionY"); dirt[6] = J("PositionZ");
                dirt[7] = J("SpeedMps");
                float lvx = J("LocalVelocityX"), lvy = J("LocalVelocityY"), lvz = J("LocalVelocityZ");
                float sy = MathF.Sin(yaw), cy = MathF.Cos(yaw);
                // The local velocity is rotated about the vertical axis by the yaw angle only,
                // giving dirt[8] and dirt[10]. Pitch and roll are not used in this rotation.
                dirt[8] = lvx * cy + lvz * sy; dirt[9] = lvy; dirt[10] = -lvx * sy + lvz * cy;
                float sp = MathF.Sin(pitch), cp = MathF.Cos(pitch), sr = MathF.Sin(roll), cr = MathF.Cos(roll);
                dirt[11] = cy * cr + sy * sp * sr;     // matrix columns from the yaw/pitch/roll angles
                dirt[12] = cp * sr;
                dirt[13] = -sy * cr + cy * sp * sr;
                dirt[14] = sy * cp; dirt[15] = -sp; dirt[16] = cy * cp;
                dirt[17] = J("SuspensionTravelRL");
                dirt[18] = J("SuspensionTravelRR");
                dirt[19] = J("SuspensionTravelFL");
                dirt[20] = J("SuspensionTravelFR");
                dirt[21] = J("SuspensionVelocityRL");
                dirt[22] = J("SuspensionVelocityRR");
                dirt[23] = J("SuspensionVelocityFL");
                dirt[24] = J("SuspensionVelocityFR");
                dirt[25] = J("WheelRotationSpeedRL");
                dirt[26] = J("WheelRotationSpeedRR");
                dirt[27] = J("WheelRotationSpeedFL");
                dirt[28] = J("WheelRotationSpeedFR");
                dirt[29] = J("Throttle");
                dirt[30] = J("Steering");
                dirt[31] = J("Brake");
                dirt[32] = J("Clutch");
                dirt[33] = J("GearRaw");

                // forces (all derived, never written):
                float dt = Math.Clamp(J("DeltaTime"), 0.001f, 0.1f);
                float speed = J("SpeedMps");
                // A jump of more than 15 m/s between two frames is taken as a rewind or reset, so
                // the filters restart instead of reading it as a huge surge spike. For example, 30
                // to 0 m/s at dt 0.016 would otherwise give about -190 G before the clamp.
                if (havePrev && MathF.Abs(speed - prevSpeed) > 15f) { havePrev = false; surgeG = swayG = heaveV = tracS = 0f; } // rewind/reset: re-init
                // This line needs prevSpeed from the frame before, so prevSpeed must not be
                // updated until after it. The first frame after a reset gives 0 G. Example: 20 to
                // 20.5 m/s over 0.05 s is 0.5 / 0.05 / 9.81, about 1.02 G.
                float surgeRaw = havePrev ? (speed - prevSpeed) / dt / 9.81f : 0f;
                if (surgeRaw < 0f && J("Brake") > 0.2f) surgeRaw *= brakeSurgeX;   // braking: the deceleration is scaled by brake_surge
                // The clamp comes after the brake scaling, so brake_surge can push a deceleration
                // no further than -3 G.
                surgeRaw = Math.Clamp(surgeRaw, -3f, 3f);
                prevSpeed = speed; havePrev = true;
                float yawAccel = speed * J("YawSpeed") / 9.81f;
                float suspensionVelocity = (J("SuspensionVelocityFL") + J("SuspensionVelocityFR") + J("SuspensionVelocityRL") + J("SuspensionVelocityRR")) * 0.25f;
                float slipRaw = (J("LateralSlipRL") + J("LateralSlipRR")) * 0.5f;

                // first-order low-pass filters: smooth_ms for heave and hard sway impulses,
                // glide_ms for sway and traction.
                float aRaw = dt / (smoothMs / 1000f + dt);
                float aGlide = dt / (glideMs / 1000f + dt);
                // surge gets its OWN filter; its rise and fall rates are in the slew limiter below.
                float aSurge = dt / (surgeMs / 1000f + dt);
                surgeG += (surgeRaw - surgeG) * aSurge;
                // SURGE SLEW LIMITER: the output follows the filtered surge at no more than
                // surge_slew G/s while its magnitude grows and surge_release G/s while it shrinks.
                float slewRate = MathF.Abs(surgeG) > MathF.Abs(surgeOut) ? surgeSlew : surgeRelease;
                float step = slewRate * dt;
                // With slew 4 G/s and dt 0.016, the output moves at most 0.064 G per frame. A
                // negative rate would make -step greater than step, and Math.Clamp throws on that,
                // which is why DescribeFault reports negative slew and release.
                surgeOut += Math.Clamp(surgeG - surgeOut, -step, step);
                // THE REBOUND: the deepest dive is held; when the surge has settled and the car
                // is nearly stopped, a fraction of it is stored as the rebound amplitude.
                // Once the surge has settled a second after the last rebound, the held dive is
                // forgotten.
                if (surgeOut < diveHeld) diveHeld = surgeOut;
                // The rebound fires only after a dive beyond -0.5 G has eased off past -0.15 G,
                // with the car under 4 m/s. For example, a -1.2 G dive with stop_bounce 0.35
                // stores a rebound amplitude of 0.42.
                if (diveHeld < -0.5f && surgeOut > -0.15f && MathF.Abs(speed) < 4f)
                {
                    bounceAmp = -diveHeld * stopBounce;    // a FRACTION of the seen dive, one rebound
                    bounceT = 0f;
                    diveHeld = 0f;
                }
                // This line runs before bounceT advances, and bounceT starts at 99 after a reset,
                // so with no recent rebound a settled surge clears the held dive straight away.
                if (surgeOut > -0.1f && bounceT > 1f) diveHeld = 0f;
                bounceT += dt;
                float yawImpulse = yawAccel - swayG;
                // A sway impulse larger than impact_g switches to the faster smoothing weight. An
                // impact_g of 0 or less turns this switch off, so sway always uses the glide
                // filter.
                swayG += yawImpulse * ((impactG > 0 && MathF.Abs(yawImpulse) > impactG) ? aRaw : aGlide);
                heaveV += (suspensionVelocity - heaveV) * aRaw;
                tracS += (slipRaw - tracS) * aGlide;

                dirt[34] = swayG;
                dirt[35] = surgeOut;
                dirt[36] = J("LapCompleted");
                dirt[37] = J("RPM") / 10f;
                // dirt[61] is written before dirt[60], and index 62 and the range from 38 to 59
                // stay at the zero left by Array.Clear.
                dirt[61] = 3952.1501f;
                dirt[60] = MathF.Max(J("RaceLaps"), 1f);
                // The floors stop a division by zero: RPMRatio can be no lower than 0.01 and RPM
                // no lower than 1. Example: 6000 rpm at ratio 0.75 gives 8000, which is written
                // here as 800 after the division by 10.
                dirt[63] = MathF.Max(J("RPM"), 1f) / MathF.Max(J("RPMRatio"), 0.01f) / 10f;
                dirt[64] = 0f;
                dirt[65] = 5f;
            }
            else
            {
                // When not live, the surge, sway, heave and traction filters are zeroed, so coming
                // out of a menu or pause does not carry over stale motion. The rebound state is
                // not cleared here.
                havePrev = false; surgeG = swayG = heaveV = tracS = surgeOut = 0f;
            }

            // A fault in the SRS half keeps this frame's Dirt values and is handed on with the frame.
            try
            {
                SrsHalf(live, J, srs);
            }
            catch (Exception e)
            {
                frame.FaultAfterDirt = e;
                return true;
            }

                // This runs only when the SRS half succeeded. The first such frame arms the safety
                // frame sent by Stop.
                frames++; sentThisSession = true;        // the first sent frame enables the safety frame on Stop
                lastLive = live; lastSpeed = dirt[7];
                Ext(0, srs.Pitch); Ext(1, srs.Roll); Ext(2, srs.VerticalAcceleration);
                Ext(3, srs.LongitudinalAcceleration); Ext(4, srs.LateralAcceleration); Ext(5, srs.SuspensionFL);
                return true;
            }
        }

        /// <summary>
        /// The SRS half only, into the caller's SrsFrame: the live values or the neutral tail.
        /// Step calls it after the Dirt half, so a live-params fault keeps the Dirt bytes of
        /// the same frame. Every write is whole.
        /// </summary>
        private void SrsHalf(bool live, Func<string, float> J, SrsFrame srs)
        {
            // Suspension travel is centred on half its maximum and scaled by 100. For example,
            // 0.12 travel with a 0.2 maximum gives (0.12 - 0.1) * 100 = 2.
            float SusScaled(string t, string m) { float mx = J(m); return (J(t) - mx * 0.5f) * 100f; } // travel centred on half its maximum
            srs.Speed = live ? J("SpeedKmh") : 0f;
            srs.Rpm = live ? J("RPM") : 0f;
            srs.MaxRpm = live ? MathF.Max(J("RPM"), 1f) / MathF.Max(J("RPMRatio"), 0.01f) : 8000f;
            srs.Gear = live ? (int)J("Gear") : 0;
            // The stored rebound goes out on the surge as one half-sine over the second after it
            // was set: a -1.2 G dive with stop_bounce 0.35 peaks at +0.42 G half a second later.
            float surge = surgeOut + (bounceT < 1f ? bounceAmp * MathF.Sin(MathF.PI * bounceT) : 0f);
            // Pitch adds the body pitch to the limited surge. For example, 3° * 2 + (-0.5 G * 15)
            // = -1.5, and the result is clamped to ±60.
            srs.Pitch = live ? Clamp(J("PitchDegrees") * gPitch + surge * gSurgePitch, -60f, 60f) : 0f;
            srs.Roll = live ? Clamp(J("RollDegrees") * gRoll, -60f, 60f) : 0f;
            srs.Yaw = live ? J("YawDegrees") : 0f;

            // BRAKE SLIDE: braking while steering adds to the traction cue, against the
            // steering direction. Scaled by speed so a stationary brake stays calm.
            float brakeSlide = 0f;
            if (live)
            {
                float brakeNow = J("Brake"); // 0..1 analogue
                if (brakeNow > 0.25f)
                {
                    float spd = Math.Min(Math.Abs(J("SpeedMps")) / 30f, 1f);
                    float sw = J("Steering");
                    float dir = Math.Abs(sw) > 0.05f
                        ? -Math.Sign(sw)
                        // straight-line braking: the direction comes from a slow 1.5 Hz
                        // oscillation over race time.
                        : MathF.Sin(J("RaceTimeMS") / 1000f * 2f * MathF.PI * 1.5f);
                    // spd reaches full at 30 m/s. For example, full brake at 15 m/s with steering
                    // to the right gives 1 * 0.5 * -1 * 6 = -3.
                    brakeSlide = brakeNow * spd * dir * gBrakeSlide;
                }
            }
            float cmd = Clamp(tracS * gTraction + brakeSlide, -10f, 10f);
            // TRACTION GATE (cfg traction_gate, default 30, live-tunable, clamped to [0,90]):
            // nothing below the gate, re-scaled so the band still reaches its top at the full 10.
            float gate = Clamp(tractionGate, 0f, 90f) * 0.1f;
            float rawCmd = MathF.Abs(cmd);
            // With the default gate of 30, gate is 3. A command of 6.5 becomes (6.5 - 3) / 7 * 10
            // = 5, and 10 stays at 10. The gate is capped at 9, so the divisor is never below 1.
            cmd = rawCmd <= gate ? 0f : MathF.Sign(cmd) * (rawCmd - gate) / (10f - gate) * 10f;
            srs.LateralVelocity = live ? cmd : 0f;
            srs.LongitudinalVelocity = 0f;
            // Sway goes through the glide filter, at full scale with no dead-zone.
            srs.LateralAcceleration = live ? Clamp(swayG * gSway, -10f, 10f) : 0f;
            // ROAD TEXTURE (road_grain, live-tunable, default 0.8, 0=off): low-amplitude
            // vertical seat texture, an 11+23 Hz wave sum, off below 2 m/s and scaled up
            // to full at 25 m/s. Added to the smoothed heave at the output.
            float grain = 0f;
            if (live && roadGrain != 0f)
            {
                float spd = MathF.Abs(J("SpeedMps"));
                if (spd > 2f)
                {
                    float tm = J("RaceTimeMS") / 1000f;
                    // Above 2 m/s the texture amplitude is roadGrain * min(speed/25, 1) * at most
                    // 1.0, since the two wave weights add up to 1. At 12.5 m/s with the default
                    // 0.8 the texture is at most ±0.4.
                    grain = roadGrain * MathF.Min(spd / 25f, 1f) *
                        (0.6f * MathF.Sin(tm * 2f * MathF.PI * 11f) + 0.4f * MathF.Sin(tm * 2f * MathF.PI * 23f));
                }
            }
            srs.VerticalAcceleration = live ? Clamp(heaveV * gHeave + grain, -10f, 10f) : 0f;
            srs.LongitudinalAcceleration = live ? Clamp(surge * gSurge, -10f, 10f) : 0f;
            // each corner's suspension centred in its own range: (travel - maxTravel/2) * 100.
            srs.SuspensionFL = live ? SusScaled("SuspensionTravelFL", "SuspensionMaxTravelFL") : 0f;
            srs.SuspensionFR = live ? SusScaled("SuspensionTravelFR", "SuspensionMaxTravelFR") : 0f;
            srs.SuspensionRL = live ? SusScaled("SuspensionTravelRL", "SuspensionMaxTravelRL") : 0f;
            srs.SuspensionRR = live ? SusScaled("SuspensionTravelRR", "SuspensionMaxTravelRR") : 0f;
            // terrain code 2 on all four corners, live or not.
            srs.TerrainFL = 2; srs.TerrainFR = 2; srs.TerrainRL = 2; srs.TerrainRR = 2;
            srs.SteeringWheelAngle = live ? J("Steering") * 90f : 0f; // -90..90 deg
        }

        private void Ext(int i, float v) { if (v < srsMin[i]) srsMin[i] = v; if (v > srsMax[i]) srsMax[i] = v; }

        private void ResetExtremes()
        {
            // The minimum starts at MaxValue and the maximum at MinValue, so the first Ext call
            // sets both. A window with no frames still holds them, and StatusLine shows no range.
            for (int i = 0; i < 6; i++)
            {
                srsMin[i] = float.MaxValue;
                srsMax[i] = float.MinValue;
            }
        }

        // ---- status line ----
        public string StatusLine()
        {
            string s;
            if (frames == 0) s = "no telemetry yet - start a race";
            else if (srsMin[0] > srsMax[0]) s = "no new telemetry";
            else
                s = $"{(lastLive ? "live" : "menu/paused")} | {lastSpeed * 3.6f:F0} km/h | " +
                    $"sent pitch[{srsMin[0]:F1},{srsMax[0]:F1}] roll[{srsMin[1]:F1},{srsMax[1]:F1}] heave[{srsMin[2]:F1},{srsMax[2]:F1}] " +
                    $"surge[{srsMin[3]:F1},{srsMax[3]:F1}] sway[{srsMin[4]:F1},{srsMax[4]:F1}]";
            // PER-WINDOW extremes: each status line covers only the frames since the last one.
            ResetExtremes();
            return s;
        }

        // ---- game-folder check (game config only: the telemetry transport is fixed)
        private void CheckGameFolder(ModuleContext c)
        {
            string game = FindGameCfg(c.SteamRoot);
            if (game == null) { c.Say("FlatOut 4 VR install not found in any Steam library (that is fine if the game is installed somewhere unusual)."); return; }
            try
            {
                File.ReadAllText(game);
                c.Say("Game found: " + game + " (left as it is - the JSON stream always goes to 20777)");
            }
            catch (Exception e) { c.Say("Could not read the game's telemetry config: " + e.Message); }
        }

        private static string FindGameCfg(string steam)
        {
            // The Steam root comes first, followed by the library paths from libraryfolders.vdf
            // with doubled backslashes undone. An unreadable vdf still leaves the root to search.
            var roots = new List<string> { steam };
            try
            {
                string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        roots.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            catch { }
            foreach (string root in roots)
            {
                try
                {
                    string p = Path.Combine(root, "steamapps", "common", "Project Fox", "Data", "flatout_telemetry.cfg");
                    if (File.Exists(p)) return p;
                }
                catch { }
            }
            return null;
        }
    }
}
