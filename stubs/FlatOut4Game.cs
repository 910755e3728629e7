// Stand-in for FlatOut 4 VR: the game's process, and its JSON telemetry datagrams at 60 Hz on
// UDP to 127.0.0.1 (port 20777 unless --port says otherwise), as a car in a race.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Evrovo.TelemetryBridge.Stubs;

public static class FlatOut4Game
{
    public static void Run(int port, CancellationToken ct)
    {
        using var game = new GameProcess("Flatout");
        using var udp = new UdpClient();
        using var tick = new PollTimer(60);
        var to = new IPEndPoint(IPAddress.Loopback, port);
        Console.WriteLine($"Sending FlatOut 4 telemetry at 60 Hz to {to}.");
        var car = new Car();
        const double dt = 1 / 60.0, maxTravel = 0.2;
        double lastTravel = maxTravel / 2;
        while (!ct.IsCancellationRequested)
        {
            car.Advance(dt);
            double travel = maxTravel / 2 + car.VerticalAccel * 0.01;
            double travelSpeed = (travel - lastTravel) / dt;
            lastTravel = travel;
            var t = new Dictionary<string, object>
            {
                ["OutputActive"] = 1, ["FrameValid"] = 1, ["Paused"] = 0,
                ["RaceTimeMS"] = car.Time * 1000, ["CurrentLapTimeMS"] = car.Time % 60 * 1000,
                ["LapCompleted"] = (int)(car.Time / 60), ["RaceLaps"] = 3, ["DistToEndOfRace"] = 9000 - car.Time * 30,
                ["DeltaTime"] = dt,
                ["PositionX"] = car.X, ["PositionY"] = car.Y, ["PositionZ"] = car.Z,
                ["SpeedMps"] = car.Speed, ["SpeedKmh"] = car.Speed * 3.6,
                ["LocalVelocityX"] = car.SideSlip, ["LocalVelocityY"] = 0, ["LocalVelocityZ"] = car.Speed,
                ["Yaw"] = car.Heading, ["Pitch"] = car.PitchDeg * Math.PI / 180, ["Roll"] = car.RollDeg * Math.PI / 180,
                ["YawDegrees"] = car.Heading * 180 / Math.PI, ["PitchDegrees"] = car.PitchDeg, ["RollDegrees"] = car.RollDeg,
                ["YawSpeed"] = car.YawRate,
                ["LateralSlipRL"] = car.SideSlip * 0.05, ["LateralSlipRR"] = car.SideSlip * 0.05,
                ["Throttle"] = car.Throttle, ["Brake"] = car.Brake, ["Clutch"] = 0, ["Steering"] = car.Steer,
                ["Gear"] = car.Gear, ["GearRaw"] = car.Gear, ["RPM"] = car.Rpm, ["RPMRatio"] = car.RpmRatio,
            };
            foreach (string w in new[] { "FL", "FR", "RL", "RR" })
            {
                t["SuspensionTravel" + w] = travel;
                t["SuspensionMaxTravel" + w] = maxTravel;
                t["SuspensionVelocity" + w] = travelSpeed;
                t["WheelRotationSpeed" + w] = car.Speed / 0.33;
            }
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(t);
            udp.Send(json, json.Length, to);
            tick.Wait();
        }
    }
}
