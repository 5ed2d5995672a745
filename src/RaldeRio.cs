/*
 * Declares small shared types across several NinjaScript namespaces: an empty performance metric
 * subclass, constant caps for a replay downloader's free tier, and enums for text placement,
 * region highlighting and chart marker size. None of them hold state or call each other.
 */
#region Using declarations
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.Design;
using System.Windows;
using System.Xml.Serialization;
using System.Windows.Automation;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Custom;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.NinjaScript.PerformanceMetrics;
#endregion

namespace NinjaTrader.NinjaScript.PerformanceMetrics
{
	/// <summary>
	/// Adds nothing to PerformanceMetricBase, so all behaviour comes from the base class.
	/// </summary>
	public class PerformanceMetric : PerformanceMetricBase
	{
		public PerformanceMetric() {}
	}
}
namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
	/// <summary>
	/// Being const, these values are compiled into any assembly that reads them, so changing them
	/// means rebuilding those assemblies.
	/// </summary>
	static class LicenseLimits { public const int FreeMaxInstruments = 1, FreeMaxDays = 2;
	}
}
namespace NinjaTrader.NinjaScript.DrawingTools
{
	/// <summary>
	/// The converter is named by a string, so it is resolved at run time rather than checked at
	/// compile time.
	/// </summary>
	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPositionFine { BottomLeft, BottomMiddle, BottomRight, MiddleLeft, MiddleRight, TopLeft, TopMiddle, TopRight }
	[TypeConverter("NinjaTrader.Custom.ResourceEnumConverter")]
	public enum TextPosition { BottomLeft, BottomRight, Center, TopLeft, TopRight }
	/// <summary>
	/// Having no access modifier, this enum is internal, visible only within this assembly.
	/// </summary>
	enum RegionHighlightMode { Time, Price }
	[TypeConverter(typeof(NinjaTrader.Core.CoreEnumConverter))]
	public enum ChartMarkerSize { ExtraSmall, Small, Medium, Large, ExtraLarge }
}
