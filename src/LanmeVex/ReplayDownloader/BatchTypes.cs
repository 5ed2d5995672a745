/*
 * Plain data passed between the download window and the engine: a BatchSpec goes in, and
 * BatchProgress reports come back, each of which may carry a LogEntry. ResolvedInstrument pairs a
 * typed name with the platform Instrument, and WorkUnit adds the one date a single request covers.
 * BatchCounters holds running totals that the parallel workers raise atomically.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    // What the window asks the engine to download: a snapshot of the settings at Start.
    internal class BatchSpec
    {
        public List<string> Instruments            { get; set; }
        public DateTime     FromDate               { get; set; }
        public DateTime     ToDate                 { get; set; }
        public bool         SkipExisting           { get; set; }
        /// <summary>
        /// Narrows SkipExisting: MarketReplayReader.IsFullyCovered checks whether an existing day
        /// file's last tick reaches that day's session end.
        /// </summary>
        public bool         SkipOnlyIfFullyCovered { get; set; }
        public bool         SkipSaturdays          { get; set; }
        public bool         ParallelDownloads      { get; set; }
    }

    // One report from the engine: batch totals and a log line, or (InstrumentName set)
    // one instrument's own progress.
    internal class BatchProgress
    {
        public int      Total        { get; set; }
        public int      Completed    { get; set; }
        public int      Downloaded   { get; set; }
        public int      Skipped      { get; set; }
        public int      NoData       { get; set; }
        public int      Failed       { get; set; }
        public bool     Done         { get; set; }
        public TimeSpan Elapsed      { get; set; }
        public string   CurrentLabel { get; set; }
        public LogEntry NewLog       { get; set; }

        /// <summary>
        /// These five fields belong to the instrument named here. For example, with ten days
        /// requested, InstrumentDaysDone 4 and InstrumentDaysTotal 10 report four of its days
        /// finished.
        /// </summary>
        public string   InstrumentName      { get; set; }
        public int      InstrumentDaysDone  { get; set; }
        public int      InstrumentDaysTotal { get; set; }
        public bool     InstrumentStarted   { get; set; }
        public bool     InstrumentFinished  { get; set; }
    }

    internal class LogEntry
    {
        public ReplayDownloaderWindow.LogLevel Level { get; set; }
        public string Instrument { get; set; }
        public string DateLabel  { get; set; }
        public string Message    { get; set; }
    }

    internal class ResolvedInstrument
    {
        public string                     Name { get; set; }
        public NinjaTrader.Cbi.Instrument Inst { get; set; }
    }

    internal class WorkUnit : ResolvedInstrument
    {
        /// <summary>
        /// One day of one instrument, the unit that a single replay request downloads.
        /// </summary>
        public DateTime Date { get; set; }
    }

    // Fields, not properties: the parallel workers count with Interlocked.Increment(ref ...).
    internal class BatchCounters
    {
        public int Completed;
        public int Downloaded;
        public int Skipped;
        public int NoData;
        public int Failed;
    }
}
