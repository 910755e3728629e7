using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Evrovo.TelemetryBridge;

/// <summary>A game's telemetry as UDP datagrams on one port.</summary>
public sealed class UdpDatagramSource : ITelemetrySource
{
    readonly int port;
    readonly bool localOnly;
    readonly string busyHint;
    readonly int timeoutMs;
    readonly byte[] buffer = new byte[65536];
    Socket socket;

    public UdpDatagramSource(int port, bool localOnly, string busyHint, int timeoutMs)
    {
        this.port = port;
        this.localOnly = localOnly;
        this.busyHint = busyHint;
        this.timeoutMs = timeoutMs;
    }

    public long LastNewData { get; private set; }

    /// <summary>A socket bound to the port on 127.0.0.1 (localOnly) or on every address, without
    /// address reuse, so a port that another program holds fails here.</summary>
    static Socket Bind(int port, bool localOnly)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try { s.Bind(new IPEndPoint(localOnly ? IPAddress.Loopback : IPAddress.Any, port)); }
        catch { s.Dispose(); throw; }
        return s;
    }

    /// <summary>Binds the port and closes it at once; throws when it cannot.</summary>
    public static void Probe(int port, bool localOnly) => Bind(port, localOnly).Dispose();

    public bool TryOpen(out string whyNot)
    {
        try
        {
            socket = Bind(port, localOnly);
        }
        catch (SocketException ex)
        {
            whyNot = (ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"Port {port} is in use by another program, so the telemetry cannot be received."
                : $"Could not listen on port {port} ({ex.Message}).") + (busyHint == null ? "" : " " + busyHint);
            return false;
        }
        LastNewData = Stopwatch.GetTimestamp();
        whyNot = null;
        return true;
    }

    public bool Next(out InputEvent e)
    {
        e = default;
        try
        {
            if (!socket.Poll(timeoutMs * 1000, SelectMode.SelectRead)) return false;
            int n = socket.Receive(buffer);
            LastNewData = Stopwatch.GetTimestamp();
            e = new InputEvent { Kind = InputKind.Datagram, Data = buffer.AsMemory(0, n), Timestamp = LastNewData };
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose() => socket?.Dispose();
}

/// <summary>Ticks at a steady rate. A caller that comes late gets the tick it missed at once, then
/// the schedule goes on: missed ticks are not made up in a burst.</summary>
public sealed class PollTimer : IDisposable
{
    readonly PeriodicTimer timer;

    public PollTimer(double hz) => timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / hz));

    /// <summary>Blocks until the next tick.</summary>
    public void Wait() => timer.WaitForNextTickAsync().AsTask().Wait();

    public void Dispose() => timer.Dispose();
}
