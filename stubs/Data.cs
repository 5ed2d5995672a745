// Stand-in for NinjaTrader 8 (not NinjaTrader's code): the historical data client, served from a local
// replay archive laid out as <archive>/<instrument>/<yyyyMMdd>.nrd.
using System;
using System.IO;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.Data
{
	public class HdsClient
	{
		internal const string ProviderName = "ReplayArchive";

		// NINJATRADER_REPLAY_ARCHIVE, else <user data>/replay-archive.
		public static string ArchiveFolder =>
			!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NINJATRADER_REPLAY_ARCHIVE"))
				? Environment.GetEnvironmentVariable("NINJATRADER_REPLAY_ARCHIVE")
				: Path.Combine(Globals.UserDataDir, "replay-archive");

		// Copies the day from the archive into <user data>/db/replay on a worker thread, then calls back.
		// A day the archive lacks is NoError with nothing written.
		public void RequestMarketReplay(Instrument instrument, DateTime date, Action<ErrorCode, string, object> callback,
			IProgress<double> progress, object state)
		{
			Task.Run(() =>
			{
				string fileName = date.ToString("yyyyMMdd") + ".nrd";
				string source   = Path.Combine(ArchiveFolder, instrument.FullName, fileName);
				try
				{
					if (File.Exists(source))
					{
						string target = Path.Combine(Globals.UserDataDir, "db", "replay", instrument.FullName);
						Directory.CreateDirectory(target);
						File.Copy(source, Path.Combine(target, fileName), true);
					}
				}
				catch (Exception ex)
				{
					callback(ErrorCode.ServerError, ex.Message, state);
					return;
				}
				callback(ErrorCode.NoError, "", state);
			});
		}
	}
}
