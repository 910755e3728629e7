// The stand-ins' entry point: one stand-in a run, chosen by the first argument; Ctrl+C (or SIGTERM) stops it.
namespace Evrovo.TelemetryBridge.Stubs;

public static class StubProgram
{
    public static int Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; cts.Cancel(); });
        string Option(string flag, string fallback)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        switch (args.FirstOrDefault())
        {
            case "receivers": Receivers.Run(int.Parse(Option("--srs-port", "33001")), int.Parse(Option("--dirt-port", "20779")), cts.Token); return 0;
            case "flatout4": FlatOut4Game.Run(int.Parse(Option("--port", "20777")), cts.Token); return 0;
            case "galactic-racer": GalacticRacerGame.Run(cts.Token); return 0;
            case "nfs-hpr": NfsHprGame.Run(cts.Token); return 0;
            case "titanfall2": Titanfall2Game.Run(cts.Token); return 0;
            default:
                Console.WriteLine("usage: evrovo-stubs receivers [--srs-port 33001] [--dirt-port 20779]");
                Console.WriteLine("       evrovo-stubs flatout4 [--port 20777] | galactic-racer | nfs-hpr | titanfall2");
                return 2;
        }
    }
}
