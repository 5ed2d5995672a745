/*
 * Checks the Diagnostics log. It must keep only a bounded window of the newest entries, and a Time
 * scope must add its single entry, with the measured duration, only when it is disposed.
 */
using System;
using System.Threading;
using NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader;
using Xunit;

public class DiagnosticsTests
{
    [Fact]
    public void Log_KeepsOnlyTheNewest5000Entries()
    {
        Diagnostics.Clear();
        // Writes 5001 entries, 0 through 5000, so exactly the oldest must be dropped, leaving "1"
        // first and "5000" last.
        for (int i = 0; i <= 5000; i++) Diagnostics.Log(DiagCategory.Internal, "op", i.ToString());

        var entries = Diagnostics.Snapshot();

        Assert.Equal(5000, entries.Count);
        Assert.Equal("1", entries[0].Message);
        Assert.Equal("5000", entries[4999].Message);
    }

    [Fact]
    public void Time_RecordsTheDurationWhenDisposed()
    {
        Diagnostics.Clear();
        using (Diagnostics.Time(DiagCategory.HDS, "RequestMarketReplay", "timed"))
        {
            Assert.Empty(Diagnostics.Snapshot());
            Thread.Sleep(30);
        }

        var entry = Assert.Single(Diagnostics.Snapshot());
        Assert.Equal("timed", entry.Message);
        // The lower bound is 20 ms against a 30 ms sleep, which leaves room for timer resolution.
        Assert.True(entry.Duration >= TimeSpan.FromMilliseconds(20), "duration " + entry.Duration);
    }
}
