/*
 * Holds one outgoing frame's values: a fixed array of Dirt floats and named SRS fields, paired in
 * OutputFrame. A module fills an OutputFrame on each step, and the bridge clears and reuses it
 * between events.
 */
namespace Evrovo.TelemetryBridge;

// ---------------------------------------------------------------------------
//  Wire formats: the values of one outgoing frame.
// ---------------------------------------------------------------------------

/// <summary>The Dirt packet's 66 floats.</summary>
public sealed class DirtFrame
{
    public const int FloatCount = 66;
    /// <summary>
    /// 66 floats at four bytes each make 264 bytes.
    /// </summary>
    public const int ByteCount = 264;

    /// <summary>
    /// The array itself is never replaced; Clear zeroes it in place.
    /// </summary>
    public readonly float[] Values = new float[FloatCount];

    public void Clear() => Array.Clear(Values);
}

/// <summary>
/// One frame for Sim Racing Studio. No framing and no serializer here.
/// </summary>
public sealed class SrsFrame
{
    public float Speed;
    public float Rpm;
    public float MaxRpm;
    public int Gear;

    public float Pitch;
    public float Roll;
    public float Yaw;

    public float LateralVelocity, LongitudinalVelocity;
    public float LateralAcceleration, VerticalAcceleration, LongitudinalAcceleration;

    public float SuspensionFL, SuspensionFR, SuspensionRL, SuspensionRR;
    public uint TerrainFL, TerrainFR, TerrainRL, TerrainRR;
    public float SteeringWheelAngle;

    /// <summary>
    /// Resets every field to zero, matching the set CopyFrom copies.
    /// </summary>
    public void Clear()
    {
        Speed = Rpm = MaxRpm = 0;
        Gear = 0;
        Pitch = Roll = Yaw = 0;
        LateralVelocity = LongitudinalVelocity = 0;
        LateralAcceleration = VerticalAcceleration = LongitudinalAcceleration = 0;
        SuspensionFL = SuspensionFR = SuspensionRL = SuspensionRR = 0;
        TerrainFL = TerrainFR = TerrainRL = TerrainRR = 0;
        SteeringWheelAngle = 0;
    }

    /// <summary>
    /// Copies every field of o into this frame; o keeps its values.
    /// </summary>
    public void CopyFrom(SrsFrame o)
    {
        Speed = o.Speed; Rpm = o.Rpm; MaxRpm = o.MaxRpm; Gear = o.Gear;
        Pitch = o.Pitch; Roll = o.Roll; Yaw = o.Yaw;
        LateralVelocity = o.LateralVelocity; LongitudinalVelocity = o.LongitudinalVelocity;
        LateralAcceleration = o.LateralAcceleration;
        VerticalAcceleration = o.VerticalAcceleration; LongitudinalAcceleration = o.LongitudinalAcceleration;
        SuspensionFL = o.SuspensionFL; SuspensionFR = o.SuspensionFR; SuspensionRL = o.SuspensionRL; SuspensionRR = o.SuspensionRR;
        TerrainFL = o.TerrainFL; TerrainFR = o.TerrainFR; TerrainRL = o.TerrainRL; TerrainRR = o.TerrainRR;
        SteeringWheelAngle = o.SteeringWheelAngle;
    }
}

/// <summary>One step's output: the Dirt frame and the SRS frame.</summary>
public sealed class OutputFrame
{
    /// <summary>
    /// Both parts are readonly so the same instances persist across Clear calls.
    /// </summary>
    public readonly DirtFrame Dirt = new();
    public readonly SrsFrame Srs = new();

    /// <summary>Non-null: release Dirt, do NOT send this frame's SRS.</summary>
    public Exception FaultAfterDirt;

    /// <summary>
    /// Dropping FaultAfterDirt stops a fault from carrying into the next step.
    /// </summary>
    public void Clear()
    {
        Dirt.Clear();
        Srs.Clear();
        FaultAfterDirt = null;
    }
}
