/*
 * Keeps an in-memory, thread-safe diagnostic log capped at 5000 entries, dropping the oldest
 * first. Log builds an entry, appends it under a shared lock and then raises OnEntry outside the
 * lock; Snapshot and Clear take the same lock. Time returns a disposable that logs a single entry
 * with the elapsed duration when it is disposed, so an operation is timed by wrapping it in a
 * using block.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using NinjaTrader.Code;
#endregion

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
	internal enum DiagCategory
	{
		Settings, Network, Orchestration, Verification, License, Marketplace, Lifecycle, Catalog,
		NTApi, HDS, FileIO, Connection, UI, Probe, Internal
	}

	internal class DiagEntry
	{
		public DateTime       Time     { get; set; }
		public DiagCategory   Category { get; set; }
		public string         Op       { get; set; }
		public string         Message  { get; set; }      // one-line human summary
		public string         Detail   { get; set; }
		public TimeSpan?      Duration { get; set; }
	}

	internal static class Diagnostics
	{
		private const int Capacity = 5000;
		private static readonly object _lock = new object();
		private static readonly LinkedList<DiagEntry> _entries = new LinkedList<DiagEntry>();

		public static event Action<DiagEntry> OnEntry;

		public static void Log(DiagCategory cat, string op, string msg, string detail = null,
			TimeSpan? dur = null)
		{
			// A null op or message becomes an empty string, while detail and duration may stay
			// null.
			var e = new DiagEntry { Time = DateTime.Now, Category = cat, Op = op ?? "", Message = msg ?? "", Detail = detail, Duration = dur };
			lock (_lock)
			{
				_entries.AddLast(e);
				while (_entries.Count > Capacity) _entries.RemoveFirst();
			}
			// The event is raised after the lock is released and on the logging thread, and any
			// exception a subscriber throws is swallowed so it does not reach the caller of Log.
			try { OnEntry?.Invoke(e); } catch {}
		}

		public static List<DiagEntry> Snapshot()
		{
			// Callers get a copy of the list and can enumerate it while other threads keep
			// logging, but the entries in it are the same objects.
			lock (_lock) return new List<DiagEntry>(_entries);
		}

		public static void Clear()
		{
			lock (_lock) _entries.Clear();
		}

		public static IDisposable Time(DiagCategory cat, string op, string msg, string detail = null)
		{
			return new Timed(cat, op, msg, detail);
		}

		private sealed class Timed : IDisposable
		{
			private readonly DiagCategory _cat;
			private readonly string _op, _msg, _detail;
			private readonly DateTime _start;
			public Timed(DiagCategory cat, string op, string msg, string detail)
			{ _cat = cat; _op = op; _msg = msg; _detail = detail; _start = DateTime.UtcNow; }
			/// <summary>
			/// The entry is logged at Dispose, so its Time marks the end of the operation and
			/// Duration is measured from construction.
			/// </summary>
			public void Dispose() { Log(_cat, _op, _msg, _detail, DateTime.UtcNow - _start); }
		}
	}
}
