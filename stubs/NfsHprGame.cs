// Stand-in for Need for Speed Hot Pursuit Remastered and EVROVO NFS Motion: the game's process,
// and the motion program's frames in its shared memory at 60 Hz while a race is on.
using Evrovo.TelemetryBridge.Games.NfsHpr;

namespace Evrovo.TelemetryBridge.Stubs;

public static class NfsHprGame
{
    public static void Run(CancellationToken ct) => RacerFrame.Run("NFS11Remastered",
        NfsHprModule.MappingName, NfsHprModule.MappingSize, 0x3150484E /* "NHP1" */, ct);
}
