using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace Evrovo.TelemetryBridge.Memory;

/// <summary>
/// A game's telemetry as one frame that its writer keeps rewriting in named shared memory, read
/// at a steady rate. Named maps exist only on Windows; elsewhere the map is the file
/// /dev/shm/&lt;name after its last backslash&gt;.
/// </summary>
public sealed class SharedMemorySource : ITelemetrySource
{
    readonly string name;
    readonly int size;
    readonly string waitingHint;
    readonly PollTimer timer;
    byte[] copy, last;
    MemoryMappedFile map;
    MemoryMappedViewAccessor view;

    public SharedMemorySource(string name, int size, string waitingHint, int hz)
    {
        this.name = name;
        this.size = size;
        this.waitingHint = waitingHint;
        timer = new PollTimer(hz);
        copy = new byte[size];
        last = new byte[size];
    }

    public long LastNewData { get; private set; }

    /// <summary>The file that stands for the map off Windows: /dev/shm/&lt;name after its last backslash&gt;.</summary>
    public static string FilePath(string name) => "/dev/shm/" + name[(name.LastIndexOf('\\') + 1)..];

    public bool TryOpen(out string whyNot)
    {
        try
        {
            map = OperatingSystem.IsWindows()
                ? MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read)
                : MemoryMappedFile.CreateFromFile(
                    new FileStream(FilePath(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                    null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, leaveOpen: false);
            view = map.CreateViewAccessor(0, size, MemoryMappedFileAccess.Read);
        }
        catch (Exception)
        {
            Close();
            whyNot = "Waiting for the shared memory " + name + "." + (waitingHint == null ? "" : " " + waitingHint);
            return false;
        }
        LastNewData = Stopwatch.GetTimestamp();
        whyNot = null;
        return true;
    }

    /// <summary>Waits for the next tick, then copies the frame: MemoryFrame when it changed since
    /// the last copy, NoNewData when it did not.</summary>
    public bool Next(out InputEvent e)
    {
        timer.Wait();
        view.ReadArray(0, copy, 0, size);
        long now = Stopwatch.GetTimestamp();
        if (copy.AsSpan().SequenceEqual(last))
        {
            e = new InputEvent { Kind = InputKind.NoNewData, Timestamp = now };
            return true;
        }
        (copy, last) = (last, copy);
        LastNewData = now;
        e = new InputEvent { Kind = InputKind.MemoryFrame, Data = last, Timestamp = now };
        return true;
    }

    void Close()
    {
        view?.Dispose();
        map?.Dispose();
        view = null;
        map = null;
    }

    public void Dispose()
    {
        Close();
        timer.Dispose();
    }
}
