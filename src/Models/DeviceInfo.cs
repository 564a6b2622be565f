namespace DraneRo.Models;

/// <summary>
/// A scanner detected on a serial port, with the family classification derived
/// from its USB VID/PID.  Carrier for the picker in
/// <c>SerialDiscoveryPanel</c> and the explicit port-vs-family arguments on
/// the per-device reader/initor entry points.
/// </summary>
public record DeviceInfo(
    string        ComPort,
    string        PnpDeviceId,
    ScannerFamily Family = ScannerFamily.Sc001);
