// The stand-in games' car: it accelerates, brakes and steers around a track, and every car game
// stand-in sends its motion in that game's own format.
namespace Evrovo.TelemetryBridge.Stubs;

public sealed class Car
{
    public double Time, Speed = 30, Steer, Heading, YawRate, ForwardAccel, LateralAccel, VerticalAccel;
    public double X, Y, Z, PitchDeg, RollDeg, SideSlip, Throttle, Brake, Rpm, RpmRatio;
    public int Gear;

    /// <summary>Moves the car on by dt seconds.</summary>
    public void Advance(double dt)
    {
        Time += dt;
        double speed = 30 + 20 * Math.Sin(Time * 0.5);        // m/s: up to 50, braking down to 10
        ForwardAccel = (speed - Speed) / dt;
        Speed = speed;
        Steer = 0.6 * Math.Sin(Time * 0.8);                    // -1 left .. 1 right
        YawRate = Steer * Speed / 50;                          // rad/s
        Heading = Math.IEEERemainder(Heading + YawRate * dt, 2 * Math.PI);
        LateralAccel = Speed * YawRate;
        VerticalAccel = 1.5 * Math.Sin(Time * 9);              // road bumps, m/s²
        X += Speed * Math.Sin(Heading) * dt;
        Z += Speed * Math.Cos(Heading) * dt;
        Y = 2 * Math.Sin(Time * 0.1);
        PitchDeg = -ForwardAccel * 0.25;
        RollDeg = LateralAccel * 0.3;
        SideSlip = Steer * Speed * 0.02;                       // m/s sideways
        Throttle = ForwardAccel > 0 ? 1 : 0;
        Brake = ForwardAccel < 0 ? Math.Min(1, -ForwardAccel / 10) : 0;
        Gear = 1 + Math.Min(5, (int)(Speed / 10));
        Rpm = 2000 + Speed % 10 / 10 * 5000;
        RpmRatio = Rpm / 8000;
    }
}
