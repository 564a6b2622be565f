namespace DraneRo.Models;

/// <summary>
/// Scanner hardware family, told apart by USB VID/PID; it selects the protocol a device speaks.
/// </summary>
public enum ScannerFamily
{
    Sc001,
    Sc002
}
