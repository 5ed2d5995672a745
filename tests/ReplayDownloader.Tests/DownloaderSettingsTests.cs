/*
 * Checks that DownloaderSettings survive a save and load, and that a corrupt settings file falls
 * back to defaults. Each test points Globals.UserDataDir at a fresh temporary folder, and Dispose
 * restores it and deletes the folder, so the tests touch neither the real settings nor each
 * other's files.
 */
using System;
using System.IO;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader;
using Xunit;

public class DownloaderSettingsTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this keeps the value from before the
    /// redirect, and Dispose can put it back.
    /// </summary>
    private readonly string oldUserDataDir = Globals.UserDataDir;
    private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public DownloaderSettingsTests()
    {
        Directory.CreateDirectory(dir);
        Globals.UserDataDir = dir;
    }

    public void Dispose()
    {
        Globals.UserDataDir = oldUserDataDir;
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SaveThenLoad_GivesBackWhatWasSaved()
    {
        var saved = new DownloaderSettings
        {
            Instruments         = "MNQ 06-26\nES 06-26",
            DisabledInstruments = "ES 06-26",
            From                = new DateTime(2026, 12, 3),
            To                  = new DateTime(2026, 12, 5),
            SkipOnlyIfFullyCovered = true,
            ParallelDownloads   = true
        };
        saved.Save();

        var loaded = DownloaderSettings.Load();

        Assert.Equal(saved.Instruments, loaded.Instruments);
        Assert.Equal(saved.DisabledInstruments, loaded.DisabledInstruments);
        Assert.Equal(saved.From, loaded.From);
        Assert.Equal(saved.To, loaded.To);
        // JavaScriptSerializer gives dates back in UTC; east of UTC they would come back a day early.
        Assert.Equal(DateTimeKind.Local, loaded.From.Kind);
        Assert.Equal(DateTimeKind.Local, loaded.To.Kind);
        Assert.True(loaded.SkipOnlyIfFullyCovered);
        Assert.True(loaded.ParallelDownloads);
    }

    [Fact]
    public void Load_CorruptFile_GivesDefaults()
    {
        // Load is expected to find this file at the root of the user data folder and, because the
        // JSON cannot be parsed, to return defaults instead of throwing.
        File.WriteAllText(Path.Combine(dir, "RaldeRio.settings.json"), "{ not json");

        var loaded = DownloaderSettings.Load();

        Assert.Equal(new DownloaderSettings().Instruments, loaded.Instruments);
        Assert.True(loaded.SkipExisting);
    }
}
