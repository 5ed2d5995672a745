/*
 * Checks that DownloadEngine.TryFindHdsClient returns null while no profile is connected. After
 * the "Replay archive" profile connects, it must return that connection's historical data client
 * and report the profile name through label.
 */
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader;
using Xunit;

public class DownloadEngineTests
{
    [Fact]
    public void TryFindHdsClient_FindsTheDataClientOnceAProfileIsConnected()
    {
        string label;
        Assert.Null(DownloadEngine.TryFindHdsClient(out label));

        Connection.Connect(Globals.BrokerageConnectOptions.Single(o => o.Name == "Replay archive"));
        object hds = DownloadEngine.TryFindHdsClient(out label);

        Assert.Same(Connection.ClientConnection.HistoricalDataClient, hds);
        Assert.Equal("Replay archive", label);
    }
}
