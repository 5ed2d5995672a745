/*
 * Checks MarketReplayReader against small files from WriteNrd. GetCoverage must read the first two
 * values as UTC ticks and return null for a short file, an out-of-range tick, a first tick after
 * the last, or a missing file. IsFullyCovered must compare the last tick, in local time, with the
 * session end.
 */
using System;
using System.IO;
using NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader;
using Xunit;

// Diagnostics, Globals.UserDataDir and the connections are static: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MarketReplayReaderTests
{
    /// <summary>
    /// BinaryWriter stores each long as 8 little-endian bytes, the layout ReadInt64 reads back; any
    /// values after the first two are simply extra bytes.
    /// </summary>
    private static string WriteNrd(params long[] header)
    {
        string path = Path.GetTempFileName();
        using (var w = new BinaryWriter(File.Create(path)))
            foreach (long v in header) w.Write(v);
        return path;
    }

    [Fact]
    public void GetCoverage_ReadsFirstAndLastTickFromHeader()
    {
        var first = new DateTime(2026, 12, 3, 23, 0, 0, DateTimeKind.Utc);
        var last  = new DateTime(2026, 12, 4, 21, 59, 59, DateTimeKind.Utc);
        string path = WriteNrd(first.Ticks, last.Ticks, 12345);

        var cov = MarketReplayReader.GetCoverage(path);

        Assert.Equal(first, cov.Item1);
        Assert.Equal(last, cov.Item2);
        Assert.Equal(DateTimeKind.Utc, cov.Item2.Kind);
    }

    [Theory]
    [InlineData("short")]
    [InlineData("bad ticks")]
    [InlineData("first after last")]
    [InlineData("missing")]
    public void GetCoverage_UnreadableHeader_IsNull(string kind)
    {
        long day = new DateTime(2026, 12, 4).Ticks;
        // A one-value file ends with EndOfStreamException, an IOException. Ticks of -1 make the
        // DateTime constructor throw ArgumentOutOfRangeException. A missing file gives
        // FileNotFoundException. All three fall into GetCoverage's catch.
        string path =
            kind == "short"            ? WriteNrd(day) :
            kind == "bad ticks"        ? WriteNrd(day, -1) :
            kind == "first after last" ? WriteNrd(day + 1, day) :
                                         Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".nrd");

        Assert.Null(MarketReplayReader.GetCoverage(path));
    }

    [Theory]
    [InlineData(4, 16, 0, true)]    // Friday: session ends 16:00
    [InlineData(4, 15, 59, false)]
    [InlineData(3, 23, 0, true)]    // Thursday: 23:00
    [InlineData(3, 22, 59, false)]
    public void IsFullyCovered_LastTickMustReachSessionEndInLocalTime(int day, int hour, int minute, bool expected)
    {
        var date = new DateTime(2026, 12, day);
        // The time is built as local and then converted to UTC, so the expected results hold in
        // whatever time zone the tests run.
        DateTime lastTickUtc = new DateTime(2026, 12, day, hour, minute, 0, DateTimeKind.Local).ToUniversalTime();

        Assert.Equal(expected, MarketReplayReader.IsFullyCovered(lastTickUtc, date));
    }
}
