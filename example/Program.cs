using System;
using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader;

// The host's part, as NinjaTrader does it: create the add-on, run SetDefaults, report the
// Control Center as created (the add-on installs Tools > Replay Downloader) and, on close, destroyed.
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var app           = new Application();
        var controlCenter = new ControlCenter();
        var addOn         = new ReplayDownloaderAddOn();

        addOn.SetState(State.SetDefaults);
        addOn.WindowCreated(controlCenter);
        controlCenter.Closed += (s, e) => addOn.WindowDestroyed(controlCenter);

        app.Run(controlCenter);
    }
}
