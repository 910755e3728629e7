/*
 * Drives a whole Bridge through the Rig, one job per test. Each test sets options, fake running
 * processes, tuning files and shared-memory writers on the rig before Start, because Start builds
 * the Bridge from them, asserts that Prepare returns null and runs Bridge.Run on a background
 * thread. The test then checks two things: the lines the bridge says, through WaitSaid, and the
 * packets that reach the rig's SRS and DiRT loopback receivers. Timed behaviour is steered by
 * moving the rig's Tick clock by hand.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Evrovo.TelemetryBridge.Games.GalacticRacer;
using Evrovo.TelemetryBridge.Games.NfsHpr;
using Evrovo.TelemetryBridge.Games.Titanfall2;
using static Evrovo.TelemetryBridge.Tests.Rig;

namespace Evrovo.TelemetryBridge.Tests;

/// <summary>The jobs of a running bridge, one test each, through Bridge as Program joins it.</summary>
public class BridgeJobTests
{
    /// <summary>
    /// Reads a 50-byte ASCII field and drops its trailing NULs; the tests read offset 7 of an SRS
    /// packet, where the name of the game being sent appears.
    /// </summary>
    static string Name(byte[] srs, int offset) => Encoding.ASCII.GetString(srs, offset, 50).TrimEnd('\0');

    /// <summary>
    /// Detection polls the fake process list every 0.05 s. "Flatout" alone is sent, a second game
    /// pauses it, a process named like the older bridge is warned about, and with all closed the
    /// bridge waits again.
    /// </summary>
    [Fact]
    public void Auto_detect_sends_the_one_running_game_and_waits_otherwise()
    {
        using var rig = new Rig();
        rig.Start();
        rig.WaitSaid("Waiting for a game...");
        rig.SetRunning("Flatout", true);
        rig.WaitSaid("FlatOut 4 VR found.");
        rig.WaitSaid("Listening for FlatOut 4 VR telemetry on port " + rig.FlatOutPort + ".");
        // The datagram goes to FlatOutPort, the port the rig passed to the bridge with --in.
        rig.SendFlatOut(FlatOutJson());
        Assert.Equal("FlatOut 4 VR", Name(Receive(rig.Srs), 7));

        rig.SetRunning("SWGR-Win64-Shipping", true);
        rig.WaitSaid("STAR WARS Galactic Racer started too; pausing FlatOut 4 VR.");
        rig.WaitSaid("Two supported games are running (FlatOut 4 VR and STAR WARS Galactic Racer). Close one.");
        rig.SetRunning("FlatOut4-Telemetry-Bridge", true);
        rig.WaitSaid("FlatOut4-Telemetry-Bridge.exe is running. Close it first");
        rig.SetRunning("Flatout", false);
        rig.SetRunning("SWGR-Win64-Shipping", false);
        rig.SetRunning("FlatOut4-Telemetry-Bridge", false);
        // times: 2 counts the first waiting line and the one said after every process has closed.
        rig.WaitSaid("Waiting for a game...", times: 2);
        // Galactic Racer started while FlatOut 4 VR was running, so it was never announced as
        // found on its own.
        Assert.DoesNotContain(rig.Said, l => l.Contains("STAR WARS Galactic Racer found."));
    }

    /// <summary>
    /// A forced game is sent from its shared memory even though its process is not in the fake
    /// process list; another game starting still pauses it.
    /// </summary>
    [Fact]
    public void A_forced_game_is_sent_without_its_process_and_pauses_for_another_game()
    {
        using var rig = new Rig();
        rig.Opt.ForcedGame = "galactic-racer";
        // The writer has to exist before Start. It fills the rig's uniquely named mapping file
        // with racer frames carrying the Galactic Racer magic.
        rig.Write(GalacticRacerModule.MappingName, GalacticRacerModule.MappingSize, s => RacerFrame(GalacticMagic, s));
        rig.Start();
        rig.WaitSaid("Sending STAR WARS Galactic Racer (chosen with --game).");
        Assert.Equal("STAR WARS Galactic Racer", Name(Receive(rig.Srs), 7));

        rig.SetRunning("Flatout", true);
        rig.WaitSaid("FlatOut 4 VR started too; pausing STAR WARS Galactic Racer.");
        rig.WaitSaid("FlatOut 4 VR is running, so STAR WARS Galactic Racer (chosen with --game) is not sent until it closes.");
        // Drain throws away packets sent before the pause, so a 300 ms silence afterwards shows
        // that sending really stopped.
        Drain(rig.Srs);
        Assert.Null(Receive(rig.Srs, 300));
    }

    [Fact]
    public void FlatOut4_datagrams_become_an_SRS_and_a_DiRT_frame_with_the_tuning_read_again_each_second()
    {
        using var rig = new Rig();
        rig.Opt.ForcedGame = "flatout4";
        File.WriteAllText(rig.File("flatout4-tuning.cfg"), "roll 1\n");
        // The game sits in a second Steam library that only libraryfolders.vdf names, so finding
        // it needs the bridge to read that file.
        string library = rig.File("Games"), installed = rig.InstallFlatOut(library);
        Directory.CreateDirectory(Path.Combine(rig.Env.SteamRoot, "steamapps"));
        File.WriteAllText(Path.Combine(rig.Env.SteamRoot, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\" { \"1\" { \"path\"  \"" + library + "\" } }");
        rig.Start();
        rig.WaitSaid("Game found: " + installed + " (left as it is");
        rig.WaitSaid("Listening for FlatOut 4 VR telemetry on port " + rig.FlatOutPort + ".");

        rig.SendFlatOut(FlatOutJson(speedMps: 20, rollDeg: 5));
        byte[] srs = Receive(rig.Srs), dirt = Receive(rig.Dirt);
        Assert.Equal(241, srs.Length);
        // 20 m/s is sent, and 20 × 3.6 = 72 km/h in the SRS speed field.
        Assert.Equal(72f, F(srs, SrsSpeed), 3);
        // A roll dial of 1 leaves the 5° roll at 5.
        Assert.Equal(5f, F(srs, SrsRoll), 3);
        Assert.Equal(264, dirt.Length);
        // The DiRT packet carries the speed in metres a second at index 7.
        Assert.Equal(20f, D(dirt, 7));
        rig.WaitSaid("FlatOut 4 VR: live dials from flatout4-tuning.cfg.");

        File.WriteAllText(rig.File("flatout4-tuning.cfg"), "roll 3\n");
        rig.SendFlatOut(FlatOutJson(speedMps: 20, rollDeg: 5));
        Assert.Equal(5f, F(Receive(rig.Srs), SrsRoll), 3);          // within the second: not read yet
        // Moves the injected clock on by a second, so the next datagram rereads the tuning: roll 3
        // × 5° = 15°.
        Interlocked.Add(ref rig.Tick, 1000);
        rig.SendFlatOut(FlatOutJson(speedMps: 20, rollDeg: 5));
        Assert.Equal(15f, F(Receive(rig.Srs), SrsRoll), 3);
    }

    /// <summary>A racer's roll through the bridge: from rest, eased, to the tuned live value.</summary>
    static List<float> Rolls(Rig rig, string mapping, int size, uint magic, float live)
    {
        // Each frame has a 10° roll; the values are collected from start-up until one is within
        // 1e-3 of the tuned live roll.
        rig.Write(mapping, size, s => RacerFrame(magic, s, rollDeg: 10));
        rig.Start();
        return ReceiveUntil(rig.Srs, p => F(p, SrsRoll), r => Math.Abs(r - live) < 1e-3);
    }

    [Fact]
    public void Galactic_Racer_motion_eases_in_with_its_tuning_and_warns_of_the_plugins_flipped_axis()
    {
        using var rig = new Rig();
        rig.SetRunning("SWGR-Win64-Shipping", true);
        // roll 2 with roll_sign 1 turns the 10° frame into a live 20°; ease_in_s 0.5 makes the
        // climb slow enough to sample.
        File.WriteAllText(rig.File(GalacticRacerModule.TuningFile), "roll 2\nroll_sign 1\nease_in_s 0.5\n");
        // The motion plugin's own config, under AppData, sets RollSign to -1; the bridge is
        // expected to warn about it.
        string plugin = Path.Combine(rig.Env.UserAppData, "UnrealVRMod", "SWGR-Win64-Shipping");
        Directory.CreateDirectory(plugin);
        File.WriteAllText(Path.Combine(plugin, "galactic_racer_motion.cfg"), "RollSign = -1\nPitchSign = 1\n");

        var rolls = Rolls(rig, GalacticRacerModule.MappingName, GalacticRacerModule.MappingSize, GalacticMagic, live: 20);
        // The first packet is at rest, and a value between 10% and 90% of 20 shows that the roll
        // eased in rather than jumped.
        Assert.Equal(0f, rolls[0]);
        Assert.Contains(rolls, r => r > 2 && r < 18);
        rig.WaitSaid("Galactic Racer: the motion plugin's own settings flip RollSign (set to -1 in ");
    }

    [Fact]
    public void Need_for_Speed_motion_eases_in_with_its_tuning()
    {
        using var rig = new Rig();
        rig.SetRunning("NFS11Remastered", true);
        // roll 3 × the frame's 10° gives the live 30°.
        File.WriteAllText(rig.File(NfsHprModule.TuningFile), "roll 3\nroll_sign 1\nease_in_s 0.5\n");
        var rolls = Rolls(rig, NfsHprModule.MappingName, NfsHprModule.MappingSize, NfsMagic, live: 30);
        Assert.Equal(0f, rolls[0]);
        Assert.Contains(rolls, r => r > 3 && r < 27);
        rig.WaitSaid("Need for Speed Hot Pursuit Remastered found.");
    }

    [Fact]
    public void Titanfall2_motion_eases_in_sends_DiRT_and_cues_a_hit()
    {
        using var rig = new Rig();
        rig.SetRunning("Titanfall2VRLauncher", true);
        File.WriteAllText(rig.File(Titanfall2Module.TuningFile), "ease_in_s 0.2\n");
        // The frames carry elapsed seconds since t0, so the position at offset 60 grows at 200
        // units a second.
        long t0 = Stopwatch.GetTimestamp();
        float health = 100;
        // The lambda reads health on every frame, so changing the local later changes the frames
        // the writer sends from then on.
        rig.Write(Titanfall2Module.MappingName, Titanfall2Module.MappingSize, s =>
        {
            long now = Stopwatch.GetTimestamp();
            byte[] f = TitanFrame(s, now, (now - t0) / (double)Stopwatch.Frequency);
            // Overwrites the health of 100 that TitanFrame puts at offset 108.
            BitConverter.TryWriteBytes(f.AsSpan(108), health);
            return f;
        });
        rig.Start();
        rig.WaitSaid("Reading Titanfall 2 VR telemetry.");
        // 200 in/s × 0.0254 = 5.08 m/s, and × 3.6 = 18.288 km/h on the SRS speed field.
        var eased = ReceiveUntil(rig.Srs, p => F(p, SrsSpeed), v => Math.Abs(v - 200 * 0.0254f * 3.6f) < 1e-3);   // 200 in/s
        // A value between 1 and 17 km/h shows the speed passed through intermediate values on its
        // way to 18.288.
        Assert.Contains(eased, v => v > 1 && v < 17);
        // Old DiRT packets are drained so the one read next reflects the settled speed: 5.08 m/s,
        // to 2 places.
        Drain(rig.Dirt);
        Assert.Equal(200 * 0.0254f, D(Receive(rig.Dirt), 7), 2);

        health = 80;                                             // a hit nudges the pitch
        // Passes only if a packet's pitch rises above 0.2 within the 5 s that ReceiveUntil allows.
        ReceiveUntil(rig.Srs, p => F(p, SrsPitch), v => v > 0.2f);
    }

    /// <summary>
    /// Three runs. FlatOut 4 VR at 101 and Need for Speed at 102 both send the 233-byte layout with
    /// the version at offset 3. Titanfall 2 VR refuses 101 and sends nothing.
    /// </summary>
    [Fact]
    public void Srs_version_sets_the_layout_and_only_FlatOut4_sends_an_unknown_one()
    {
        using (var rig = new Rig())
        {
            rig.Opt.ForcedGame = "flatout4";
            rig.Opt.SrsVersion = 101;
            rig.Start();
            rig.WaitSaid("Listening for FlatOut 4 VR");
            rig.SendFlatOut(FlatOutJson());
            byte[] p = Receive(rig.Srs);
            // The version 101 packet is 233 bytes, against the 241 bytes FlatOut 4 VR sends by
            // default.
            Assert.Equal(233, p.Length);
            Assert.Equal(101u, U(p, 3));
        }
        using (var rig = new Rig())
        {
            rig.Opt.ForcedGame = "nfs-hpr";
            rig.Opt.SrsVersion = 102;
            rig.Write(NfsHprModule.MappingName, NfsHprModule.MappingSize, s => RacerFrame(NfsMagic, s));
            rig.Start();
            byte[] p = Receive(rig.Srs);
            Assert.Equal(233, p.Length);
            Assert.Equal(102u, U(p, 3));
        }
        using (var rig = new Rig())
        {
            rig.Opt.ForcedGame = "titanfall2";
            rig.Opt.SrsVersion = 101;
            rig.Start();
            rig.WaitSaid("Titanfall 2 VR: stopped sending because of an error: ArgumentOutOfRangeException: Sim Racing Studio packets are version 102 or 103.");
            Assert.Null(Receive(rig.Srs, 300));
        }
    }

    /// <summary>
    /// The --dirt option overrides each game's own choice: off silences FlatOut 4 VR's DiRT output,
    /// on makes Galactic Racer send 264-byte DiRT packets.
    /// </summary>
    [Fact]
    public void DiRT_output_follows_the_option_over_each_games_default()
    {
        using (var rig = new Rig())
        {
            rig.Opt.ForcedGame = "flatout4";
            rig.Opt.Dirt = false;
            rig.Start();
            rig.WaitSaid("Listening for FlatOut 4 VR");
            rig.SendFlatOut(FlatOutJson());
            Assert.NotNull(Receive(rig.Srs));
            Assert.Null(Receive(rig.Dirt, 300));
        }
        using (var rig = new Rig())
        {
            rig.Opt.ForcedGame = "galactic-racer";
            rig.Opt.Dirt = true;
            rig.Write(GalacticRacerModule.MappingName, GalacticRacerModule.MappingSize, s => RacerFrame(GalacticMagic, s));
            rig.Start();
            Assert.Equal(264, Receive(rig.Dirt).Length);
        }
    }

    [Fact]
    public void SimHubs_DiRT_Rally_port_is_pointed_at_the_bridge_and_put_back_at_close()
    {
        // The Other section checks that only the DirtRally port is touched and put back.
        const string settings = "{\"DirtRally\": {\"UDPPort\": 20777}, \"Other\": {\"UDPPort\": 1}}";
        // With auto on and FlatOut 4 VR installed, the port is repointed and simhub_restore.json
        // records the old one. Stop puts the port back and deletes that file.
        using (var rig = new Rig())
        {
            rig.InstallFlatOut();
            File.WriteAllText(rig.Env.SimHubSettingsPath, settings);
            rig.Start();
            rig.WaitSaid($"SimHub's DiRT Rally port set to {rig.Opt.DirtPort} (was 20777)");
            Assert.Equal(rig.Opt.DirtPort, (int)JsonNode.Parse(File.ReadAllText(rig.Env.SimHubSettingsPath))["DirtRally"]["UDPPort"]);
            Assert.True(File.Exists(rig.File("simhub_restore.json")));
            rig.Stop();
            rig.WaitSaid("SimHub's DiRT Rally port put back to 20777.");
            var back = JsonNode.Parse(File.ReadAllText(rig.Env.SimHubSettingsPath));
            Assert.Equal(20777, (int)back["DirtRally"]["UDPPort"]);
            Assert.Equal(1, (int)back["Other"]["UDPPort"]);
            Assert.False(File.Exists(rig.File("simhub_restore.json")));
        }
        // With NoAuto, the settings file must stay byte for byte as written.
        using (var rig = new Rig())
        {
            rig.Opt.NoAuto = true;
            rig.InstallFlatOut();
            File.WriteAllText(rig.Env.SimHubSettingsPath, settings);
            rig.Opt.ForcedGame = "flatout4";
            rig.Start();
            rig.WaitSaid("Listening for FlatOut 4 VR");
            rig.Stop();
            Assert.Equal(settings, File.ReadAllText(rig.Env.SimHubSettingsPath));
        }
    }

    static void BindOtherLoopback(int port) =>
        new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp).Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), port));

    [Fact]
    public void Installed_games_ports_are_opened_at_start_and_local_only_listens_on_127_0_0_1()
    {
        using (var rig = new Rig())
        {
            rig.InstallFlatOut();
            rig.Opt.LocalOnly = true;
            rig.Start();
            rig.WaitSaid("Waiting for a game...");
            // At start, one probe is made: the installed game's port, with local-only set, before
            // any game runs.
            Assert.Equal(new[] { (rig.FlatOutPort, true) }, rig.Probes);
            rig.SetRunning("Flatout", true);
            rig.WaitSaid("Listening for FlatOut 4 VR");
            BindOtherLoopback(rig.FlatOutPort);
        }
        using (var rig = new Rig())
        {
            rig.InstallFlatOut();
            rig.Opt.NoAuto = true;
            rig.Opt.ForcedGame = "flatout4";
            rig.Start();
            rig.WaitSaid("Listening for FlatOut 4 VR");
            // With NoAuto, no probes are made, and the bridge's socket on all addresses makes the
            // other loopback bind fail.
            Assert.Empty(rig.Probes);
            var refused = Assert.Throws<SocketException>(() => BindOtherLoopback(rig.FlatOutPort));
            Assert.Equal(SocketError.AddressAlreadyInUse, refused.SocketErrorCode);
        }
    }

    [Fact]
    public void A_frozen_writer_under_game_eases_to_rest_and_restarts_quietly()
    {
        using var rig = new Rig();
        rig.Opt.ForcedGame = "galactic-racer";
        File.WriteAllText(rig.File(GalacticRacerModule.TuningFile), "ease_in_s 0.2\n");
        var writer = rig.Write(GalacticRacerModule.MappingName, GalacticRacerModule.MappingSize, s => RacerFrame(GalacticMagic, s, rollDeg: 10));
        rig.Start();
        // Waits until the eased-in roll settles at -12 for the 10° frames.
        ReceiveUntil(rig.Srs, p => F(p, SrsRoll), r => r == -12f);

        // Freezing leaves the last frame, and its sequence, unchanged. After WriterGoneSeconds
        // (0.5 s here) the bridge eases to zero, and a value between -1 and -11 shows the ease.
        writer.Frozen = true;
        var rolls = ReceiveUntil(rig.Srs, p => F(p, SrsRoll), r => r == 0);
        rig.WaitSaid("STAR WARS Galactic Racer: no new telemetry for 0.5 seconds (was the game closed?). Easing to rest; sending again when it is back.");
        Assert.Contains(rolls, r => r < -1 && r > -11);

        // Once frames move again, the bridge says it is reading again, while the first sending and
        // reading lines stay single: the restart is quiet.
        writer.Frozen = false;
        rig.WaitSaid("Reading STAR WARS Galactic Racer telemetry again.");
        Assert.Single(rig.Said, l => l.StartsWith("Sending STAR WARS Galactic Racer"));
        Assert.Single(rig.Said, l => l.StartsWith("Reading STAR WARS Galactic Racer telemetry."));
    }

    [Fact]
    public void Exit_after_game_closes_the_bridge_when_the_detected_game_closes()
    {
        using var rig = new Rig();
        rig.Opt.ExitAfterGame = true;
        rig.SetRunning("Flatout", true);
        rig.Start();
        rig.WaitSaid("Listening for FlatOut 4 VR");
        rig.SetRunning("Flatout", false);
        // Ended joins the run thread for up to 5 s, so true means Run returned by itself after the
        // game closed.
        Assert.True(rig.Ended(5));
        rig.WaitSaid("The game has closed, so the bridge closes too (--exit-after-game).");
    }

    [Fact]
    public void The_status_line_counts_frames_a_second_and_the_log_keeps_the_lines_alone()
    {
        using var rig = new Rig();
        rig.Opt.ForcedGame = "flatout4";
        rig.Start();
        rig.WaitSaid("Listening for FlatOut 4 VR");
        // Three datagrams within one second are counted as 3 packets a second; the 1.3 s sleep
        // lets a status line be made after that second.
        for (int i = 0; i < 3; i++) rig.SendFlatOut(FlatOutJson(speedMps: 20));
        Thread.Sleep(1300);
        Assert.Contains(rig.Statuses, s => s.StartsWith("FlatOut 4 VR | 3 packets a second | live | 72 km/h | sent pitch["));

        string log = rig.File("bridge-log.txt");
        // Console.Out is process-wide, so it is swapped for a StringWriter and restored in
        // finally.
        var old = Console.Out;
        var console = new StringWriter();
        Console.SetOut(console);
        try
        {
            using var file = new StreamWriter(log);
            // A quiet ConsoleUi prints lines but not statuses. Its log file gets each line after a
            // date and time and two spaces, and gets no statuses.
            using var ui = new ConsoleUi(quiet: true, file);
            ui.Status("FlatOut 4 VR | 60 packets a second");
            ui.Line("FlatOut 4 VR found.");
        }
        finally { Console.SetOut(old); }
        Assert.Equal("FlatOut 4 VR found." + Environment.NewLine, console.ToString());
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  FlatOut 4 VR found.\s*$", File.ReadAllText(log));
    }

    [Fact]
    public void Prepare_says_which_tuning_file_beside_the_exe_cannot_be_read()
    {
        using var rig = new Rig();
        // A folder with the tuning file's name makes reading it fail with access denied.
        Directory.CreateDirectory(rig.File(Titanfall2Module.TuningFile));
        File.WriteAllText(rig.File("flatout4-tuning.cfg"), "roll 1\n");
        // Prepare is called without Run; it returns null, so the bad file is not fatal. The single
        // line said names only the unreadable file, not FlatOut 4 VR's good one.
        Assert.Null(new Bridge(rig.Opt, rig.Env).Prepare());
        Assert.Equal($"Titanfall 2 VR: titanfall2-srs-tuning.cfg cannot be read (Access to the path '{rig.File(Titanfall2Module.TuningFile)}' is denied).",
            Assert.Single(rig.Said));
    }

    [Fact]
    public void A_fault_in_a_game_stops_its_sending_and_the_bridge_keeps_watching()
    {
        using var rig = new Rig();
        rig.SetRunning("Flatout", true);
        rig.Start();
        rig.WaitSaid("Listening for FlatOut 4 VR");
        // A JSON array is not a telemetry record, so FlatOut 4 VR's sending stops with the error
        // line.
        rig.SendFlatOut("[1, 2, 3]");
        rig.WaitSaid("FlatOut 4 VR: stopped sending because of an error: something sent data to the FlatOut port that is not a FlatOut 4 " +
                     "telemetry record. It tries again the next time FlatOut 4 VR is started (or restart the bridge).");

        // Closing and restarting the game clears the fault: it listens a second time and sends
        // again.
        rig.SetRunning("Flatout", false);
        rig.WaitSaid("FlatOut 4 VR closed.");
        rig.SetRunning("Flatout", true);
        rig.WaitSaid("Listening for FlatOut 4 VR", times: 2);
        Drain(rig.Srs);
        rig.SendFlatOut(FlatOutJson());
        Assert.NotNull(Receive(rig.Srs));
    }
}
