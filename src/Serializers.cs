using System.Buffers.Binary;
using System.Text;

namespace Evrovo.TelemetryBridge;

// ---------------------------------------------------------------------------
//  Serializers: the bytes of the two outgoing packets, little-endian and packed.
// ---------------------------------------------------------------------------

/// <summary>Where each value of a Sim Racing Studio API packet sits, for one packet version.</summary>
public sealed class SrsLayout
{
    /// <summary>The game, vehicle and location fields: ASCII, padded with zeros.</summary>
    public const int NameBytes = 50;

    /// <summary>The 102 packet, 233 bytes: field, byte offset, byte length.</summary>
    static readonly (string Name, int Offset, int Length)[] Fields102 =
    [
        ("api", 0, 3), ("version", 3, 4),
        ("game", 7, NameBytes), ("vehicle", 57, NameBytes), ("location", 107, NameBytes),
        ("speed", 157, 4), ("rpm", 161, 4), ("maxRpm", 165, 4), ("gear", 169, 4),
        ("pitch", 173, 4), ("roll", 177, 4), ("yaw", 181, 4),
        ("lateralVelocity", 185, 4), ("lateralAcceleration", 189, 4),
        ("verticalAcceleration", 193, 4), ("longitudinalAcceleration", 197, 4),
        ("suspensionFL", 201, 4), ("suspensionFR", 205, 4), ("suspensionRL", 209, 4), ("suspensionRR", 213, 4),
        ("terrainFL", 217, 4), ("terrainFR", 221, 4), ("terrainRL", 225, 4), ("terrainRR", 229, 4),
    ];

    /// <summary>The 103 packet, 241 bytes: the 102 packet followed by two more values.</summary>
    static readonly (string Name, int Offset, int Length)[] Fields103 =
        [.. Fields102, ("longitudinalVelocity", 233, 4), ("steeringWheelAngle", 237, 4)];

    readonly (string Name, int Offset, int Length)[] fields;

    public uint Version { get; }
    public int Size { get; }

    SrsLayout(uint version, int size, (string Name, int Offset, int Length)[] fields)
    {
        Version = version;
        Size = size;
        this.fields = fields;
    }

    /// <summary>102 or 103 only.</summary>
    public static SrsLayout ForVersionStandard(int version) => version is 102 or 103
        ? ForVersion(version)
        : throw new ArgumentOutOfRangeException(nameof(version), version, "Sim Racing Studio packets are version 102 or 103.");

    /// <summary>103 in its own layout; any other number is written in the 102 layout.</summary>
    public static SrsLayout ForVersion(int version) => version < 0
        ? throw new ArgumentOutOfRangeException(nameof(version), version, "An SRS packet version is a whole number of 0 or more.")
        : version == 103 ? new SrsLayout(103, 241, Fields103) : new SrsLayout((uint)version, 233, Fields102);

    /// <summary>Byte offset of a field, or -1 when this layout has no such field.</summary>
    public int OffsetOf(string name)
    {
        foreach (var f in fields)
            if (f.Name == name) return f.Offset;
        return -1;
    }

    /// <summary>Throws when a field overlaps another or runs past the end of the packet.</summary>
    public void Validate()
    {
        int end = 0;
        string before = null;
        foreach (var f in fields.OrderBy(f => f.Offset))
        {
            if (f.Offset < end) throw new InvalidOperationException($"SRS {Version} layout: {f.Name} overlaps {before}.");
            if (f.Offset + f.Length > Size) throw new InvalidOperationException($"SRS {Version} layout: {f.Name} runs past the packet's {Size} bytes.");
            end = f.Offset + f.Length;
            before = f.Name;
        }
    }
}

/// <summary>Writes SrsFrames as Sim Racing Studio API packets for one game and layout.</summary>
public sealed class SrsApiWriter
{
    readonly SrsLayout layout;
    /// <summary>"api", the version and the three names: the same in every packet.</summary>
    readonly byte[] head;

    public SrsApiWriter(SrsLayout layout, SrsIdentity who)
    {
        this.layout = layout;
        head = new byte[layout.Size];
        Encoding.ASCII.GetBytes("api", head.AsSpan(layout.OffsetOf("api")));
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(layout.OffsetOf("version")), layout.Version);
        foreach (var (field, name) in new[] { ("game", who.Game), ("vehicle", who.Vehicle), ("location", who.Location) })
        {
            CheckName(name);
            Encoding.ASCII.GetBytes(name, head.AsSpan(layout.OffsetOf(field)));
        }
    }

    /// <summary>Throws ArgumentException for a name that does not fit its field as plain ASCII.</summary>
    public static void CheckName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > SrsLayout.NameBytes || name.Any(c => c < ' ' || c > '~'))
            throw new ArgumentException($"the Sim Racing Studio name \"{name}\" must be 1 to {SrsLayout.NameBytes} plain ASCII characters.");
    }

    public byte[] Serialize(SrsFrame f)
    {
        byte[] b = (byte[])head.Clone();
        void Put(string field, float v)
        {
            int o = layout.OffsetOf(field);
            if (o >= 0) BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(o), v);
        }
        void PutU(string field, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(layout.OffsetOf(field)), v);

        Put("speed", f.Speed); Put("rpm", f.Rpm); Put("maxRpm", f.MaxRpm);
        PutU("gear", (uint)f.Gear);
        Put("pitch", f.Pitch); Put("roll", f.Roll); Put("yaw", f.Yaw);
        Put("lateralVelocity", f.LateralVelocity); Put("lateralAcceleration", f.LateralAcceleration);
        Put("verticalAcceleration", f.VerticalAcceleration); Put("longitudinalAcceleration", f.LongitudinalAcceleration);
        Put("suspensionFL", f.SuspensionFL); Put("suspensionFR", f.SuspensionFR);
        Put("suspensionRL", f.SuspensionRL); Put("suspensionRR", f.SuspensionRR);
        PutU("terrainFL", f.TerrainFL); PutU("terrainFR", f.TerrainFR);
        PutU("terrainRL", f.TerrainRL); PutU("terrainRR", f.TerrainRR);
        Put("longitudinalVelocity", f.LongitudinalVelocity); Put("steeringWheelAngle", f.SteeringWheelAngle);
        return b;
    }
}

/// <summary>Writes DirtFrames as DiRT Rally extradata=3 packets: the 66 values as little-endian floats.</summary>
public sealed class DirtExtradataWriter
{
    public byte[] Serialize(DirtFrame f)
    {
        var b = new byte[DirtFrame.ByteCount];
        for (int i = 0; i < DirtFrame.FloatCount; i++)
            BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(i * 4), f.Values[i]);
        return b;
    }
}
