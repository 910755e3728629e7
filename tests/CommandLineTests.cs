/*
 * Runs Program.Main in the test process with Console.Out captured, checking the exit code and the
 * text written. Help and the game list return 0, a bad command line or a failed start-up check
 * returns 2, and a second running bridge returns 3.
 */
namespace Evrovo.TelemetryBridge.Tests;

/// <summary>The jobs a user starts from the command line, through Program.Main.</summary>
public class CommandLineTests
{
    /// <summary>
    /// Console.Out is restored in finally, so a Main that throws does not leave later tests writing
    /// into this StringWriter.
    /// </summary>
    static (int Code, string Out) Run(params string[] args)
    {
        var old = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { return (Program.Main(args), text.ToString()); }
        finally { Console.SetOut(old); }
    }

    [Fact]
    public void Help_lists_the_options_then_each_games_own_lines()
    {
        var (code, output) = Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("--srs-ver 103|102", output);
        Assert.Contains("--dirt on|off        SimHub DiRT Rally output (default: on for FlatOut 4 VR, Titanfall 2 VR, off for", output);
        // --log appearing before --in shows the common options come before each game's own lines.
        Assert.True(output.IndexOf("--log") < output.IndexOf("--in <port>"), output);
        Assert.Contains("--srs-gain axis=mult  FlatOut 4 VR", output);
    }

    [Fact]
    public void List_games_names_each_games_id_process_and_input()
    {
        var (code, output) = Run("--list-games");
        Assert.Equal(0, code);
        Assert.Contains("flatout4         FlatOut 4 VR (process Flatout; input UDP port 20777)", output);
        Assert.Contains(@"titanfall2       Titanfall 2 VR (process Titanfall2VRLauncher; input shared memory Local\Titanfall2TelemetryV1)", output);
        // Exactly four lines: one per supported game.
        Assert.Equal(4, output.Trim().Split('\n').Length);
    }

    [Theory]
    [InlineData("--out", "foo", "--out needs an IP address, got \"foo\".")]
    [InlineData("--out", "127.0.0.1:0", "--out: \"0\" is not a port number (1-65535).")]
    [InlineData("--srs-port", "x", "--srs-port: \"x\" is not a port number")]
    [InlineData("--srs-ver", "new", "--srs-ver needs a whole number")]
    [InlineData("--dirt", "maybe", "--dirt takes on or off.")]
    [InlineData("--quiet", "--game", "--game needs a value.")]
    public void A_bad_command_line_is_reported_in_words_with_exit_2(string flag, string value, string message)
    {
        var (code, output) = Run(flag, value);
        Assert.Equal(2, code);
        Assert.Contains("Could not read the command line: " + message, output);
    }

    [Fact]
    public void An_unknown_flag_is_noted_and_ignored()
    {
        // An unknown flag only adds a note, so --help still runs and exits 0.
        var (code, output) = Run("--turbo", "--help");
        Assert.Equal(0, code);
        Assert.Contains("Unknown option --turbo (ignored). --help lists the options.", output);
        Assert.Contains("--list-games", output);
    }

    [Fact]
    public void A_second_bridge_is_refused_with_exit_3()
    {
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // A Mutex is owned by the thread that takes it and must be released there, so a separate
        // thread holds it until release is set.
        var owner = new Thread(() =>
        {
            using var first = new Mutex(true, @"Local\EVROVO-Telemetry-Bridge");
            held.Set();
            release.Wait();
            first.ReleaseMutex();
        });
        owner.Start();
        held.Wait();
        try
        {
            // --game flatout4 makes Main go past parsing to the single-instance check.
            var (code, output) = Run("--game", "flatout4");
            Assert.Equal(3, code);
            Assert.Contains("Another EVROVO Telemetry Bridge is already running.", output);
        }
        finally { release.Set(); owner.Join(); }
    }

    [Theory]
    [InlineData("Unknown game \"nosuch\". Known: flatout4, galactic-racer, nfs-hpr, titanfall2.", "--game", "nosuch")]
    [InlineData("FlatOut 4 VR: --in needs a port number, got \"70000\".", "--in", "70000")]
    [InlineData("FlatOut 4 VR: --srs-gain needs axis=number, got \"roll\".", "--srs-gain", "roll")]
    [InlineData("FlatOut 4 VR: --srs-smooth needs a number, got \"soft\".", "--srs-smooth", "soft")]
    [InlineData("FlatOut 4 VR would listen on port 20777, which this bridge sends to.", "--srs-port", "20777")]
    [InlineData("SimHub and Sim Racing Studio would both get port 33001.", "--out", "127.0.0.1:33001")]
    public void Start_up_checks_name_the_problem_with_exit_2(string sentence, params string[] args)
    {
        var (code, output) = Run(args);
        Assert.Equal(2, code);
        Assert.Contains(sentence, output);
    }
}
