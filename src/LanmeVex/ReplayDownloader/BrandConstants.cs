namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
	internal static class BrandConstants
	{
		// Tools-menu headers: the current one first, then those earlier versions used,
		// so an upgrade in place can remove their stale entries.
		public static readonly string[] MenuHeaderHistory = { "Replay Downloader", "Historical Downloader" };
	}
}
