/*
 * Reads a five-hole probe calibration table from CSV text and turns it into a CalibrationVolume.
 * Raw lines are split into numbered rows. One META,Format record picks the parser. The version 1.0
 * parser reads header records up to BEGIN_DATA, then reads the three data groups in a fixed order.
 * A single row cursor moves through the list and ends exactly at the last row. Each violation
 * throws InvalidDataException, with the source line number where one is known.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using DraneRo.Models;

namespace DraneRo.Services;

/// <summary>
/// Holds no instance state, since every helper is static, so one instance can parse any number of
/// files.
/// </summary>
public sealed class CalibrationCsvParser
{
    public const string ExpectedFormat = "1.0";
    /// <summary>
    /// Order matters: the header's GroupOrder must match this sequence element by element, and the
    /// data groups are read in this order.
    /// </summary>
    private static readonly string[] ExpectedGroups = ["Cpx", "Yaw", "Pitch"];

    /// <summary>
    /// Checks the path before opening it, so an empty path and a missing file give distinct
    /// exceptions rather than a reader failure.
    /// </summary>
    public CalibrationVolume Parse(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new InvalidDataException("Calibration file path is empty.");
        if (!File.Exists(filePath))
            throw new FileNotFoundException("Calibration file not found.", filePath);

        // A byte order mark, if present, selects the encoding; the reader is disposed when Parse
        // returns, after all rows have been read into memory.
        using var reader = new StreamReader(filePath, detectEncodingFromByteOrderMarks: true);
        return ParseRows(ReadRows(reader), filePath);
    }

    public CalibrationVolume Parse(IEnumerable<string> lines, string sourcePath)
    {
        using var reader = new StringReader(string.Join(Environment.NewLine, lines));
        return ParseRows(ReadRows(reader), sourcePath);
    }

    /// <summary>
    /// Dispatches on the format value before any other validation, so an unsupported version is
    /// reported as such rather than as an unknown key.
    /// </summary>
    private static CalibrationVolume ParseRows(List<CsvRow> rows, string sourcePath)
    {
        if (rows.Count == 0)
            throw new InvalidDataException("Calibration CSV is empty.");

        // Scans every row, including those after BEGIN_DATA. A second Format record or one with
        // extra fields is rejected here, before the version parser sees it.
        var formatRows = rows
            .Where(row => row.Fields.Length >= 2 && row.Fields[0] == "META" && row.Fields[1] == "Format")
            .ToArray();
        if (formatRows.Length != 1 || formatRows[0].Fields.Length != 3)
            throw new InvalidDataException("Calibration CSV must contain one META,Format record.");

        return formatRows[0].Fields[2] switch
        {
            ExpectedFormat => ParseVersion1(rows, sourcePath),
            var format => throw new InvalidDataException($"Calibration CSV format '{format}' is not supported. Expected {ExpectedFormat}.")
        };
    }

    /// <summary>
    /// Each header value starts as null so that RequireMetadata can detect any that never appeared.
    /// Once BEGIN_DATA is found, the values are cross-checked against each other and against the
    /// axis records before any data is read.
    /// </summary>
    private static CalibrationVolume ParseVersion1(List<CsvRow> rows, string sourcePath)
    {
        // Ordinal comparison makes keys case-sensitive, and every key is recorded before it is
        // checked against the known names.
        var metadataKeys = new HashSet<string>(StringComparer.Ordinal);
        string? format = null;
        string? serialNumber = null;
        string? sourceDataFile = null;
        DateTime? generatedAtUtc = null;
        double? cxDiffLimit = null;
        string? probeType = null;
        int? portCentral = null, portTop = null, portBottom = null, portLeft = null, portRight = null;
        int? groupCount = null;
        string[]? groupOrder = null;
        int? sliceCount = null, rowCount = null, colCount = null;
        string? rowAxisName = null, colAxisName = null;
        double[]? xAxis = null, cxpAxis = null, cxyAxis = null;
        var sawData = false;

        // Declared outside the loop because the data groups continue from where the header loop
        // stops.
        var cursor = 0;
        for (; cursor < rows.Count; cursor++)
        {
            var row = rows[cursor];
            var parts = row.Fields;
            // ReadRows drops rows with no fields, so parts[0] always exists here.
            if (parts[0] == "BEGIN_DATA")
            {
                EnsureExactFieldCount(parts, 1, row.LineNumber, "BEGIN_DATA");
                sawData = true;
                // Needed because break skips the loop's own increment; without it, ParseGroup
                // would start at the BEGIN_DATA row and reject it as a non-GROUP record.
                cursor++;
                break;
            }

            switch (parts[0])
            {
                case "META":
                    EnsureMinimumFieldCount(parts, 3, row.LineNumber, "META");
                    var key = parts[1];
                    if (!metadataKeys.Add(key))
                        throw new InvalidDataException($"Line {row.LineNumber}: Duplicate META key '{key}'.");
                    switch (key)
                    {
                        case "Format": EnsureExactFieldCount(parts, 3, row.LineNumber, key); format = parts[2]; break;
                        case "SerialNumber": EnsureExactFieldCount(parts, 3, row.LineNumber, key); serialNumber = RequireText(parts[2], row.LineNumber, key); break;
                        case "SourceFile": EnsureExactFieldCount(parts, 3, row.LineNumber, key); sourceDataFile = RequireText(parts[2], row.LineNumber, key); break;
                        case "GeneratedAtUtc": EnsureExactFieldCount(parts, 3, row.LineNumber, key); generatedAtUtc = ParseUtcTimestamp(parts[2], row.LineNumber); break;
                        case "CxDiffLimit": EnsureExactFieldCount(parts, 3, row.LineNumber, key); cxDiffLimit = ParsePositiveDouble(parts[2], row.LineNumber, key); break;
                        case "ProbeType": EnsureExactFieldCount(parts, 3, row.LineNumber, key); probeType = RequireText(parts[2], row.LineNumber, key); break;
                        case "PortCentral": EnsureExactFieldCount(parts, 3, row.LineNumber, key); portCentral = ParsePort(parts[2], row.LineNumber, key); break;
                        case "PortTop": EnsureExactFieldCount(parts, 3, row.LineNumber, key); portTop = ParsePort(parts[2], row.LineNumber, key); break;
                        case "PortBottom": EnsureExactFieldCount(parts, 3, row.LineNumber, key); portBottom = ParsePort(parts[2], row.LineNumber, key); break;
                        case "PortLeft": EnsureExactFieldCount(parts, 3, row.LineNumber, key); portLeft = ParsePort(parts[2], row.LineNumber, key); break;
                        case "PortRight": EnsureExactFieldCount(parts, 3, row.LineNumber, key); portRight = ParsePort(parts[2], row.LineNumber, key); break;
                        case "GroupCount": EnsureExactFieldCount(parts, 3, row.LineNumber, key); groupCount = ParsePositiveInt(parts[2], row.LineNumber, key); break;
                        // Exactly five fields means the key plus three names, so parts[2..] always
                        // has three elements.
                        case "GroupOrder": EnsureExactFieldCount(parts, 5, row.LineNumber, key); groupOrder = parts[2..]; break;
                        case "SliceCount": EnsureExactFieldCount(parts, 3, row.LineNumber, key); sliceCount = ParsePositiveInt(parts[2], row.LineNumber, key); break;
                        case "RowCount": EnsureExactFieldCount(parts, 3, row.LineNumber, key); rowCount = ParsePositiveInt(parts[2], row.LineNumber, key); break;
                        case "ColCount": EnsureExactFieldCount(parts, 3, row.LineNumber, key); colCount = ParsePositiveInt(parts[2], row.LineNumber, key); break;
                        case "RowAxisName": EnsureExactFieldCount(parts, 3, row.LineNumber, key); rowAxisName = parts[2]; break;
                        case "ColAxisName": EnsureExactFieldCount(parts, 3, row.LineNumber, key); colAxisName = parts[2]; break;
                        default: throw new InvalidDataException($"Line {row.LineNumber}: Unknown META key '{key}' for format {ExpectedFormat}.");
                    }
                    break;

                // Each axis may appear once; a repeat would otherwise silently replace the earlier
                // one.
                case "AXIS_X": if (xAxis is not null) throw new InvalidDataException($"Line {row.LineNumber}: Duplicate AXIS_X record."); xAxis = ParseAxis(parts, row.LineNumber, "AXIS_X"); break;
                case "AXIS_CXP": if (cxpAxis is not null) throw new InvalidDataException($"Line {row.LineNumber}: Duplicate AXIS_CXP record."); cxpAxis = ParseAxis(parts, row.LineNumber, "AXIS_CXP"); break;
                case "AXIS_CXY": if (cxyAxis is not null) throw new InvalidDataException($"Line {row.LineNumber}: Duplicate AXIS_CXY record."); cxyAxis = ParseAxis(parts, row.LineNumber, "AXIS_CXY"); break;
                default: throw new InvalidDataException($"Line {row.LineNumber}: Unexpected record '{parts[0]}' before BEGIN_DATA.");
            }
        }

        if (!sawData)
            throw new InvalidDataException("Calibration CSV is missing BEGIN_DATA.");
        // Checks presence only; the statements that follow check each value.
        RequireMetadata(format, serialNumber, sourceDataFile, generatedAtUtc, cxDiffLimit, probeType, portCentral, portTop, portBottom, portLeft, portRight, groupCount, groupOrder, sliceCount, rowCount, colCount, rowAxisName, colAxisName);
        if (format != ExpectedFormat)
            throw new InvalidDataException($"Calibration CSV format '{format}' is not supported. Expected {ExpectedFormat}.");
        if (probeType != "5-hole")
            throw new InvalidDataException("Calibration CSV probe type must be 5-hole for format 1.0.");
        // groupCount must be 3, and the names must be Cpx, Yaw, Pitch in that order, compared
        // case-sensitively.
        if (groupCount != ExpectedGroups.Length || groupOrder is null || !ExpectedGroups.SequenceEqual(groupOrder, StringComparer.Ordinal))
            throw new InvalidDataException("Calibration CSV group order must be Cpx, Yaw, Pitch.");
        if (rowAxisName != "CxP" || colAxisName != "CxY")
            throw new InvalidDataException("Calibration CSV axis names must be CxP and CxY.");
        if (xAxis is null || cxpAxis is null || cxyAxis is null)
            throw new InvalidDataException("Calibration CSV is missing one or more axis records.");
        // The metadata counts size the data arrays, so they must agree with the axes that
        // ParseGroup uses to drive its loops.
        if (xAxis.Length != sliceCount || cxpAxis.Length != rowCount || cxyAxis.Length != colCount)
            throw new InvalidDataException("Calibration CSV axis lengths do not match the metadata counts.");
        ValidateIncreasingAxis(xAxis, "x");
        ValidateIncreasingAxis(cxpAxis, "CxP");
        ValidateIncreasingAxis(cxyAxis, "CxY");
        // The null-forgiving operator relies on RequireMetadata having already rejected a missing
        // CxDiffLimit.
        var diffLimit = cxDiffLimit!.Value;
        // Both axes must span from -limit to +limit. For example, with a limit of 1.5, a CxP axis
        // of [-2, 0, 2] passes, but [-1, 0, 2] fails because -1 > -1.5.
        if (cxpAxis[0] > -diffLimit || cxpAxis[^1] < diffLimit || cxyAxis[0] > -diffLimit || cxyAxis[^1] < diffLimit)
            throw new InvalidDataException("The CxP and CxY axes must cover CxDiffLimit.");

        CalibrationPortMapping portMapping;
        try
        {
            // Any ArgumentException from the port mapping is rethrown as InvalidDataException, so
            // callers catch a single exception type for bad input.
            portMapping = CalibrationPortMapping.FromOneBasedPorts(portCentral!.Value, portTop!.Value, portBottom!.Value, portLeft!.Value, portRight!.Value);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }

        // The arrays are indexed [slice, row, col], matching the x, CxP and CxY axes.
        var cpx = new double[sliceCount!.Value, rowCount!.Value, colCount!.Value];
        var yaw = new double[sliceCount.Value, rowCount.Value, colCount.Value];
        var pitch = new double[sliceCount.Value, rowCount.Value, colCount.Value];

        // The cursor is passed by ref so each group starts where the previous one ended. With 2
        // slices and 3 rows, each group uses 1 GROUP + 2 × (1 SLICE_X + 3 DATA) = 9 rows.
        ParseGroup(rows, ref cursor, "Cpx", xAxis, cpx);
        ParseGroup(rows, ref cursor, "Yaw", xAxis, yaw);
        ParseGroup(rows, ref cursor, "Pitch", xAxis, pitch);

        // Any row left after the Pitch group is an error, so trailing records cannot go unnoticed.
        if (cursor != rows.Count)
            throw new InvalidDataException($"Line {rows[cursor].LineNumber}: Unexpected data after the Pitch group.");

        var validMask = BuildAndValidateMask(cpx, yaw, pitch);

        // The volume name is the file name without its extension, so probe7.csv becomes probe7.
        return new CalibrationVolume(
            Path.GetFileNameWithoutExtension(sourcePath), sourcePath, ExpectedFormat,
            "5-hole", serialNumber!, sourceDataFile!, generatedAtUtc!.Value, diffLimit,
            portMapping, xAxis, cxpAxis, cxyAxis, cpx, yaw, pitch, validMask);
    }

    /// <summary>
    /// Uses the Visual Basic TextFieldParser for comma splitting with quoted fields. Whitespace
    /// inside fields is kept, so later exact-text comparisons see the raw text.
    /// </summary>
    private static List<CsvRow> ReadRows(TextReader reader)
    {
        var rows = new List<CsvRow>();
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(reader)
        {
            TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(",");
        try
        {
            while (!parser.EndOfData)
            {
                // Read before ReadFields, so the number is the line on which the record starts;
                // checked makes an out-of-range count throw instead of wrapping.
                var lineNumber = checked((int)parser.LineNumber);
                var fields = parser.ReadFields();
                // Rows whose fields are all empty or whitespace, and any empty field array, are
                // skipped. This keeps blank or comma-only lines out of the strict sequence checks.
                if (fields is not null && !fields.All(string.IsNullOrWhiteSpace))
                    rows.Add(new CsvRow(lineNumber, fields));
            }
        }
        catch (Microsoft.VisualBasic.FileIO.MalformedLineException ex)
        {
            // Rewraps the quoting error with its line number, so all parse failures share one
            // exception type.
            throw new InvalidDataException($"Line {ex.LineNumber}: Invalid CSV quoting.", ex);
        }
        return rows;
    }

    /// <summary>
    /// Consumes one GROUP row, then a SLICE_X row and cxpCount DATA rows for each x-axis value,
    /// advancing the shared cursor past everything it reads.
    /// </summary>
    private static void ParseGroup(List<CsvRow> rows, ref int cursor, string expectedGroupName, double[] expectedXAxis, double[,,] destination)
    {
        if (cursor >= rows.Count) throw new InvalidDataException($"Missing GROUP,{expectedGroupName} record.");
        var groupRow = rows[cursor++];
        EnsureExactFieldCount(groupRow.Fields, 2, groupRow.LineNumber, "GROUP");
        if (groupRow.Fields[0] != "GROUP" || groupRow.Fields[1] != expectedGroupName)
            throw new InvalidDataException($"Line {groupRow.LineNumber}: Expected GROUP,{expectedGroupName}.");

        var cxpCount = destination.GetLength(1);
        var cxyCount = destination.GetLength(2);
        for (var sliceIndex = 0; sliceIndex < expectedXAxis.Length; sliceIndex++)
        {
            if (cursor >= rows.Count) throw new InvalidDataException($"Missing SLICE_X record for group {expectedGroupName}.");
            var sliceRow = rows[cursor++];
            EnsureExactFieldCount(sliceRow.Fields, 2, sliceRow.LineNumber, "SLICE_X");
            if (sliceRow.Fields[0] != "SLICE_X") throw new InvalidDataException($"Line {sliceRow.LineNumber}: Expected SLICE_X for group {expectedGroupName}.");
            var xValue = ParseFiniteDouble(sliceRow.Fields[1], sliceRow.LineNumber, "SLICE_X");
            // Uses an absolute tolerance of 1e-9, so a slice written as 0.5000000001 still matches
            // an axis value of 0.5.
            if (Math.Abs(xValue - expectedXAxis[sliceIndex]) > 1e-9) throw new InvalidDataException($"Line {sliceRow.LineNumber}: SLICE_X value {xValue} does not match {expectedXAxis[sliceIndex]}.");

            for (var rowIndex = 0; rowIndex < cxpCount; rowIndex++)
            {
                if (cursor >= rows.Count) throw new InvalidDataException($"Missing DATA row for group {expectedGroupName}, slice {xValue}.");
                var dataRow = rows[cursor++];
                if (dataRow.Fields.Length == 0 || dataRow.Fields[0] != "DATA") throw new InvalidDataException($"Line {dataRow.LineNumber}: Expected DATA row for group {expectedGroupName}, slice {xValue}.");
                // The count is one more than cxyCount because field 0 holds the DATA label.
                if (dataRow.Fields.Length != cxyCount + 1) throw new InvalidDataException($"Line {dataRow.LineNumber}: DATA row must contain {cxyCount} values.");
                for (var colIndex = 0; colIndex < cxyCount; colIndex++)
                    destination[sliceIndex, rowIndex, colIndex] = ParseDataDouble(dataRow.Fields[colIndex + 1], dataRow.LineNumber);
            }
        }
    }

    /// <summary>
    /// Requires that Cpx, Yaw and Pitch are all NaN or all numeric at each grid point. The returned
    /// mask is true where all three hold values.
    /// </summary>
    private static bool[,,] BuildAndValidateMask(double[,,] cpx, double[,,] yaw, double[,,] pitch)
    {
        var xCount = cpx.GetLength(0); var cxpCount = cpx.GetLength(1); var cxyCount = cpx.GetLength(2);
        var mask = new bool[xCount, cxpCount, cxyCount];
        for (var xIndex = 0; xIndex < xCount; xIndex++)
        for (var cxpIndex = 0; cxpIndex < cxpCount; cxpIndex++)
        for (var cxyIndex = 0; cxyIndex < cxyCount; cxyIndex++)
        {
            var cpxValid = !double.IsNaN(cpx[xIndex, cxpIndex, cxyIndex]);
            var yawValid = !double.IsNaN(yaw[xIndex, cxpIndex, cxyIndex]);
            var pitchValid = !double.IsNaN(pitch[xIndex, cxpIndex, cxyIndex]);
            if (cpxValid != yawValid || cpxValid != pitchValid)
                throw new InvalidDataException($"Calibration CSV has inconsistent NaN masks at slice {xIndex}, row {cxpIndex}, col {cxyIndex}.");
            mask[xIndex, cxpIndex, cxyIndex] = cpxValid;
        }
        return mask;
    }

    /// <summary>
    /// At least three fields means the label plus two values. For example, AXIS_X,0,0.5,1 yields
    /// [0, 0.5, 1].
    /// </summary>
    private static double[] ParseAxis(string[] parts, int lineNumber, string axisName)
    {
        EnsureMinimumFieldCount(parts, 3, lineNumber, axisName);
        return parts.Skip(1).Select(value => ParseFiniteDouble(value, lineNumber, axisName)).ToArray();
    }

    /// <summary>
    /// Requires strict increase, so equal neighbours are rejected as well as decreasing ones.
    /// </summary>
    private static void ValidateIncreasingAxis(double[] axis, string name)
    {
        for (var index = 1; index < axis.Length; index++)
            if (axis[index] <= axis[index - 1]) throw new InvalidDataException($"The {name} axis values must increase.");
    }

    /// <summary>
    /// Reports only that something is missing, not which key, because all fields are tested in one
    /// condition.
    /// </summary>
    private static void RequireMetadata(string? format, string? serialNumber, string? sourceDataFile, DateTime? generatedAtUtc, double? cxDiffLimit,
        string? probeType, int? portCentral, int? portTop, int? portBottom, int? portLeft, int? portRight,
        int? groupCount, string[]? groupOrder, int? sliceCount, int? rowCount, int? colCount,
        string? rowAxisName, string? colAxisName)
    {
        if (format is null || serialNumber is null || sourceDataFile is null || generatedAtUtc is null || cxDiffLimit is null
            || probeType is null || portCentral is null || portTop is null || portBottom is null || portLeft is null
            || portRight is null || groupCount is null || groupOrder is null || sliceCount is null || rowCount is null
            || colCount is null || rowAxisName is null || colAxisName is null)
            throw new InvalidDataException("Calibration CSV is missing required format 1.0 metadata.");
    }

    private static string RequireText(string value, int lineNumber, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException($"Line {lineNumber}: {fieldName} is empty.");
        return value;
    }

    /// <summary>
    /// The text must end in a literal UTC suffix. The two styles make the result a UTC DateTime
    /// with no local-time shift.
    /// </summary>
    private static DateTime ParseUtcTimestamp(string value, int lineNumber) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var timestamp)
            ? timestamp
            : throw new InvalidDataException($"Line {lineNumber}: GeneratedAtUtc must use yyyy-MM-dd HH:mm:ss UTC.");

    private static double ParsePositiveDouble(string value, int lineNumber, string fieldName)
    {
        var parsed = ParseFiniteDouble(value, lineNumber, fieldName);
        return parsed > 0 ? parsed : throw new InvalidDataException($"Line {lineNumber}: {fieldName} must be greater than zero.");
    }

    /// <summary>
    /// Invariant culture fixes the decimal point. NumberStyles.Float allows a sign, an exponent and
    /// surrounding whitespace, but not thousands separators. Infinities and NaN are rejected even
    /// when the text parses.
    /// </summary>
    private static double ParseFiniteDouble(string value, int lineNumber, string fieldName)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed))
            throw new InvalidDataException($"Line {lineNumber}: '{value}' is not a finite number for {fieldName}.");
        return parsed;
    }

    /// <summary>
    /// Only the exact text NaN marks a gap; any other spelling goes through ParseFiniteDouble and
    /// throws.
    /// </summary>
    private static double ParseDataDouble(string value, int lineNumber) => value switch
    {
        "NaN" => double.NaN,
        _ => ParseFiniteDouble(value, lineNumber, "DATA")
    };

    /// <summary>
    /// NumberStyles.None accepts digits only, so a sign, whitespace or a value beyond int range
    /// fails, and zero fails the positivity check.
    /// </summary>
    private static int ParsePositiveInt(string value, int lineNumber, string fieldName) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed : throw new InvalidDataException($"Line {lineNumber}: '{value}' is not a positive integer for {fieldName}.");

    /// <summary>
    /// Limits ports to 1 through 5; any further rules on the five ports are left to
    /// CalibrationPortMapping.
    /// </summary>
    private static int ParsePort(string value, int lineNumber, string fieldName)
    {
        var parsed = ParsePositiveInt(value, lineNumber, fieldName);
        return parsed <= 5 ? parsed : throw new InvalidDataException($"Line {lineNumber}: {fieldName} must be from 1 to 5.");
    }

    private static void EnsureMinimumFieldCount(string[] parts, int minimum, int lineNumber, string recordType)
    {
        if (parts.Length < minimum) throw new InvalidDataException($"Line {lineNumber}: {recordType} record is incomplete.");
    }

    private static void EnsureExactFieldCount(string[] parts, int expected, int lineNumber, string recordType)
    {
        if (parts.Length != expected) throw new InvalidDataException($"Line {lineNumber}: {recordType} record must contain {expected} fields.");
    }

    /// <summary>
    /// Keeps the file line number with each row, because skipped blank lines make the list index
    /// differ from the line number.
    /// </summary>
    private sealed record CsvRow(int LineNumber, string[] Fields);
}
