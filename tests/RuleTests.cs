/*
 * Checks the bridge's rules through its own classes, using xUnit facts and theories: port
 * self-checks, the SRS packet layouts, FlatOut 4 gating, tuning files and fault text, easing in
 * shared-memory games, Titanfall 2 states and the SimHub port file. xUnit builds a new instance
 * for each test, so each test has its own temporary directory and message list. Context points a
 * module at that directory and collects its messages in said. Started then configures and starts
 * the module. Step feeds it one input event and returns the OutputFrame it filled.
 */
using System.Diagnostics;
using System.Text;
using Evrovo.TelemetryBridge.Games.FlatOut4;
using Evrovo.TelemetryBridge.Games.Titanfall2;
using static Evrovo.TelemetryBridge.Games.Titanfall2.Titanfall2Module;
using static Evrovo.TelemetryBridge.Tests.Rig;

namespace Evrovo.TelemetryBridge.Tests;

/// <summary>The rules the jobs rest on, in the program's own classes.</summary>
public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// The module's working directory for this test; tuning files and SimHub settings are written
    /// here, and Dispose removes it with everything in it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("bridge-rules-").FullName;
    /// <summary>
    /// Every line a module or SimHubDirtPort reports through Say ends up here, so assertions search
    /// it or read its last entry.
    /// </summary>
    readonly List<string> said = new();
    /// <summary>
    /// Nothing here ever changes this value, so the clock the context hands out always reads
    /// 1,000,000.
    /// </summary>
    long tick = 1_000_000;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Flag pairs pass through unchanged as key/value pairs, so ("--srs-gain", "roll=NaN") reaches
    /// the module exactly as written; automatic setup is switched off.
    /// </summary>
    ModuleContext Context(params (string Flag, string Value)[] args) => new()
    {
        BaseDirectory = dir, Say = said.Add, TickCount64 = () => tick, AutoSetup = false,
        Args = args.Select(a => new KeyValuePair<string, string>(a.Flag, a.Value)).ToList(),
    };

    /// <summary>
    /// Configure is always called before Start. The same module is returned so that it can be
    /// built, started and assigned in one expression.
    /// </summary>
    T Started<T>(T m, ModuleContext ctx) where T : IGameModule
    {
        m.Configure(ctx);
        m.Start(ctx);
        return m;
    }

    /// <summary>
    /// The assertion makes any caller fail as soon as Step returns false, which is the same flag
    /// that Drive records as whether a frame is sent.
    /// </summary>
    static OutputFrame Step(IGameModule m, InputKind kind, byte[] data, long timestamp)
    {
        var f = new OutputFrame();
        Assert.True(m.Step(new InputEvent { Kind = kind, Data = data, Timestamp = timestamp }, f));
        return f;
    }

    /// <summary>
    /// The JSON goes in as UTF-8 bytes in one datagram, with a fixed timestamp of 1.
    /// </summary>
    static OutputFrame FlatOut(IGameModule m, string json) => Step(m, InputKind.Datagram, Encoding.UTF8.GetBytes(json), 1);

    [Fact]
    public void SelfCheck_refuses_ports_and_games_that_clash()
    {
        var all = Modules.CreateAll();
        // SelfCheck returns null when nothing clashes, and otherwise returns the first problem as
        // a sentence.
        Assert.Null(SelfCheck.Check(all, 20779, 33001));
        Assert.Equal("SimHub output port 0 is not a port number.", SelfCheck.Check(all, 0, 33001));
        Assert.Equal("Sim Racing Studio port 70000 is not a port number.", SelfCheck.Check(all, 20779, 70000));
        // Pairing all[0] with a second FlatOut4Module gives two modules with the id "flatout4".
        Assert.Equal("Two games share the name \"flatout4\".", SelfCheck.Check(new[] { all[0], new FlatOut4Module() }, 20779, 33001));
        // 20777 is refused as a listening port because the bridge sends to it.
        Assert.Equal("FlatOut 4 VR would listen on port 20777, which this bridge sends to.", SelfCheck.Check(all, 20777, 33001));
        Assert.Equal("SimHub and Sim Racing Studio would both get port 33001.", SelfCheck.Check(all, 33001, 33001));
        Assert.StartsWith("Port 4123 is used by the Galactic Racer motion plugin's SimTools output and EVROVO NFS Motion's SimTools output, so this bridge never sends to it.",
            SelfCheck.Check(all, 20779, 4123));
        // a game switched off for the run still owns its ports
        Assert.StartsWith("Port 20792 is used by EVROVO NFS Motion's SimHub output", SelfCheck.Check(new[] { all[0] }, 20792, 33001, all));
    }

    [Fact]
    public void Srs_packets_follow_the_102_and_103_layouts()
    {
        // Every field gets its own value from 1 to 21, so a misplaced offset shows up. Gear is -1
        // so that the sign survives as a signed integer.
        var f = new SrsFrame
        {
            Speed = 1, Rpm = 2, MaxRpm = 3, Gear = -1, Pitch = 5, Roll = 6, Yaw = 7, LateralVelocity = 8, LateralAcceleration = 9,
            VerticalAcceleration = 10, LongitudinalAcceleration = 11, SuspensionFL = 12, SuspensionFR = 13, SuspensionRL = 14,
            SuspensionRR = 15, TerrainFL = 16, TerrainFR = 17, TerrainRL = 18, TerrainRR = 19, LongitudinalVelocity = 20, SteeringWheelAngle = 21,
        };
        var who = new SrsIdentity("Game", "Car", "Track");
        byte[] v103 = new SrsApiWriter(SrsLayout.ForVersionStandard(103), who).Serialize(f);
        byte[] v102 = new SrsApiWriter(SrsLayout.ForVersionStandard(102), who).Serialize(f);
        // Version 101 has to go through ForVersion, because ForVersionStandard(101) throws.
        byte[] v101 = new SrsApiWriter(SrsLayout.ForVersion(101), who).Serialize(f);

        // The layout is "api" in 3 bytes, the version as a uint at 3, then three 50-byte ASCII
        // names at 7, 57 and 107. The values start at 157.
        Assert.Equal(241, v103.Length);
        Assert.Equal("api"u8.ToArray(), v103[..3]);
        Assert.Equal((103u, 102u, 101u), (U(v103, 3), U(v102, 3), U(v101, 3)));
        // A name shorter than 50 bytes is padded with zero bytes to fill its slot.
        Assert.Equal(Encoding.ASCII.GetBytes("Game").Concat(new byte[46]), v103[7..57]);
        Assert.Equal("Car", Encoding.ASCII.GetString(v103, 57, 50).TrimEnd('\0'));
        Assert.Equal("Track", Encoding.ASCII.GetString(v103, 107, 50).TrimEnd('\0'));
        Assert.Equal(-1, BitConverter.ToInt32(v103, SrsGear));
        // With i running from 0 to 14, offsets 157 to 213 hold values 1 to 15. For example, i = 0
        // reads Speed = 1 at 157 and i = 14 reads SuspensionRR = 15 at 213.
        for (int i = 0; i < 15; i++)           // speed .. suspension RR, the gear aside
            if (i != 3) Assert.Equal(i + 1, F(v103, 157 + 4 * i));
        // The four terrain values are unsigned integers at 217, 221, 225 and 229, not floats.
        Assert.Equal(new[] { 16u, 17u, 18u, 19u }, Enumerable.Range(0, 4).Select(i => U(v103, 217 + 4 * i)));
        Assert.Equal((20f, 21f), (F(v103, 233), F(v103, SrsSteer)));
        // The v102 body equals v103's bytes 7 to 232, so a v102 packet is 233 bytes long and stops
        // before longitudinal velocity.
        Assert.Equal(v103[7..233], v102[7..]);
        // Versions 101 and 102 differ only in the version number.
        Assert.Equal(v102[7..], v101[7..]);

        // The standard layouts exist only for 102 and 103, and a negative version is rejected
        // outright.
        Assert.Throws<ArgumentOutOfRangeException>(() => SrsLayout.ForVersionStandard(101));
        Assert.Throws<ArgumentOutOfRangeException>(() => SrsLayout.ForVersion(-1));
        SrsLayout.ForVersion(103).Validate();
        SrsLayout.ForVersion(102).Validate();

        // Fifty ASCII characters are accepted. An empty name, 51 characters and a non-ASCII letter
        // are each refused with a message that quotes the name.
        SrsApiWriter.CheckName(new string('x', 50));
        foreach (string bad in new[] { "", new string('x', 51), "Café" })
            Assert.Contains("\"" + bad + "\"", Assert.Throws<ArgumentException>(() => SrsApiWriter.CheckName(bad)).Message);
    }

    [Fact]
    public void FlatOut4_frames_are_live_only_when_output_is_active_the_frame_valid_and_the_game_unpaused()
    {
        var m = Started(new FlatOut4Module(), Context());
        // Without any tuning file the roll gain is 1.5, so 5 degrees becomes 7.5.
        Assert.Equal(7.5f, FlatOut(m, FlatOutJson(rollDeg: 5)).Srs.Roll);
        string live = FlatOutJson(rollDeg: 5);
        // The three inputs are: paused, the OutputActive key removed entirely, and FrameValid set
        // to 0.
        foreach (string json in new[] { FlatOutJson(rollDeg: 5, paused: 1), live.Replace("\"OutputActive\":1,", ""), live.Replace("\"FrameValid\":1", "\"FrameValid\":0") })
        {
            var f = FlatOut(m, json);
            // Each of them yields the same rest frame: no roll or speed, MaxRpm 8000, gear 0 and
            // TerrainRR 2.
            Assert.Equal((0f, 0f, 8000f, 0, 2u), (f.Srs.Roll, f.Srs.Speed, f.Srs.MaxRpm, f.Srs.Gear, f.Srs.TerrainRR));
            Assert.All(f.Dirt.Values, v => Assert.Equal(0f, v));
        }
    }

    [Theory]
    [InlineData(true, false, 2f, "FlatOut 4 VR: live dials from flatout4-tuning.cfg.")]
    [InlineData(false, true, 3f, "FlatOut 4 VR: live dials from bridge-tuning.cfg (the v2.1 name).")]
    [InlineData(true, true, 2f, "bridge-tuning.cfg (the v2.1 name) is also here and is NOT used")]
    [InlineData(false, false, 1.5f, "FlatOut 4 VR: no flatout4-tuning.cfg beside the exe, so the built-in values are used.")]
    public void FlatOut4_takes_its_dials_from_the_new_tuning_file_before_the_v21_name(bool hasNew, bool hasOld, float roll, string message)
    {
        // The new file uses "key = value" with a trailing # comment, while the old one is
        // tab-separated; both forms are read.
        if (hasNew) File.WriteAllText(Path.Combine(dir, "flatout4-tuning.cfg"), "roll = 2  # new\n");
        if (hasOld) File.WriteAllText(Path.Combine(dir, "bridge-tuning.cfg"), "roll\t3\n");
        var m = Started(new FlatOut4Module(), Context());
        // Rolling by 1 degree makes the output equal the gain: 2 from the new file, 3 from the old
        // one, and 1.5 built in. When both files exist, the new one wins.
        Assert.Equal(roll, FlatOut(m, FlatOutJson(rollDeg: 1)).Srs.Roll);
        Assert.Contains(said, l => l.Contains(message));
    }

    [Fact]
    public void FlatOut4_describes_a_fault_by_the_unusable_dial_and_where_it_came_from()
    {
        // The fault text names where the bad dial came from: here the --srs-gain flag.
        var fromCli = Started(new FlatOut4Module(), Context(("--srs-gain", "roll=NaN")));
        Assert.Equal("on the command line, roll is not a number", fromCli.DescribeFault(new ArgumentException()));

        File.WriteAllText(Path.Combine(dir, "flatout4-tuning.cfg"), "surge_slew -1\n");
        var fromFile = Started(new FlatOut4Module(), Context());
        // One frame is stepped with the bad file in place before the fault is described.
        FlatOut(fromFile, FlatOutJson());
        Assert.Equal("in flatout4-tuning.cfg, surge_slew is -1 (it must be 0 or more)", fromFile.DescribeFault(new ArgumentException()));

        // With the file gone there is no bad dial, so the exception type alone picks the text, and
        // an IOException gets none.
        File.Delete(Path.Combine(dir, "flatout4-tuning.cfg"));
        var fine = Started(new FlatOut4Module(), Context());
        Assert.Equal("something sent data to the FlatOut port that is not a FlatOut 4 telemetry record", fine.DescribeFault(new InvalidOperationException()));
        Assert.Equal("a value in the game's telemetry was infinite, so a motion value became not-a-number", fine.DescribeFault(new OverflowException()));
        Assert.Null(fine.DescribeFault(new IOException()));
    }

    [Fact]
    public void The_shipped_tuning_files_hold_the_built_in_dials()
    {
        // a lap that moves every dial: swerves, slides, bumps, a hard stop and, for the racer, a
        // jump in heading and the menu at the end
        static string FlatOutLap(uint s)
        {
            // The invariant culture keeps '.' as the decimal separator whatever the machine's
            // locale is.
            static string J(string key, double v) => "\"" + key + "\":" + v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            double slip = 0.5 * Math.Sin(s * 0.2);
            // Speed swings around 30 until s = 80, then falls by 2 a step and reaches 0 at s = 95.
            // The brake value uses integer division: s = 7 gives 7 % 10 / 5 = 1, and s = 4 gives
            // 0.
            return "{" + string.Join(",", J("OutputActive", 1), J("FrameValid", 1), J("DeltaTime", 0.016), J("RaceTimeMS", s * 16),
                J("SpeedMps", s < 80 ? 30 + 10 * Math.Sin(s * 0.3) : Math.Max(0, 30 - (s - 80) * 2.0)), J("Brake", s % 10 / 5),
                J("YawSpeed", Math.Sin(s * 0.5) * (s % 20 < 3 ? 5 : 0.5)), J("PitchDegrees", 3 * Math.Sin(s * 0.4)), J("RollDegrees", s % 5),
                J("LateralSlipRL", slip), J("LateralSlipRR", slip), J("SuspensionVelocityFL", Math.Sin(s * 0.7))) + "}";
        }
        static byte[] RacerLap(uint s)
        {
            byte[] frame = RacerFrame(GalacticMagic, s, rollDeg: s % 5, speedKmh: s * 0.5f);
            // The sum s * o % 9 - 4 mixes uint and int and so becomes a long, giving values from
            // -8 to 8. For s = 1 and o = 60: 60 % 9 = 6, minus 4 is 2, doubled is 4f.
            foreach (int o in new[] { 60, 64, 76, 80, 84, 88, 92, 96, 100, 132 })
                BitConverter.TryWriteBytes(frame.AsSpan(o), (s * o % 9 - 4) * 2f);
            // Three inputs switch during the lap: the float at 136 and byte 40 at s = 50, and byte
            // 32 at s = 100.
            BitConverter.TryWriteBytes(frame.AsSpan(136), s < 50 ? 0f : 120f);
            frame[40] = (byte)(s < 50 ? 0 : 1);
            frame[32] = (byte)(s < 100 ? 1 : 0);
            return frame;
        }
        // Drive runs 140 steps, 10 ms apart for the racer, and records the send flag plus eleven
        // SRS values per step. The copied file is deleted afterwards so the next run starts
        // without it.
        List<float> Drive(IGameModule m, bool shipped, string file)
        {
            if (shipped) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            Started(m, Context());
            var sent = new List<float>();
            for (uint s = 1; s <= 140; s++)
            {
                var f = new OutputFrame();
                bool sends = m is FlatOut4Module
                    ? m.Step(new InputEvent { Kind = InputKind.Datagram, Data = Encoding.UTF8.GetBytes(FlatOutLap(s)) }, f)
                    : m.Step(new InputEvent { Kind = InputKind.MemoryFrame, Data = RacerLap(s), Timestamp = s * Stopwatch.Frequency / 100 }, f);
                sent.AddRange(new[] { sends ? 1 : 0, f.Srs.Pitch, f.Srs.Roll, f.Srs.Yaw, f.Srs.LateralVelocity, f.Srs.LateralAcceleration,
                    f.Srs.VerticalAcceleration, f.Srs.LongitudinalAcceleration, f.Srs.Speed, f.Srs.Rpm, f.Srs.MaxRpm, f.Srs.SteeringWheelAngle });
            }
            File.Delete(Path.Combine(dir, file));
            return sent;
        }
        // The run without a file must match the run with the shipped file value for value, which
        // proves the shipped file repeats the built-in dials.
        Assert.Equal(Drive(new FlatOut4Module(), false, "flatout4-tuning.cfg"), Drive(new FlatOut4Module(), true, "flatout4-tuning.cfg"));
        // This confirms the shipped file really was read, rather than silently skipped.
        Assert.Contains(said, l => l.Contains("live dials from flatout4-tuning.cfg"));
        var galactic = Modules.CreateAll().Single(g => g.Id == "galactic-racer");
        Assert.Equal(Drive(galactic, false, "galactic-racer-srs-tuning.cfg"), Drive(galactic, true, "galactic-racer-srs-tuning.cfg"));
    }

    public static TheoryData<string> SharedMemoryGames => new() { "galactic-racer", "nfs-hpr", "titanfall2" };

    [Theory]
    [MemberData(nameof(SharedMemoryGames))]
    public void Shared_memory_games_check_the_header_ease_in_on_fresh_frames_ease_out_on_stale_ones_and_stop_at_rest(string id)
    {
        IGameModule m = Started(Modules.CreateAll().Single(g => g.Id == id), Context());
        bool titan = id == "titanfall2";
        // Titan frames carry their time in seconds. Racer frames differ only in magic: NFS for
        // nfs-hpr, Galactic otherwise.
        Func<uint, long, byte[]> frame = titan ? (s, t) => Turning(TitanFrame(s, t, t / (double)Stopwatch.Frequency), t)
            : (s, _) => RacerFrame(id == "nfs-hpr" ? NfsMagic : GalacticMagic, s);
        static byte[] Turning(byte[] b, long t)           // the Titan turns at 30 degrees a second
        {
            // The heading is 30 degrees per second minus 180; for example, after 1 s it is 30 -
            // 180 = -150.
            BitConverter.TryWriteBytes(b.AsSpan(OffAngles + 4), (float)(30.0 * t / Stopwatch.Frequency % 360 - 180));
            return b;
        }
        Func<SrsFrame, float> value = titan ? f => f.Speed : f => f.Roll;
        // For the Titan the target speed is 200 × 0.0254 × 3.6 ≈ 18.29, which is why 18 serves as
        // the live threshold below.
        float target = titan ? 200 * 0.0254f * 3.6f : -12f;
        long ts = 0;
        uint seq = 0;
        float yaw = 0;
        // Each step moves ts on by 20 ms. Fresh steps send a new frame with the next sequence
        // number, while stale ones send NoNewData with no bytes. Every step also records the
        // seat's yaw.
        List<float> Run(int steps, bool fresh, Func<uint, long, byte[]> make = null) => Enumerable.Range(0, steps).Select(_ =>
        {
            ts += Stopwatch.Frequency / 50;
            SrsFrame srs = Step(m, fresh ? InputKind.MemoryFrame : InputKind.NoNewData, fresh ? (make ?? frame)(++seq, ts) : null, ts).Srs;
            yaw = srs.Yaw;
            return value(srs);
        }).ToList();

        // a version this bridge does not read is said once and keeps the rig level
        Assert.Equal(new[] { 0f, 0f }, Run(2, true, (s, t) => { var b = frame(s, t); b[4] = 2; return b; }));
        Assert.Single(said, l => l.EndsWith("version not supported (this bridge reads version 1). Sending a level rig."));

        var easedIn = Run(150, true);      // the racers' frames say 10 ms a frame: eased over 100 of them
        // A value strictly between 10% and 90% of the target shows the output was eased, not
        // jumped.
        Assert.Contains(easedIn, v => Math.Abs(v) > 0.1 * Math.Abs(target) && Math.Abs(v) < 0.9 * Math.Abs(target));
        Assert.Equal(target, easedIn[^1], 2);
        // Only the Titan, which is turning, should end with more than 5 degrees of yaw.
        Assert.Equal(titan, Math.Abs(yaw) > 5);

        var stale = Run(100, false);
        // The tenth stale step is 200 ms after the last fresh frame and still holds the target;
        // later steps ease down to zero.
        Assert.Equal(target, stale[9], 2);                  // 200 ms: still fresh
        Assert.Contains(stale, v => Math.Abs(v) > 0.1 * Math.Abs(target) && Math.Abs(v) < 0.9 * Math.Abs(target));
        Assert.Equal((0f, 0f), (stale[^1], yaw));          // the seat's yaw goes home with the rest

        Run(150, true);
        // Stopping returns a run of frames that starts at the target and ends at rest, with all
        // Dirt values at zero.
        var stop = m.Stop(StopReason.GameExited).ToList();
        Assert.Equal(target, value(stop[0].Srs), 0);
        Assert.True(stop.Count > 10);
        Assert.Equal((0f, 0f), (value(stop[^1].Srs), stop[^1].Srs.Yaw));
        Assert.All(stop[^1].Dirt.Values, v => Assert.Equal(0f, v));
    }

    [Theory]
    [InlineData(TitanLive & ~FAlive, 0, "dead")]
    [InlineData(TitanLive | FParented, 0, "parented")]
    [InlineData(TitanLive, 1, "cinematic")]
    [InlineData(TitanLive | FEjecting, 0, "ejecting")]
    [InlineData(TitanLive & ~FIsTitan, 0, "pilot on foot")]
    [InlineData(TitanLive & ~FGameRunning, 0, "menu/loading")]
    [InlineData(TitanLive, 0, "live")]
    public void Titanfall2_moves_the_rig_only_for_a_live_pilot_in_a_Titan(uint flags, int cinematic, string why)
    {
        var m = Started(new Titanfall2Module(), Context());
        float speed = 0;
        for (uint s = 1; s <= 50; s++)
        {
            // Fifty frames 20 ms apart span one second, long enough for the speed to ease past 18
            // when the Titan is live.
            long t = s * Stopwatch.Frequency / 50;
            speed = Step(m, InputKind.MemoryFrame, TitanFrame(s, t, t / (double)Stopwatch.Frequency, flags, cinematic: cinematic), t).Srs.Speed;
        }
        // The status line starts with the state's name followed by " |".
        Assert.StartsWith(why + " |", m.StatusLine());
        Assert.Equal(why == "live", speed > 18);
    }

    [Fact]
    public void SimHub_port_is_set_only_when_SimHub_is_closed_and_the_first_original_comes_back()
    {
        string settings = Path.Combine(dir, "GameSettings.json"), sidecar = Path.Combine(dir, "simhub_restore.json");
        bool running = false;
        // A new port object per call plays the part of a separate bridge run; runs share only the
        // two files and the running flag.
        SimHubDirtPort Port() => new(settings, sidecar, () => running, said.Add);
        int Now() => (int)System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(settings))["DirtRally"]["UDPPort"];

        // With no settings file at all, the user is told to set the port by hand and no file is
        // created.
        Port().Configure(20779);
        Assert.Contains("set SimHub's DiRT Rally UDP port to 20779 by hand", said[^1]);
        Assert.False(File.Exists(settings) || File.Exists(sidecar));

        File.WriteAllText(settings, "{\"DirtRally\": {\"UDPPort\": 20777}}");
        running = true;
        // While SimHub is running the port is left alone, and the file still says 20777.
        Port().Configure(20779);
        Assert.Contains("SimHub is running, so its DiRT Rally port cannot be changed now: close SimHub and start the bridge again, or set", said[^1]);
        Assert.Equal(20777, Now());

        running = false;
        // The sidecar keeps the first original, 20777, so a second change to 20780 does not
        // overwrite it.
        Port().Configure(20779);                 // then the bridge crashes
        Port().Configure(20780);                 // the next run keeps the first original
        Assert.Equal(20780, Now());
        int count = said.Count;
        // When the file already holds the requested port, nothing is written or said.
        Port().Configure(20780);
        Assert.Equal(count, said.Count);         // already that port: nothing to do

        running = true;
        // While SimHub is running the restore is put off and the sidecar is kept for the next
        // start.
        Port().Restore(withinBudget: true);
        Assert.Equal("SimHub is running, so its DiRT Rally port is put back at the bridge's next start (close SimHub first).", said[^1]);
        Assert.True(File.Exists(sidecar));
        running = false;
        // With SimHub closed, the restore writes back 20777 and deletes the sidecar even with
        // withinBudget false.
        Port().Restore(withinBudget: false);
        Assert.Equal("SimHub's DiRT Rally port put back to 20777.", said[^1]);
        Assert.Equal(20777, Now());
        Assert.False(File.Exists(sidecar));
    }
}
