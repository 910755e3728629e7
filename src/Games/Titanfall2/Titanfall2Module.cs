/*
 * Reads fixed-size little-endian frames that another process publishes into a shared-memory block,
 * checks their header, freshness and flags, and turns each new in-Titan sample into motion
 * channels for a rig. Step is the per-input entry point. It decodes and gates a frame, then hands
 * new samples to Cues.Update, which derives filtered accelerations, body-frame velocities and
 * event cues. Shape sums those cues into the target array, Advance eases between rest and live and
 * runs the yaw washout, and Fill packs the result into the SRS frame and the extra dirt block
 * under a rate throttle. Start must run before Step because it resets all session state, and a
 * tuning file beside the executable is reread at most once a second. Stop yields a short ease-out
 * sequence of frames, and StatusLine reports the range of values sent since its previous call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Evrovo.TelemetryBridge.Games.Titanfall2;

/// <summary>
/// Titanfall 2 VR motion module: reads the frames the motion package publishes
/// in shared memory and shapes them into the rig's channels.
/// </summary>
public sealed class Titanfall2Module : IGameModule
{
    #region wire format
    /// <summary>Shared mapping name (Local prefix).</summary>
    public const string MappingName = "Local\\Titanfall2TelemetryV1";
    /// <summary>Shared mapping size.</summary>
    public const int MappingSize = 176;
    /// <summary>Byte length of the frame.</summary>
    public const int FrameSize = 172;

    /// <summary>Wire magic "TF2T", little-endian as uint32.</summary>
    const uint Magic = 0x54324654;
    /// <summary>Magic field offset.</summary>
    public const int OffMagic = 0;
    /// <summary>Version field offset.</summary>
    public const int OffVersion = 4;
    /// <summary>Header size field offset.</summary>
    public const int OffHeaderSize = 6;
    /// <summary>Frame size field offset.</summary>
    public const int OffFrameSize = 8;
    /// <summary>Publish-sequence field offset.</summary>
    public const int OffPublishSequence = 12;
    /// <summary>Flags field offset.</summary>
    public const int OffFlags = 16;
    /// <summary>Discontinuity-counter field offset.</summary>
    public const int OffDiscontinuities = 20;
    /// <summary>Game-time field offset.</summary>
    public const int OffGameTime = 24;
    /// <summary>Publish-time QPC field offset.</summary>
    public const int OffQpcAtPublish = 32;
    /// <summary>QPC frequency field offset.</summary>
    public const int OffQpcFrequency = 40;
    /// <summary>Velocity X field offset.</summary>
    public const int OffVelocity = 48;
    /// <summary>Origin X field offset.</summary>
    public const int OffOrigin = 60;
    /// <summary>Angles pitch field offset.</summary>
    public const int OffAngles = 72;
    /// <summary>Eye angles pitch field offset.</summary>
    public const int OffEyeAngles = 84;
    /// <summary>Camera angles pitch field offset.</summary>
    public const int OffCameraAngles = 96;
    /// <summary>Health field offset.</summary>
    public const int OffHealth = 108;
    /// <summary>Max health field offset.</summary>
    public const int OffMaxHealth = 112;
    /// <summary>Shield field offset.</summary>
    public const int OffShield = 116;
    /// <summary>Max shield field offset.</summary>
    public const int OffMaxShield = 120;
    /// <summary>Dodge power field offset.</summary>
    public const int OffDodgePower = 124;
    /// <summary>Cinematic flags field offset.</summary>
    public const int OffCinematicFlags = 128;

    /// <summary>Valid-player flag bit.</summary>
    public const uint FValidPlayer = 1u << 0;
    /// <summary>Alive flag bit.</summary>
    public const uint FAlive = 1u << 1;
    /// <summary>Is-titan flag bit.</summary>
    public const uint FIsTitan = 1u << 2;
    /// <summary>On-ground flag bit.</summary>
    public const uint FOnGround = 1u << 3;
    /// <summary>Crouched flag bit.</summary>
    public const uint FCrouched = 1u << 7;
    /// <summary>Parented flag bit.</summary>
    public const uint FParented = 1u << 9;
    /// <summary>Ejecting flag bit.</summary>
    public const uint FEjecting = 1u << 10;
    /// <summary>Mid-doom flag bit.</summary>
    public const uint FDoomed = 1u << 11;
    /// <summary>Game-running flag bit.</summary>
    public const uint FGameRunning = 1u << 30;
    /// <summary>Stale flag bit.</summary>
    public const uint FStale = 1u << 31;
    #endregion wire format

    /// <summary>
    /// Standard gravity (9.80665 m/s²) divided by 0.0254 m per inch, which is about 386.09 in/s².
    /// Cues divides the velocity slopes, which are treated as inches per second squared, by this
    /// value to get g.
    /// </summary>
    const double InchesPerG = 386.08858;
    /// <summary>
    /// Converts the game's inch-based positions and velocities to metres for the speed, velocity
    /// and dirt-block position channels.
    /// </summary>
    const double MetresPerInch = 0.0254;

    /// <summary>Tuning file name, beside the exe.</summary>
    public const string TuningFile = "titanfall2-srs-tuning.cfg";

    /// <summary>A publish stamp older than this is not fresh.</summary>
    const ulong FreshnessMs = 250;

    /// <summary>
    /// The two header problems are spoken through ctx.Say once per distinct text. HeaderTooShort
    /// comes from a short buffer, UnknownHeader from a wrong magic, version, header size or frame
    /// size.
    /// </summary>
    const string HeaderTooShort = "Titanfall 2 VR motion data is too short. Sending a level rig.";
    const string UnknownHeader = "Titanfall 2 VR motion package version not supported (this bridge reads version 1). Sending a level rig.";
    /// <summary>
    /// These short reasons become lastWhy and appear in StatusLine whenever the last step was not
    /// live.
    /// </summary>
    const string WaitingWhy = "waiting";
    const string UnknownData = "unknown data";
    const string MenuLoading = "menu/loading";
    const string NotInTitan = "pilot on foot";
    const string Dead = "dead";
    const string Parented = "parented";
    const string Cinematic = "cinematic";
    const string Ejecting = "ejecting";
    const string InTitan = "in a Titan";
    const string NoNewData = "no new data";

    /// <summary>
    /// Holds every tunable with its default. ReadTuning builds a fresh instance on each reload, so
    /// a key removed from the file falls back to the value here rather than keeping what was read
    /// before.
    /// </summary>
    sealed class Dials
    {
        /// <summary>
        /// Gains on the linear axes. Set clamps surge, sway and heave to 0..20, and pitch and roll
        /// to 0..10.
        /// </summary>
        public float Surge = 1.0f;
        public float Sway = 1.0f;
        public float Heave = 1.0f;
        public float Pitch = 1.0f;
        public float Roll = 1.0f;
        /// <summary>
        /// Shape multiplies the sideways body velocity VR (m/s) by this value for the traction
        /// channel, then clamps the result to ±10.
        /// </summary>
        public float Traction = 0.2f;
        /// <summary>
        /// Limit in g applied to the summed surge, sway and heave cues before the per-axis gains.
        /// Set ignores zero and negative values and caps the limit at 10.
        /// </summary>
        public float AccelClampG = 3.0f;
        /// <summary>
        /// Set reduces every sign dial to ±1 through Sign. The dials reach the output only through
        /// the s* latches, which LatchSigns refreshes while the rig is idle.
        /// </summary>
        public float SurgeSign = 1f, SwaySign = -1f, HeaveSign = 1f;
        public float PitchSign = 1f, RollSign = -1f, YawSign = 1f;
        public float TractionSign = -1f;
        /// <summary>
        /// Pitch is clamped to [-PitchCapFwd, PitchCapBack] and roll to ±RollCap, in degrees,
        /// before the slew limit.
        /// </summary>
        public float PitchCapBack = 8f, PitchCapFwd = 6f, RollCap = 16f;
        /// <summary>
        /// Fed to MoveTo as degrees per second times dt. At 30 deg/s and a 10 ms step, pitch moves
        /// at most 0.3° toward its target per step.
        /// </summary>
        public float PitchRateDps = 30f, RollRateDps = 30f; // deg/s toward target
        // Self-righting yaw, degrees.
        public float YawFeed = 1f;
        public float YawTravelDeg = 20f;     // +-travel cap, 0 = off
        public float YawWashoutS = 1f;       // displacement forgotten over this
        public float YawSmoothMs = 50f;      // extra output low-pass, 0 = off
        /// <summary>
        /// Slew limit of the published yaw. Set clamps it to 5..360 deg/s.
        /// </summary>
        public float YawRateDps = 120f;
        public float GateParented = 1f;       // hold level while parented
        /// <summary>
        /// ANDed with the frame's cinematic word, so any shared bit refuses live output; the
        /// default of -1 has every bit set.
        /// </summary>
        public int GateCinematicMask = -1;    // -1 = any cinematic holds level
        public float EaseInS = 0.3f;    // rest -> live
        /// <summary>
        /// Set clamps this to 0.1..1.4 s. Stop also never eases out more slowly than 1.4 s.
        /// </summary>
        public float EaseOutS = 0.75f;   // live -> rest
        /// <summary>
        /// Number of newest ring samples in the least-squares velocity slope. Set rounds the value
        /// and clamps it to 2..Cues.RingMax (16).
        /// </summary>
        public int AccelWindow = 5;   // frames of velocity slope
        /// <summary>
        /// Time constant of the one-pole filter on the slopes. At 60 ms with a 10 ms sample gap, k
        /// = 0.01/0.07 ≈ 0.14 per sample.
        /// </summary>
        public float AccelMs = 60f;     // acceleration output low-pass
        /// <summary>
        /// Inches of error between the dead-reckoned and the reported origin. A larger error makes
        /// Cues.Update return false, and Step then resets the cues.
        /// </summary>
        public float TeleportIn = 200f;       // position jump that restarts
        /// <summary>
        /// A publish gap longer than this, or a gap of zero or less, restarts the velocity ring
        /// instead of being treated as a normal sample. Set clamps the value to 20..240 ms.
        /// </summary>
        public float HitchMs = 100f;          // frame gap that restarts
        public float LeanSign = 1f;
        /// <summary>
        /// A sustained 1 g of surge gives 2° of lean pitch before SoftClamp. SoftClamp bends the
        /// lean toward LeanMaxDeg, so 1 g ends up near 2·tanh(1) ≈ 1.52°.
        /// </summary>
        public float LeanPitchDegPerG = 2f;
        public float LeanRollDegPerG = 2f;
        public float LeanMaxDeg = 2f;
        // Walking: the stride heave runs at twice the stride roll's frequency.
        public float StrideHeaveG = 0.15f;
        public float StrideRollDeg = 0.3f;
        /// <summary>
        /// The phase advances by π·speed/StrideLengthIn radians per second. At 260 in/s with 130
        /// in, that is 2π per second, giving a 1 Hz roll and a 2 Hz heave.
        /// </summary>
        public float StrideLengthIn = 130f;   // sprint stride; 0 = off
        /// <summary>
        /// Amplitude target is ground speed divided by this value, clamped to 0..1; 125 in/s gives
        /// 0.5.
        /// </summary>
        public float StrideRefSpeed = 250f;   // in/s at full stride amplitude
        /// <summary>
        /// Stride stops below this ground speed, when airborne, or when StrideLengthIn is 1 or
        /// less.
        /// </summary>
        public float StrideMinSpeed = 40f;    // no stride below this ground speed
        // Dash: a pulse on a dodge-power drop or a hard acceleration.
        public float DashG = 0.5f;
        /// <summary>
        /// A horizontal filtered acceleration of at least this many g counts as a dash; zero
        /// disables this trigger.
        /// </summary>
        public float DashAccelG = 3.5f;
        /// <summary>
        /// The drop is the previous dodge power minus the current one, so 100 followed by 80 is a
        /// drop of 20.
        /// </summary>
        public float DashPowerDrop = 15f;     // dodge-power drop that also counts; 0 = off
        public float DashAttackMs = 60f;
        public float DashDecayMs = 350f;
        // Landing: a heave pulse proportional to the fall speed.
        public float LandHeaveGPer100Ips = 0.15f; // g per 100 in/s of fall past the threshold
        /// <summary>
        /// The field default is zero, so any downward fall speed counts unless tuned.
        /// </summary>
        public float LandMinSpeed;      // in/s of fall before the cue
        public float LandMaxG = 1.0f;
        /// <summary>
        /// The field default is zero, so any time off the ground can produce a landing.
        /// </summary>
        public float LandMinAirS;     // airtime worth a landing
        public float LandAttackMs = 40f;
        public float LandDecayMs = 250f;
        // Damage taken: a pitch nudge with an alternating roll share.
        public float HitDegPerFrac = 15f;     // degrees per fraction of the pool gone
        public float HitMaxDeg = 1.0f;
        public float HitRollShare = 0.5f;     // fraction of the pitch put on roll
        /// <summary>
        /// The field default is zero, so any positive loss reacts.
        /// </summary>
        public float HitMinFrac;      // smallest fraction worth reacting to
        public float HitPitchSign = 1f;
        public float HitAttackMs = 30f;
        public float HitDecayMs = 200f;
        // Look: pitch per degree of eye pitch.
        public float LookPitchDegPerDeg = 0.2f;
        public float LookPitchMaxDeg = 8f;
        // Crouching: pitch eased in while crouched.
        public float CrouchPitchDeg = 3f;
        /// <summary>
        /// Time constant of the crouch ease. Zero makes the crouch pitch follow the flag at once.
        /// </summary>
        public float CrouchMs = 300f;
        // Drop: a sway over the fall, then an impact, a hold, a rise and a wobble.
        public float DropAirMinSpeed = 500f;  // in/s downward for the animation; 0 = off
        public float DropAirPitchDeg = 0.8f;
        public float DropAirRollDeg = 1.5f;
        /// <summary>
        /// Applied with a negative sign, scaled by the attack-hold-rise envelope.
        /// </summary>
        public float DropImpactDeg = 6f;
        public float DropImpactAttackMs = 50f;
        public float DropHoldMs = 400f;
        public float DropRiseMs = 1000f;
        public float DropWobbleDeg = 2.5f;
        public float DropWobbleHz = 2f;
        public float DropWobbleS = 1.2f;
        /// <summary>
        /// Multiplies the speed channel in Fill before it is clamped to 0..400.
        /// </summary>
        public float WindScale = 1f;
        /// <summary>
        /// Send rate limit used by the rate credit in Step. Set clamps it to 10..250.
        /// </summary>
        public float MaxHz = 60f;
    }

    /// <summary>
    /// Runs Set in dry-run mode, where Set swaps in a throwaway Dials. The value 0 therefore never
    /// matters, and the result only says whether the key is in the switch.
    /// </summary>
    public static bool IsKnownKey(string key) => Set(new Dials(), key, 0, dryRun: true);

    /// <summary>
    /// Set by Configure or Start; every other member that reads ctx assumes one of these has run.
    /// </summary>
    private ModuleContext ctx = default!;
    private Dials d = new();
    /// <summary>Tick of the last tuning read.</summary>
    private long lastTuneRead;

    /// <summary>Take the module context.</summary>
    public void Configure(ModuleContext c) => ctx = c;

    /// <summary>Reset for a new session.</summary>
    public void Start(ModuleContext c)
    {
        // Every tuning value returns to its default here. Clearing lastTuneRead makes the first
        // Step reread the file.
        ctx = c;
        d = new Dials();
        lastTuneRead = 0;
        haveSample = false;
        // Starting as rejected makes the first accepted frame count as a discontinuity, so the
        // cues and hull yaw start clean.
        rejectedSinceLive = true;
        lastPubSeq = lastDisc = 0;
        lastPublishQpc = lastQpcFreq = 0;
        haveMode = false;
        wasTitan = wasLive = false;
        lastStep = 0;
        // With a credit of 1.0, the first Step that adds any credit reaches at least 1 and sends a
        // frame.
        rateCredit = 1.0;
        dirtTime = 0;
        posX = posY = posZ = 0;
        headerProblem = null;
        headerSaid = false;
        cues.Reset();
        Array.Clear(tgt);
        Array.Clear(outv);
        Array.Clear(from);
        phase = Phase.Rest;
        mix = 0;
        hullHave = false;
        hullLast = 0;
        washY = 0;
        yawLp = 0;
        yawOut = 0;
        pitchS = rollS = 0;
        lastSent.Clear();
        framesTotal = 0;
        lastLive = false;
        lastWhy = WaitingWhy;
        // Puts the min/max trackers back to their sentinels so the next Fill starts the ranges
        // afresh.
        ResetExtremes();
        // Signs are latched from the fresh default dials, since the tuning file has not been
        // reread yet.
        LatchSigns();
    }

    /// <summary>Latch the geometry's direction conventions into the working dials.</summary>
    void LatchSigns()
    {
        // Step calls this only while the phase is Rest and yaw is zero, so a sign change in the
        // tuning file never flips a channel while the rig is moving.
        sSurge = d.SurgeSign;
        sSway = d.SwaySign;
        sHeave = d.HeaveSign;
        sPitch = d.PitchSign;
        sRoll = d.RollSign;
        sYaw = d.YawSign;
        sTrac = d.TractionSign;
    }

    /// <summary>Reload the tuning file at most once a second.</summary>
    void ReadTuning()
    {
        // Milliseconds from the context's tick source.
        long now = ctx.TickCount64();
        // Zero means never read, so the first call always proceeds. Later calls return until 1000
        // ms have passed.
        if (lastTuneRead != 0 && now - lastTuneRead < 1000) return;
        // The stored stamp is never zero, because zero is reserved for "never read".
        lastTuneRead = now == 0 ? 1 : now;
        try
        {
            // A null base directory leaves just the file name, which then resolves against the
            // current directory.
            string path = Path.Combine(ctx.BaseDirectory ?? "", TuningFile);
            Dials next = new();
            // A missing file still replaces the dials with a fresh Dials, so deleting the file
            // restores all defaults.
            if (File.Exists(path))
                foreach (string raw in File.ReadAllLines(path))
                {
                    // Everything after the first '#' is a comment. Blank and comment-only lines
                    // are skipped.
                    string line = raw.Split('#')[0].Trim();
                    if (line.Length == 0) continue;
                    // Accepts "key = value", "key value" and tab-separated forms. Tokens after the
                    // second are ignored.
                    string[] tok = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tok.Length < 2) continue;
                    // Values that do not parse in invariant culture, or that are NaN or infinite,
                    // leave that key at its default.
                    if (!float.TryParse(tok[1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float v) || !float.IsFinite(v)) continue;
                    // Unknown keys make Set return false and are simply ignored.
                    Set(next, tok[0], v, dryRun: false);
                }
            // The whole Dials object is swapped in one assignment, so a read never applies half of
            // a file.
            d = next;
        }
        catch { /* a mid-write or unreadable file: keep the dials we have */ }
    }

    /// <summary>
    /// Zero and positive values map to +1, negative values to -1.
    /// </summary>
    static float Sign(float v) => v < 0f ? -1f : 1f;

    /// <summary>Set one dial; dryRun only checks the key name.</summary>
    static bool Set(Dials d, string k, float v, bool dryRun)
    {
        // Reassigns only the local parameter, so a dry run never touches the caller's Dials.
        if (dryRun) d = new Dials();
        switch (k)
        {
            case "surge": d.Surge = Math.Clamp(v, 0f, 20f); break;
            case "sway": d.Sway = Math.Clamp(v, 0f, 20f); break;
            case "heave": d.Heave = Math.Clamp(v, 0f, 20f); break;
            case "pitch": d.Pitch = Math.Clamp(v, 0f, 10f); break;
            case "roll": d.Roll = Math.Clamp(v, 0f, 10f); break;
            case "traction": d.Traction = Math.Clamp(v, 0f, 10f); break;
            // Zero or negative input is ignored, keeping the default; positive values are capped
            // at 10 g.
            case "accel_clamp_g": if (v > 0) d.AccelClampG = Math.Min(v, 10f); break;
            case "surge_sign": d.SurgeSign = Sign(v); break;
            case "sway_sign": d.SwaySign = Sign(v); break;
            case "heave_sign": d.HeaveSign = Sign(v); break;
            case "pitch_sign": d.PitchSign = Sign(v); break;
            case "roll_sign": d.RollSign = Sign(v); break;
            case "yaw_sign": d.YawSign = Sign(v); break;
            case "traction_sign": d.TractionSign = Sign(v); break;
            case "pitch_cap_back": d.PitchCapBack = Math.Clamp(v, 0f, 30f); break;
            case "pitch_cap_fwd": d.PitchCapFwd = Math.Clamp(v, 0f, 30f); break;
            case "roll_cap": d.RollCap = Math.Clamp(v, 0f, 30f); break;
            case "pitch_rate_dps": if (v > 0) d.PitchRateDps = Math.Clamp(v, 2f, 360f); break;
            case "roll_rate_dps": if (v > 0) d.RollRateDps = Math.Clamp(v, 2f, 360f); break;
            // Any nonzero value turns the yaw feed on, and zero turns it off.
            case "yaw_feed": d.YawFeed = v != 0 ? 1f : 0f; break;
            case "yaw_travel_deg": d.YawTravelDeg = Math.Clamp(v, 0f, 90f); break;
            case "yaw_washout_s": if (v > 0) d.YawWashoutS = Math.Clamp(v, 0.1f, 30f); break;
            case "yaw_smooth_ms": if (v >= 0) d.YawSmoothMs = Math.Min(v, 1000f); break;
            case "yaw_rate_dps": if (v > 0) d.YawRateDps = Math.Clamp(v, 5f, 360f); break;
            case "gate_parented": d.GateParented = v != 0 ? 1f : 0f; break;
            // Converts through long so a negative value such as -1 becomes a mask with every bit
            // set.
            case "gate_cinematic_mask": d.GateCinematicMask = (int)(long)v; break;
            case "ease_in_s": if (v > 0) d.EaseInS = Math.Clamp(v, 0.05f, 10f); break;
            case "ease_out_s": if (v > 0) d.EaseOutS = Math.Clamp(v, 0.1f, 1.4f); break;
            // Rounded to whole samples and bounded by the ring size, so Slope never reads past the
            // ring.
            case "accel_window": d.AccelWindow = Math.Clamp((int)MathF.Round(v), 2, Cues.RingMax); break;
            case "accel_ms": if (v >= 0) d.AccelMs = Math.Min(v, 1000f); break;
            case "teleport_in": if (v > 0) d.TeleportIn = Math.Clamp(v, 10f, 100000f); break;
            case "hitch_ms": if (v > 0) d.HitchMs = Math.Clamp(v, 20f, 240f); break;
            case "lean_sign": d.LeanSign = Sign(v); break;
            case "lean_pitch_deg_per_g": d.LeanPitchDegPerG = Math.Clamp(v, -30f, 30f); break;
            case "lean_roll_deg_per_g": d.LeanRollDegPerG = Math.Clamp(v, -30f, 30f); break;
            case "lean_max_deg": d.LeanMaxDeg = Math.Clamp(v, 0f, 30f); break;
            case "stride_heave_g": d.StrideHeaveG = Math.Clamp(v, -2f, 2f); break;
            case "stride_roll_deg": d.StrideRollDeg = Math.Clamp(v, -10f, 10f); break;
            case "stride_length_in": d.StrideLengthIn = Math.Clamp(v, 0f, 2000f); break;
            case "stride_ref_speed": d.StrideRefSpeed = Math.Clamp(v, 1f, 5000f); break;
            case "stride_min_speed": d.StrideMinSpeed = Math.Clamp(v, 0f, 5000f); break;
            case "dash_g": d.DashG = Math.Clamp(v, -5f, 5f); break;
            case "dash_accel_g": d.DashAccelG = Math.Clamp(v, 0f, 50f); break;
            case "dash_power_drop": d.DashPowerDrop = Math.Clamp(v, 0f, 1000f); break;
            case "dash_attack_ms": d.DashAttackMs = Math.Clamp(v, 5f, 1000f); break;
            case "dash_decay_ms": d.DashDecayMs = Math.Clamp(v, 10f, 3000f); break;
            case "land_heave_g_per_100ips": d.LandHeaveGPer100Ips = Math.Clamp(v, 0f, 5f); break;
            case "land_min_speed": d.LandMinSpeed = Math.Clamp(v, 0f, 5000f); break;
            case "land_max_g": d.LandMaxG = Math.Clamp(v, 0f, 5f); break;
            case "land_min_air_s": d.LandMinAirS = Math.Clamp(v, 0f, 10f); break;
            case "land_attack_ms": d.LandAttackMs = Math.Clamp(v, 5f, 1000f); break;
            case "land_decay_ms": d.LandDecayMs = Math.Clamp(v, 10f, 3000f); break;
            case "hit_deg_per_frac": d.HitDegPerFrac = Math.Clamp(v, 0f, 1000f); break;
            case "hit_min_frac": d.HitMinFrac = Math.Clamp(v, 0f, 1f); break;
            case "hit_max_deg": d.HitMaxDeg = Math.Clamp(v, 0f, 30f); break;
            case "hit_roll_share": d.HitRollShare = Math.Clamp(v, -2f, 2f); break;
            case "hit_pitch_sign": d.HitPitchSign = Sign(v); break;
            case "hit_attack_ms": d.HitAttackMs = Math.Clamp(v, 5f, 1000f); break;
            case "hit_decay_ms": d.HitDecayMs = Math.Clamp(v, 10f, 3000f); break;
            case "look_pitch_deg_per_deg": d.LookPitchDegPerDeg = Math.Clamp(v, 0f, 10f); break;
            case "look_pitch_max_deg": d.LookPitchMaxDeg = Math.Clamp(v, 0f, 30f); break;
            case "crouch_pitch_deg": d.CrouchPitchDeg = Math.Clamp(v, -30f, 30f); break;
            case "crouch_ms": d.CrouchMs = Math.Clamp(v, 0f, 5000f); break;
            case "drop_air_min_speed": d.DropAirMinSpeed = Math.Clamp(v, 0f, 100000f); break;
            case "drop_air_pitch_deg": d.DropAirPitchDeg = Math.Clamp(v, 0f, 30f); break;
            case "drop_air_roll_deg": d.DropAirRollDeg = Math.Clamp(v, 0f, 30f); break;
            case "drop_impact_deg": d.DropImpactDeg = Math.Clamp(v, -30f, 30f); break;
            case "drop_impact_attack_ms": d.DropImpactAttackMs = Math.Clamp(v, 1f, 2000f); break;
            case "drop_hold_ms": d.DropHoldMs = Math.Clamp(v, 0f, 5000f); break;
            case "drop_rise_ms": d.DropRiseMs = Math.Clamp(v, 1f, 10000f); break;
            case "drop_wobble_deg": d.DropWobbleDeg = Math.Clamp(v, 0f, 30f); break;
            case "drop_wobble_hz": d.DropWobbleHz = Math.Clamp(v, 0f, 10f); break;
            case "drop_wobble_s": d.DropWobbleS = Math.Clamp(v, 0f, 10f); break;
            // Negative values are ignored; there is no upper bound here, because Fill's 0..400
            // clamp limits the result.
            case "wind_scale": if (v >= 0) d.WindScale = v; break;
            case "max_hz": d.MaxHz = Math.Clamp(v, 10f, 250f); break;
            // Reports an unknown key to both ReadTuning and IsKnownKey.
            default: return false;
        }
        return true;
    }

    /// <summary>
    /// A NaN input fails both comparisons and is returned unchanged. Downstream, MoveTo ignores a
    /// non-finite target and Guard holds the previous sent value.
    /// </summary>
    static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

    #region frame decode (little-endian)
    /// <summary>
    /// These readers slice the span at the offset and read past it. CheckHeader confirms at least
    /// FrameSize bytes before any of them run.
    /// </summary>
    static float F(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadSingleLittleEndian(b[o..]);
    static uint U(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
    static ulong U64(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt64LittleEndian(b[o..]);
    static ushort H(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b[o..]);

    /// <summary>Why the bytes are not a usable frame, or null when they are.</summary>
    static string? CheckHeader(ReadOnlySpan<byte> b, out bool empty)
    {
        empty = false;
        // Shorter buffers are rejected before any field is read.
        if (b.Length < FrameSize) return HeaderTooShort;
        uint magic = U(b, OffMagic);
        // An all-zero magic means the writer has not filled the block yet. This is reported as
        // empty rather than as a problem.
        if (magic == 0) { empty = true; return null; } // not written yet
        // Version must be 1, the header size must equal the velocity offset (48 bytes), and the
        // frame size field must equal 172.
        if (magic != Magic || H(b, OffVersion) != 1u ||
            H(b, OffHeaderSize) != OffVelocity || U(b, OffFrameSize) != FrameSize)
            return UnknownHeader;
        return null;
    }

    /// <summary>True when the QPC stamp is fresh on the local timebase.</summary>
    static bool Fresh(ulong at, ulong freq, long now)
    {
        // A zero frequency or stamp, a negative local time, or a stamp later than now is never
        // fresh.
        if (freq == 0 || at == 0 || now < 0 || (ulong)now < at) return false;
        // UInt128 keeps the products from overflowing. The test is elapsed·1000 ≤ 250·freq, so
        // with a 10 MHz clock the stamp is fresh for up to 2,500,000 ticks. The caller's timestamp
        // must share this timebase.
        return (UInt128)((ulong)now - at) * 1000u <= (UInt128)FreshnessMs * freq;
    }

    /// <summary>One decoded frame of the shared block.</summary>
    internal struct Frame
    {
        public uint PublishSequence;
        public uint Flags;
        public uint Discontinuities;
        public double GameTime;
        public ulong QpcAtPublish;
        public ulong QpcFrequency;
        public float VelX, VelY, VelZ;
        public float OrgX, OrgY, OrgZ;
        public float AngP, AngY, AngR;
        public float EyeP, EyeY, EyeR;
        public float CamP, CamY, CamR;
        public float Health;
        public float MaxHealth;
        public float Shield;
        public float MaxShield;
        public float DodgePower;
        public int CinematicFlags;

        /// <summary>
        /// Reads fields without checking them. Step calls this only after CheckHeader passes, and
        /// tests AllFinite separately.
        /// </summary>
        public static Frame Decode(ReadOnlySpan<byte> b) => new Frame
        {
            PublishSequence = U(b, OffPublishSequence),
            Flags = U(b, OffFlags),
            Discontinuities = U(b, OffDiscontinuities),
            GameTime = BinaryPrimitives.ReadDoubleLittleEndian(b[OffGameTime..]),
            QpcAtPublish = U64(b, OffQpcAtPublish),
            QpcFrequency = U64(b, OffQpcFrequency),
            VelX = F(b, OffVelocity), VelY = F(b, OffVelocity + 4), VelZ = F(b, OffVelocity + 8),
            OrgX = F(b, OffOrigin), OrgY = F(b, OffOrigin + 4), OrgZ = F(b, OffOrigin + 8),
            AngP = F(b, OffAngles), AngY = F(b, OffAngles + 4), AngR = F(b, OffAngles + 8),
            EyeP = F(b, OffEyeAngles), EyeY = F(b, OffEyeAngles + 4), EyeR = F(b, OffEyeAngles + 8),
            CamP = F(b, OffCameraAngles), CamY = F(b, OffCameraAngles + 4), CamR = F(b, OffCameraAngles + 8),
            Health = F(b, OffHealth),
            MaxHealth = F(b, OffMaxHealth),
            Shield = F(b, OffShield),
            MaxShield = F(b, OffMaxShield),
            DodgePower = F(b, OffDodgePower),
            CinematicFlags = (int)U(b, OffCinematicFlags),
        };

        /// <summary>Every numeric field is finite.</summary>
        public readonly bool AllFinite =>
            double.IsFinite(GameTime) &&
            float.IsFinite(VelX) && float.IsFinite(VelY) && float.IsFinite(VelZ) &&
            float.IsFinite(OrgX) && float.IsFinite(OrgY) && float.IsFinite(OrgZ) &&
            float.IsFinite(AngP) && float.IsFinite(AngY) && float.IsFinite(AngR) &&
            float.IsFinite(EyeP) && float.IsFinite(EyeY) && float.IsFinite(EyeR) &&
            float.IsFinite(CamP) && float.IsFinite(CamY) && float.IsFinite(CamR) &&
            float.IsFinite(Health) && float.IsFinite(MaxHealth) &&
            float.IsFinite(Shield) && float.IsFinite(MaxShield) &&
            float.IsFinite(DodgePower);
    }
    #endregion

    #region event cues
    /// <summary>A linear-attack, exponential-decay envelope.</summary>
    struct Pulse
    {
        /// <summary>
        /// Envelope output. Update moves it linearly up to the peak, then decays it exponentially
        /// toward zero.
        /// </summary>
        public double Value;
        double peak;
        double attackS;
        double decayS;
        bool attacking;

        public readonly bool Attacking => attacking;

        /// <summary>
        /// The peak never falls below the current value, so a retrigger mid-pulse does not cut it
        /// short. The attack is at least 1 ms and the decay at least 10 ms.
        /// </summary>
        public void Trigger(double newPeak, double attackMs, double decayMs)
        {
            peak = Math.Max(newPeak, Value);
            attackS = Math.Max(0.001, attackMs / 1000.0);
            decayS = Math.Max(0.01, decayMs / 1000.0);
            attacking = true;
        }

        public void Update(double dt)
        {
            if (attacking)
            {
                // Rises by peak·dt/attack per update. With a 60 ms attack and 10 ms steps, that is
                // one sixth of the peak per step, reaching the peak in six steps.
                Value += peak * dt / attackS;
                if (Value >= peak)
                {
                    Value = peak;
                    attacking = false;
                }
            }
            else if (Value > 0)
            {
                // After one decay time the value is about 37% of where it started.
                Value *= Math.Exp(-dt / decayS);
                // Snapping tiny values to zero lets callers test for exactly zero to see that the
                // pulse has ended.
                if (Value < 0.0001) Value = 0;
            }
        }

        public void Clear()
        {
            Value = 0;
            peak = 0;
            attacking = false;
        }
    }

    /// <summary>Per-sample accelerations, body velocities and event cues.</summary>
    sealed class Cues
    {
        /// <summary>
        /// Capacity of the velocity ring and the upper bound for the accel_window dial.
        /// </summary>
        public const int RingMax = 16;

        /// <summary>
        /// Cleared by Reset. The next Update then only seeds its state from the frame.
        /// </summary>
        public bool Have;
        /// <summary>
        /// The previous sample's publish stamp, origin and velocity. They are used for dt and for
        /// the dead-reckoning jump test.
        /// </summary>
        ulong lastQpc;
        double lastOx, lastOy, lastOz;
        double lastVx, lastVy, lastVz;
        /// <summary>
        /// Circular buffers of sample time and the three velocity components, all written together
        /// at the same index.
        /// </summary>
        readonly double[] rt = new double[RingMax];
        readonly double[] rvx = new double[RingMax];
        readonly double[] rvy = new double[RingMax];
        readonly double[] rvz = new double[RingMax];
        /// <summary>
        /// rn counts the filled slots, up to RingMax, and ri is the next slot to write.
        /// </summary>
        int rn;
        int ri;
        /// <summary>
        /// Sum of the accepted sample gaps since Reset. It supplies the time axis for the slope
        /// fit.
        /// </summary>
        double clock;
        /// <summary>
        /// Filtered world-frame acceleration in in/s².
        /// </summary>
        double ax, ay, az;
        bool wasOnGround;
        double airTime;
        double airMinVz;
        double stridePhase;
        double strideAmp;
        float lastDodge;
        double lastTotal;
        Pulse dash;
        Pulse land;
        Pulse hit;
        double dashDirF, dashDirR;
        /// <summary>
        /// Seconds before another dash may trigger; it is set to 0.5 s on each trigger.
        /// </summary>
        double dashRefractory;
        /// <summary>
        /// Flips on each hit, so successive hits roll in alternating directions.
        /// </summary>
        double hitRollSign = 1.0;
        double crouchF;
        /// <summary>
        /// airT is the time into the current drop fall, and dropT the time since that fall ended.
        /// </summary>
        double airT;
        double dropT;
        bool falling;
        bool dropActive;

        public double SurgeG, SwayG, HeaveG;
        public double SpeedMps, VF, VR, VU;
        public double LeanP, LeanR;
        public double StrideHeave, StrideR;
        public double DashF, DashR;
        public double LandHeave;
        public double HitP, HitR;
        public double LookP;
        public double CrouchP;
        public double DropP, DropR;
        public int DashCount, LandCount, HitCount, DropCount;

        /// <summary>A drop is falling or playing out.</summary>
        public bool DropActive => falling || dropActive;

        /// <summary>
        /// The Count fields are not cleared here, so they keep counting across resets within the
        /// module's lifetime.
        /// </summary>
        public void Reset()
        {
            Have = false;
            rn = 0;
            ri = 0;
            clock = 0;
            ax = ay = az = 0;
            airTime = 0;
            airMinVz = 0;
            stridePhase = 0;
            strideAmp = 0;
            dash.Clear();
            land.Clear();
            hit.Clear();
            dashDirF = dashDirR = 0;
            dashRefractory = 0;
            crouchF = 0;
            airT = 0;
            dropT = 0;
            falling = false;
            dropActive = false;
            SurgeG = SwayG = HeaveG = SpeedMps = VF = VR = VU = 0;
            LeanP = LeanR = StrideHeave = StrideR = DashF = DashR = LandHeave = HitP = HitR = LookP = CrouchP = DropP = DropR = 0;
        }

        /// <summary>
        /// Saves the values the next Update compares against.
        /// </summary>
        void Remember(in Frame f)
        {
            lastQpc = f.QpcAtPublish;
            lastOx = f.OrgX;
            lastOy = f.OrgY;
            lastOz = f.OrgZ;
            lastVx = f.VelX;
            lastVy = f.VelY;
            lastVz = f.VelZ;
        }

        /// <summary>
        /// Overwrites the oldest entry once the ring is full.
        /// </summary>
        void Push(double t, in Frame f)
        {
            rt[ri] = t;
            rvx[ri] = f.VelX;
            rvy[ri] = f.VelY;
            rvz[ri] = f.VelZ;
            ri = (ri + 1) % RingMax;
            if (rn < RingMax) rn++;
        }

        /// <summary>Least-squares slope of the last n ring samples against time.</summary>
        double Slope(double[] y, int n)
        {
            // Uses at most the samples held. Fewer than two give NaN, and Update then skips the
            // acceleration update.
            n = Math.Min(n, rn);
            if (n < 2) return double.NaN;
            double meanT = 0, meanY = 0;
            for (int j = 0; j < n; j++)
            {
                // Walks the last n entries from oldest to newest. With ri = 2 and n = 5, the
                // indices are 14, 15, 0, 1 after wrapping; the fifth is 13... ordered 13, 14, 15,
                // 0, 1.
                int idx = (ri - n + j + RingMax) % RingMax;
                meanT += rt[idx];
                meanY += y[idx];
            }
            meanT /= n;
            meanY /= n;
            double stt = 0, sty = 0;
            for (int j = 0; j < n; j++)
            {
                int idx = (ri - n + j + RingMax) % RingMax;
                double dev = rt[idx] - meanT;
                stt += dev * dev;
                sty += dev * (y[idx] - meanY);
            }
            // Returns NaN when all times are equal, since a slope cannot be fitted then.
            return stt > 0 ? sty / stt : double.NaN;
        }

        /// <summary>
        /// Nearly linear for small inputs and approaching ±max for large ones. With max 2 and x 2,
        /// the result is 2·tanh(1) ≈ 1.52. A max of zero or less gives 0.
        /// </summary>
        static double SoftClamp(double x, double max) => max > 0 ? max * Math.Tanh(x / max) : 0;

        /// <summary>Take one sample; false when it jumped too far to trust.</summary>
        public bool Update(in Frame f, Dials d)
        {
            // The first sample only seeds the history. The outputs keep the zeros that Reset set.
            if (!Have)
            {
                Reset();
                Have = true;
                Remember(in f);
                Push(0, in f);
                wasOnGround = (f.Flags & FOnGround) != 0;
                lastDodge = f.DodgePower;
                lastTotal = (double)f.Health + f.Shield;
                return true;
            }

            // Uses the publish stamps rather than local time, so dt reflects the writer's pacing.
            // The value is 0 when the stamp did not advance or the frequency is zero.
            double dt = f.QpcFrequency != 0 && f.QpcAtPublish > lastQpc
                ? (f.QpcAtPublish - lastQpc) / (double)f.QpcFrequency
                : 0;
            // A zero or too-long gap restarts the ring at the current clock and resyncs the
            // history. Filtered acceleration and the public outputs keep their previous values for
            // this call.
            if (!(dt > 0) || dt > d.HitchMs / 1000.0)
            {
                rn = 0;
                ri = 0;
                Push(clock, in f);
                Remember(in f);
                lastDodge = f.DodgePower;
                lastTotal = (double)f.Health + f.Shield;
                wasOnGround = (f.Flags & FOnGround) != 0;
                return true;
            }

            // Predicts the origin from the last position plus last velocity times dt. A miss of
            // more than TeleportIn inches is treated as a jump, and the caller resets the cues.
            double ex = f.OrgX - (lastOx + lastVx * dt);
            double ey = f.OrgY - (lastOy + lastVy * dt);
            double ez = f.OrgZ - (lastOz + lastVz * dt);
            if (Math.Sqrt(ex * ex + ey * ey + ez * ez) > d.TeleportIn) return false;

            clock += dt;
            Push(clock, in f);

            const double maxAccel = 20 * InchesPerG; // 20 g in in/s^2
            // Per-axis velocity slopes in in/s², each clamped to ±20 g before filtering.
            double gx = Slope(rvx, d.AccelWindow);
            double gy = Slope(rvy, d.AccelWindow);
            double gz = Slope(rvz, d.AccelWindow);
            if (double.IsFinite(gx) && double.IsFinite(gy) && double.IsFinite(gz))
            {
                gx = Math.Clamp(gx, -maxAccel, maxAccel);
                gy = Math.Clamp(gy, -maxAccel, maxAccel);
                gz = Math.Clamp(gz, -maxAccel, maxAccel);
                // One-pole low-pass: k = dt/(tau + dt). With AccelMs at 0, k is 1 and the slope
                // passes straight through.
                double k = dt / (d.AccelMs / 1000.0 + dt);
                ax += (gx - ax) * k;
                ay += (gy - ay) * k;
                az += (gz - az) * k;
            }

            // Rotates the world acceleration by the hull yaw, so surge lies along the heading and
            // sway lies across it. At a yaw of 90°, surge comes from ay and sway from ax.
            double yaw = f.AngY * Math.PI / 180.0;
            double cy = Math.Cos(yaw), sy = Math.Sin(yaw);
            SurgeG = (ax * cy + ay * sy) / InchesPerG;
            SwayG = (ax * sy - ay * cy) / InchesPerG;
            HeaveG = az / InchesPerG;

            // Velocities use the same rotation, converted to m/s. SpeedMps counts horizontal speed
            // only.
            double vx = f.VelX, vy = f.VelY, vz = f.VelZ;
            double ground = Math.Sqrt(vx * vx + vy * vy);
            VF = (vx * cy + vy * sy) * MetresPerInch;
            VR = (vx * sy - vy * cy) * MetresPerInch;
            VU = vz * MetresPerInch;
            SpeedMps = ground * MetresPerInch;

            bool onGround = (f.Flags & FOnGround) != 0;
            bool parented = (f.Flags & FParented) != 0;
            bool crouched = (f.Flags & FCrouched) != 0;

            // Lean pitch follows surge and lean roll follows negated sway, each soft-clamped to
            // LeanMaxDeg.
            LeanP = SoftClamp(d.LeanSign * SurgeG * d.LeanPitchDegPerG, d.LeanMaxDeg);
            LeanR = SoftClamp(-d.LeanSign * SwayG * d.LeanRollDegPerG, d.LeanMaxDeg);

            // Stride.
            double strideTarget = onGround && ground > d.StrideMinSpeed && d.StrideLengthIn > 1f
                ? Math.Clamp(ground / d.StrideRefSpeed, 0.0, 1.0)
                : 0.0;
            // Eases the stride amplitude with a time constant of about 150 ms, so the stride fades
            // in and out instead of switching on and off.
            strideAmp += (strideTarget - strideAmp) * (dt / (0.15 + dt));
            if (d.StrideLengthIn > 1f)
                stridePhase = (stridePhase + Math.PI * ground / d.StrideLengthIn * dt) % (2 * Math.PI);
            StrideR = d.StrideRollDeg * strideAmp * Math.Sin(stridePhase);
            StrideHeave = -d.StrideHeaveG * strideAmp * Math.Cos(2.0 * stridePhase);

            // Dash.
            double accelG = Math.Sqrt(SurgeG * SurgeG + SwayG * SwayG);
            double dodgeDrop = lastDodge - f.DodgePower;
            // && binds tighter than ||, so either the dodge-power trigger or the acceleration
            // trigger alone is enough.
            bool dashed = d.DashPowerDrop > 0f && dodgeDrop >= d.DashPowerDrop ||
                          d.DashAccelG > 0f && accelG >= d.DashAccelG;
            dashRefractory -= dt;
            // The refractory timer stops one dodge from firing several pulses within half a
            // second.
            if (dashed && dashRefractory <= 0 && d.DashG != 0f)
            {
                dash.Trigger(1.0, d.DashAttackMs, d.DashDecayMs);
                dashRefractory = 0.5;
                DashCount++;
            }
            // Captures the dash direction only during the attack and only above 0.25 g, so the
            // pulse points along the motion that started it.
            if (dash.Attacking && accelG > 0.25)
            {
                dashDirF = SurgeG / accelG;
                dashDirR = SwayG / accelG;
            }
            dash.Update(dt);
            DashF = d.DashG * dash.Value * dashDirF;
            DashR = d.DashG * dash.Value * dashDirR;
            // Clears the direction once the pulse has fully ended, so the next dash starts from no
            // direction.
            if (dash.Value == 0 && !dash.Attacking) dashDirF = dashDirR = 0;

            // Drop.
            bool inDrop = falling
                ? vz < -d.DropAirMinSpeed && !onGround
                : !onGround && parented && d.DropAirMinSpeed > 0f && vz < -d.DropAirMinSpeed;
            double airP = 0, airR = 0;
            if (inDrop)
            {
                // The fall clock restarts on the first sample of a new drop.
                if (!falling) airT = 0;
                airT += dt;
                // Sway depth grows with fall speed and saturates at 2000 in/s; a 1000 in/s fall
                // gives 0.5.
                double depth = Math.Min(1.0, -vz / 2000.0);
                // Pitch and roll sway at 0.7 Hz and 1.3 Hz, so the two axes do not move in step.
                airP = d.DropAirPitchDeg * depth * Math.Sin(2 * Math.PI * 0.7 * airT);
                airR = d.DropAirRollDeg * depth * Math.Sin(2 * Math.PI * 1.3 * airT);
            }
            else if (falling)
            {
                // The end of the fall starts the impact animation. Clearing airMinVz and airTime
                // means the ordinary landing cue below computes zero and stays silent for this
                // touchdown.
                dropActive = true;
                dropT = 0;
                DropCount++;
                airMinVz = 0;
                airTime = 0;
            }
            falling = inDrop;

            double impactP = 0, wobbleR = 0;
            if (dropActive)
            {
                dropT += dt;
                double attack = Math.Max(0.001, d.DropImpactAttackMs / 1000.0);
                double hold = d.DropHoldMs / 1000.0;
                double rise = Math.Max(0.001, d.DropRiseMs / 1000.0);
                // Ramps up over the attack, holds at 1, then falls linearly over the rise. With
                // the defaults (50, 400 and 1000 ms), dropT = 0.95 s gives 1 - 0.5/1 = 0.5, or -3°
                // of impact pitch.
                double envelope = dropT < attack ? dropT / attack
                    : dropT < attack + hold ? 1.0
                    : dropT < attack + hold + rise ? 1.0 - (dropT - attack - hold) / rise
                    : 0.0;
                impactP = -d.DropImpactDeg * envelope;
                // The wobble amplitude shrinks linearly to zero over DropWobbleS.
                if (dropT < d.DropWobbleS && d.DropWobbleS > 0f)
                    wobbleR = d.DropWobbleDeg * (1.0 - dropT / d.DropWobbleS) *
                              Math.Sin(2 * Math.PI * d.DropWobbleHz * dropT);
                // The animation ends only when both the envelope and the wobble are done: 1.45 s
                // with the defaults.
                if (dropT >= attack + hold + rise && dropT >= d.DropWobbleS)
                {
                    dropActive = false;
                    impactP = 0;
                    wobbleR = 0;
                }
            }
            DropP = airP + impactP;
            DropR = airR + wobbleR;

            // Look and crouch.
            LookP = DropActive ? 0.0 : SoftClamp(-f.EyeP * d.LookPitchDegPerDeg, d.LookPitchMaxDeg);
            // With CrouchMs at 0, crouchK is 1 and the pitch follows the flag at once.
            double crouchK = d.CrouchMs > 0f ? dt / (d.CrouchMs / 1000.0 + dt) : 1.0;
            crouchF += ((crouched ? 1.0 : 0.0) - crouchF) * crouchK;
            CrouchP = -d.CrouchPitchDeg * crouchF;

            // Landing.
            if (!onGround)
            {
                // Tracks airtime and the most negative vertical velocity seen during it.
                airTime += dt;
                airMinVz = Math.Min(airMinVz, vz);
            }
            else
            {
                // Fires on the first grounded sample after enough airtime. A 500 in/s fall with a
                // zero threshold gives 5 × 0.15 = 0.75 g, capped at LandMaxG.
                if (!wasOnGround && airTime >= d.LandMinAirS)
                {
                    double g = Math.Min(Math.Max(0.0, -airMinVz - d.LandMinSpeed) / 100.0 * d.LandHeaveGPer100Ips,
                                        d.LandMaxG);
                    if (g > 0)
                    {
                        land.Trigger(g, d.LandAttackMs, d.LandDecayMs);
                        LandCount++;
                    }
                }
                // Any grounded sample clears the air record, so the next landing measures only its
                // own fall.
                airTime = 0;
                airMinVz = 0;
            }
            wasOnGround = onGround;
            land.Update(dt);
            LandHeave = land.Value;

            // Damage taken.
            double total = (double)f.Health + f.Shield;
            // The pool is at least 1, so a zero maximum cannot divide by zero. Healing makes lost
            // negative, and negative values are ignored.
            double pool = Math.Max(1.0, (double)f.MaxHealth + f.MaxShield);
            double lost = (lastTotal - total) / pool;
            if (lost > 0 && lost >= d.HitMinFrac)
            {
                // A hit that rounds to no degrees triggers nothing, does not flip the roll sign,
                // and is not counted.
                double deg = Math.Min(lost * d.HitDegPerFrac, d.HitMaxDeg);
                if (deg > 0)
                {
                    hit.Trigger(deg, d.HitAttackMs, d.HitDecayMs);
                    hitRollSign = -hitRollSign;
                    HitCount++;
                }
            }
            lastTotal = total;
            lastDodge = f.DodgePower;
            hit.Update(dt);
            HitP = d.HitPitchSign * hit.Value;
            HitR = hitRollSign * d.HitRollShare * hit.Value;

            // The current frame becomes the reference for the next dt and jump test.
            Remember(in f);
            // Any non-finite output makes Step reset the cues and treat the sample as a
            // discontinuity.
            return double.IsFinite(SurgeG) && double.IsFinite(SwayG) && double.IsFinite(HeaveG) &&
                   double.IsFinite(VF) && double.IsFinite(VR) && double.IsFinite(VU) &&
                   double.IsFinite(LeanP) && double.IsFinite(LeanR) &&
                   double.IsFinite(StrideHeave) && double.IsFinite(StrideR) &&
                   double.IsFinite(DashF) && double.IsFinite(DashR) &&
                   double.IsFinite(LandHeave) &&
                   double.IsFinite(HitP) && double.IsFinite(HitR) &&
                   double.IsFinite(LookP) && double.IsFinite(CrouchP) &&
                   double.IsFinite(DropP) && double.IsFinite(DropR);
        }
    }

    /// <summary>
    /// Rest means zero output. In eases from the captured output to the targets, Live follows the
    /// targets, and Out eases the captured output to zero.
    /// </summary>
    enum Phase { Rest, In, Live, Out }
    #endregion

    #region channels and session state
    /// <summary>Every output channel, in index order.</summary>
    const int N = 15;
    /// <summary>
    /// Channels 0 to 6 are the signed, scaled rig channels. Those from 7 up are raw copies for the
    /// dirt block, unaffected by gains or signs.
    /// </summary>
    const int Speed = 0, Pitch = 1, Roll = 2, Trac = 3, Sway = 4, Heave = 5, Surge = 6;
    const int DSpeed = 7, DLvx = 8, DLvy = 9, DLvz = 10, DPitchRad = 11, DRollRad = 12;
    const int DSwayG = 13, DSurgeG = 14;

    /// <summary>The live / rest / eased state machine.</summary>
    Phase phase = Phase.Rest;
    /// <summary>Eased fraction between From and Target, 0..1.</summary>
    float mix;

    /// <summary>A gap longer than this reads as a stall, not a frame.</summary>
    const double StallSeconds = 0.2;
    /// <summary>A sample has been taken.</summary>
    bool haveSample;
    /// <summary>Publish sequence of the last sample taken.</summary>
    uint lastPubSeq;
    /// <summary>Discontinuity counter of the last sample taken.</summary>
    uint lastDisc;
    /// <summary>Publish-time stamp of the latest sample.</summary>
    ulong lastPublishQpc;
    /// <summary>QPC frequency of the latest sample's clock.</summary>
    ulong lastQpcFreq;
    /// <summary>A mode word has been seen this session.</summary>
    bool haveMode;
    /// <summary>The last taken sample was in a Titan.</summary>
    bool wasTitan;
    /// <summary>The last published state was live.</summary>
    bool wasLive;
    /// <summary>Timestamp of the last step, zero at start.</summary>
    long lastStep;
    /// <summary>Rate-throttle credit.</summary>
    double rateCredit;
    /// <summary>Vibration clock, advances while moving.</summary>
    double dirtTime;
    /// <summary>Last good position, inches.</summary>
    float posX, posY, posZ;
    /// <summary>Why the data is not usable, null while healthy.</summary>
    string? headerProblem;
    /// <summary>A problem line was already said.</summary>
    bool headerSaid;
    /// <summary>A frame was rejected since the last usable sample.</summary>
    bool rejectedSinceLive = true;
    /// <summary>Output at the start of the current ease.</summary>
    readonly float[] from = new float[N];
    /// <summary>The shaped feed.</summary>
    readonly float[] tgt = new float[N];
    /// <summary>The published mix of From and Target.</summary>
    readonly float[] outv = new float[N];

    /// <summary>The per-event shaping arithmetic.</summary>
    readonly Cues cues = new();
    /// <summary>The frame actually written last.</summary>
    readonly SrsFrame lastSent = new();
    /// <summary>The status line's reason for not driving.</summary>
    string lastWhy = WaitingWhy;

    /// <summary>Sign latches; recomputed from the dials when output is idle.</summary>
    float sSurge = 1f, sSway = -1f, sHeave = 1f, sPitch = 1f, sRoll = -1f, sYaw = 1f, sTrac = -1f;
    /// <summary>A hull yaw sample is held.</summary>
    bool hullHave;
    /// <summary>Yaw of the last hull sample.</summary>
    float hullLast;
    /// <summary>Hull displacement, hull degrees.</summary>
    double washY;
    /// <summary>Low-passed, capped yaw.</summary>
    double yawLp;
    /// <summary>Published yaw, degrees.</summary>
    float yawOut;
    /// <summary>Current eased pitch, degrees.</summary>
    float pitchS;
    /// <summary>Current eased roll, degrees.</summary>
    float rollS;

    /// <summary>Total steps this session.</summary>
    long framesTotal;
    /// <summary>Last published status said live.</summary>
    bool lastLive;
    /// <summary>
    /// Per-channel sent minimum and maximum, indexed as in the Ext calls in Fill.
    /// </summary>
    readonly float[] srsMin = new float[7];
    readonly float[] srsMax = new float[7];

    /// <summary>Advance the shaper by one sample or by a gap.</summary>
    public bool Step(in InputEvent input, OutputFrame frame)
    {
        // Tick inputs return at once and change no state.
        if (input.Kind == InputKind.Tick) return false;
        ReadTuning();
        // Signs are refreshed only while fully idle, so a tuning edit waits until the rig is level
        // and centred.
        if (phase == Phase.Rest && yawOut == 0) LatchSigns();
        long now = input.Timestamp;
        // Gap between input timestamps in Stopwatch ticks. The first call assumes 10 ms.
        double monoDt = lastStep == 0 ? 0.01 : (now - lastStep) / (double)Stopwatch.Frequency;
        if (lastStep != 0 && monoDt > 0) dirtTime += monoDt;
        // A gap longer than 0.2 s between inputs restarts the ease-in from the current output if
        // the step is live.
        bool hitch = lastStep != 0 && monoDt > StallSeconds;
        lastStep = now;
        // Shaping dt is kept within 1..100 ms, so a 0.3 s gap counts as 0.1 s. The rate credit
        // uses the unclamped gap.
        float dt = Clamp((float)monoDt, 0.001f, 0.1f);

        bool live = false;
        bool jumped = false;
        bool newSample = false;
        Frame fr = default;
        if (input.Kind == InputKind.MemoryFrame)
        {
            ReadOnlySpan<byte> b = input.Data.Span;
            string? problem = CheckHeader(b, out bool empty);
            if (problem != null)
            {
                // Speaks a header problem once, and again only when the text changes, so a
                // persistent bad block does not flood the log.
                if (!headerSaid || problem != headerProblem)
                {
                    ctx.Say(problem);
                    headerSaid = true;
                    headerProblem = problem;
                }
                rejectedSinceLive = true;
                lastWhy = UnknownData;
            }
            else if (empty)
            {
                rejectedSinceLive = true;
                lastWhy = WaitingWhy;
            }
            else
            {
                fr = Frame.Decode(b);
                // Requires the running flag, no stale flag, a fresh publish stamp, the
                // valid-player flag and all-finite fields. A failure of any one counts as
                // menu/loading.
                bool gameRunning = (fr.Flags & FGameRunning) != 0 && (fr.Flags & FStale) == 0 &&
                    Fresh(fr.QpcAtPublish, fr.QpcFrequency, now) && (fr.Flags & FValidPlayer) != 0 && fr.AllFinite;
                if (!gameRunning) { rejectedSinceLive = true; lastWhy = MenuLoading; }
                else
                {
                    // A sample is new when its publish sequence differs from the last accepted
                    // one. Rereading the same block does not advance the cues.
                    newSample = !haveSample || fr.PublishSequence != lastPubSeq;
                    // A discontinuity is a rejection since the last good frame, the first sample,
                    // or a change in the writer's discontinuity counter.
                    bool discontinuity = rejectedSinceLive || !haveSample ||
                        fr.Discontinuities != lastDisc;
                    haveSample = true;
                    lastPubSeq = fr.PublishSequence;
                    lastDisc = fr.Discontinuities;
                    lastPublishQpc = fr.QpcAtPublish;
                    lastQpcFreq = fr.QpcFrequency;
                    rejectedSinceLive = false;
                    bool isTitan = (fr.Flags & FIsTitan) != 0;
                    // Entering or leaving a Titan is also treated as a discontinuity.
                    if (haveMode && isTitan != wasTitan) discontinuity = true;
                    haveMode = true;
                    wasTitan = isTitan;
                    if (discontinuity) { cues.Reset(); hullHave = false; }
                    // On foot, the cues stay cleared and the step is not live, so the rig eases
                    // out.
                    if (!isTitan)
                    {
                        cues.Reset();
                        hullHave = false;
                        lastWhy = NotInTitan;
                    }
                    else
                    {
                        // Update runs only on a new sample or after a reset. If it fails, the cues
                        // and hull yaw are cleared and the sample is treated as a jump.
                        if ((newSample || discontinuity) && !cues.Update(in fr, d))
                        {
                            cues.Reset();
                            hullHave = false;
                            discontinuity = true;
                        }
                        string? refuse = null;
                        // Refusals are checked in order: dead, parented, cinematic, ejecting.
                        // Parented is skipped while a drop is active so that the drop animation
                        // can play.
                        if ((fr.Flags & FAlive) == 0) refuse = Dead;
                        else if (d.GateParented != 0 && (fr.Flags & FParented) != 0 && !cues.DropActive)
                            refuse = Parented;
                        else if ((fr.CinematicFlags & d.GateCinematicMask) != 0) refuse = Cinematic;
                        else if ((fr.Flags & FEjecting) != 0) refuse = Ejecting;
                        live = refuse == null;
                        lastWhy = refuse ?? InTitan;
                    }
                    jumped = discontinuity;
                    // Shape runs only while live. The last live origin feeds the dirt block's
                    // position slots.
                    if (live)
                    {
                        Shape(in fr, dt);
                        posX = fr.OrgX;
                        posY = fr.OrgY;
                        posZ = fr.OrgZ;
                    }
                }
            }
        }
        else
        {
            // For other input kinds, output stays live only if the previous step was live and the
            // last publish stamp is still fresh.
            live = wasLive && Fresh(lastPublishQpc, lastQpcFreq, now);
            if (!live && wasLive) { rejectedSinceLive = true; lastWhy = NoNewData; }
        }

        // While already live, a discontinuity or a stall restarts the ease-in from the current
        // output instead of snapping to the new targets.
        bool resync = live && (jumped && wasLive || hitch);
        // Only a new live sample is passed on, so hull yaw accumulates once per published frame.
        Frame? sample = live && newSample ? fr : null;
        Advance(live, resync, dt, sample, live);
        wasLive = live;
        framesTotal++;
        lastLive = live;

        // Rate throttle: send only while the credit allows it.
        rateCredit = Math.Min(rateCredit + Math.Max(monoDt, 0) * d.MaxHz, 2.0);
        if (rateCredit < 1.0) return false;
        rateCredit -= 1.0;
        // The output frame is written only when a send is allowed. A false return leaves it
        // untouched.
        Fill(frame);
        return true;
    }

    #region shaping the current feed
    /// <summary>
    /// Sums the cue components per axis, applies limits and slew, and writes the signed, scaled rig
    /// channels and the raw dirt channels into tgt.
    /// </summary>
    void Shape(in Frame f, float dt)
    {
        Cues s = cues;
        float clamp = d.AccelClampG;
        float surge = Clamp((float)(s.SurgeG + s.DashF), -clamp, clamp);
        float sway = Clamp((float)(s.SwayG + s.DashR), -clamp, clamp);
        float heave = Clamp((float)(s.HeaveG + s.StrideHeave + s.LandHeave), -clamp, clamp);
        // Pitch adds lean, hit, drop, look and crouch, then scales and clamps. The forward cap
        // bounds the negative side and the back cap the positive side.
        float pitch = Clamp((float)((s.LeanP + s.HitP + s.DropP + s.LookP + s.CrouchP) * d.Pitch),
                            -d.PitchCapFwd, d.PitchCapBack);
        float roll = Clamp((float)((s.LeanR + s.StrideR + s.HitR + s.DropR) * d.Roll),
                           -d.RollCap, d.RollCap);
        // At rest, the slewed angles restart from zero, so pitch and roll rise at their rate
        // limits as the rig goes live.
        if (phase == Phase.Rest) { pitchS = 0; rollS = 0; }
        pitchS = MoveTo(pitchS, pitch, d.PitchRateDps * dt);
        rollS = MoveTo(rollS, roll, d.RollRateDps * dt);
        pitch = pitchS; roll = rollS;

        // m/s times 3.6 gives km/h.
        tgt[Speed] = (float)(s.SpeedMps * 3.6);
        tgt[Pitch] = pitch * sPitch;
        tgt[Roll] = roll * sRoll;
        // Traction: sideways velocity.
        tgt[Trac] = Clamp((float)s.VR * d.Traction * sTrac, -10f, 10f);
        tgt[Sway] = Clamp(sway * d.Sway * sSway, -10f, 10f);
        tgt[Heave] = Clamp(heave * d.Heave * sHeave, -10f, 10f);
        tgt[Surge] = Clamp(surge * d.Surge * sSurge, -10f, 10f);
        // These dirt-block copies map body-right velocity to x, up to y and forward to z, and keep
        // pitch and roll in radians.
        tgt[DSpeed] = (float)s.SpeedMps;
        tgt[DLvx] = (float)s.VR;
        tgt[DLvy] = (float)s.VU;
        tgt[DLvz] = (float)s.VF;
        tgt[DPitchRad] = pitch * MathF.PI / 180f;
        tgt[DRollRad] = roll * MathF.PI / 180f;
        tgt[DSwayG] = sway;
        tgt[DSurgeG] = surge;
    }

    /// <summary>Run the live / rest / ease layer and the yaw machine.</summary>
    void Advance(bool live, bool jumped, float dt, Frame? sample, bool following)
    {
        // Easing and yaw use at most 50 ms per step, so a slow step cannot jump the ease far
        // ahead.
        float kdt = MathF.Min(dt, 0.05f);
        if (live)
        {
            // Capturing the current output as the start point means a new ease begins from where
            // the rig actually is.
            if (phase == Phase.Rest || phase == Phase.Out || jumped)
            {
                Array.Copy(outv, from, N); // morph from where the seat is
                mix = 0;
                phase = Phase.In;
            }
            if (phase == Phase.In)
            {
                // With EaseInS at 0.3 s and 10 ms steps, the ease reaches Live after 30 steps.
                mix += kdt / d.EaseInS;
                if (mix >= 1) { mix = 1; phase = Phase.Live; }
            }
        }
        else
        {
            if (phase == Phase.Live || phase == Phase.In)
            {
                Array.Copy(outv, from, N);
                mix = 0;
                phase = Phase.Out;
            }
            // Out fades the captured output to zero over EaseOutS, then settles in Rest.
            if (phase == Phase.Out)
            {
                mix += kdt / d.EaseOutS;
                if (mix >= 1) { mix = 1; phase = Phase.Rest; }
            }
        }
        Mix();

        // Yaw: accumulate the game's yaw changes, wash them out, soft-cap the travel. With yaw off,
        // or in a gap or loss, the seat's yaw goes home as pitch and roll do, and dropping the held
        // hull yaw means the next sample only re-homes the window: the jump across the gap is not
        // counted as a turn.
        if (d.YawFeed == 0 || !following)
        {
            // Dropping the held hull yaw means the next sample only re-homes the reference, as the
            // preceding comment describes.
            hullHave = false;
            washY = 0;
            yawLp = 0;
            yawOut = MoveTo(yawOut, 0, d.YawRateDps * kdt);
            return;
        }
        if (sample is { } s)
        {
            float a = s.AngY;
            // Wrap180 makes a turn from 170° to -170° count as +20° rather than -340°.
            if (hullHave) washY += Wrap180(a - hullLast);
            hullLast = a;
            hullHave = true;
        }
        double travel = d.YawTravelDeg;
        // Displacement forgotten over YawWashoutS; the cap holds the window.
        washY *= Math.Exp(-kdt / d.YawWashoutS);
        // Clamping to twice the travel keeps tanh from saturating deep, so the yaw turns back soon
        // after the hull reverses.
        washY = Math.Clamp(washY, -2 * travel, 2 * travel);
        // Soft cap: with travel 20° and a displacement of 20°, the yaw is 20·tanh(1) ≈ 15.2°. A
        // travel of 0 gives no yaw.
        double yaw = travel > 0 ? travel * Math.Tanh(washY / travel) : 0;
        // Extra one-pole smoothing; at YawSmoothMs 0, k is 1 and there is no smoothing.
        double k = d.YawSmoothMs > 0 ? kdt / (d.YawSmoothMs / 1000.0 + kdt) : 1.0;
        yawLp += (yaw - yawLp) * k;
        // The published yaw then moves toward the smoothed value no faster than YawRateDps.
        yawOut = MoveTo(yawOut, (float)yawLp, d.YawRateDps * kdt);
    }

    /// <summary>Mix the output from the current phase.</summary>
    void Mix()
    {
        switch (phase)
        {
            // Live copies the targets straight through.
            case Phase.Live: Array.Copy(tgt, outv, N); break;
            case Phase.In:
                // Linear blend from the captured output to the live targets as mix goes from 0 to
                // 1.
                for (int i = 0; i < N; i++) outv[i] = from[i] * (1 - mix) + tgt[i] * mix;
                break;
            case Phase.Out:
                // Fades the captured output linearly to zero; tgt is not read.
                for (int i = 0; i < N; i++) outv[i] = from[i] * (1 - mix);
                break;
            // Rest publishes all zeros.
            default: Array.Clear(outv); break;
        }
    }

    static float MoveTo(float from, float to, float maxStep)
    {
        // A non-finite target leaves the value where it is.
        if (!float.IsFinite(to)) return from;
        float diff = to - from;
        // Reaches the target exactly when it is within one step; otherwise moves one full step
        // toward it.
        if (MathF.Abs(diff) <= maxStep) return to;
        return from + (diff > 0 ? maxStep : -maxStep);
    }

    /// <summary>Wrap an angle difference to -180..180.</summary>
    static float Wrap180(float a)
    {
        // C#'s % keeps the sign of the dividend, so 350 becomes -10 and -350 becomes 10 after the
        // adjustment.
        a %= 360f;
        if (a > 180f) a -= 360f;
        else if (a < -180f) a += 360f;
        return a;
    }
    #endregion

    #region packing the shaped channels
    /// <summary>Fill the SRS frame and the dirt block.</summary>
    void Fill(OutputFrame frame)
    {
        // Copies the mixed channels and the signed yaw into the SRS frame, then guards, records
        // and fills the dirt block.
        SrsFrame s = frame.Srs;
        // Speed in km/h times WindScale, limited to 0..400.
        s.Speed = Clamp(outv[Speed] * d.WindScale, 0f, 400f);
        s.Rpm = 0;
        s.MaxRpm = 10000;
        s.Gear = 0;
        s.Pitch = outv[Pitch];
        s.Roll = outv[Roll];
        // The latched yaw sign applies only at output; the yaw machine itself runs unsigned.
        float yaw = yawOut * sYaw; // degrees of hull yaw
        // A yaw of -0 compares equal to 0, so it is replaced with +0 and rest always sends
        // positive zero.
        s.Yaw = yaw == 0 ? +0f : yaw; // canonical zero at rest
        s.LateralVelocity = outv[Trac];
        s.LongitudinalVelocity = 0;
        s.LateralAcceleration = outv[Sway];
        s.VerticalAcceleration = outv[Heave];
        s.LongitudinalAcceleration = outv[Surge];
        s.SuspensionFL = s.SuspensionFR = s.SuspensionRL = s.SuspensionRR = 0;
        s.TerrainFL = s.TerrainFR = s.TerrainRL = s.TerrainRR = 2;
        s.SteeringWheelAngle = 0;
        // Non-finite channels are replaced before the frame is recorded, so lastSent only ever
        // holds finite values.
        Guard(s);
        // The guarded frame becomes the fallback for the next Guard.
        lastSent.CopyFrom(s); // what actually went out
        // Records the sent ranges; slot 5, lateral velocity, is tracked alongside the others.
        Ext(0, s.Pitch); Ext(1, s.Roll); Ext(2, s.VerticalAcceleration);
        Ext(3, s.LongitudinalAcceleration); Ext(4, s.LateralAcceleration);
        Ext(5, s.LateralVelocity); Ext(6, s.Yaw);
        FillDirt(frame.Dirt);
    }

    /// <summary>Hold the previous value on any non-finite channel.</summary>
    void Guard(SrsFrame s)
    {
        // Each non-finite channel repeats the last value actually sent.
        if (!float.IsFinite(s.Speed)) s.Speed = lastSent.Speed;
        if (!float.IsFinite(s.Pitch)) s.Pitch = lastSent.Pitch;
        if (!float.IsFinite(s.Roll)) s.Roll = lastSent.Roll;
        // A held yaw also rebases the yaw state onto that value, so the next step continues from
        // it rather than jumping.
        if (!float.IsFinite(s.Yaw))
        {
            s.Yaw = lastSent.Yaw;
            yawOut = s.Yaw * sYaw;
            yawLp = yawOut;
            washY = 0;
        }
        if (!float.IsFinite(s.LateralVelocity)) s.LateralVelocity = lastSent.LateralVelocity;
        if (!float.IsFinite(s.LateralAcceleration)) s.LateralAcceleration = lastSent.LateralAcceleration;
        if (!float.IsFinite(s.VerticalAcceleration)) s.VerticalAcceleration = lastSent.VerticalAcceleration;
        if (!float.IsFinite(s.LongitudinalAcceleration)) s.LongitudinalAcceleration = lastSent.LongitudinalAcceleration;
    }

    /// <summary>Fill the extra channels; all stay zero at rest.</summary>
    void FillDirt(DirtFrame dirt)
    {
        // Clears the whole block each call, so any slot not written below is zero.
        float[] v = dirt.Values;
        Array.Clear(v);
        // Fully idle, with phase Rest and yaw zero, sends an all-zero block.
        if (phase == Phase.Rest && yawOut == 0) return;
        // Running time in seconds, advanced by Step and by Stop.
        v[0] = (float)dirtTime;
        // The last live game position, reordered to Y, Z, X and converted to metres.
        v[4] = posY * (float)MetresPerInch;
        v[5] = posZ * (float)MetresPerInch;
        v[6] = posX * (float)MetresPerInch;
        v[7] = outv[DSpeed];              // m/s
        // Negated yaw in radians; pitch and roll come from the mixed dirt channels in radians.
        float yawRad = -yawOut * MathF.PI / 180f;
        float sy = MathF.Sin(yawRad), cy = MathF.Cos(yawRad);
        float sp = MathF.Sin(outv[DPitchRad]), cp = MathF.Cos(outv[DPitchRad]);
        float sr = MathF.Sin(outv[DRollRad]), cr = MathF.Cos(outv[DRollRad]);
        // Columns of R = Ry(yaw) * Rx(pitch) * Rz(roll).
        float c0x = cp * cy, c0y = cp * sy, c0z = sp;
        float c1x = sr * sp * cy - cr * sy, c1y = sr * sp * sy + cr * cy, c1z = -sr * cp;
        float c2x = -(cr * sp * cy + sr * sy), c2y = cy * sr - cr * sp * sy, c2z = cr * cp;
        // The columns in the dirt block's axes: (-y, z, x).
        float e0x = -c1y, e0y = c1z, e0z = c1x;
        float e1x = -c2y, e1y = c2z, e1z = c2x;
        float e2x = -c0y, e2y = c0z, e2z = c0x;
        float lvx = outv[DLvx], lvy = outv[DLvy], lvz = outv[DLvz];
        // Rotates the body velocity (right, up, forward) by the columns to get the velocity in the
        // block's axes.
        v[8] = lvx * e0x + lvy * e1x + lvz * e2x;
        v[9] = lvx * e0y + lvy * e1y + lvz * e2y;
        v[10] = lvx * e0z + lvy * e1z + lvz * e2z;
        v[11] = e0x;
        v[12] = e0y;
        v[13] = e0z;
        v[14] = e2x;
        // The y component of e2 is written negated.
        v[15] = -e2y;
        v[16] = e2z;
        v[34] = outv[DSwayG];
        v[35] = outv[DSurgeG];
        // Fixed values written whenever the block is not idle.
        v[60] = 1f;
        v[61] = 3952.1501f;
        v[63] = 1000f;
        v[65] = 5f;
        // Any non-finite slot becomes zero, so the block never carries NaN or infinity.
        for (int i = 0; i < v.Length; i++)
            if (!float.IsFinite(v[i])) v[i] = 0;
    }
    #endregion

    /// <summary>End of the session: ease the rig back to rest.</summary>
    public IEnumerable<OutputFrame> Stop(StopReason why)
    {
        // If Step never ran, nothing was sent, so nothing is yielded.
        if (framesTotal == 0) yield break;
        // Frames are spaced at the context's stop interval rather than at input timing.
        float dt = (float)ctx.StopFrameIntervalSeconds;
        // The ease-out finishes within 1.4 s at most; with EaseOutS at 0.75, the rate is 1.33 per
        // second.
        float rate = MathF.Max(1.0f / d.EaseOutS, 1.0f / 1.4f);
        // Yaw returns within 1.4 s at most: 20° at 120 deg/s uses 120, while 300° would use about
        // 214.
        float yawRate = MathF.Max(d.YawRateDps, MathF.Abs(yawOut) / 1.4f);
        // An active ease-in or live state switches to Out from the current output, as in Advance.
        if (phase == Phase.Live || phase == Phase.In)
        {
            Array.Copy(outv, from, N);
            mix = 0;
            phase = Phase.Out;
        }
        // At most 150 easing frames are yielded, even if the ease has not finished.
        const int Max = 150;
        // Yields frames until the phase reaches Rest and the yaw reaches zero. These frames bypass
        // the rate throttle.
        for (int i = 0; i < Max && (phase == Phase.Out || yawOut != 0); i++)
        {
            if (phase == Phase.Out)
            {
                mix += rate * dt;
                if (mix >= 1) { mix = 1; phase = Phase.Rest; }
            }
            Mix();
            yawOut = MoveTo(yawOut, 0f, yawRate * dt);
            dirtTime += dt;
            var f = new OutputFrame();
            Fill(f);
            yield return f;
        }
        // Forces rest and clears the yaw state, then yields one final all-rest frame.
        phase = Phase.Rest;
        Mix();
        yawOut = 0;
        yawLp = 0;
        washY = 0;
        hullHave = false;
        var last = new OutputFrame();
        Fill(last);
        yield return last;
    }

    /// <summary>
    /// Widens the running min/max for one sent channel.
    /// </summary>
    void Ext(int i, float v) { if (v < srsMin[i]) srsMin[i] = v; if (v > srsMax[i]) srsMax[i] = v; }
    void ResetExtremes()
    {
        // The sentinels make the first Ext after a reset set both ends.
        for (int i = 0; i < srsMin.Length; i++) { srsMin[i] = float.MaxValue; srsMax[i] = float.MinValue; }
    }

    /// <summary>Status line with the sent min/max since the last call.</summary>
    public string StatusLine()
    {
        // Shows the last reason, or "live", and the sent ranges. Before any step, it shows a
        // waiting message instead.
        string result = framesTotal != 0
            ? $"{(lastLive ? "live" : lastWhy)} | sent " +
              $"pitch[{srsMin[0]:F1},{srsMax[0]:F1}] roll[{srsMin[1]:F1},{srsMax[1]:F1}] " +
              $"heave[{srsMin[2]:F2},{srsMax[2]:F2}] surge[{srsMin[3]:F2},{srsMax[3]:F2}] " +
              $"sway[{srsMin[4]:F2},{srsMax[4]:F2}] yaw[{srsMin[6]:F1},{srsMax[6]:F1}]"
            : "waiting for the motion package";
        // Each status line covers only the interval since the previous call.
        ResetExtremes();
        return result;
    }
    #endregion channels and session state


    #region IGameModule surface
    /// <summary>Module id.</summary>
    public string Id => "titanfall2";
    /// <summary>Display name.</summary>
    public string DisplayName => "Titanfall 2 VR";
    /// <summary>Extra channels on by default.</summary>
    public bool DirtOnByDefault => true;
    /// <summary>Tuning file name.</summary>
    public string TuningFileName => TuningFile;

    /// <summary>The game's process.</summary>
    public IReadOnlyList<string> ProcessNames { get; } = new[] { "Titanfall2VRLauncher" };
    /// <summary>No CLI for this game.</summary>
    public IReadOnlyList<string> CliFlagsWithValue { get; } = Array.Empty<string>();
    /// <summary>No CLI for this game.</summary>
    public IReadOnlyList<string> CliHelp { get; } = Array.Empty<string>();

    /// <summary>Always shared memory, no choice to make.</summary>
    public InputSpec Input { get; } = InputSpec.SharedMemory(MappingName, MappingSize,
        "For Titanfall 2 VR that is the EVROVO Motion package (its Northstar plugin and script); it publishes once a level loads.");

    /// <summary>SRS game identity.</summary>
    public SrsIdentity Srs { get; } = new SrsIdentity("Titanfall 2 VR", "Titan", "Campaign");

    /// <summary>Default SRS protocol version.</summary>
    public int DefaultSrsVersion { get; } = 103;
    /// <summary>Standard layout for the version.</summary>
    public SrsLayout LayoutForSrsVersion(int version) => SrsLayout.ForVersionStandard(version);
    #endregion
}
