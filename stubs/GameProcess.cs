// Stand-in for a game's own process: a copy of /bin/sleep under the game's process name, in a
// temporary folder, alive while the stand-in runs, so the bridge's process detection finds the game.
using System.Diagnostics;

namespace Evrovo.TelemetryBridge.Stubs;

public sealed class GameProcess : IDisposable
{
    readonly string folder;
    readonly Process process;

    public GameProcess(string name)
    {
        folder = Directory.CreateTempSubdirectory("evrovo-stub-").FullName;
        string exe = Path.Combine(folder, name);
        File.Copy("/bin/sleep", exe);
        process = Process.Start(exe, "infinity");
        Console.WriteLine($"Process {name} is running (pid {process.Id}).");
    }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
        process.Dispose();
        Directory.Delete(folder, recursive: true);
    }
}
