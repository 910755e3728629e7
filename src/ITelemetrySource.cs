using System;

namespace Evrovo.TelemetryBridge
{
    /// <summary>
    /// Where a module's raw input comes from.
    /// </summary>
    public interface ITelemetrySource : IDisposable
    {
        /// <summary>False means the game went away (very normal for these games).</summary>
        bool TryOpen(out string whyNot);
        /// <summary>Fills the shared InputEvent; false means nothing this module should use this
        /// pass (UDP timeout). A memory frame already seen is Kind.NoNewData.</summary>
        bool Next(out InputEvent e);
        /// <summary>Tick of the last new data while this source is connected.</summary>
        long LastNewData { get; }
    }

    /// <summary>
    /// NoNewData sets no Data. Datagram and MemoryFrame are the only kinds whose Data may be read.
    /// </summary>
    public enum InputKind { Datagram, MemoryFrame, NoNewData, Tick }

    public enum StopReason { GameExited, BridgeClosing, OtherGameStarted, Faulted }
}
