// Stand-in for NinjaTrader 8 (not NinjaTrader's code): the Control Center with its Tools menu, the menu
// item type and the instrument picker, as plain WPF controls.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.Gui
{
	public class ControlCenter : Window
	{
		public ControlCenter()
		{
			Title  = "Control Center";
			Width  = 640;
			Height = 160;
			var menu = new Menu();
			menu.Items.Add(new NTMenuItem { Header = "Tools" });
			var dock = new DockPanel { LastChildFill = false };
			DockPanel.SetDock(menu, Dock.Top);
			dock.Children.Add(menu);
			Content = dock;
		}
	}
}

namespace NinjaTrader.Gui.Chart
{
	// Imported by the add-on, nothing in it is called.
	public class ChartControl { }
}

namespace NinjaTrader.Gui.Tools
{
	public class NTMenuItem : MenuItem { }

	// A text box whose text names the instrument.
	public class InstrumentSelector : TextBox
	{
		public string LastUsedGroup { get; set; }
		public bool   IsNullValid   { get; set; }
		public event CancelEventHandler InstrumentChanged;

		public string StringValue => Text;

		public Instrument Instrument
		{
			get => Instrument.GetInstrument(Text, false);
			set => Text = value?.FullName ?? "";
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			InstrumentChanged?.Invoke(this, new CancelEventArgs());
		}

		public void Cleanup() { }
	}
}
