#region Using declarations
using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Code;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
#endregion

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
	// ============================================================
	//  LanmeVex Replay Downloader — NinjaTrader Tools-menu add-on
	//  Integrated into ControlCenter > Tools. Uses OnWindowCreated
	//  to attach the menu item and its click handler.
	// ============================================================
	public class ReplayDownloaderAddOn : AddOnBase
	{
		/// <summary>
		/// Kept so OnWindowDestroyed can detach the click handler from the entry this add-on
		/// created.
		/// </summary>
		private NTMenuItem menuItem;
		// Header label for the single Tools-menu entry.
		private static string MenuHeader => BrandConstants.MenuHeaderHistory[0];

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description = "Batch downloader for Market Replay (.nrd) data";
				Name        = "Historical Downloader";
			}
		}

		protected override void OnWindowCreated(Window window)
		{
			// Only the Control Center hosts the Tools menu, so every other window is ignored.
			if (!(window is ControlCenter cc)) return;

			// Before Loaded the visual tree has no Menu controls yet, so installing early would
			// never find Tools.
			if (cc.IsLoaded) InstallMenu(cc);
			else cc.Loaded += (s, e) => InstallMenu(cc);
		}

		protected override void OnWindowDestroyed(Window window)
		{
			if (window is ControlCenter && menuItem != null)
				menuItem.Click -= OnMenuClick;
		}

		private void InstallMenu(ControlCenter cc)
		{
			try
			{
				// ControlCenter has a custom WindowsTabBar instead of the native NinjaTrader Menu,
				// so we walk the visual tree to find Menu controls instead.
				var menus = new System.Collections.Generic.List<Menu>();
				CollectVisualChildren<Menu>(cc, menus);

				NTMenuItem toolsMenu = null;
				foreach (var menu in menus)
				{
					foreach (var item in menu.Items)
					{
						// The header must match "Tools" exactly, including case. The first menu
						// holding such an item wins.
						if (item is NTMenuItem ni && string.Equals(ni.Header?.ToString(), "Tools", StringComparison.Ordinal))
						{
							toolsMenu = ni;
							break;
						}
					}
					if (toolsMenu != null) break;
				}

				if (toolsMenu == null)
				{
					Log("Tools menu not found");
					return;
				}

				// Remove every older/renamed entry this add-on ever shipped (matched by
				// known headers, see BrandConstants.MenuHeaderHistory) so upgrading in
				// place doesn't leave stale menu items behind.
				for (int i = toolsMenu.Items.Count - 1; i >= 0; i--)
				{
					if (toolsMenu.Items[i] is NTMenuItem ni)
					{
						string header = ni.Header?.ToString();
						bool isOld = false;
						foreach (var h in BrandConstants.MenuHeaderHistory)
							if (string.Equals(header, h, StringComparison.Ordinal)) { isOld = true; break; }
						if (isOld)
						{
							// Walking backwards keeps lower indexes valid while removing. The
							// separator directly above a removed entry goes too, and i-- skips
							// past its old slot.
							toolsMenu.Items.RemoveAt(i);
							if (i > 0 && toolsMenu.Items[i - 1] is Separator) { toolsMenu.Items.RemoveAt(i - 1); i--; }
						}
					}
				}

				// MenuHeader is itself the first entry of MenuHeaderHistory, so a repeated
				// InstallMenu removes the previous entry before adding this one.
				menuItem = new NTMenuItem
				{
					Header = MenuHeader,
					Style  = System.Windows.Application.Current?.TryFindResource("MainMenuItem") as Style
				};
				menuItem.Click += OnMenuClick;

				toolsMenu.Items.Add(new Separator());
				toolsMenu.Items.Add(menuItem);
			}
			catch (Exception ex) { Log("InstallMenu error: " + ex); }
		}

		private void OnMenuClick(object sender, RoutedEventArgs e)
		{
			try { new ReplayDownloaderWindow().Show(); }
			catch (Exception ex) { Log("error opening window: " + ex); }
		}

		internal static void Log(string line)
		{
			Output.Process("[ReplayDL] " + line, PrintTo.OutputTab1);
		}

		private static void CollectVisualChildren<T>(DependencyObject parent, System.Collections.Generic.List<T> sink) where T : DependencyObject
		{
			if (parent == null) return;
			var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < count; i++)
			{
				var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
				if (child is T m) sink.Add(m);
				// Recursion continues into matched Menus as well, so nested menus are also
				// collected.
				CollectVisualChildren(child, sink);
			}
		}
	}
}
