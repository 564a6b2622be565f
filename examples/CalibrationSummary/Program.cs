/*
 * Top-level entry point that expects exactly one argument, parses that file into a calibration
 * volume and prints one labelled line each for its metadata, port mapping, the length and end
 * values of the three axes, and the count of valid points; any other exception is left unhandled.
 */
using System.Globalization;
using DraneRo.Services;

// Loads one calibration CSV and prints a short summary of it; a bad or missing file gives the
// parser's message on standard error and exit code 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: CalibrationSummary FILE.csv");
    return 1;
}

try
{
    var volume = new CalibrationCsvParser().Parse(args[0]);
    var ports = volume.PortMapping;
    var mask = volume.ValidMask;
    // Cast<bool> flattens the multidimensional mask so every point is counted, and mask.Length
    // below is likewise the total over all dimensions.
    var valid = mask.Cast<bool>().Count(point => point);
    FormattableString[] lines =
    [
        $"Name:           {volume.Name}",
        $"Serial number:  {volume.SerialNumber}",
        $"Probe type:     {volume.ProbeType}",
        $"Generated:      {volume.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} UTC",
        $"CxDiffLimit:    {volume.CxDiffLimit}",
        $"Ports:          central {ports.Central}, top {ports.Top}, bottom {ports.Bottom}, left {ports.Left}, right {ports.Right} (zero-based)",
        $"x axis:         {volume.XAxis.Length} values, {volume.XAxis[0]} to {volume.XAxis[^1]}",
        $"CxP axis:       {volume.CxpAxis.Length} values, {volume.CxpAxis[0]} to {volume.CxpAxis[^1]}",
        $"CxY axis:       {volume.CxyAxis.Length} values, {volume.CxyAxis[0]} to {volume.CxyAxis[^1]}",
        $"Valid points:   {valid} of {mask.Length}",
    ];
    foreach (var line in lines)
        Console.WriteLine(line.ToString(CultureInfo.InvariantCulture));
    return 0;
}
catch (Exception ex) when (ex is InvalidDataException or FileNotFoundException)
{
    // For a missing file the file name is appended to the message so the path the user gave is
    // visible.
    Console.Error.WriteLine(ex is FileNotFoundException notFound ? $"{notFound.Message} {notFound.FileName}" : ex.Message);
    return 1;
}
