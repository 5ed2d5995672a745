// Stand-in for NinjaTrader 8 (not NinjaTrader's code): instruments and connections. Instruments are the
// folders of the replay archive; connecting the "Replay archive" profile gives a historical data client.
using System;
using System.Collections.Generic;
using System.IO;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
	public enum ErrorCode { NoError, ServerError }

	public class Instrument
	{
		public string FullName { get; private set; }

		// The instrument when the replay archive holds a folder of that name (case-insensitive), else null.
		public static Instrument GetInstrument(string name, bool unused)
		{
			if (string.IsNullOrWhiteSpace(name) || !Directory.Exists(HdsClient.ArchiveFolder)) return null;
			foreach (string dir in Directory.GetDirectories(HdsClient.ArchiveFolder))
			{
				if (string.Equals(Path.GetFileName(dir), name.Trim(), StringComparison.OrdinalIgnoreCase))
					return new Instrument { FullName = Path.GetFileName(dir) };
			}
			return null;
		}
	}

	public class ConnectOptions
	{
		public string Name      { get; set; }
		public string BrandName { get; set; }
		public string Provider  { get; set; }
	}

	public class Connection
	{
		public static Connection       ClientConnection { get; private set; }
		public static List<Connection> Connections      { get; } = new List<Connection>();

		public ConnectOptions Options              { get; private set; }
		public HdsClient      HistoricalDataClient { get; private set; }

		// Connects at once; only the replay archive profile serves historical data.
		public static Connection Connect(ConnectOptions options)
		{
			var connection = new Connection
			{
				Options              = options,
				HistoricalDataClient = options.Provider == HdsClient.ProviderName ? new HdsClient() : null
			};
			Connections.Add(connection);
			ClientConnection = connection;
			return connection;
		}
	}
}
