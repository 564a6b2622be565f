/*
 * Tests read the sample CSV from the test's base directory, so the file must sit beside the test
 * assembly. One test checks a full parse of the sample. A theory swaps a single line of that
 * sample in memory and expects one exact InvalidDataException message for each case. The last test
 * covers a blank path and an absent file.
 */
using DraneRo.Services;
using Xunit;

namespace DraneRo.Tests;

public class CalibrationCsvParserTests
{
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "sample-calibration.csv");

    [Fact]
    public void Parse_SampleFile_LoadsMetadataGroupsAndMask()
    {
        var volume = new CalibrationCsvParser().Parse(SamplePath);

        Assert.Equal("sample-calibration", volume.Name);
        Assert.Equal("P5-0421", volume.SerialNumber);
        Assert.Equal("tunnel run 7, probe 0421.dat", volume.SourceDataFile);
        Assert.Equal(new DateTime(2026, 11, 30, 14, 5, 0, DateTimeKind.Utc), volume.GeneratedAtUtc);
        // DateTime equality compares only ticks, so Kind needs its own assertion.
        Assert.Equal(DateTimeKind.Utc, volume.GeneratedAtUtc.Kind);
        Assert.Equal(0.5, volume.CxDiffLimit);
        // The file's port values run from 1 to 5, while this mapping is zero-based.
        Assert.Equal((2, 0, 4, 1, 3), (volume.PortMapping.Central, volume.PortMapping.Top, volume.PortMapping.Bottom, volume.PortMapping.Left, volume.PortMapping.Right));
        Assert.Equal([10.0, 20.0], volume.XAxis);
        Assert.Equal([-0.6, 0.0, 0.6], volume.CxpAxis);
        Assert.Equal([-0.6, -0.2, 0.2, 0.6], volume.CxyAxis);
        // [slice, CxP row, CxY column]: 2 slices of 3 DATA rows with 4 values each.
        Assert.Equal((2, 3, 4), (volume.Cpx.GetLength(0), volume.Cpx.GetLength(1), volume.Cpx.GetLength(2)));
        // Indexes are [slice, CxP row, CxY column], so [1, 1, 0] is x = 20, CxP = 0.0 and CxY =
        // -0.6.
        Assert.Equal(0.764, volume.Cpx[1, 1, 0]);
        Assert.Equal(6.0, volume.Yaw[0, 2, 2]);
        Assert.Equal(21.0, volume.Pitch[1, 2, 1]);
        // A NaN data point must show up as false in ValidMask.
        Assert.True(double.IsNaN(volume.Yaw[1, 0, 3]));
        Assert.False(volume.ValidMask[1, 0, 3]);
        // 2 × 3 × 4 = 24 points with 23 valid leaves exactly one masked point, the one checked
        // above.
        Assert.Equal(23, volume.ValidMask.Cast<bool>().Count(valid => valid));
    }

    /// <summary>Each case replaces one line (1-based) of the sample file; "\n" in the text adds lines.</summary>
    [Theory]
    [InlineData(1, "META,Format,2.0", "Calibration CSV format '2.0' is not supported. Expected 1.0.")]
    [InlineData(2, "META,ProbeType,5-hole", "Line 6: Duplicate META key 'ProbeType'.")]
    [InlineData(2, "META,SerialNumber,\"P5\"0421", "Line 2: Invalid CSV quoting.")]
    [InlineData(3, "", "Calibration CSV is missing required format 1.0 metadata.")]
    [InlineData(4, "META,GeneratedAtUtc,2026-11-30T14:05:00Z", "Line 4: GeneratedAtUtc must use yyyy-MM-dd HH:mm:ss UTC.")]
    [InlineData(6, "META,ProbeType,7-hole", "Calibration CSV probe type must be 5-hole for format 1.0.")]
    [InlineData(8, "META,PortTop,3", "Probe ports must be 1 to 5 and all different.")]
    [InlineData(8, "META,PortTop,6", "Line 8: PortTop must be from 1 to 5.")]
    [InlineData(13, "META,GroupOrder,Cpx,Pitch,Yaw", "Calibration CSV group order must be Cpx, Yaw, Pitch.")]
    [InlineData(16, "META,ColCount,3", "Calibration CSV axis lengths do not match the metadata counts.")]
    [InlineData(20, "AXIS_CXP,-0.4,0,0.6", "The CxP and CxY axes must cover CxDiffLimit.")]
    [InlineData(21, "AXIS_CXY,-0.6,0.2,0.2,0.6", "The CxY axis values must increase.")]
    [InlineData(25, "DATA,NaN,0.860,0.860,0.828", "Calibration CSV has inconsistent NaN masks at slice 0, row 0, col 0.")]
    [InlineData(26, "DATA,0.864,0.896,0.896", "Line 26: DATA row must contain 4 values.")]
    [InlineData(27, "DATA,0.828,0.860,Infinity,0.828", "Line 27: 'Infinity' is not a finite number for DATA.")]
    [InlineData(28, "SLICE_X,30", "Line 28: SLICE_X value 30 does not match 20.")]
    [InlineData(32, "GROUP,Pitch", "Line 32: Expected GROUP,Yaw.")]
    [InlineData(49, "DATA,21.000,21.000,21.000,21.000\nDATA,1,2,3,4", "Line 50: Unexpected data after the Pitch group.")]
    public void Parse_OneBadLine_ThrowsInvalidDataWithMessage(int lineNumber, string replacement, string expectedMessage)
    {
        var lines = File.ReadAllLines(SamplePath);
        // lineNumber is 1-based, so it is shifted to the array index; the rest of the sample stays
        // intact.
        lines[lineNumber - 1] = replacement;

        var error = Assert.Throws<InvalidDataException>(() => new CalibrationCsvParser().Parse(lines, "bad.csv"));

        // Messages are compared in full, so any change to the parser's wording breaks these cases.
        Assert.Equal(expectedMessage, error.Message);
    }

    [Fact]
    public void Parse_EmptyOrMissingPath_Throws()
    {
        var parser = new CalibrationCsvParser();

        // A whitespace-only path gives InvalidDataException, not FileNotFoundException.
        Assert.Throws<InvalidDataException>(() => parser.Parse(" "));
        var missing = Assert.Throws<FileNotFoundException>(() => parser.Parse(Path.Combine(AppContext.BaseDirectory, "absent.csv")));
        // EndsWith is used because FileName carries the full combined path.
        Assert.EndsWith("absent.csv", missing.FileName);
    }
}
