// Stand-in for NinjaTrader 8 (not NinjaTrader's code): the platform services the add-on calls —
// the Output window, the user data folder, the connection profiles and two enum converters.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.Code
{
	public enum PrintTo { OutputTab1 }

	public static class Output
	{
		// NinjaTrader's Output window; the stand-in writes to the console.
		public static void Process(string line, PrintTo tab)
		{
			Console.WriteLine(line);
		}
	}
}

namespace NinjaTrader.Core
{
	public static class Globals
	{
		public static string UserDataDir { get; set; } =
			!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NINJATRADER_USERDATA"))
				? Environment.GetEnvironmentVariable("NINJATRADER_USERDATA")
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

		// The connection profiles: the two built-in ones and the stand-in's replay archive.
		public static List<ConnectOptions> BrokerageConnectOptions { get; } = new List<ConnectOptions>
		{
			new ConnectOptions { Name = "Playback",       Provider = "Playback" },
			new ConnectOptions { Name = "Simulation",     Provider = "Simulator" },
			new ConnectOptions { Name = "Replay archive", BrandName = "Stand-in data server", Provider = HdsClient.ProviderName }
		};
	}

	public class CoreEnumConverter : EnumConverter
	{
		public CoreEnumConverter(Type type) : base(type) { }
	}
}

namespace NinjaTrader.Core.FloatingPoint
{
	// Imported by the add-on, nothing in it is called.
	public static class Extensions { }
}

namespace NinjaTrader.Custom
{
	public class ResourceEnumConverter : EnumConverter
	{
		public ResourceEnumConverter(Type type) : base(type) { }
	}
}
