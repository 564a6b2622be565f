namespace DraneRo.Models;


/// <summary>
/// One CAN 2.0 frame as surfaced by the transport.  Adapter-layer type — no PEAKCAN
/// dependency.  Shared between SLog parsing, the loopback adapter, and the
/// (deferred) Peak CAN adapter.
/// </summary>
/// <param name="Id">
/// 11-bit identifier (or 29-bit when <see cref="IsExtended"/> is true).
/// For SC001 this is the node slug; for S4000 it is the MAC-derived device id.
/// </param>
/// <param name="Data">Raw payload bytes.  Up to 8 bytes for classic CAN 2.0.</param>
/// <param name="TimestampMicroseconds">
/// Monotonic-ish timestamp.  For real hardware this comes from the transport
/// (PEAK gives you microsecond precision); for loopback it is synthesised from
/// the adapter's virtual clock.  Used to stitch ASCII + CAN streams onto a
/// common time base.
/// </param>
/// <param name="IsExtended">True for 29-bit identifier frames.</param>
/// <param name="IsRemoteRequest">True for RTR frames — no payload.</param>
public sealed record CanFrame(
    uint         Id,
    byte[]       Data,
    ulong        TimestampMicroseconds,
    bool         IsExtended         = false,
    bool         IsRemoteRequest    = false)
{
    /// <summary>Payload length in bytes (0..8 for classic CAN).</summary>
    public int Length => Data.Length;
}
