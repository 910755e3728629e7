/*
 * Reads fixed-size telemetry frames from a shared-memory mapping and turns them into smoothed rig
 * motion channels and a dirt value array. For each input event, Step re-reads the tuning file and
 * checks the header. It decides liveness from the gate flags, a moving sequence number and finite
 * values, then calls Shape to build targets. Advance then crossfades the outputs through the Rest,
 * In, Live and Out phases and steers yaw, and Fill sends a frame at a rate capped by MaxHz. Fill
 * patches non-finite values through Guard, records extremes for StatusLine and fills the dirt
 * values. Stop emits frames that ease everything to rest, and Start resets all this shared state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Evrovo.TelemetryBridge.Games.NfsHpr;

/// <summary>
/// EVROVO NFS Motion feeding the rig: reads the producer's shared-memory frames and shapes
/// them into SRS motion channels and dirt values, easing in when play starts and back to
/// rest when it stops.
/// </summary>
public sealed class NfsHprModule : IGameModule
{
    public string Id => "nfs-hpr";
    public string DisplayName => "Need for Speed Hot Pursuit Remastered";
    public int DefaultSrsVersion => 103;

    public SrsLayout LayoutForSrsVersion(int version) => SrsLayout.ForVersionStandard(version);
    public bool DirtOnByDefault => false;
    public string TuningFileName => TuningFile;

    public IReadOnlyList<string> ProcessNames { get; } = new[] { "NFS11Remastered" };

    public InputSpec Input { get; } = InputSpec.SharedMemory(MappingName, MappingSize,
        "For Need for Speed Hot Pursuit Remastered that is EVROVO NFS Motion (EVROVO-NFS-Motion.exe): start it too; it publishes once a race is on.");

    public SrsIdentity Srs { get; } = new("Need for Speed Hot Pursuit Remastered", "Car", "Seacrest County");

    /// <summary>
    /// Each pair is a port number and a description of another output of the producer.
    /// </summary>
    public IReadOnlyList<KeyValuePair<int, string>> ForeignPorts { get; } =
        new[] { new KeyValuePair<int, string>(20792, "EVROVO NFS Motion's SimHub output"), new KeyValuePair<int, string>(4123, "EVROVO NFS Motion's SimTools output") };

    public IReadOnlyList<string> CliFlagsWithValue { get; } = Array.Empty<string>();
    public IReadOnlyList<string> CliHelp { get; } = Array.Empty<string>();

    /// <summary>Shared-memory name of EVROVO NFS Motion's frames.</summary>
    public const string MappingName = @"Local\EVROVO_NFSHPR_TelemetryV1";

    /// <summary>Frame bytes; the header must declare exactly this size.</summary>
    public const int FrameSize = 216;

    /// <summary>Mapping bytes.</summary>
    public const int MappingSize = 220;

    /// <summary>
    /// Compared against the first four header bytes, read little-endian, in CheckHeader.
    /// </summary>
    private const uint Magic = 0x3150484E; // "NHP1"

    /// <summary>
    /// Standard gravity, used in Shape to turn the producer's accelerations into g.
    /// </summary>
    private const float G = 9.80665f;

    /// <summary>
    /// Set by Configure or Start; used by ReadTuning, Step's header messages and Stop.
    /// </summary>
    private ModuleContext ctx = null!;

    /// <summary>A gap between steps longer than this many seconds counts as a jump.</summary>
    private const double StallSeconds = 0.2;
    /// <summary>
    /// False until the first valid frame; that first sequence number is recorded without counting
    /// as movement.
    /// </summary>
    private bool haveSeq;
    /// <summary>
    /// True once the sequence number has changed at least once since Start; until then no frame
    /// counts as fresh.
    /// </summary>
    private bool seqMoved;
    private uint lastSeq;
    /// <summary>
    /// Stopwatch timestamp of the last sequence change; a frame stays fresh for a quarter second
    /// after it.
    /// </summary>
    private long lastSeqChange;
    /// <summary>
    /// Tracks the value at offset 40; a change while already live forces a new ease-in.
    /// </summary>
    private bool haveDisc;
    private uint lastDisc;
    /// <summary>
    /// Liveness of the previous step, used for non-memory inputs and for the restart test.
    /// </summary>
    private bool wasLive;
    /// <summary>
    /// Timestamp of the previous non-Tick step; zero means none yet, so the first step assumes 0.01
    /// s.
    /// </summary>
    private long lastStep;

    /// <summary>
    /// Targets written by Shape, indexed by the constants below.
    /// </summary>
    private readonly float[] tgt = new float[17];
    /// <summary>
    /// Values actually sent after the phase crossfade in Mix.
    /// </summary>
    private readonly float[] outv = new float[17];
    /// <summary>
    /// Snapshot of outv taken when an ease phase begins; Mix blends from it.
    /// </summary>
    private readonly float[] from = new float[17];
    /// <summary>
    /// N is the channel count; the D-prefixed channels only feed the dirt output but are crossfaded
    /// like the others.
    /// </summary>
    private const int Speed = 0, Rpm = 1, Pitch = 2, Roll = 3, Trac = 4, Sway = 5,
        Heave = 6, Surge = 7, Steer = 8, DSpeed = 9, DLvx = 10, DLvy = 11, DLvz = 12,
        DPitchRad = 13, DRollRad = 14, DSwayG = 15, DSurgeG = 16, N = 17;
    private Phase phase = Phase.Rest;
    /// <summary>
    /// Crossfade fraction from 0 to 1 within the In or Out phase.
    /// </summary>
    private float mix;
    /// <summary>
    /// Stays 10000 unless the rpm feed is on.
    /// </summary>
    private float tMaxRpm = 10000f;
    /// <summary>
    /// One-pole filter states carried between Shape calls.
    /// </summary>
    private float surgeG, surgeOut, swayG, heaveV, tracS;
    /// <summary>
    /// tYaw is the producer heading in degrees; yawOut is the heading sent before YawSign is
    /// applied.
    /// </summary>
    private float tYaw, yawOut;
    /// <summary>
    /// yawLocked makes yawOut follow tYaw directly; headingTaken, once set, stays set until Start.
    /// </summary>
    private bool yawLocked, headingTaken;
    /// <summary>
    /// Send credit: a frame goes out whenever at least one whole credit has built up.
    /// </summary>
    private double rateCredit;
    private float posX, posY, posZ;

    // Clock for the dirt output, advanced by the bridge's own step time.
    private double dirtTime;

    private string? headerProblem;
    private bool headerSaid;
    /// <summary>
    /// Counts non-Tick steps; zero makes Stop yield nothing and StatusLine report waiting.
    /// </summary>
    private long framesTotal;

    /// <summary>Last state actually written, the one Guard falls back to.</summary>
    private readonly SrsFrame lastSent = new();
    /// <summary>
    /// Per-channel minimum and maximum of sent values since the last StatusLine, in the order Ext
    /// is called.
    /// </summary>
    private readonly float[] srsMin = new float[6];
    private readonly float[] srsMax = new float[6];
    private bool lastLive;

    /// <summary>Tuning overrides beside the executable, re-read at most once a second; each line is a key and a value, '#' starts a comment.</summary>
    public const string TuningFile = "nfs-hpr-srs-tuning.cfg";

    /// <summary>
    /// Defaults; Start replaces the instance, so file values return only when the file is next
    /// read.
    /// </summary>
    private sealed class Dials
    {
        public float Pitch = 1.9f, PitchSign = 1f, Roll = 1.2f, RollSign = -1f;
        public float SurgePitch = 8.8f;
        public float YawFeed = 1f, YawSign = -1f, YawEaseDegS = 180f;
        /// <summary>
        /// TractionGate defaults to zero, meaning no dead zone.
        /// </summary>
        public float Traction = 0.41f, TractionSign = -1f, TractionGate;
        public float TractionMinSpeed = 5f;
        public float Sway = 0.66f, SwaySign = -1f;
        public float Heave = 0.2f, HeaveSign = 1f;
        public float Surge = 3.2f, SurgeSign = 1f;
        /// <summary>
        /// Filter time constants in milliseconds, turned into per-step coefficients in Shape.
        /// </summary>
        public float PunchMs = 25f, GlideMs = 100f, SurgeMs = 60f;
        /// <summary>
        /// Rate limits in g per second; an ImpactG of zero keeps sway on the glide inertia.
        /// </summary>
        public float SurgeBuildGS = 6f, SurgeReleaseGS = 12f, ImpactG = 0f;
        public float RpmFeed = 0f;
        public float EaseInS = 1f, EaseOutS = 1f;
        public float WindScale = 1f, MaxHz = 60f, SteerSign = 1f;
    }
    private Dials d = new();
    private long lastTuneRead;

    private enum Phase { Rest, In, Live, Out }

    public void Configure(ModuleContext c) => ctx = c;

    public void Start(ModuleContext c)
    {
        ctx = c;
        d = new Dials();
        lastTuneRead = 0;
        haveSeq = false;
        seqMoved = false;
        lastSeq = 0;
        lastSeqChange = 0;
        haveDisc = false;
        lastDisc = 0;
        wasLive = false;
        lastStep = 0;
        surgeG = surgeOut = swayG = heaveV = tracS = 0f;
        Array.Clear(tgt);
        Array.Clear(outv);
        Array.Clear(from);
        phase = Phase.Rest;
        mix = 0f;
        tMaxRpm = 10000f;
        tYaw = yawOut = 0f;
        yawLocked = headingTaken = false;
        // A full credit at Start, so the first step after it sends a frame.
        rateCredit = 1.0;
        dirtTime = 0;
        posX = posY = posZ = 0f;
        headerProblem = null;
        headerSaid = false;
        lastSent.Clear();
        framesTotal = 0;
        lastLive = false;
        ResetExtremes();
    }

    /// <summary>
    /// Throttled to once per 1000 ms of the context tick. A missing file keeps the current dials.
    /// Any exception ends the pass, and the lines applied before it are kept.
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
                // Everything after the first '#' on a line is dropped.
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                // Space, tab and '=' all separate tokens, so "pitch = 2" and "pitch 2" read alike;
                // tokens after the second are ignored.
                string[] parts = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) continue;
                if (!float.IsFinite(v)) continue;
                Set(parts[0], v);
            }
        }
        catch { }
    }

    /// <summary>
    /// Zero and positive values map to +1.
    /// </summary>
    private static float Sign(float v) => v < 0 ? -1f : 1f;

    /// <summary>
    /// Keys match exactly, including case, and unknown keys are ignored. A value failing its guard
    /// leaves the dial unchanged. Gains take any value, including negative ones. yaw_feed and
    /// rpm_feed become 0 or 1, max_hz is clamped to 10–250 and traction_gate to 0–90.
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
            case "yaw_feed": d.YawFeed = v != 0 ? 1f : 0f; break;
            case "yaw_sign": d.YawSign = Sign(v); break;
            case "yaw_ease_deg_s": if (v > 0) d.YawEaseDegS = v; break;
            case "traction": d.Traction = v; break;
            case "traction_sign": d.TractionSign = Sign(v); break;
            case "traction_gate": d.TractionGate = Math.Clamp(v, 0, 90); break;
            case "traction_min_speed": if (v >= 0) d.TractionMinSpeed = v; break;
            case "sway": d.Sway = v; break;
            case "sway_sign": d.SwaySign = Sign(v); break;
            case "heave": d.Heave = v; break;
            case "heave_sign": d.HeaveSign = Sign(v); break;
            case "surge": d.Surge = v; break;
            case "surge_sign": d.SurgeSign = Sign(v); break;
            case "punch_ms": if (v >= 0) d.PunchMs = v; break;
            case "glide_ms": if (v >= 0) d.GlideMs = v; break;
            case "surge_ms": if (v >= 0) d.SurgeMs = v; break;
            case "surge_build_g_s": if (v > 0) d.SurgeBuildGS = v; break;
            case "surge_release_g_s": if (v > 0) d.SurgeReleaseGS = v; break;
            case "impact_g": if (v >= 0) d.ImpactG = v; break;
            case "rpm_feed": d.RpmFeed = v != 0 ? 1f : 0f; break;
            case "ease_in_s": if (v > 0) d.EaseInS = v; break;
            case "ease_out_s": if (v > 0) d.EaseOutS = v; break;
            case "wind_scale": if (v >= 0) d.WindScale = v; break;
            case "max_hz": d.MaxHz = Math.Clamp(v, 10f, 250f); break;
            case "steer_sign": d.SteerSign = Sign(v); break;
        }
    }

    /// <summary>
    /// A NaN fails both comparisons and passes through unchanged.
    /// </summary>
    private static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;

    /// <summary>
    /// Little-endian reads at a byte offset; CheckHeader's length test keeps every offset read by
    /// Step inside the span.
    /// </summary>
    private static float F(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadSingleLittleEndian(b[o..]);
    private static int I(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadInt32LittleEndian(b[o..]);
    private static uint U(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    private static ushort H(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);

    /// <summary>Null when the bytes carry this bridge's known version, or when the mapping exists but is still empty (reported through <paramref name="empty"/>); otherwise the problem to report.</summary>
    private static string? CheckHeader(ReadOnlySpan<byte> b, out bool empty)
    {
        empty = false;
        if (b.Length < FrameSize) return "EVROVO NFS Motion data is too short.";
        uint magic = U(b, 0);
        if (magic == 0) { empty = true; return null; }
        if (magic != Magic || H(b, 4) != 1 || H(b, 6) != 48 || U(b, 8) != FrameSize)
            return "EVROVO NFS Motion data version not supported (this bridge reads version 1). Sending a level rig.";
        return null;
    }

    /// <summary>
    /// Tick events return false without touching any state; the return value tells whether frame
    /// was filled.
    /// </summary>
    public bool Step(in InputEvent input, OutputFrame frame)
    {
        if (input.Kind == InputKind.Tick) return false;

        ReadTuning();

        long now = input.Timestamp;
        // Seconds since the previous step, from Stopwatch ticks.
        double sinceLast = lastStep == 0 ? 0.01 : (double)(now - lastStep) / Stopwatch.Frequency;
        if (lastStep != 0 && sinceLast > 0) dirtTime += sinceLast;
        // A gap over StallSeconds marks a jump, which restarts the ease-in in Advance.
        bool jumped = lastStep != 0 && sinceLast > StallSeconds;
        lastStep = now;

        // Bounded step used by the filters and easing, for example a 0.5 s gap becomes 0.1 and a
        // negative gap 0.001.
        float kdt = Clamp((float)sinceLast, 0.001f, 0.1f);
        bool live = false;
        bool discChange = false;

        if (input.Kind == InputKind.MemoryFrame)
        {
            ReadOnlySpan<byte> sh = input.Data.Span;
            string? bad = CheckHeader(sh, out bool empty);
            if (bad != null)
            { if (!headerSaid || bad != headerProblem) { ctx.Say(bad); headerSaid = true; headerProblem = bad; } }
            else if (!empty)
            {
                uint seq = U(sh, 12);
                if (!haveSeq) { haveSeq = true; lastSeq = seq; }
                else if (seq != lastSeq) { lastSeq = seq; lastSeqChange = now; seqMoved = true; }
                uint disc = U(sh, 40);
                discChange = haveDisc && disc != lastDisc;
                haveDisc = true;
                lastDisc = disc;
                // Live only when the ints at 32 and 36 are non-zero and those at 28 and 44 are
                // zero.
                bool gateOpen = I(sh, 32) != 0 && I(sh, 36) != 0 && I(sh, 28) == 0 && I(sh, 44) == 0;
                // A producer that stops advancing its sequence goes non-live 250 ms later, even
                // though its bytes remain.
                bool fresh = seqMoved && !(now - lastSeqChange > Stopwatch.Frequency / 4);

                float frameDt = F(sh, 20), sMps = F(sh, 48), sKmh = F(sh, 52), rpm = F(sh, 60);
                float rpmRatio = F(sh, 64), steer = F(sh, 76), vx = F(sh, 80), vy = F(sh, 84);
                float vz = F(sh, 88), ax = F(sh, 92), ay = F(sh, 96), az = F(sh, 100);
                float rRad = F(sh, 116), pRad = F(sh, 120), rDeg = F(sh, 128), pDeg = F(sh, 132), yDeg = F(sh, 136);
                float px = F(sh, 164), py = F(sh, 168), pz = F(sh, 172);
                // Any non-finite field keeps the frame from being live, and Shape does not run, so
                // the targets keep their previous values.
                bool finite = float.IsFinite(frameDt) && float.IsFinite(sMps) && float.IsFinite(sKmh)
                    && float.IsFinite(rpm) && float.IsFinite(rpmRatio) && float.IsFinite(steer) && float.IsFinite(vx) && float.IsFinite(vy)
                    && float.IsFinite(vz) && float.IsFinite(ax) && float.IsFinite(ay) && float.IsFinite(az)
                    && float.IsFinite(rRad) && float.IsFinite(pRad) && float.IsFinite(rDeg) && float.IsFinite(pDeg) && float.IsFinite(yDeg)
                    && float.IsFinite(px) && float.IsFinite(py) && float.IsFinite(pz);
                live = gateOpen && fresh && finite;
                if (live)
                {
                    // The producer's own frame time is taken when positive and no longer than the bridge's ceiling.
                    if (frameDt > 0f && frameDt <= 0.1f) kdt = Clamp(frameDt, 0.001f, 0.1f);
                    Shape(kdt, sMps, sKmh, rpm, rpmRatio, steer, vx, vy, vz, ax, ay, az, rDeg, pDeg, yDeg, rRad, pRad);
                    // Positions update only on live frames and feed the dirt output.
                    posX = px; posY = py; posZ = pz;
                }
            }
        }
        else
        {
            // Other input kinds carry no data: liveness holds for a quarter second after the last
            // sequence change if the previous step was live, with unchanged targets.
            live = wasLive && seqMoved && !(now - lastSeqChange > Stopwatch.Frequency / 4);
        }

        // A restart needs a live step plus either a disc change while already live or a gap over
        // 0.2 s.
        Advance(live, live && (discChange && wasLive || jumped), kdt);
        wasLive = live;
        framesTotal++;
        lastLive = live;

        // Every step runs the math; only the frames sent are rate-limited to MaxHz.
        rateCredit = Math.Min(rateCredit + Math.Max(sinceLast, 0) * d.MaxHz, 2.0);
        if (rateCredit < 1.0) return false;
        rateCredit -= 1.0;
        Fill(frame);
        return true;
    }

    /// <summary>Turns one producer frame into the target channels: surge, sway and heave in g through their inertias, pitch with the surge lean added, roll, traction with its gate, steering, and the values the dirt output needs.</summary>
    private void Shape(float kdt, float sMps, float sKmh, float rpm, float rpmRatio, float steer,
                       float vx, float vy, float vz, float ax, float ay, float az,
                       float rDeg, float pDeg, float yDeg, float rRad, float pRad)
    {
        // Surge, sway and heave come from the z, x and y accelerations respectively.
        float surgeIn = az / G;
        float swayIn = ax / G;
        float heaveIn = ay / G;

        // Traction follows lateral velocity vx only above TractionMinSpeed m/s; below it the
        // filter decays toward zero.
        float traction = MathF.Abs(sMps) > d.TractionMinSpeed ? vx : 0f;
        // One-pole coefficient k = dt / (tau + dt). With kdt 0.01, PunchMs 25 gives about 0.286
        // and GlideMs 100 about 0.091, while a zero time constant gives 1, a straight pass.
        float kPunch = kdt / (d.PunchMs / 1000f + kdt);
        float kGlide = kdt / (d.GlideMs / 1000f + kdt);
        float kSurge = kdt / (d.SurgeMs / 1000f + kdt);

        // Surge: smoothed, then rate-limited separately for build-up and release.
        surgeG += (surgeIn - surgeG) * kSurge;
        // The build cap applies while the smoothed value is farther from zero than the output, the
        // release cap otherwise; at kdt 0.01 that is 0.06 g or 0.12 g per step with the defaults.
        float surgeCap = (MathF.Abs(surgeG) > MathF.Abs(surgeOut) ? d.SurgeBuildGS : d.SurgeReleaseGS) * kdt;
        surgeOut += Clamp(surgeG - surgeOut, -surgeCap, surgeCap);
        // Sway takes the punch inertia for steps beyond the impact gate, the glide inertia otherwise; heave always takes the punch inertia.
        float swayStep = swayIn - swayG;
        swayG += swayStep * (d.ImpactG > 0 && MathF.Abs(swayStep) > d.ImpactG ? kPunch : kGlide);
        heaveV += (heaveIn - heaveV) * kPunch;
        tracS += (traction - tracS) * kGlide;

        tgt[Speed] = MathF.Max(sKmh, 0f);

        // RpmFeed = 1 forwards rpm and the derived maximum as a pair.
        tgt[Rpm] = d.RpmFeed != 0 ? MathF.Max(rpm, 0f) : 0f;
        // Max rpm is rpm divided by the ratio, for example 4000 at 0.5 gives 8000; the floors
        // avoid a zero divisor.
        tMaxRpm = d.RpmFeed != 0 ? MathF.Max(rpm, 1f) / MathF.Max(rpmRatio, 0.01f) : 10000f;

        // Surge lean adds surgeOut × SurgePitch degrees, for example 0.5 g × 8.8 adds 4.4°, before
        // the ±60 clamp.
        tgt[Pitch] = Clamp(pDeg * d.PitchSign * d.Pitch + surgeOut * d.SurgePitch, -60f, 60f);
        tgt[Roll] = Clamp(rDeg * d.RollSign * d.Roll, -60f, 60f);
        tYaw = yDeg;

        float tra = Clamp(tracS * d.TractionSign * d.Traction, -10f, 10f);
        float gate = d.TractionGate * 0.1f;
        float tm = MathF.Abs(tra);
        // The 0–90 gate dial becomes a 0–9 dead zone on the ±10 channel, and values above it are
        // rescaled to the full span. For example, gate 20 gives 2, and tra 6 becomes (6−2)/8×10 =
        // 5.
        tgt[Trac] = tm <= gate ? 0 : (tra < 0 ? -1f : 1f) * (tm - gate) / (10f - gate) * 10f;
        tgt[Sway] = Clamp(swayG * d.SwaySign * d.Sway, -10f, 10f);
        tgt[Heave] = Clamp(heaveV * d.HeaveSign * d.Heave, -10f, 10f);
        tgt[Surge] = Clamp(surgeOut * d.SurgeSign * d.Surge, -10f, 10f);
        // Steering input in −1..1 becomes ±90 degrees.
        tgt[Steer] = Clamp(steer, -1, 1) * 90f;
        tgt[DSpeed] = MathF.Abs(sMps);
        tgt[DLvx] = vx;
        tgt[DLvy] = vy;
        tgt[DLvz] = vz;
        tgt[DPitchRad] = pRad;
        tgt[DRollRad] = rRad;
        tgt[DSwayG] = swayG;
        tgt[DSurgeG] = surgeOut;
    }

    private void Advance(bool live, bool jumped, float kdt)
    {
        // Capping the step at 0.05 means an ease of EaseInS seconds takes at least EaseInS/0.05
        // steps, for example 20 steps at 1 s.
        float step = MathF.Min(kdt, 0.05f);
        if (live)
        {
            // Starting an ease-in snapshots the current output, so an interrupted ease-out resumes
            // from where it stood; a jump restarts the ease even from Live.
            if (phase is Phase.Rest or Phase.Out || jumped)
            { Array.Copy(outv, from, N); mix = 0f; phase = Phase.In; }
            if (phase == Phase.In)
            {
                mix += step / d.EaseInS;
                if (mix >= 1f) { mix = 1f; phase = Phase.Live; }
            }
        }
        else
        {
            // Leaving play snapshots the current output, and Out scales it down to zero.
            if (phase is Phase.Live or Phase.In)
            { Array.Copy(outv, from, N); mix = 0f; phase = Phase.Out; }
            if (phase == Phase.Out)
            {
                mix += step / d.EaseOutS;
                if (mix >= 1f) { mix = 1f; phase = Phase.Rest; }
            }
        }

        Mix();

        // Maximum yaw change this step, for example 180 °/s × 0.01 s = 1.8°.
        float yawStep = d.YawEaseDegS * step;
        // With yaw feed off, the heading eases back to zero; when not live it holds its value
        // unlocked.
        if (d.YawFeed == 0)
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
            // The first live heading is taken directly rather than eased in.
            yawOut = tYaw;
            yawLocked = true;
        }
        else
        {
            // After a jump the heading eases toward the new value and locks again once within 1°.
            if (jumped) yawLocked = false;
            if (yawLocked) yawOut = tYaw;
            else
            {
                yawOut = MoveAngle(yawOut, tYaw, yawStep);
                if (MathF.Abs(AngleDiff(tYaw, yawOut)) < 1f)
                { yawOut = tYaw; yawLocked = true; }
            }
        }
        if (live && d.YawFeed != 0) headingTaken = true;
    }

    /// <summary>
    /// Mix blends outputs by phase. In blends linearly from the snapshot to the targets, for
    /// example from 8 to 0 at mix 0.25 gives 6. Out scales the snapshot toward zero whatever the
    /// targets are, and Rest gives zeros.
    /// </summary>
    private void Mix()
    {
        switch (phase)
        {
            case Phase.Live: Array.Copy(tgt, outv, N); break;
            case Phase.In:
                for (int i = 0; i < N; i++) outv[i] = from[i] * (1 - mix) + tgt[i] * mix;
                break;
            case Phase.Out:
                for (int i = 0; i < N; i++) outv[i] = from[i] * (1 - mix);
                break;
            default: Array.Clear(outv); break;
        }
    }

    /// <summary>
    /// Signed shortest difference: for example, to 170 from −170 gives 340, folded to −20.
    /// </summary>
    private static float AngleDiff(float to, float from)
    {
        float d = ((to - from) % 360f);
        if (d > 180f) d -= 360f; else if (d < -180f) d += 360f;
        return d;
    }

    /// <summary>
    /// One fold into ±180; also turns −0 into +0.
    /// </summary>
    private static float Wrap180(float a)
    {
        if (a > 180f) a -= 360f; else if (a < -180f) a += 360f;
        return a == 0f ? 0f : a;
    }

    /// <summary>
    /// Moves at most maxStep along the shorter way around, then folds the result. For example, from
    /// 179.5 to −179 with step 1 reaches 180.5, which becomes −179.5.
    /// </summary>
    private static float MoveAngle(float from, float to, float maxStep)
    {
        float d = AngleDiff(to, from);
        if (MathF.Abs(d) <= maxStep) return to;
        float r = from + (d > 0 ? maxStep : -maxStep);
        if (r > 180f) r -= 360f; else if (r < -180f) r += 360f;
        return r;
    }

    private void Fill(OutputFrame frame)
    {
        SrsFrame srs = frame.Srs;
        // Speed is scaled by WindScale and clamped to 0–400; gear, longitudinal velocity and
        // suspension are fixed at zero, and terrain at 2.
        srs.Speed = Clamp(outv[Speed] * d.WindScale, 0f, 400f);
        srs.Rpm = outv[Rpm];
        srs.MaxRpm = tMaxRpm;
        srs.Gear = 0;
        srs.Pitch = outv[Pitch];
        srs.Roll = outv[Roll];
        srs.Yaw = Wrap180(yawOut * d.YawSign);
        srs.LateralVelocity = outv[Trac];
        srs.LongitudinalVelocity = 0f;
        srs.LateralAcceleration = outv[Sway];
        srs.VerticalAcceleration = outv[Heave];
        srs.LongitudinalAcceleration = outv[Surge];
        srs.SuspensionFL = srs.SuspensionFR = srs.SuspensionRL = srs.SuspensionRR = 0f;
        srs.TerrainFL = srs.TerrainFR = srs.TerrainRL = srs.TerrainRR = 2u;
        srs.SteeringWheelAngle = outv[Steer] * d.SteerSign;

        // Guard runs before the copy into lastSent, so the fallback values are always ones that
        // were already guarded.
        Guard(srs);

        lastSent.CopyFrom(srs);
        // The Ext indices match the order StatusLine prints the ranges in.
        Ext(0, srs.Pitch);
        Ext(1, srs.Roll);
        Ext(2, srs.VerticalAcceleration);
        Ext(3, srs.LongitudinalAcceleration);
        Ext(4, srs.LateralAcceleration);
        Ext(5, srs.LateralVelocity);

        // Dirt values are produced only for frames that are actually sent.
        FillDirt(frame.Dirt);
    }

    /// <summary>Replaces non-finite values with the last ones this bridge wrote.</summary>
    private void Guard(SrsFrame s)
    {
        if (!float.IsFinite(s.Speed)) { s.Speed = lastSent.Speed; }
        if (!float.IsFinite(s.Rpm)) { s.Rpm = lastSent.Rpm; }
        if (!float.IsFinite(s.MaxRpm)) { s.MaxRpm = 10000f; }
        if (!float.IsFinite(s.Pitch)) { s.Pitch = lastSent.Pitch; }
        if (!float.IsFinite(s.Roll)) { s.Roll = lastSent.Roll; }
        // MaxRpm falls back to 10000 rather than to the last value. A yaw fallback also rewrites
        // yawOut, so easing continues from the value actually sent.
        if (!float.IsFinite(s.Yaw)) { s.Yaw = lastSent.Yaw; yawOut = s.Yaw * d.YawSign; }
        if (!float.IsFinite(s.LateralVelocity)) { s.LateralVelocity = lastSent.LateralVelocity; }
        if (!float.IsFinite(s.LateralAcceleration)) { s.LateralAcceleration = lastSent.LateralAcceleration; }
        if (!float.IsFinite(s.VerticalAcceleration)) { s.VerticalAcceleration = lastSent.VerticalAcceleration; }
        if (!float.IsFinite(s.LongitudinalAcceleration)) { s.LongitudinalAcceleration = lastSent.LongitudinalAcceleration; }
        if (!float.IsFinite(s.SteeringWheelAngle)) { s.SteeringWheelAngle = lastSent.SteeringWheelAngle; }
    }

    /// <summary>The dirt values: all zero at rest; otherwise the dirt clock, the producer position, speed, the velocity turned through the heading, pitch and roll, the rotation terms themselves, steering, the g channels, rpm and fixed values. Non-finite elements are sent as zero.</summary>
    private void FillDirt(DirtFrame dirt)
    {
        float[] vals = dirt.Values;
        // The array is cleared each time, so any slot not written below stays zero.
        Array.Clear(vals, 0, vals.Length);
        if (phase == Phase.Rest) return;
        vals[0] = (float)dirtTime;
        // Position axes are reordered, and Y negated, as written.
        vals[4] = -posY;
        vals[5] = posZ;
        vals[6] = posX;
        vals[7] = outv[DSpeed];

        // A rotation matrix is built from the eased heading in degrees and the pitch and roll in
        // radians. The left, forward and up vectors are taken from its entries, and the velocity
        // is projected onto each.
        float yr = yawOut * MathF.PI / 180f;
        float sy = MathF.Sin(yr), cy = MathF.Cos(yr);
        float sp = MathF.Sin(outv[DPitchRad]), cp = MathF.Cos(outv[DPitchRad]);
        float sr = MathF.Sin(outv[DRollRad]), cr = MathF.Cos(outv[DRollRad]);
        float r00 = cp * cy, r01 = cp * sy, r02 = sp;
        float r10 = sr * sp * cy - cr * sy;
        float r11 = sr * sp * sy + cr * cy;
        float r12 = -sr * cp;
        float r20 = -(cr * sp * cy + sr * sy);
        float r21 = cy * sr - cr * sp * sy;
        float r22 = cr * cp;
        float lx = -r11, ly = -r21, lz = -r01;
        float fx = r12, fy = r22, fz = r02;
        float ux = r10, uy = r20, uz = r00;
        float vx = outv[DLvx], vy = outv[DLvy], vz = outv[DLvz];
        vals[8] = vx * lx + vy * ly + vz * lz;
        vals[9] = vx * fx + vy * fy + vz * fz;
        vals[10] = vx * ux + vy * uy + vz * uz;
        vals[11] = lx;
        vals[12] = fx;
        vals[13] = ux;
        vals[14] = lz;
        vals[15] = -fz;
        vals[16] = uz;

        vals[30] = outv[Steer] * d.SteerSign / 90f;
        vals[34] = outv[DSwayG];
        vals[35] = outv[DSurgeG];
        // Rpm and max rpm are both sent divided by 10.
        vals[37] = outv[Rpm] / 10f;
        vals[60] = 1f;
        vals[61] = 3952.1501f;
        vals[63] = tMaxRpm / 10f;
        vals[65] = 5f;

        for (int i = 0; i < vals.Length; i++) if (!float.IsFinite(vals[i])) vals[i] = 0f;
    }

    /// <summary>Eases the channels to rest and the yaw to zero over at most 150 frames, then sends one frame at rest.</summary>
    public IEnumerable<OutputFrame> Stop(StopReason why)
    {
        // Nothing is emitted if no step ever ran.
        if (framesTotal == 0) yield break;

        float dt = (float)ctx.StopFrameIntervalSeconds;
        // Easing finishes within 1.4 s of frame time even with a longer EaseOutS, for example
        // EaseOutS 3 is raised to a rate of 0.714 per second. Yaw likewise returns from its
        // current angle within 1.4 s, for example 140° gives 100 °/s, so the 180 °/s default wins.
        float easeRate = MathF.Max(1f / d.EaseOutS, 1f / 1.4f);
        float yawRate = MathF.Max(d.YawEaseDegS, MathF.Abs(yawOut) / 1.4f);
        yawLocked = false;
        OutputFrame f;
        if (phase is Phase.Live or Phase.In)
        { Array.Copy(outv, from, N); mix = 0f; phase = Phase.Out; }
        // The loop runs while easing or while yaw is non-zero, with 150 frames at most.
        for (int i = 0; i < 150 && (phase == Phase.Out || yawOut != 0); i++)
        {
            if (phase == Phase.Out)
            {
                mix += easeRate * dt;
                if (mix >= 1f) { mix = 1f; phase = Phase.Rest; }
            }
            Mix();
            yawOut = MoveAngle(yawOut, 0, yawRate * dt);
            dirtTime += dt;
            f = new OutputFrame(); Fill(f);
            yield return f;
        }
        // A final frame at rest with zero yaw is sent even if the loop stopped on its frame limit.
        phase = Phase.Rest;
        Mix();
        yawOut = 0f;
        f = new OutputFrame(); Fill(f);
        yield return f;
    }

    /// <summary>
    /// Widens the recorded range of sent channel i.
    /// </summary>
    private void Ext(int i, float v)
    {
        if (v < srsMin[i]) srsMin[i] = v;
        if (v > srsMax[i]) srsMax[i] = v;
    }

    private void ResetExtremes()
    {
        // Sentinel values, so the first recorded value sets both ends of each range.
        for (int i = 0; i < 6; i++) { srsMin[i] = float.MaxValue; srsMax[i] = float.MinValue; }
    }

    public string StatusLine()
    {
        string s = framesTotal == 0
            ? "waiting for EVROVO NFS Motion"
            : $"{(lastLive ? "live" : "menu/paused")} | {outv[Speed]:F0} km/h | " +
              $"sent pitch[{srsMin[0]:F1},{srsMax[0]:F1}] roll[{srsMin[1]:F1},{srsMax[1]:F1}] " +
              $"heave[{srsMin[2]:F1},{srsMax[2]:F1}] surge[{srsMin[3]:F1},{srsMax[3]:F1}] " +
              $"sway[{srsMin[4]:F1},{srsMax[4]:F1}] traction[{srsMin[5]:F1},{srsMax[5]:F1}]";
        // Ranges are cleared on every call, so each status line covers the time since the previous
        // one.
        ResetExtremes();
        return s;
    }
}
