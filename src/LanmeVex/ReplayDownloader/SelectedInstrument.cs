/*
 * Row model for the instrument list. Each setter raises PropertyChanged only when the value
 * actually changes, so bound controls refresh just that field. Symbol is a plain auto-property
 * that raises no notification, so changing it after binding does not update the UI.
 */
#region Using declarations
using System.ComponentModel;
#endregion

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
	// INotifyPropertyChanged wrapper used by the WPF instrument ListBox so per-instrument
	// status (selected/active/done/error/progress) can be pushed into the UI without
	// rebuilding the whole list.
	internal class SelectedInstrument : INotifyPropertyChanged
	{
		public enum RunStatus { Idle, Active, Done, Error }

		private bool _enabled = true;
		private int _daysDone;
		private int _daysTotal;
		private RunStatus _status;
		private string _statusText = "";

		public string Symbol { get; set; }

		public bool Enabled
		{
			get => _enabled;
			set { if (_enabled != value) { _enabled = value; OnChanged(nameof(Enabled)); } }
		}
		public int DaysDone
		{
			get => _daysDone;
			set { if (_daysDone != value) { _daysDone = value; OnChanged(nameof(DaysDone)); } }
		}
		public int DaysTotal
		{
			get => _daysTotal;
			set { if (_daysTotal != value) { _daysTotal = value; OnChanged(nameof(DaysTotal)); } }
		}
		public RunStatus Status
		{
			get => _status;
			set { if (_status != value) { _status = value; OnChanged(nameof(Status)); } }
		}
		public string StatusText
		{
			get => _statusText;
			// Null is stored as an empty string, but the comparison uses the raw value. Setting
			// null while the text is already empty therefore still raises a change event.
			set { if (_statusText != value) { _statusText = value ?? ""; OnChanged(nameof(StatusText)); } }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void OnChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
	}
}
