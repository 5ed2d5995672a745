#region Using declarations
using System;
using System.Diagnostics;
using System.IO;
using NinjaTrader.Core;
#endregion

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
	internal static class AppPaths
	{
		// Opens <user data>/db/replay, where DownloadEngine writes the .nrd days, in the file browser.
		public static void OpenDownloadsFolder()
		{
			string folder = Path.Combine(Globals.UserDataDir, "db", "replay");
			try
			{
				// Created first so the shell can open the folder even before any day has been
				// downloaded.
				Directory.CreateDirectory(folder);
				Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
			}
			catch (Exception ex) { ReplayDownloaderAddOn.Log("open downloads folder failed: " + ex.Message); }
		}
	}
}
