/*
 * Holds the downloader's user options and persists them as JSON in the NinjaTrader user data
 * folder. Load reads the file if it exists, deserializes it with JavaScriptSerializer and converts
 * both dates back to local time. It falls back to defaults when the file is missing or reading
 * fails. Save serializes every public property except FilePath and overwrites the file. Both
 * methods log their outcome through Diagnostics, report failures to the first output tab and do
 * not throw.
 */
#region Using declarations
using System;
using System.IO;
using NinjaTrader.Core;
using NinjaTrader.Code;
using System.Web.Script.Serialization;
#endregion

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
	// Persisted settings. Stored next to the NT8 user data.
	internal class DownloaderSettings
	{
		public string   Instruments      { get; set; } = "MNQ 06-26";      // comma separated instrument names
		/// <summary>
		/// The default range is the week ending yesterday and is computed when the object is built.
		/// For example, built on a Monday, From is the previous Monday and To is Sunday.
		/// </summary>
		public DateTime From             { get; set; } = DateTime.Today.AddDays(-7);
		public DateTime To               { get; set; } = DateTime.Today.AddDays(-1);
		public bool     SkipExisting     { get; set; } = true;
		public bool     SkipSaturdays    { get; set; } = true;
		public bool     SkipOnlyIfFullyCovered { get; set; } = false;
		public bool     IsLicensed       { get; set; } = false;
		// Comma separated names of instruments that are unchecked in the instrument list.
		public string   DisabledInstruments { get; set; } = "";
		public string   LicenseKey       { get; set; } = "";
		public string   LicenseEmail     { get; set; } = "";
		public bool     ParallelDownloads { get; set; } = false;
		public bool     SettingsCollapsed { get; set; } = false;

		/// <summary>
		/// ScriptIgnore keeps this computed path out of the JSON. Load repeats the same path
		/// because it is static and runs before any instance exists.
		/// </summary>
		[ScriptIgnore]
		public string FilePath => Path.Combine(Globals.UserDataDir, "RaldeRio.settings.json");

		public static DownloaderSettings Load()
		{
			var path = Path.Combine(Globals.UserDataDir, "RaldeRio.settings.json");
			try
			{
				if (File.Exists(path))
				{
					var text = File.ReadAllText(path);
					Diagnostics.Log(DiagCategory.Settings, "Load", "loaded settings", path + " · " + text.Length + " bytes");
					var ser = new JavaScriptSerializer();
					// A literal null in the JSON yields null, so defaults are used instead. Keys
					// absent from the file keep the property defaults.
					var loaded = ser.Deserialize<DownloaderSettings>(text) ?? new DownloaderSettings();
					// JavaScriptSerializer returns DateTimes in UTC; the pickers work in local dates.
					loaded.From = loaded.From.ToLocalTime();
					loaded.To   = loaded.To.ToLocalTime();
					return loaded;
				}
				Diagnostics.Log(DiagCategory.Settings, "Load", "no settings file — using defaults", path);
			}
			catch (Exception ex)
			{
				Output.Process($"[ReplayDL] settings load failed: {ex.Message}", PrintTo.OutputTab1);
				Diagnostics.Log(DiagCategory.Settings, "Load", "FAILED — using defaults", ex.Message);
			}
			return new DownloaderSettings();
		}

		public void Save()
		{
			try
			{
				var ser = new JavaScriptSerializer();
				var text = ser.Serialize(this);
				File.WriteAllText(FilePath, text);
				Diagnostics.Log(DiagCategory.Settings, "Save", "wrote settings", FilePath + " · " + text.Length + " bytes");
			}
			catch (Exception ex)
			{
				Output.Process($"[ReplayDL] settings save failed: {ex.Message}", PrintTo.OutputTab1);
				Diagnostics.Log(DiagCategory.Settings, "Save", "FAILED", ex.Message);
			}
		}
	}
}
