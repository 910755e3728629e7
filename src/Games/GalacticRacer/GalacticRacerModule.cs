/*
 * Reads a fixed-layout, little-endian frame from the motion plugin's shared-memory mapping, checks
 * its header and turns its values into the Sim Racing Studio frame and a dirt value block. Step
 * handles each input event: it re-reads the tuning dials at most about once a second, decides
 * liveness from a moving sequence counter, on-track flags and finite values, and runs Shape to
 * filter and scale the values into the tgt array. Advance then blends tgt into outv through a
 * Rest/In/Live/Out phase machine and eases the yaw, and Fill writes outv out when the max_hz
 * credit allows. Start resets this shared state and has to run before Step. Stop yields a closing
 * run of frames that ease to rest and bring the yaw to zero.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;

namespace Evrovo.TelemetryBridge.Games.GalacticRacer;

/// <summary>
/// STAR WARS Galactic Racer over the motion plugin's shared memory.
///
/// The plugin publishes a versioned frame with a sequence counter once a race
/// loads. The module checks the header, shapes the values into the Sim Racing
/// Studio frame (pitch, roll, yaw, sway/heave/surge, traction, speed, RPM,
/// steering) and the dirt block, and eases in and out of the rest position.
/// </summary>
public sealed class GalacticRacerModule : IGameModule
{
    public string Id => "galactic-racer";
    public string DisplayName => "STAR WARS Galactic Racer";
    public int DefaultSrsVersion => 103;
    public SrsLayout LayoutForSrsVersion(int version) => SrsLayout.ForVersionStandard(version);
    public bool DirtOnByDefault => false;

    public IReadOnlyList<string> ProcessNames { get; } =
    [
        "SWGR-Win64-Shipping",
    ];

    /// <summary>
    /// The mapping is opened at MappingSize (220 bytes), while CheckHeader only needs FrameSize
    /// (216) bytes to accept a frame.
    /// </summary>
    public InputSpec Input { get; } = InputSpec.SharedMemory(MappingName, MappingSize,
        "For STAR WARS Galactic Racer that is the motion plugin installed by " +
        "Galactic Racer VR + Motion; it starts publishing once a race loads.");

    public SrsIdentity Srs { get; } = new("STAR WARS Galactic Racer", "Galactic Racer", "Track");

    public IReadOnlyList<KeyValuePair<int, string>> ForeignPorts { get; } =
    [
        new(20777, "the Galactic Racer motion plugin's SimHub output"),
        new(20778, "the Galactic Racer motion plugin's SimHub External Sim output"),
        new(4123, "the Galactic Racer motion plugin's SimTools output"),
    ];

    public IReadOnlyList<string> OlderBridgeProcesses { get; } = ["GalacticRacer-Telemetry-Bridge"];

    public IReadOnlyList<string> CliFlagsWithValue { get; } = Array.Empty<string>();
    public IReadOnlyList<string> CliHelp { get; } = Array.Empty<string>();

    public string TuningFileName => TuningFile;

    public void Configure(ModuleContext c)
    {
        ctx = c;
    }

    /// <summary>
    /// Clears every filter, phase, liveness and status field, so a restart behaves like a first
    /// run. With rateCredit at 1.0, the first accepted Step can emit a frame straight away.
    /// </summary>
    public void Start(ModuleContext c)
    {
        ctx = c;
        d = new Dials();
        // Zero makes the first ReadTuning read the file at once, as long as the tick count is
        // already past 1000.
        lastTuneRead = 0;
        haveSeq = false; seqMoved = false; lastSeq = 0; lastSeqChange = 0;
        haveDisc = false; lastDisc = 0;
        wasLive = false; lastStep = 0;
        surgeG = surgeOut = swayG = heaveV = tracS = 0f;
        Array.Clear(tgt);
        Array.Clear(outv);
        Array.Clear(from);
        phase = Phase.Rest;
        mix = 0f;
        tMaxRpm = 10000f;
        tYaw = 0f; yawOut = 0f; yawLocked = false;
        headingTaken = false;
        rateCredit = 1.0;
        dirtTime = 0;
        posX = posY = posZ = 0;
        headerProblem = null; headerSaid = false; lastSent.Clear();
        framesTotal = 0;
        lastLive = false;
        // Min starts at MaxValue and max at MinValue, so the first Ext call replaces both.
        ResetExtremes();

        // The bridge never writes the motion plugin's own settings, but a -1
        // in one flips this bridge's motion too. Say so, once.
        if (c.AutoSetup)
        {
            CheckPluginSigns(c);
        }
    }

    // ---------------------------------------------------------------------
    // configuration that is not this bridge's to write
    // ---------------------------------------------------------------------

    /// <summary>
    /// The motion plugin's per-user settings file. The bridge only reads it,
    /// to warn about axes the plugin itself flips.
    /// </summary>
    private void CheckPluginSigns(ModuleContext c)
    {
        string file;
        try
        {
            // A null UserAppData becomes an empty string, which leaves a relative path. If
            // Path.Combine throws, the method returns without any warning.
            file = Path.Combine(c.UserAppData ?? "", "UnrealVRMod", "SWGR-Win64-Shipping", "galactic_racer_motion.cfg");
        }
        catch
        {
            return;
        }
        var flipped = new List<string>();
        try
        {
            if (!File.Exists(file)) return;
            var kv = new Dictionary<string, string>(StringComparer.Ordinal);
            // Text after '#' is dropped and each line is split at its first '='. A later duplicate
            // key overwrites an earlier one.
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw;
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                int eq = line.IndexOf('=');
                if (eq >= 0) kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (string axis in new[]
            {
                "RollSign", "PitchSign", "YawSign",
                "LateralSign", "VerticalSign", "LongitudinalSign",
            })
            {
                // The range check together with sign < 0 means only values in [-1, 0) count as
                // flipped: "-1" and "-0.5" are reported, "-2" and "0" are not.
                if (kv.TryGetValue(axis, out string sText) &&
                    double.TryParse(sText, NumberStyles.Float, CultureInfo.InvariantCulture, out double sign) &&
                    double.IsFinite(sign) && sign >= -1 && sign <= 1 && sign < 0)
                {
                    flipped.Add(axis);
                }
            }
        }
        catch
        {
            // A read or parse failure returns silently and leaves signWarningSaid as it was.
            return;
        }
        string msg = flipped.Count == 0 ? null : string.Concat(
            $"Galactic Racer: the motion plugin's own settings flip {string.Join(", ", flipped)} (set to -1 in {file}). ",
            "That flips this bridge's Sim Racing Studio motion too (and YawVR GameLink's). Set it back to 1 unless you meant it; to change a direction for Sim Racing Studio only, use the *_sign lines in galactic-racer-srs-tuning.cfg.");
        // The warning is said only when its text differs from the last one, so the same flipped
        // set is not repeated on every Start. When nothing is flipped the field becomes null, so
        // the warning is said again if the flip returns.
        if (msg != null && msg != signWarningSaid)
        {
            c.Say(msg);
        }
        signWarningSaid = msg;
    }
    /// <summary>
    /// Throttled to one read per 1000 units of ctx.TickCount64. Each line loses its '#' comment and
    /// is split on spaces, tabs and '=': "surge = 3.5 # more" gives key surge and value 3.5.
    /// Unparsable or non-finite values are skipped, and a dial missing from the file keeps its
    /// current value until the next Start.
    /// </summary>
    private void ReadTuning()
    {
        long now = ctx.TickCount64();
        if (now - lastTuneRead < 1000) return;
        lastTuneRead = now;
        try
        {
            string path = Path.Combine(ctx.BaseDirectory, TuningFile);
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] kv = line.Split([' ', '\t', '='], StringSplitOptions.RemoveEmptyEntries);
                if (kv.Length >= 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    && float.IsFinite(v))
                {
                    Set(kv[0], v);
                }
            }
        }
        catch
        {
            // keep the values we have
        }
    }

    /// <summary>
    /// Any negative value gives -1; zero and positive values give +1.
    /// </summary>
    private static float Sign(float v) => v < 0 ? -1f : 1f;

    /// <summary>
    /// Sign keys collapse to ±1 and feed keys to 0 or 1. Time and rate keys ignore out-of-range
    /// values and keep the old one, traction_gate is clamped to 0..90 and max_hz to 10..250 (500
    /// becomes 250). Unknown keys fall through and change nothing.
    /// </summary>
    private void Set(string k, float v)
    {
        switch (k)
        {
            case "pitch": d.Pitch = v; break;
            case "pitch_sign": d.PitchSign = Sign(v); break;
            case "roll": d.Roll = v; break;
            case "roll_sign": d.RollSign = Sign(v); break;
            case "surge_pitch": d.SurgePitch = v; break;
            case "yaw_feed": d.YawFeed = v != 0f ? 1f : 0f; break;
            case "yaw_sign": d.YawSign = Sign(v); break;
            case "yaw_ease_deg_s": if (v > 0f) d.YawEaseDegS = v; break;
            case "traction": d.Traction = v; break;
            case "traction_sign": d.TractionSign = Sign(v); break;
            case "traction_gate": d.TractionGate = Math.Clamp(v, 0f, 90f); break;
            case "traction_min_speed": if (v >= 0f) d.TractionMinSpeed = v; break;
            case "sway": d.Sway = v; break;
            case "sway_sign": d.SwaySign = Sign(v); break;
            case "heave": d.Heave = v; break;
            case "heave_sign": d.HeaveSign = Sign(v); break;
            case "surge": d.Surge = v; break;
            case "surge_sign": d.SurgeSign = Sign(v); break;
            case "punch_ms": if (v >= 0f) d.PunchMs = v; break;
            case "glide_ms": if (v >= 0f) d.GlideMs = v; break;
            case "surge_ms": if (v >= 0f) d.SurgeMs = v; break;
            case "surge_build_g_s": if (v > 0f) d.SurgeBuildGS = v; break;
            case "surge_release_g_s": if (v > 0f) d.SurgeReleaseGS = v; break;
            case "impact_g": if (v >= 0f) d.ImpactG = v; break;
            case "rpm_feed": d.RpmFeed = v != 0f ? 1f : 0f; break;
            case "ease_in_s": if (v > 0f) d.EaseInS = v; break;
            case "ease_out_s": if (v > 0f) d.EaseOutS = v; break;
            case "wind_scale": if (v >= 0f) d.WindScale = v; break;
            case "max_hz": d.MaxHz = Math.Clamp(v, 10f, 250f); break;
            case "steer_sign": d.SteerSign = Sign(v); break;
        }
    }

    // ---------------------------------------------------------------------

    private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

    // Span slicing, so every field read below is bounds-checked, and the
    // little-endian reads are the supported form on big-endian hosts.
    private static float F(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadSingleLittleEndian(b[o..]);
    /// <summary>
    /// Like F, these read at byte offset o: slicing throws past the span end, and the read throws
    /// if too few bytes remain.
    /// </summary>
    private static int I(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b[o..]);
    private static uint U(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    private static ushort H(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);

    /// <summary>Null when the plugin's version is one the field offsets match.</summary>
    private static string CheckHeader(ReadOnlySpan<byte> b, out bool empty)
    {
        empty = false;
        if (b.Length < FrameSize) return "Galactic Racer motion plugin data is too short.";
        uint magic = U(b, 0);
        if (magic == 0) { empty = true; return null; }
        // Besides Magic, the 16-bit fields at bytes 4 and 6 must hold 1 and 48, and the uint at
        // byte 8 must equal FrameSize.
        if (magic != Magic || H(b, 4) != 1 || H(b, 6) != 48 || U(b, 8) != FrameSize)
            return "Galactic Racer motion plugin version not supported (this bridge reads version 1). Sending a level rig.";
        return null;
    }

    /// <summary>
    /// Returns true only when it filled the frame. Tick events return false before any state
    /// changes, so they neither advance the filters nor count toward the rate credit.
    /// </summary>
    public bool Step(in InputEvent input, OutputFrame frame)
    {
        if (input.Kind == InputKind.Tick) return false;
        ReadTuning();

        long now = input.Timestamp;
        // Stopwatch ticks turn into seconds; the first call assumes 10 ms. With a frequency of
        // 10,000,000, a gap of 166,667 ticks is about 0.0167 s.
        double elapsed = lastStep == 0 ? 0.01 : (now - lastStep) / (double)Stopwatch.Frequency;
        // dirtTime grows only by measured gaps, never by the assumed first 10 ms.
        if (lastStep != 0 && elapsed > 0) dirtTime += elapsed;
        // A gap over 0.2 s while live makes Advance restart the ease-in from the current output.
        bool stalled = lastStep != 0 && elapsed > StallSeconds;
        lastStep = now;
        // The filter step is kept to 1–100 ms, so a 0.5 s pause is treated as 0.1 s.
        float kdt = Clamp((float)elapsed, 0.001f, 0.1f);

        bool live = false;
        bool jumped = false;
        if (input.Kind == InputKind.MemoryFrame)
        {
            var s = input.Data.Span;
            string problem = CheckHeader(s, out bool empty);
            if (problem != null)
            {
                // A problem is reported the first time and again only when its text changes. live
                // stays false, so Advance eases the rig out.
                if ((!headerSaid || problem != headerProblem))
                {
                    ctx.Say(problem);
                    headerSaid = true; headerProblem = problem;
                }
            }
            else if(!empty)
            {
                uint seq = U(s, 12);
                // The first sequence only seeds lastSeq. seqMoved turns true only after the
                // counter changes, so a frozen frame already in the mapping never counts as live.
                if (!haveSeq) { haveSeq = true; lastSeq = seq; }
                else if (seq != lastSeq) { lastSeq = seq; lastSeqChange = now; seqMoved = true; }

                // A change of this value between memory frames sets jumped, which can restart the
                // ease and unlock the yaw.
                uint disc = U(s, 40);
                jumped = haveDisc && disc != lastDisc;
                haveDisc = true; lastDisc = disc;

                // On track needs the ints at bytes 32 and 36 to be nonzero and those at 28 and 44
                // to be zero.
                bool onTrack = I(s, 32) != 0 && I(s, 36) != 0 && I(s,28) == 0 && I(s,44) == 0;
                // Fresh means the sequence changed within the last quarter second of Stopwatch
                // time.
                bool fresh = seqMoved && (now - lastSeqChange) <= Stopwatch.Frequency / 4;

                float dtS  = F(s, 20);
                float sMps = F(s, 48);
                float sKmh = F(s, 52);
                float rpm  = F(s, 60);
                float rpmRatio = F(s, 64);
                float steer = F(s, 76);
                float vx   = F(s, 80);
                float vy   = F(s, 84);
                float vz   = F(s, 88);
                float ax   = F(s, 92);
                float ay   = F(s, 96);
                float az   = F(s, 100);
                float rRad = F(s, 116);
                float pRad = F(s, 120);
                float rDeg = F(s, 128);
                float pDeg = F(s, 132);
                float yDeg = F(s, 136);
                float posx = F(s, 164);
                float posy = F(s, 168);
                float posz = F(s, 172);

                // A single NaN or infinity in any field used below makes the frame not live, so
                // Shape never sees it.
                bool allFinite = float.IsFinite(dtS) && float.IsFinite(sMps) && float.IsFinite(sKmh) &&
                                 float.IsFinite(rpm) && float.IsFinite(rpmRatio) && float.IsFinite(steer) && float.IsFinite(vx) && float.IsFinite(vy) &&
                                 float.IsFinite(vz) && float.IsFinite(ax) && float.IsFinite(ay) && float.IsFinite(az) && float.IsFinite(rRad) &&
                                 float.IsFinite(pRad) && float.IsFinite(rDeg) && float.IsFinite(pDeg) && float.IsFinite(yDeg) &&
                                 float.IsFinite(posx) && float.IsFinite(posy) && float.IsFinite(posz);
                live = onTrack && fresh && allFinite;

                if (live)
                {
                    // The plugin's own dt replaces the bridge's timing when it lies in (0, 0.1] s.
                    if (dtS >0 && dtS <= 0.1f) kdt = Clamp(dtS, 0.001f, 0.1f);
                    Shape(kdt, sMps, sKmh, rpm, rpmRatio, steer, vx, vy, vz, ax, ay, az, rDeg, pDeg, yDeg, rRad, pRad);
                    // Position is stored only on live frames, so the dirt block keeps the last
                    // live position while easing out.
                    posX = posx; posY = posy; posZ = posz;
                    //yaw already set in Shape
                }
            }
        }
        else
        {
            // Not a memory frame: live only while the sequence counter kept moving.
            live = wasLive && seqMoved && (now - lastSeqChange) <= Stopwatch.Frequency / 4;
        }

        // The ease restarts only while live, and only when the disc value changed on a frame that
        // followed a live one, or after a stall gap.
        Advance(live, live && ((jumped && wasLive) || stalled), kdt);

        wasLive = live;
        framesTotal++; lastLive = live;

        // Output is capped at max_hz.
        rateCredit = Math.Min(rateCredit + Math.Max(elapsed, 0) * d.MaxHz, 2.0);
        if (rateCredit < 1.0) return false;
        rateCredit -= 1.0;

        Fill(frame);
        return true;
    }

    /// <summary>
    /// Plugin values -> the SRS device's axes: accelerations in g, filtered,
    /// scaled by the dials and clamped to the device's ranges.
    /// </summary>
    private void Shape(float kdt, float sMps, float sKmh, float rpm, float rpmRatio, float steer, float vx, float vy, float vz, float ax, float ay, float az, float rDeg, float pDeg, float yDeg, float rRad, float pRad)
    {
        // The plugin's axes are x to the side, y up and z forward: forward acceleration feeds
        // the surge filter, lateral sway and vertical heave. Example: az = 19.6133 m/s² gives
        // surgeRaw = 2 g.
        float surgeRaw = az / G;
        float swayRaw = ax / G;
        float heaveRaw = ay / G;
        // Traction uses the lateral velocity vx only when |sMps| exceeds TractionMinSpeed (default
        // 5); below that it filters toward zero.
        float traction = Math.Abs(sMps) > d.TractionMinSpeed ? vx : 0f;

        // One-pole smoothing factors kdt / (tau + kdt): with kdt 0.0167 s and GlideMs 100, aL ≈
        // 0.0167 / 0.1167 ≈ 0.143.
        float aA = kdt / ((d.PunchMs / 1000f) + kdt);
        float aL = kdt / ((d.GlideMs / 1000f) + kdt);
        float aR = kdt / ((d.SurgeMs / 1000f) + kdt);

        // Surge is first smoothed, then slew-limited: the build rate applies while |surgeG|
        // exceeds |surgeOut|, the release rate otherwise. At kdt 0.02 and 6 g/s, surgeOut moves at
        // most 0.12 g per step.
        surgeG += (surgeRaw - surgeG) * aR; 
        float maxDelta = (Math.Abs(surgeG) > Math.Abs(surgeOut) ? d.SurgeBuildGS : d.SurgeReleaseGS) * kdt;
        surgeOut += Clamp(surgeG - surgeOut, -maxDelta, maxDelta); // surgeOut is the smoothed surge
        

        float spikeErr = swayRaw - swayG;
        // When ImpactG > 0 and the error exceeds it, sway follows with the fast punch factor;
        // otherwise it uses glide. With the default ImpactG of 0, glide is always used.
        swayG += spikeErr * (d.ImpactG > 0f && Math.Abs(spikeErr) > d.ImpactG ? aA : aL);

        heaveV += (heaveRaw - heaveV) * aA;
        tracS += (traction - tracS) * aL;

        // speed and rpm
        tgt[Speed] = Math.Max(sKmh, 0f);
        tgt[Rpm] = d.RpmFeed != 0f ? Math.Max(rpm, 0f) : 0f;
        // Max RPM is derived as rpm / ratio: 6000 at a ratio of 0.6 gives 10000. The floors of 1
        // and 0.01 keep the division finite. With the RPM feed off it stays at 10000.
        tMaxRpm = d.RpmFeed != 0f ? Math.Max(rpm, 1f) / Math.Max(rpmRatio, 0.01f) : 10000f;

        // attitude -> the device: Roll deg, Pitch = pDeg*PitchSign*Pitch + SurgePitch*surgeOut
        tgt[Pitch] = Clamp(pDeg * d.PitchSign * d.Pitch + surgeOut * d.SurgePitch, -60f, 60f);
        tgt[Roll] = Clamp(rDeg * d.RollSign * d.Roll, -60f, 60f);
        // The heading bypasses tgt and the phase blend; Advance eases it on its own.
        tYaw = yDeg;

        // velocity -> Trac, with a dead band
        float tracU = Clamp(tracS * d.TractionSign * d.Traction, -10f, 10f);
        // The gate (0..90) maps to 0..9 on the ±10 traction scale, and the rest is stretched back
        // to full range. With gate 20, gateNorm is 2: tracU 1.5 gives 0, 6 gives (6 − 2) / 8 × 10
        // = 5, and 10 stays 10.
        float gateNorm = d.TractionGate * 0.1f;
        float absTrac = Math.Abs(tracU);
        tgt[Trac] = absTrac <= gateNorm ? 0f
            : ((tracU < 0f ? -1f : 1f) * (absTrac - gateNorm) / (10f - gateNorm) * 10f);

        // sway/heave/surge
        tgt[Sway] = Clamp(swayG * d.SwaySign * d.Sway, -10f, 10f);
        tgt[Heave] = Clamp(heaveV * d.HeaveSign * d.Heave, -10f, 10f);
        tgt[Surge] = Clamp(surgeOut * d.SurgeSign * d.Surge, -10f, 10f);
        // Steering is limited to ±1, then scaled to ±90.
        tgt[Steer] = Clamp(steer, -1f, 1f) * 90f;
        tgt[DSpeed] = Math.Abs(sMps);

        //Raw values
        tgt[DLvx] = vx;
        tgt[DLvy] = vy;
        tgt[DLvz] = vz;
        tgt[DPitchRad] = pRad;
        tgt[DRollRad] = rRad;
        tgt[DSwayG] = swayG;
        tgt[DSurgeG] = surgeOut;

    }

    /// <summary>
    /// Eases into and out of the live values instead of cutting, and moves the
    /// yaw towards the game's heading.
    /// </summary>
    private void Advance(bool live, bool jumped, float kdt)
    {

        // The 50 ms cap keeps one slow event from finishing an ease. With EaseInS 1 and kdt
        // 0.0167, ease-in takes about 60 steps.
        float frameDelta = Math.Min(kdt, 0.05f);//preventing big time jump

        if (live)
        {
            // The current output is snapshotted into from, so the blend starts where the rig is
            // rather than jumping. A jump while live or easing in restarts the blend from that
            // point.
            if (phase == Phase.Rest || phase == Phase.Out || jumped)
            {
                Array.Copy(outv, from, N);
                mix = 0;
                phase = Phase.In;
            }
            if (phase == Phase.In)
            {
                mix += frameDelta / d.EaseInS;
                if (mix >= 1) { mix = 1; phase = Phase.Live; }
            }
        }
        else
        {
            // Leaving live snapshots the current output, so an ease-out that starts mid ease-in
            // begins from the partly blended values.
            if (phase == Phase.Live || phase == Phase.In)
            {
                Array.Copy(outv, from, N);
                mix = 0;
                phase = Phase.Out;
            }
            if (phase == Phase.Out)
            {
                mix += frameDelta / d.EaseOutS;
                if (mix >= 1) { mix = 1; phase = Phase.Rest; }
            }
        }
        Mix();

        // With the yaw feed off, the yaw eases toward zero. When not live it is unlocked and held.
        // The first live heading is taken as it is; after that the yaw follows directly while
        // locked, or eases toward the heading and locks once within 1 degree. At 180 deg/s and a
        // 0.02 s step, that is 3.6 degrees per step.
        float yawStep = d.YawEaseDegS * frameDelta;
        if (d.YawFeed == 0f)
        {
            yawLocked = false;
            yawOut = MoveAngle(yawOut, 0f, yawStep);
        }
        else if (!live)
        {
            yawLocked = false;
        }
        else if (!headingTaken)
        {
            // First live frame: take the heading as it is.
            yawOut = tYaw;
            yawLocked = true;
        }
        else
        {
            if (jumped) yawLocked = false;
            if (yawLocked) yawOut = tYaw;
            else
            {
                yawOut = MoveAngle(yawOut, tYaw, yawStep);
                if (Math.Abs(AngleDiff(tYaw, yawOut)) < 1f)
                {
                    yawOut = tYaw;
                    yawLocked = true;
                }
            }
        }
        // The flag is set only on a live step with the feed on, so only the first heading after
        // Start is snapped; later returns ease in.
        if (live && d.YawFeed != 0f) headingTaken = true;
    }

    /// <summary>
    /// In blends from the snapshot toward the target, Out fades the snapshot toward zero, and Rest
    /// zeroes the output.
    /// </summary>
    private void Mix()
    {
        switch (phase)
        {
            case Phase.Live: Array.Copy(tgt, outv, N); break;
            case Phase.In:
                for (int i = 0; i < N; i++) outv[i] = from[i] * (1f - mix) + tgt[i] * mix;
                break;
            case Phase.Out:
                for (int i = 0; i < N; i++) outv[i] = from[i] * (1f - mix);
                break;
            default: Array.Clear(outv); break;
        }
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, so the result is then folded into [-180, 180]. Example: to
    /// 170, from -170 gives 340, which becomes -20.
    /// </summary>
    private static float AngleDiff(float to, float from)
    {
        float d2 = (to - from) % 360f;
        if (d2 > 180f) d2 -= 360f;
        else if (d2 < -180f) d2 += 360f;
        return d2;
    }

    // Wraps into [-180, 180]; -0 becomes 0.
    private static float Wrap180(float a)
    {
        // Only one ±360 correction is applied, so the result lands in [-180, 180] only for inputs
        // within (-540, 540).
        if (a > 180f) a -= 360f;
        else if (a < -180f) a += 360f;

        return a == 0f ? 0f : a;
    }

    /// <summary>The bridge's yaw easing, degrees: the shortest route, at most maxStep.</summary>
    private static float MoveAngle(float from, float to, float maxStep)
    {
        // Example: from 170 to -170 with a step of 5 gives a difference of +20, so the yaw moves
        // to 175. It later passes 180 and wraps to -175, crossing the seam instead of turning the
        // long way.
        float d2 = AngleDiff(to, from);
        if (Math.Abs(d2) <= maxStep) return to;
        float a = from + (d2 > 0f ? maxStep : -maxStep);
        if (a > 180f) a -= 360f;
        else if (a < -180f) a += 360f;
        return a;
    }

    private void Fill(OutputFrame frame)
    {
        SrsFrame s = frame.Srs;
        // Speed is scaled by WindScale and limited to 0..400.
        s.Speed = Clamp(outv[Speed] * d.WindScale, 0f, 400f);
        s.Rpm = outv[Rpm];
        s.MaxRpm = tMaxRpm;
        s.Gear = 0;
        s.Pitch = outv[Pitch];
        s.Roll = outv[Roll];
        // The yaw sign is applied only on output; yawOut stays in the game's sense.
        s.Yaw = Wrap180(yawOut * d.YawSign);
        s.LateralVelocity = outv[Trac];
        s.LongitudinalVelocity = 0f;
        s.LateralAcceleration = outv[Sway];
        s.VerticalAcceleration = outv[Heave];
        s.LongitudinalAcceleration = outv[Surge];
        // No suspension travel or surface type is published: a level ride and
        // terrain 2 on every wheel.
        s.SuspensionFL = s.SuspensionFR = s.SuspensionRL = s.SuspensionRR = 0;
        s.TerrainFL = s.TerrainFR = s.TerrainRL = s.TerrainRR = 2;
        s.SteeringWheelAngle = outv[Steer] * d.SteerSign;

        // Guard runs before the copy, so lastSent and the extremes get the guarded values.
        Guard(s);
        lastSent.CopyFrom(s);

        Ext(0, s.Pitch); Ext(1, s.Roll); Ext(2, s.VerticalAcceleration);
        Ext(3, s.LongitudinalAcceleration); Ext(4, s.LateralAcceleration);
        Ext(5, s.LateralVelocity);

        FillDirt(frame.Dirt);
    }
    // A non-finite value is never handed to the device; the last one sent
    // stands in for it.
    private void Guard(SrsFrame s)
    {
        if (!float.IsFinite(s.Speed)) s.Speed = lastSent.Speed;
        if (!float.IsFinite(s.Rpm)) s.Rpm = lastSent.Rpm;
        // MaxRpm falls back to 10000, not to the last value sent.
        if (!float.IsFinite(s.MaxRpm)) s.MaxRpm = 10000f;
        if (!float.IsFinite(s.Pitch)) s.Pitch = lastSent.Pitch;
        if (!float.IsFinite(s.Roll)) s.Roll = lastSent.Roll;
        if (!float.IsFinite(s.Yaw))
        {
            s.Yaw = lastSent.Yaw;
            // yawOut is rewritten from the replacement value, so the next easing step starts from
            // the yaw that was actually sent.
            yawOut = s.Yaw * d.YawSign;
        }
        if (!float.IsFinite(s.LateralVelocity)) s.LateralVelocity = lastSent.LateralVelocity;
        if (!float.IsFinite(s.LateralAcceleration)) s.LateralAcceleration = lastSent.LateralAcceleration;
        if (!float.IsFinite(s.VerticalAcceleration)) s.VerticalAcceleration = lastSent.VerticalAcceleration;
        if (!float.IsFinite(s.LongitudinalAcceleration)) s.LongitudinalAcceleration = lastSent.LongitudinalAcceleration;
        if (!float.IsFinite(s.SteeringWheelAngle)) s.SteeringWheelAngle = lastSent.SteeringWheelAngle;
    }

    /// <summary>
    /// The dirt block: time, position, speed, the velocity in the vehicle's
    /// own axes and those axes, steering, the filtered sway and surge G, RPM
    /// and fixed values. Left zeroed while at rest.
    /// </summary>
    private void FillDirt(DirtFrame dirt)
    {
        float[] t = dirt.Values;
        Array.Clear(t, 0, t.Length);
        if (phase == Phase.Rest) return;
        t[0] = (float)dirtTime;
        t[4] = -posY;
        t[5] = posZ;
        t[6] = posX;
        t[7] = outv[DSpeed];

        float yawRad = yawOut * MathF.PI / 180f;
        float sy = MathF.Sin(yawRad), cy = MathF.Cos(yawRad);
        float sp = MathF.Sin(outv[DPitchRad]), cp = MathF.Cos(outv[DPitchRad]);
        float sr = MathF.Sin(outv[DRollRad]), cr = MathF.Cos(outv[DRollRad]);

        float fwdX = -(cp * sy), fwdY = sp, fwdZ = cp * cy;
        float sideX = -(sr * sp * sy + cr * cy), sideY = -sr * cp, sideZ = sr * sp * cy - cr * sy;
        float upX = -(cy * sr - cr * sp * sy), upY = cr * cp, upZ = -(cr * sp * cy + sr * sy);

        float lvx = outv[DLvx];
        float lvy = outv[DLvy];
        float lvz = outv[DLvz];
        t[8]  = lvx * sideX + lvy * upX + lvz * fwdX;
        t[9]  = lvx * sideY + lvy * upY + lvz * fwdY;
        t[10] = lvx * sideZ + lvy * upZ + lvz * fwdZ;

        t[11] = sideX;
        t[12] = sideY;
        t[13] = sideZ;
        t[14] = fwdX;
        t[15] = -fwdY;
        t[16] = fwdZ;

        t[30] = outv[Steer] * d.SteerSign / 90f;
        t[34] = outv[DSwayG];
        t[35] = outv[DSurgeG];

        t[37] = outv[Rpm] / 10f;
        t[60] = 1f;
        t[61] = 3952.15f;

        t[63] = tMaxRpm / 10f;
        t[65] = 5f;

        for (int i = 0; i < t.Length; i++)
            if (!float.IsFinite(t[i])) t[i] = 0f;
    }


    /// <summary>
    /// Yields nothing if Step never ran. Being an iterator, it runs only as it is enumerated, and a
    /// live or easing-in phase is switched to Out first.
    /// </summary>
    public IEnumerable<OutputFrame> Stop(StopReason why)
    {
        if (framesTotal == 0) yield break;
        float dt = (float)ctx.StopFrameIntervalSeconds;
        // Both rates are floored so the way back to rest takes at most about 1.4 s.
        float rate = Math.Max(1f / d.EaseOutS, 1f / 1.4f);
        float yawRate = Math.Max(d.YawEaseDegS, Math.Abs(yawOut) / 1.4f);
        yawLocked = false;
        if (phase == Phase.Live || phase == Phase.In)
        {
            Array.Copy(outv, from, N);
            mix = 0;
            phase = Phase.Out;
        }
        // ease out and bring the yaw home, at most 150 frames
        for (int i = 0; i < 150 && (phase == Phase.Out || yawOut != 0); i++)
        {
            if (phase == Phase.Out)
            {
                mix += rate * dt;
                if (mix >= 1) { mix = 1f; phase = Phase.Rest; }
            }
            Mix();
            yawOut = MoveAngle(yawOut, 0f, yawRate * dt);
            dirtTime += dt;
            var f = new OutputFrame();
            Fill(f);
            yield return f;
        }
        // Whatever state the loop ended in, the last frame is a full rest with the yaw at zero.
        phase = Phase.Rest;
        Mix();
        yawOut = 0f;
        var last = new OutputFrame();
        Fill(last);
        yield return last;
    }

    /// <summary>
    /// Slots 0–5 match StatusLine's order: pitch, roll, heave, surge, sway, traction.
    /// </summary>
    private void Ext(int i, float v)
    {
        if (v < srsMin[i]) srsMin[i] = v;
        if (v > srsMax[i]) srsMax[i] = v;
    }

    private void ResetExtremes()
    {
        for (int i = 0; i < 6; i++) { srsMin[i] = float.MaxValue; srsMax[i] = float.MinValue; }
    }

    /// <summary>
    /// Reports the extremes sent since the previous call, then resets them, so each line covers one
    /// interval.
    /// </summary>
    public string StatusLine()
    {
        string s = framesTotal == 0
            ? "waiting for the motion plugin"
            : $"{(lastLive ? "live" : "menu/paused")} | {outv[Speed]:F0} km/h | sent pitch[{srsMin[0]:F1},{srsMax[0]:F1}] roll[{srsMin[1]:F1},{srsMax[1]:F1}] heave[{srsMin[2]:F1},{srsMax[2]:F1}] surge[{srsMin[3]:F1},{srsMax[3]:F1}] sway[{srsMin[4]:F1},{srsMax[4]:F1}] traction[{srsMin[5]:F1},{srsMax[5]:F1}]";
        ResetExtremes();
        return s;
    }

    /// <summary>
    /// The bridge's own shaping dials (galactic-racer-srs-tuning.cfg, re-read
    /// about once a second).
    /// </summary>
    private sealed class Dials
    {
        public float Pitch = 1.9f;   public float PitchSign = 1f;
        public float Roll = 1.2f;    public float RollSign = -1f;
        public float SurgePitch = 8.8f;
        public float YawFeed = 1f;   public float YawSign = -1f; public float YawEaseDegS = 180f;
        public float Traction = 0.41f; public float TractionSign = -1f;
        public float TractionGate, TractionMinSpeed = 5f;
        public float Sway = 0.66f;   public float SwaySign = -1f;
        public float Heave = 0.2f;   public float HeaveSign = 1f;
        public float Surge = 3.2f;   public float SurgeSign = 1f;
        public float PunchMs = 25f; public float GlideMs = 100f; public float SurgeMs = 60f;
        public float SurgeBuildGS = 6f, SurgeReleaseGS = 12f;
        public float ImpactG;
        public float RpmFeed;
        public float EaseInS = 1f;
        public float EaseOutS = 1f;
        public float WindScale = 1f;
        public float MaxHz = 60f;
        public float SteerSign = 1f;
    }

    public const string MappingName = "Local\\GalacticRacerTelemetryV1";
    public const int FrameSize = 216;
    public const int MappingSize = 220;
    private const uint Magic = 827609671u;
    private const float G = 9.80665f;
    public const string TuningFile = "galactic-racer-srs-tuning.cfg";

    private ModuleContext ctx;
    private Dials d = new();
    private long lastTuneRead;

    // index map of tgt/outv/from
    private const int Speed = 0, Rpm = 1, Pitch = 2, Roll = 3, Trac = 4, Sway = 5,
        Heave = 6, Surge = 7, Steer = 8, DSpeed = 9, DLvx = 10, DLvy = 11, DLvz = 12,
        DPitchRad = 13, DRollRad = 14, DSwayG = 15, DSurgeG = 16;
    /// <summary>
    /// N has to cover every index above; all three arrays share this layout.
    /// </summary>
    private const int N = 17;
    /// <summary>
    /// tgt holds Shape's targets, outv the blended values that Fill reads, and from the snapshot
    /// taken at each phase change.
    /// </summary>
    private readonly float[] tgt = new float[N], outv = new float[N], from = new float[N];
    private float tMaxRpm = 10000f;
    private readonly SrsFrame lastSent = new();
    private readonly float[] srsMin = new float[6], srsMax = new float[6];

    private enum Phase { Rest, In, Live, Out }
    private Phase phase = Phase.Rest;
    private float mix;
    private const double StallSeconds = 0.2;

    // liveness: the writing plugin's sequence counter, frozen for 250 ms of
    // bridge time = nothing is writing (menus) = on the way out.
    private bool haveSeq, seqMoved;
    private uint lastSeq;
    private long lastSeqChange;
    private bool haveDisc;
    private uint lastDisc;
    private bool wasLive;
    private long lastStep;

    // the shaping filters' state
    private float surgeG, surgeOut, swayG, heaveV, tracS, tYaw, yawOut;
    /// <summary>
    /// When true, the yaw copies the heading each live step instead of easing toward it.
    /// </summary>
    private bool yawLocked;
    // Set on the first live heading; stays set until the next Start.
    private bool headingTaken;

    // max_hz rate limit
    private double rateCredit = 1.0;
    /// <summary>
    /// Seconds accumulated from measured gaps and from Stop's frames, written to the dirt block's
    /// first slot.
    /// </summary>
    private double dirtTime;

    // for the status line
    private bool lastLive;
    private long framesTotal;

    // position, for the dirt block
    private float posX, posY, posZ;

    /// <summary>
    /// headerSaid and headerProblem keep a header message from being repeated on every frame.
    /// </summary>
    private bool headerSaid;
    private string headerProblem;
    /// <summary>
    /// The last plugin-sign warning text, or null; compared so the same warning is not said twice.
    /// </summary>
    private string signWarningSaid;
}
