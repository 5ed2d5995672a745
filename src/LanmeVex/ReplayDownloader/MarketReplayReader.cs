using System;
using System.IO;

namespace NinjaTrader.NinjaScript.AddOns.LanmeVex.ReplayDownloader
{
    // Reads what "Skip only if fully covered" needs from a Market Replay (.nrd) file.
    // NinjaTrader does not publish the .nrd layout; this is our reading of its header:
    // bytes 0-7 the first tick, bytes 8-15 the last tick, each a little-endian Int64
    // of DateTime ticks in UTC.
    internal static class MarketReplayReader
    {
        // First and last tick (UTC), or null when the header can't be read or makes no sense.
        public static Tuple<DateTime, DateTime> GetCoverage(string nrdPath)
        {
            // A file under 16 bytes throws EndOfStreamException, which is an IOException, so it
            // returns null just like a missing file.
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(nrdPath)))
                {
                    // Tick counts outside DateTime's range throw ArgumentOutOfRangeException,
                    // which also maps to null.
                    var first = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                    var last  = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                    return first <= last ? Tuple.Create(first, last) : null;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        // True when the last tick, in local time, reaches the end of that day's session:
        // 16:00 on a Friday, 23:00 on any other day (CME futures).
        public static bool IsFullyCovered(DateTime lastTickUtc, DateTime date)
        {
            // Only the date part and weekday of date are used. Example: on a Friday, a last tick
            // at 21:30 UTC on a UTC-5 machine is 16:30 local, so the day counts as covered.
            DateTime sessionEnd = date.Date.AddHours(date.DayOfWeek == DayOfWeek.Friday ? 16 : 23);
            return lastTickUtc.ToLocalTime() >= sessionEnd;
        }
    }
}
