// The version-1 frame that STAR WARS Galactic Racer's motion plugin and EVROVO NFS Motion both
// publish (216 bytes, little-endian; only the magic differs), written by their stand-ins.
using System.Buffers.Binary;

namespace Evrovo.TelemetryBridge.Stubs;

public static class RacerFrame
{
    const int FrameSize = 216;

    /// <summary>Publishes the car at 60 Hz into the game's shared memory until cancelled.</summary>
    public static void Run(string process, string mappingName, int mappingSize, uint magic, CancellationToken ct)
    {
        using var game = new GameProcess(process);
        using var shm = new SharedMemoryFile(mappingName, mappingSize);
        using var tick = new PollTimer(60);
        var car = new Car();
        var b = new byte[FrameSize];
        const float dt = 1 / 60f;
        for (uint seq = 1; !ct.IsCancellationRequested; seq++)
        {
            car.Advance(dt);
            void F(int o, double v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), (float)v);
            void U(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), v);
            U(0, magic);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), 1);     // version
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), 48);    // header size
            U(8, FrameSize);
            U(12, seq);                   // publish sequence
            F(20, dt);                    // frame time
            U(28, 0); U(32, 1); U(36, 1); U(44, 0);   // on track: race loaded, player driving, no pause or replay
            U(40, 0);                     // discontinuities
            F(48, car.Speed); F(52, car.Speed * 3.6);
            F(60, car.Rpm); F(64, car.RpmRatio);
            F(76, car.Steer);
            F(80, car.SideSlip); F(84, 0); F(88, car.Speed);                      // body velocity: side, up, forward
            F(92, car.LateralAccel); F(96, car.VerticalAccel); F(100, car.ForwardAccel);
            F(116, car.RollDeg * Math.PI / 180); F(120, car.PitchDeg * Math.PI / 180);
            F(128, car.RollDeg); F(132, car.PitchDeg); F(136, car.Heading * 180 / Math.PI);
            F(164, car.X); F(168, car.Y); F(172, car.Z);
            shm.Write(b);
            tick.Wait();
        }
    }
}
