// Stand-in for Titanfall 2 VR and the EVROVO Motion package: the game's process, and the package's
// frames in its shared memory at 60 Hz: a pilot in a Titan that walks, turns, dashes, jumps and
// takes hits, with publish stamps from Stopwatch as the package's QPC stamps.
using System.Buffers.Binary;
using System.Diagnostics;
using Evrovo.TelemetryBridge.Games.Titanfall2;
using static Evrovo.TelemetryBridge.Games.Titanfall2.Titanfall2Module;

namespace Evrovo.TelemetryBridge.Stubs;

public static class Titanfall2Game
{
    public static void Run(CancellationToken ct)
    {
        using var game = new GameProcess("Titanfall2VRLauncher");
        using var shm = new SharedMemoryFile(MappingName, MappingSize);
        using var tick = new PollTimer(60);
        var b = new byte[FrameSize];
        long start = Stopwatch.GetTimestamp(), last = start;
        double yaw = 0, x = 0, y = 0, z = 0, vx = 0, vy = 0, vz = 0, health = 10000, dodge = 100;
        for (uint seq = 1; !ct.IsCancellationRequested; seq++)
        {
            long now = Stopwatch.GetTimestamp();
            double dt = (now - last) / (double)Stopwatch.Frequency, t = (now - start) / (double)Stopwatch.Frequency;
            last = now;
            // the position follows the velocity the last frame published
            x += vx * dt; y += vy * dt; z += vz * dt;
            bool dash = t % 6 < 0.3, onGround = z <= 0 && vz <= 0;
            if (onGround) { z = 0; vz = t % 8 < 0.05 ? 250 : 0; }   // a jump every 8 s
            else vz -= 386.09 * dt;                                  // gravity, in/s²
            dodge = dash ? 60 : Math.Min(100, dodge + 20 * dt);
            health = t % 5 < 0.05 ? 9500 : Math.Min(10000, health + 100 * dt);   // a hit every 5 s
            yaw = Math.IEEERemainder(yaw + 25 * Math.Sin(t * 0.3) * dt, 360);
            double speed = (dash ? 600 : 200 + 100 * Math.Sin(t * 0.7)), r = yaw * Math.PI / 180;
            vx = speed * Math.Cos(r);
            vy = speed * Math.Sin(r);

            void F(int o, double v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), (float)v);
            void U(int o, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), v);
            U(OffMagic, 0x54324654);                 // "TF2T"
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(OffVersion), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(OffHeaderSize), OffVelocity);
            U(OffFrameSize, FrameSize);
            U(OffPublishSequence, seq);
            U(OffFlags, FGameRunning | FValidPlayer | FAlive | FIsTitan | (onGround && vz == 0 ? FOnGround : 0));
            U(OffDiscontinuities, 0);
            BinaryPrimitives.WriteDoubleLittleEndian(b.AsSpan(OffGameTime), t);
            BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(OffQpcAtPublish), (ulong)now);
            BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(OffQpcFrequency), (ulong)Stopwatch.Frequency);
            F(OffVelocity, vx); F(OffVelocity + 4, vy); F(OffVelocity + 8, vz);
            F(OffOrigin, x); F(OffOrigin + 4, y); F(OffOrigin + 8, z);
            F(OffAngles, 0); F(OffAngles + 4, yaw); F(OffAngles + 8, 0);
            F(OffEyeAngles, 10 * Math.Sin(t * 0.5)); F(OffEyeAngles + 4, yaw); F(OffEyeAngles + 8, 0);
            F(OffCameraAngles, 0); F(OffCameraAngles + 4, yaw); F(OffCameraAngles + 8, 0);
            F(OffHealth, health); F(OffMaxHealth, 10000); F(OffShield, 0); F(OffMaxShield, 2500);
            F(OffDodgePower, dodge);
            U(OffCinematicFlags, 0);
            shm.Write(b);
            tick.Wait();
        }
    }
}
