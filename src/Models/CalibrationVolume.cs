namespace DraneRo.Models;

/// <summary>
/// A 5-hole probe calibration loaded from a file. Cpx, Yaw, Pitch and ValidMask share one shape,
/// indexed as [x slice, CxP row, CxY column] along XAxis, CxpAxis and CxyAxis; a point whose mask
/// is false holds NaN in all three groups.
/// </summary>
public sealed record CalibrationVolume(
    string                 Name,
    string                 SourcePath,
    string                 Format,
    string                 ProbeType,
    string                 SerialNumber,
    string                 SourceDataFile,
    DateTime               GeneratedAtUtc,
    double                 CxDiffLimit,
    CalibrationPortMapping PortMapping,
    double[]               XAxis,
    double[]               CxpAxis,
    double[]               CxyAxis,
    double[,,]             Cpx,
    double[,,]             Yaw,
    double[,,]             Pitch,
    bool[,,]               ValidMask);
