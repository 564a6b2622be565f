using System.Net;

using CommunityToolkit.Mvvm.ComponentModel;

namespace DraneRo.Models;

/// <summary>
/// This object contains all the data for a device. It is a model class that is bindable
/// via the transport's <c>Information</c> property.  Shared between the SC001
/// <c>SerialTransport</c> and the S4000 <c>UdpTransport</c> — fields are surfaced
/// per family (SC001 populates <c>MacAddress</c>; S4000 populates
/// <c>IpAddress</c>, <c>Netmask</c>, <c>Port</c>).
/// </summary>
public partial class DeviceInformation : ObservableObject
{
    /// <summary>
    /// The toolkit generates a notifying public property per field; assign the property, not the
    /// field, or bound views miss the change.
    /// </summary>
    [ObservableProperty]
    private string? _serialNumber;
    [ObservableProperty]
    private string? _canonicalId;     // e.g. "SC001-01"

    [ObservableProperty]
    private string? _firmwareVersion;

    // ── SC001 (MAC-addressed) ──────────────────────────────────────────────
    [ObservableProperty]
    private string? _macAddress;

    // ── S4000 (Ethernet) ──────────────────────────────────────────────────
    [ObservableProperty]
    private IPAddress? _ipAddress;

    [ObservableProperty]
    private IPAddress? _netmask;

    /// <summary>
    /// ushort bounds this to 0..65535; unlike the nullable fields it reads 0, not null, when unset.
    /// </summary>
    [ObservableProperty]
    private ushort _port;

    // ── Shared ────────────────────────────────────────────────────────────
    [ObservableProperty]
    private string? _sensorModel;
}
