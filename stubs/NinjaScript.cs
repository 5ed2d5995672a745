// Stand-in for NinjaTrader 8 (not NinjaTrader's code): the add-on base class, with the public calls
// through which the host sets the state and reports windows, and the performance metric base.
using System.Windows;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults }

	public abstract class AddOnBase
	{
		public string Name        { get; set; }
		public string Description { get; set; }
		public State  State       { get; private set; }

		protected virtual void OnStateChange() { }
		protected virtual void OnWindowCreated(Window window) { }
		protected virtual void OnWindowDestroyed(Window window) { }

		// The host's calls.
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}
		public void WindowCreated(Window window)   => OnWindowCreated(window);
		public void WindowDestroyed(Window window) => OnWindowDestroyed(window);
	}
}

namespace NinjaTrader.NinjaScript.PerformanceMetrics
{
	public abstract class PerformanceMetricBase { }
}
