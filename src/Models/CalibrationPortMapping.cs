namespace DraneRo.Models;

/// <summary>
/// Which scanner port carries each hole of a 5-hole probe. Indices are zero-based so they index a
/// pressure array directly; calibration files give them one-based.
/// </summary>
public sealed record CalibrationPortMapping(int Central, int Top, int Bottom, int Left, int Right)
{
    /// <summary>
    /// Each of the five holes needs its own port, so the ports must be 1 to 5 and all different;
    /// anything else throws ArgumentException.
    /// </summary>
    public static CalibrationPortMapping FromOneBasedPorts(int central, int top, int bottom, int left, int right)
    {
        int[] ports = [central, top, bottom, left, right];
        if (ports.Any(port => port is < 1 or > 5) || ports.Distinct().Count() != ports.Length)
            throw new ArgumentException("Probe ports must be 1 to 5 and all different.");
        return new CalibrationPortMapping(central - 1, top - 1, bottom - 1, left - 1, right - 1);
    }
}
