/*
 * Downloads NinjaTrader market replay files for a batch of instruments and a range of days,
 * reporting progress through a callback as it goes. RunBatchAsync resolves the instrument names
 * and finds a connected historical data client by reflection. It then runs one task per
 * instrument, gated by a semaphore, and each task walks the days in order through
 * ProcessUnitAsync. ProcessUnitAsync decides whether to skip, request or classify each day, and it
 * turns the callback-based RequestMarketReplay call into an awaitable task through
 * RequestOneAsync. Outcome counters in a shared BatchCounters are bumped with Interlocked, because
 * several instrument tasks may update them at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    internal static class DownloadEngine
    {
        /// <summary>
        /// Runs the whole batch: it resolves instruments, finds the data client and fans out one
        /// task per instrument, then sends a final summary report with Done set. Cancellation
        /// surfaces as an exception from the awaited tasks. When that happens, the summary report
        /// is not sent.
        /// </summary>
        public static async Task RunBatchAsync(BatchSpec spec,
                                               Action<BatchProgress> report,
                                               CancellationToken ct)
        {
            DateTime startTime = DateTime.UtcNow;

            // Names that cannot be resolved are logged and reported as errors, but they do not
            // stop the batch. Only the resolved ones are counted in the total.
            var resolved = new List<ResolvedInstrument>();
            foreach (var name in spec.Instruments)
            {
                NinjaTrader.Cbi.Instrument inst;
                using (Diagnostics.Time(DiagCategory.NTApi, "Instrument.GetInstrument", name))
                {
                    inst = NinjaTrader.Cbi.Instrument.GetInstrument(name, false);
                }
                if (inst == null)
                {
                    Diagnostics.Log(DiagCategory.NTApi, "Instrument.GetInstrument",
                        "returned null", "name=" + name);
                    report?.Invoke(new BatchProgress
                    {
                        NewLog = new LogEntry
                        {
                            Level      = ReplayDownloaderWindow.LogLevel.Error,
                            Instrument = name,
                            DateLabel  = "—",
                            Message    = "instrument not found — skipped"
                        }
                    });
                    continue;
                }
                resolved.Add(new ResolvedInstrument { Name = name, Inst = inst });
            }

            // The batch is aborted only when every name failed to resolve.
            if (resolved.Count == 0)
                throw new InvalidOperationException("No valid instruments to download.");

            string hdsLabel;
            // Throws before any work starts if no connection exposes a historical data client. The
            // label is used only for the starting log line.
            object hds = TryFindHdsClient(out hdsLabel);
            if (hds == null)
                throw new InvalidOperationException("No connected HDS client. Connect to a data provider first.");

            // The request method is looked up once by name and then shared by every work unit. Its
            // parameter list is logged so that a signature mismatch can be diagnosed from the log.
            MethodInfo requestMethod = hds.GetType().GetMethod("RequestMarketReplay",
                BindingFlags.Public | BindingFlags.Instance);
            if (requestMethod == null)
            {
                Diagnostics.Log(DiagCategory.NTApi, "HdsClient.RequestMarketReplay",
                    "method NOT FOUND via reflection — NT API may have changed",
                    "hds type = " + hds.GetType().FullName);
                throw new MissingMethodException("HdsClient.RequestMarketReplay not found");
            }
            Diagnostics.Log(DiagCategory.NTApi, "HdsClient.RequestMarketReplay", "method resolved",
                "hds type = " + hds.GetType().FullName +
                " · params = " + string.Join(", ",
                    requestMethod.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)));

            // Both ends of the range are inclusive, so a three-day span gives 2 + 1 = 3 days. With
            // 4 instruments, total is then 4 × 3 = 12 units. If ToDate is earlier than FromDate,
            // the count is zero or negative, and the date loop below never runs.
            int totalDates = (spec.ToDate - spec.FromDate).Days + 1;
            int total = resolved.Count * totalDates;
            var counters = new BatchCounters();

            // The parallel option allows at most two instruments to be processed at the same time.
            // Within one instrument, days are always sequential.
            int concurrency = spec.ParallelDownloads ? 2 : 1;

            report?.Invoke(new BatchProgress
            {
                Total        = total,
                Completed    = 0,
                CurrentLabel = "Starting...",
                NewLog       = new LogEntry
                {
                    Level      = ReplayDownloaderWindow.LogLevel.Info,
                    Instrument = "—",
                    DateLabel  = "—",
                    Message    = "via " + (hdsLabel ?? "?") +
                                 " · " + resolved.Count + " instrument" +
                                 (resolved.Count == 1 ? "" : "s") +
                                 " × " + totalDates + " day(s)" +
                                 (concurrency > 1 ? "  ·  " + concurrency + " in parallel" : "")
                }
            });

            using (var slot = new SemaphoreSlim(concurrency))
            {
                // Every instrument gets its own task right away, and the semaphore decides which
                // ones proceed. ToList forces all tasks to start before WhenAll.
                var tasks = resolved.Select(r => Task.Run(async () =>
                {
                    // This flag ensures Release is called only if WaitAsync succeeded. Releasing
                    // after a cancelled wait would raise the semaphore count above its limit.
                    bool acquired = false;
                    try
                    {
                        await slot.WaitAsync(ct);
                        acquired = true;

                        // Marks the instrument as started with zero days done. This lets the
                        // per-instrument display begin before the first unit completes.
                        report?.Invoke(new BatchProgress
                        {
				            InstrumentName      = r.Name,
				            InstrumentDaysDone  = 0,
				            InstrumentDaysTotal = totalDates,
				            InstrumentStarted   = true
			         });
                        int daysDoneForThis = 0;

                        // Days are processed in calendar order. The token is checked before each
                        // unit so that a cancel stops between days rather than only during a
                        // request.
                        for (DateTime d = spec.FromDate; d <= spec.ToDate; d = d.AddDays(1))
                        {
                            ct.ThrowIfCancellationRequested();
                            await ProcessUnitAsync(
                                new WorkUnit { Name = r.Name, Inst = r.Inst, Date = d },
                                spec, hds, requestMethod, counters, total, report, ct);
                            daysDoneForThis++;

                            report?.Invoke(new BatchProgress
                            {
                                InstrumentName = r.Name,
                                InstrumentDaysDone = daysDoneForThis,
                                InstrumentDaysTotal = totalDates
                            });

                            // one WorkUnit at a time per instrument — a small fixed
                            // pause bounds our own request rate independent of whatever
                            // gap NT's callback latency naturally falls between units.
                            await Task.Delay(350, ct);
                        }

                        // This per-instrument finish report is sent only when every day in the
                        // range has been processed without cancellation.
                        report?.Invoke(new BatchProgress { InstrumentName = r.Name, InstrumentDaysDone = daysDoneForThis,
                            InstrumentDaysTotal = totalDates, InstrumentFinished = true});
                    }
                    finally
                    {
                        if (acquired) slot.Release();
                    }
                }, ct)).ToList();

                // If any instrument task is cancelled or throws, WhenAll rethrows, and the summary
                // report below is skipped.
                await Task.WhenAll(tasks);
            }

            report?.Invoke(new BatchProgress
            {
                Total      = total,
                Completed  = counters.Completed,
                Downloaded = counters.Downloaded,
                Skipped    = counters.Skipped,
                NoData     = counters.NoData,
                Failed     = counters.Failed,
                Done       = true,
                Elapsed    = DateTime.UtcNow - startTime
            });
        }

        /// <summary>
        /// Handles one instrument-day. Every non-cancelled path increments exactly one of Skipped,
        /// Failed, Downloaded or NoData, together with Completed, so Completed always equals their
        /// sum. Cancellation is the only exit that leaves the counters untouched.
        /// </summary>
        private static async Task ProcessUnitAsync(WorkUnit unit,
                                                   BatchSpec spec,
                                                   object hds,
                                                   MethodInfo requestMethod,
                                                   BatchCounters c,
                                                   int total,
                                                   Action<BatchProgress> report,
                                                   CancellationToken ct)
        {
            // The label combines an ISO-style date with the first three letters of the DayOfWeek
            // enum name, for example "Mon".
            string dateLabel   = unit.Date.ToString("yyyy-MM-dd") + " " + unit.Date.DayOfWeek.ToString().Substring(0, 3);
            string currentLabel = unit.Name + "  ·  " + dateLabel;
            report?.Invoke(MakeProgress(total, c, currentLabel, null));

            // Saturdays count as skipped without touching the disk or the data client.
            if (spec.SkipSaturdays && unit.Date.DayOfWeek == DayOfWeek.Saturday)
            {
                Interlocked.Increment(ref c.Skipped);
                Interlocked.Increment(ref c.Completed);
                report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                {
                    Level      = ReplayDownloaderWindow.LogLevel.Skip,
                    Instrument = unit.Name,
                    DateLabel  = dateLabel,
                    Message    = "skip · Saturday"
                }));
                return;
            }

            // Files are stored as UserDataDir/db/replay/<instrument>/yyyyMMdd.nrd. The directory
            // is created up front, and this is harmless if it already exists.
            string symDir = Path.Combine(Globals.UserDataDir, "db", "replay", unit.Name);
            Directory.CreateDirectory(symDir);
            string nrdPath = Path.Combine(symDir, unit.Date.ToString("yyyyMMdd") + ".nrd");

            // A size of -1 means the file did not exist before the request. Both the size and the
            // write time are captured so the result can be compared afterwards.
            long beforeSize = -1;
            DateTime beforeWrite = DateTime.MinValue;
            if (File.Exists(nrdPath))
            {
                var fi = new FileInfo(nrdPath);
                beforeSize = fi.Length;
                beforeWrite = fi.LastWriteTimeUtc;
 
                if (spec.SkipExisting)
                {
                    bool treatAsKept = true;
                    string rejectReason = null;
                    // When full coverage is required, an existing file is kept only if its headers
                    // can be read and its last tick is late enough. Otherwise it falls through to
                    // a re-download.
                    if (spec.SkipOnlyIfFullyCovered)
                    {
                        var cov = MarketReplayReader.GetCoverage(nrdPath);
                        if (cov == null)
                        {
                            treatAsKept  = false;
                            rejectReason = "unreadable headers";
                        }
                        else if (!MarketReplayReader.IsFullyCovered(cov.Item2, unit.Date))
                        {
                            treatAsKept = false;
                            var localMax = cov.Item2.ToLocalTime();
                            // This value only describes the expectation in the log message. The
                            // actual check is made by IsFullyCovered.
                            string needed = unit.Date.DayOfWeek == DayOfWeek.Friday ? "16:00" : "23:00";
                            rejectReason = "last tick " + localMax.ToString("HH:mm") + ", expected >= " + needed;
                        }
                    }
 
                    if (treatAsKept)
                    {
                        Interlocked.Increment(ref c.Skipped);
                        Interlocked.Increment(ref c.Completed);
                        report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                        {
                            Level      = ReplayDownloaderWindow.LogLevel.Skip,
                            Instrument = unit.Name,
                            DateLabel  = dateLabel,
                            Message    = "skip · already on disk (" + FormatBytes(beforeSize) + ")"
                        }));
                        return;
                    }
                    // A partial file produces a warning only. Execution then continues to the
                    // request, which overwrites the file.
                    report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                    {
                        Level      = ReplayDownloaderWindow.LogLevel.Warn,
                        Instrument = unit.Name,
                        DateLabel  = dateLabel,
                        Message    = "partial · " + rejectReason + " — redownloading"
                    }));
                }
            }

            report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
            {
                Level      = ReplayDownloaderWindow.LogLevel.Info,
                Instrument = unit.Name,
                DateLabel  = dateLabel,
                Message    = "requesting…"
            }));

            CallbackResult cb;
            try
            {
                // Cancellation is rethrown so that it stops the batch. Any other exception from
                // the request counts as a failure for this unit only.
                cb = await RequestOneAsync(requestMethod, hds, unit.Inst, unit.Date, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Interlocked.Increment(ref c.Failed);
                Interlocked.Increment(ref c.Completed);
                report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                {
                    Level      = ReplayDownloaderWindow.LogLevel.Error,
                    Instrument = unit.Name,
                    DateLabel  = dateLabel,
                    Message    = "request threw: " + ex.Message
                }));
                return;
            }

            // HDS ErrorCode.NoError — NinjaTrader finished its write. We still verify the file
            // actually changed, because HDS can also return NoError when it found nothing new.
            if (cb.Code == NinjaTrader.Cbi.ErrorCode.NoError)
            {
                if (File.Exists(nrdPath))
                {
                    var fi = new FileInfo(nrdPath);
                    // Data counts as new if the file did not exist before, or if its size or write
                    // time changed. For example, a file that was 2048 bytes before and is still
                    // 2048 bytes with the same timestamp is reported as "no new data".
                    bool isNewData = beforeSize < 0 || fi.Length != beforeSize || fi.LastWriteTimeUtc > beforeWrite;
                    if (isNewData)
                    {
                        Interlocked.Increment(ref c.Downloaded);
                        Interlocked.Increment(ref c.Completed);
                        report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                        {
                            Level      = ReplayDownloaderWindow.LogLevel.Ok,
                            Instrument = unit.Name,
                            DateLabel  = dateLabel,
                            Message    = "downloaded · " + FormatBytes(fi.Length)
                        }));
                    }
                    else
                    {
                        Interlocked.Increment(ref c.NoData);
                        Interlocked.Increment(ref c.Completed);
                        report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                        {
                            Level      = ReplayDownloaderWindow.LogLevel.Skip,
                            Instrument = unit.Name,
                            DateLabel  = dateLabel,
                            Message    = "no new data"
                        }));
                    }
                }
                else
                {
                    Interlocked.Increment(ref c.NoData);
                    Interlocked.Increment(ref c.Completed);
                    report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                    {
                        Level      = ReplayDownloaderWindow.LogLevel.Skip,
                        Instrument = unit.Name,
                        DateLabel  = dateLabel,
                        Message    = "no data available"
                    }));
                }
            }
            else
            {
                // Any other error code counts as failed. The log message holds the code name plus
                // the provider message, if one was given.
                Interlocked.Increment(ref c.Failed);
                Interlocked.Increment(ref c.Completed);
                report?.Invoke(MakeProgress(total, c, currentLabel, new LogEntry
                {
                    Level      = ReplayDownloaderWindow.LogLevel.Error,
                    Instrument = unit.Name,
                    DateLabel  = dateLabel,
                    Message    = cb.Code.ToString() + (string.IsNullOrEmpty(cb.Message) ? "" : " · " + cb.Message)
                }));
            }
        }

        /// <summary>
        /// Builds a snapshot of the shared counters. Passing a null entry produces a progress
        /// update with no log line, as is done at the start of each unit.
        /// </summary>
        private static BatchProgress MakeProgress(int total, BatchCounters c, string label, LogEntry entry)
        {
            return new BatchProgress
            {
                Total        = total,
                Completed    = c.Completed,
                Downloaded   = c.Downloaded,
                Skipped      = c.Skipped,
                NoData       = c.NoData,
                Failed       = c.Failed,
                CurrentLabel = label,
                NewLog       = entry
            };
        }

        /// <summary>
        /// Adapts the callback-style RequestMarketReplay to a Task. The task completes when the
        /// callback fires, or is cancelled through the token.
        /// </summary>
        private static Task<CallbackResult> RequestOneAsync(MethodInfo requestMethod,
                                                            object hdsClient,
                                                            NinjaTrader.Cbi.Instrument instrument,
                                                            DateTime dateEst,
                                                            CancellationToken ct)
        {
            // With asynchronous continuations, the awaiting code does not run inline on whatever
            // thread the data client invokes the callback from.
            var tcs = new TaskCompletionSource<CallbackResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling the token moves the task to the Canceled state even if the callback never
            // arrives. TrySet is used because the cancel and the callback may race.
            var reg = ct.Register(() => tcs.TrySetCanceled());

            string instLabel = instrument?.FullName ?? "?";
            string dateLabel = dateEst.ToString("yyyy-MM-dd");
            DateTime startUtc = DateTime.UtcNow;

            Diagnostics.Log(DiagCategory.HDS, "RequestMarketReplay",
                "→ " + instLabel + " · " + dateLabel,
                "Action<ErrorCode,string,object> callback, IProgress=null, state=null");

            Action<NinjaTrader.Cbi.ErrorCode, string, object> cb = (err, msg, state) =>
            {
                // The registration is disposed once the callback arrives, so a later cancel of the
                // token no longer touches this task.
                reg.Dispose();
                Diagnostics.Log(DiagCategory.HDS, "RequestMarketReplay (callback)",
                    "← " + instLabel + " · " + dateLabel + " · " + err.ToString(),
                    string.IsNullOrEmpty(msg) ? null : "msg=" + msg,
                    DateTime.UtcNow - startUtc);
                // A null message is normalised to an empty string, so callers can test it with
                // IsNullOrEmpty without a null check.
                tcs.TrySetResult(new CallbackResult { Code = err, Message = msg ?? "" });
            };

            try
            {
                // The argument order is instrument, date, callback, then two nulls, which the
                // diagnostic above describes as the progress and state arguments. Exceptions
                // thrown by the target method arrive wrapped in TargetInvocationException.
                requestMethod.Invoke(hdsClient, new object[] { instrument, dateEst, cb, null, null });
            }
            catch
            {
                // If the invoke throws, the callback will not complete the task. The registration
                // is released here before the exception propagates to ProcessUnitAsync.
                reg.Dispose();
                throw;
            }
            return tcs.Task;
        }

        /// <summary>
        /// Returns the first non-null HistoricalDataClient it finds by reflection, or null. A
        /// missing property, no connected provider and any exception all yield null after being
        /// logged.
        /// </summary>
        public static object TryFindHdsClient(out string label)
        {
            label = null;
            try
            {
                PropertyInfo hdsProp = typeof(NinjaTrader.Cbi.Connection)
                    .GetProperty("HistoricalDataClient",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (hdsProp == null)
                {
                    Diagnostics.Log(DiagCategory.NTApi, "Connection.HistoricalDataClient",
                        "property NOT FOUND via reflection — NT API may have changed");
                    return null;
                }

                // The primary client connection is checked first. Other connections are consulted
                // only if it has no data client.
                var prim = NinjaTrader.Cbi.Connection.ClientConnection;
                if (prim != null)
                {
                    object obj = hdsProp.GetValue(prim);
                    if (obj != null)
                    {
                        label = ConnectionLabel(prim) ?? "ClientConnection";
                        Diagnostics.Log(DiagCategory.NTApi, "Connection.HistoricalDataClient",
                            "resolved via ClientConnection", "label=" + label);
                        return obj;
                    }
                }

                // The fallback takes the first connection, in enumeration order, that has a data
                // client. Null entries are skipped.
                foreach (NinjaTrader.Cbi.Connection c in NinjaTrader.Cbi.Connection.Connections)
                {
                    if (c == null) continue;
                    object obj = hdsProp.GetValue(c);
                    if (obj != null)
                    {
                        label = ConnectionLabel(c);
                        Diagnostics.Log(DiagCategory.NTApi, "Connection.HistoricalDataClient",
                            "resolved via Connections enum", "label=" + label);
                        return obj;
                    }
                }

                Diagnostics.Log(DiagCategory.NTApi, "Connection.HistoricalDataClient",
                    "no connection has a non-null HDS — provider not connected");
            }
            catch (Exception ex)
            {
                Diagnostics.Log(DiagCategory.NTApi, "Connection.HistoricalDataClient",
                    "EXCEPTION", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Prefers the Name property of the connection's options object, read by reflection. If
        /// that is missing, empty or throws, it falls back to the connection's runtime type name,
        /// so it never returns null.
        /// </summary>
        private static string ConnectionLabel(NinjaTrader.Cbi.Connection c)
        {
            try
            {
                object opts = c.Options;
                if (opts != null)
                {
                    var nameProp = opts.GetType().GetProperty("Name");
                    string n = nameProp?.GetValue(opts) as string;
                    if (!string.IsNullOrEmpty(n)) return n;
                }
                return c.GetType().Name;
            }
            catch { return c.GetType().Name; }
        }

        /// <summary>
        /// Uses binary units. For example, 500 gives "500 B", 1536 gives 1536 / 1024 = "1.5 KB",
        /// and 3 × 1024 × 1024 gives "3 MB". A negative size, such as the -1 used for a missing
        /// file, gives "?".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0) return "?";
            if (bytes < 1024L) return bytes + " B";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("0.#") + " MB";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##") + " GB";
        }

        /// <summary>
        /// Carries the error code and message from the data client callback out of RequestOneAsync.
        /// </summary>
        private struct CallbackResult
        {
            public NinjaTrader.Cbi.ErrorCode Code;
            public string Message;
        }
    }
}
