// Stand-in for STAR WARS Galactic Racer and its motion plugin: the game's process, and the
// plugin's frames in its shared memory at 60 Hz while a race is on.
using Evrovo.TelemetryBridge.Games.GalacticRacer;

namespace Evrovo.TelemetryBridge.Stubs;

public static class GalacticRacerGame
{
    public static void Run(CancellationToken ct) => RacerFrame.Run("SWGR-Win64-Shipping",
        GalacticRacerModule.MappingName, GalacticRacerModule.MappingSize, 0x31545247 /* "GRT1" */, ct);
}
