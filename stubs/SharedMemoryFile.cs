// Stand-in for the named shared memory a game's motion plugin publishes in: on this machine the
// file /dev/shm/<name after its last backslash>, which the bridge's SharedMemorySource opens.
// It is left in place when the stand-in stops, so its last frame stays frozen there.
using System.IO.MemoryMappedFiles;

namespace Evrovo.TelemetryBridge.Stubs;

public sealed class SharedMemoryFile : IDisposable
{
    readonly MemoryMappedFile map;
    readonly MemoryMappedViewAccessor view;

    public SharedMemoryFile(string name, int size)
    {
        string path = "/dev/shm/" + name[(name.LastIndexOf('\\') + 1)..];
        map = MemoryMappedFile.CreateFromFile(path, FileMode.OpenOrCreate, null, size);
        view = map.CreateViewAccessor(0, size);
        Console.WriteLine($"Writing {name} at 60 Hz into {path}.");
    }

    public void Write(byte[] frame) => view.WriteArray(0, frame, 0, frame.Length);

    public void Dispose()
    {
        view.Dispose();
        map.Dispose();
    }
}
