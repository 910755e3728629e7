// Stand-in for the named shared memory a game's motion plugin publishes in: on this machine the
// file /dev/shm/<name after its last backslash>, which the bridge's SharedMemorySource opens.
// The file is deleted when the stand-in stops, as a named map goes away with the game on Windows;
// a mapping the bridge still holds open keeps reading the last frame, so its ease to rest is seen.
using System.IO.MemoryMappedFiles;
using Evrovo.TelemetryBridge.Memory;

namespace Evrovo.TelemetryBridge.Stubs;

public sealed class SharedMemoryFile : IDisposable
{
    readonly MemoryMappedFile map;
    readonly MemoryMappedViewAccessor view;
    readonly string path;

    public SharedMemoryFile(string name, int size)
    {
        path = SharedMemorySource.FilePath(name);
        map = MemoryMappedFile.CreateFromFile(path, FileMode.OpenOrCreate, null, size);
        view = map.CreateViewAccessor(0, size);
        Console.WriteLine($"Writing {name} at 60 Hz into {path}.");
    }

    public void Write(byte[] frame) => view.WriteArray(0, frame, 0, frame.Length);

    public void Dispose()
    {
        view.Dispose();
        map.Dispose();
        File.Delete(path);
    }
}
