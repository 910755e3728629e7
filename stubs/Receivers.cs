// Stand-in for Sim Racing Studio and SimHub: listens on 127.0.0.1 for the bridge's SRS API packets
// (102 and 103 layouts) and its DiRT Rally extradata=3 packets, decodes them and prints, once a
// second, how many arrived and the latest values.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Evrovo.TelemetryBridge.Stubs;

public static class Receivers
{
    public static void Run(int srsPort, int dirtPort, CancellationToken ct)
    {
        using var srs = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        using var dirt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        srs.Bind(new IPEndPoint(IPAddress.Loopback, srsPort));
        dirt.Bind(new IPEndPoint(IPAddress.Loopback, dirtPort));
        Console.WriteLine($"Sim Racing Studio stand-in on 127.0.0.1:{srsPort}, SimHub stand-in on 127.0.0.1:{dirtPort}.");
        var buf = new byte[2048];
        int srsCount = 0, dirtCount = 0;
        string srsLine = null, dirtLine = null;
        long due = Environment.TickCount64 + 1000;
        while (!ct.IsCancellationRequested)
        {
            var ready = new List<Socket> { srs, dirt };
            Socket.Select(ready, null, null, 100_000);
            foreach (var s in ready)
            {
                int n = s.Receive(buf);
                if (s == srs) { srsCount++; srsLine = Srs(buf[..n]); }
                else { dirtCount++; dirtLine = Dirt(buf[..n]); }
            }
            if (Environment.TickCount64 < due) continue;
            due += 1000;
            Console.WriteLine($"SRS  {srsCount,4} packets  {srsLine ?? "-"}");
            Console.WriteLine($"DiRT {dirtCount,4} packets  {dirtLine ?? "-"}");
            srsCount = dirtCount = 0;
        }
    }

    /// <summary>An SRS API packet: 233 bytes in the 102 layout, 241 in the 103 layout.</summary>
    static string Srs(byte[] p)
    {
        if ((p.Length != 233 && p.Length != 241) || !p.AsSpan(0, 3).SequenceEqual("api"u8)) return $"not an SRS packet ({p.Length} bytes)";
        float F(int o) => BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(o));
        string Name(int o) => Encoding.ASCII.GetString(p, o, 50).TrimEnd('\0');
        string line = $"v{BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(3))} {Name(7)} / {Name(57)} / {Name(107)} | " +
            $"speed {F(157):F1} rpm {F(161):F0} gear {BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(169))} | " +
            $"pitch {F(173):F2} roll {F(177):F2} yaw {F(181):F1} | traction {F(185):F2} sway {F(189):F2} heave {F(193):F2} surge {F(197):F2}";
        return p.Length == 241 ? line + $" steer {F(237):F1}" : line;
    }

    /// <summary>A DiRT Rally extradata=3 packet: 66 floats.</summary>
    static string Dirt(byte[] p)
    {
        if (p.Length != 264) return $"not a DiRT packet ({p.Length} bytes)";
        float F(int i) => BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(i * 4));
        return $"speed {F(7):F1} m/s steer {F(30):F2} sway {F(34):F2} G surge {F(35):F2} G rpm {F(37) * 10:F0}";
    }
}
