/*
 * Keeps two ordered callback lists, per-frame ticks and shutdown teardowns, each entry tagged with
 * an owner, order and label. Registering only appends and marks a list unsorted; the sort by
 * order, then registration sequence, happens just before the next run. Tick calls each entry
 * inside its own try/catch, times it with Stopwatch timestamps, and after a window of at least ten
 * seconds may send one cost report to the core owner's sink. RunTeardown runs an owner's teardowns
 * once, records the owner so later registrations under that name are rejected, and removes the
 * owner's entries from both lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace TelleTec.Lifecycle
{
    /// <summary>
    /// Ordered per-frame tick and teardown callbacks for the modules. Each callback
    /// runs isolated: a throwing callback is reported once to its owner and the
    /// rest still run. Tick cost is measured per entry and summarized when a
    /// window's per-frame cost crosses the report threshold.
    /// </summary>
    public static class ModuleTickRegistry
    {
        /// <summary>
        /// These counts are in seconds and are multiplied by the timestamp frequency where
        /// compared. At 10,000,000 units per second, a window closes once 100,000,000 units have
        /// passed.
        /// </summary>
        private const long PerfWindowSeconds = 10L;
        private const long PerfReportCooldownSeconds = 30L;
        /// <summary>
        /// A report fires when any single entry averages 0.25 ms or more per frame over the window;
        /// the report then lists every entry averaging 0.02 ms or more.
        /// </summary>
        private const double PerfReportThresholdMsPerFrame = 0.25;
        private const double PerfListThresholdMsPerFrame = 0.02;

        private static readonly List<Entry> _ticks = new List<Entry>();
        private static readonly List<Entry> _teardowns = new List<Entry>();
        /// <summary>
        /// Records owners whose teardown has started. Add rejects these owners and RunTeardown
        /// skips them, so shutdown happens once per owner.
        /// </summary>
        private static readonly HashSet<string> _tornDownOwners = new HashSet<string>(StringComparer.Ordinal);
        private static bool _ticksSorted = true;
        private static bool _teardownsSorted = true;
        /// <summary>
        /// Starts at int.MinValue so that the first Tick(frameToken) with any other value runs.
        /// </summary>
        private static int _lastTickedFrame = int.MinValue;
        /// <summary>
        /// Only grows until ResetForTests, giving each entry a unique tie-break for equal orders.
        /// </summary>
        private static long _nextSequence;

        /// <summary>
        /// The window opens on the first Tick. Each close moves its start to the closing timestamp,
        /// so windows follow one another with no gap.
        /// </summary>
        private static bool _perfWindowOpen;
        private static long _perfWindowStart;
        private static int _perfWindowFrames;
        /// <summary>
        /// _perfLastReport counts only once this is set, so the first report is never held back by
        /// the cooldown.
        /// </summary>
        private static bool _perfHasReported;
        private static long _perfLastReport;

        /// <summary>
        /// Maps an owner to a message writer. A null sink or a null writer drops warnings, and cost
        /// reports are skipped entirely without a sink.
        /// </summary>
        internal static Func<string, Action<string>> SinkForOwner { get; set; }

        internal static Func<long> TimestampSourceForTests { get; set; }

        internal static long TimestampFrequencyForTests { get; set; }

        /// <summary>
        /// True only when every remaining teardown belongs to a torn-down owner and at least one
        /// teardown or torn-down owner exists. With nothing ever registered, it is false.
        /// </summary>
        public static bool HasTornDown
        {
            get
            {
                for (int index = 0; index < _teardowns.Count; index++)
                {
                    if (!_tornDownOwners.Contains(_teardowns[index].Owner)) return false;
                }
                return _teardowns.Count > 0 || _tornDownOwners.Count > 0;
            }
        }

        public static bool HasOwnerTornDown(string owner)
        {
            return owner != null && _tornDownOwners.Contains(owner);
        }

        public static bool RegisterTick(string owner, int order, string label, Action callback)
        {
            return Add(_ticks, owner, order, label, callback, ref _ticksSorted);
        }

        public static bool RegisterTeardown(string owner, int order, string label, Action callback)
        {
            return Add(_teardowns, owner, order, label, callback, ref _teardownsSorted);
        }

        private static bool Add(List<Entry> into, string owner, int order, string label, Action callback, ref bool sorted)
        {
            if (callback == null) return false;
            // The owner is checked before it is defaulted, so an empty owner is never rejected
            // even after "<unowned>" was torn down.
            if (!string.IsNullOrEmpty(owner) && _tornDownOwners.Contains(owner)) return false;
            into.Add(new Entry
            {
                Owner = string.IsNullOrEmpty(owner) ? "<unowned>" : owner,
                Order = order,
                Sequence = _nextSequence++,
                Label = string.IsNullOrEmpty(label) ? "<unlabelled>" : label,
                Callback = callback
            });
            // Any add marks the list unsorted, which defers the sort to the next Tick or
            // RunTeardown.
            sorted = false;
            return true;
        }

        /// <summary>Runs the ticks at most once per frame token.</summary>
        public static int Tick(int frameToken)
        {
            // Each PluginHost calls this from LateUpdate with Time.frameCount, so when several
            // hosts exist, only the first call per frame value runs and the repeats return 0.
            if (_lastTickedFrame == frameToken) return 0;
            _lastTickedFrame = frameToken;
            return Tick();
        }

        /// <summary>
        /// Returns how many callbacks finished without throwing.
        /// </summary>
        public static int Tick()
        {
            EnsureSorted(_ticks, ref _ticksSorted);
            // One reading before the loop and one after each callback make each entry's cost the
            // gap since the previous reading. No time between callbacks goes uncounted, and an
            // entry's cost includes its fault handling.
            long previous = ReadTimestamp();
            if (!_perfWindowOpen)
            {
                _perfWindowOpen = true;
                _perfWindowStart = previous;
            }

            int succeeded = 0;
            for (int index = 0; index < _ticks.Count; index++)
            {
                Entry entry = _ticks[index];
                if (Invoke(entry, "tick")) succeeded++;
                long now = ReadTimestamp();
                long elapsed = now - previous;
                previous = now;
                entry.WindowTicks += elapsed;
                if (elapsed > entry.WindowMaxTicks) entry.WindowMaxTicks = elapsed;
            }

            _perfWindowFrames++;
            long frequency = TimestampFrequency;
            // Example: with frequency 1000 and a window start of 0, the first Tick ending at
            // 10,000 or later closes the window. The check runs only at the end of a Tick, so a
            // window can run a little past ten seconds.
            if (previous - _perfWindowStart >= PerfWindowSeconds * frequency)
            {
                ClosePerfWindow(previous, frequency);
            }
            return succeeded;
        }

        private static long TimestampFrequency
        {
            get
            {
                long frequency = TimestampFrequencyForTests;
                return frequency <= 0L ? Stopwatch.Frequency : frequency;
            }
        }

        private static long ReadTimestamp()
        {
            Func<long> source = TimestampSourceForTests;
            return source != null ? source() : Stopwatch.GetTimestamp();
        }

        private static void ClosePerfWindow(long now, long frequency)
        {
            // frames is at least 1 here because Tick increments it before calling, which keeps the
            // divisions below finite.
            int frames = _perfWindowFrames;
            // Example: at frequency 10,000,000, one unit is 0.0001 ms, so 5,000,000 units over
            // 1,000 frames averages 0.5 ms per frame and crosses the threshold.
            double msPerTick = 1000d / frequency;
            bool overThreshold = false;
            for (int index = 0; index < _ticks.Count; index++)
            {
                if (_ticks[index].WindowTicks * msPerTick / frames >= PerfReportThresholdMsPerFrame)
                {
                    overThreshold = true;
                    break;
                }
            }

            // Reports go out at most once per 30 seconds; a window over the threshold during the
            // cooldown is reset with no report.
            bool cooledDown = !_perfHasReported || now - _perfLastReport >= PerfReportCooldownSeconds * frequency;
            if (overThreshold && cooledDown && SinkForOwner != null)
            {
                _perfHasReported = true;
                _perfLastReport = now;
                WarnOwner(ModuleHarmonyIds.Core,
                    DescribePerfWindow((now - _perfWindowStart) * msPerTick / 1000d, frames, msPerTick));
            }

            // Counters reset whether or not a report went out, so each window is judged on its
            // own.
            for (int index = 0; index < _ticks.Count; index++)
            {
                _ticks[index].WindowTicks = 0L;
                _ticks[index].WindowMaxTicks = 0L;
            }
            _perfWindowStart = now;
            _perfWindowFrames = 0;
        }

        /// <summary>
        /// The total sums every entry, but only entries at or above the list threshold are named,
        /// costliest first, with ties in registration order. Max is the longest single call in the
        /// window, not an average, and InvariantCulture keeps '.' as the decimal mark.
        /// </summary>
        private static string DescribePerfWindow(double windowSeconds, int frames, double msPerTick)
        {
            long totalTicks = 0L;
            var listed = new List<Entry>();
            for (int index = 0; index < _ticks.Count; index++)
            {
                Entry entry = _ticks[index];
                totalTicks += entry.WindowTicks;
                if (entry.WindowTicks * msPerTick / frames >= PerfListThresholdMsPerFrame)
                {
                    listed.Add(entry);
                }
            }

            listed.Sort((left, right) =>
            {
                int cost = right.WindowTicks.CompareTo(left.WindowTicks);
                return cost != 0 ? cost : left.Sequence.CompareTo(right.Sequence);
            });

            CultureInfo culture = CultureInfo.InvariantCulture;
            var text = new StringBuilder("[ModuleTickRegistry.Perf] window=");
            text.Append(windowSeconds.ToString("F3", culture))
                .Append("s frames=").Append(frames.ToString(culture))
                .Append(" total=").Append((totalTicks * msPerTick / frames).ToString("F3", culture))
                .Append("ms/frame");
            for (int index = 0; index < listed.Count; index++)
            {
                Entry entry = listed[index];
                text.Append("; ").Append(entry.Owner).Append('/').Append(entry.Label).Append('=')
                    .Append((entry.WindowTicks * msPerTick / frames).ToString("F3", culture))
                    .Append("ms/frame max=")
                    .Append((entry.WindowMaxTicks * msPerTick).ToString("F3", culture))
                    .Append("ms");
            }
            return text.ToString();
        }

        /// <summary>
        /// Runs the teardowns of the given owners (all owners when none are given)
        /// once per owner, then drops their ticks and teardowns.
        /// </summary>
        public static int RunTeardown(params string[] owners)
        {
            EnsureSorted(_teardowns, ref _teardownsSorted);
            var scope = new HashSet<string>(StringComparer.Ordinal);
            // With no owners given, the scope is every owner that has a tick or a teardown.
            if (owners == null || owners.Length == 0)
            {
                for (int index = 0; index < _teardowns.Count; index++)
                {
                    scope.Add(_teardowns[index].Owner);
                }
                for (int index = 0; index < _ticks.Count; index++)
                {
                    scope.Add(_ticks[index].Owner);
                }
            }
            else
            {
                for (int index = 0; index < owners.Length; index++)
                {
                    if (!string.IsNullOrEmpty(owners[index])) scope.Add(owners[index]);
                }
            }

            // HashSet.Add returns false for an owner already recorded, so this records new owners
            // and drops repeats in one pass. A named owner with no teardowns is still recorded and
            // loses its ticks. The "<unowned>" placeholder is never recorded, so its later
            // registrations still tear down.
            scope.RemoveWhere(owner => owner != "<unowned>" && !_tornDownOwners.Add(owner));
            if (scope.Count == 0) return 0;

            int succeeded = 0;
            for (int index = 0; index < _teardowns.Count; index++)
            {
                // Teardowns run in sorted list order across all owners in scope, not grouped by
                // owner.
                if (scope.Contains(_teardowns[index].Owner) && Invoke(_teardowns[index], "teardown"))
                {
                    succeeded++;
                }
            }

            // Entries are removed only after every teardown in scope has run.
            _ticks.RemoveAll(entry => scope.Contains(entry.Owner));
            _teardowns.RemoveAll(entry => scope.Contains(entry.Owner));
            return succeeded;
        }

        private static void EnsureSorted(List<Entry> entries, ref bool sorted)
        {
            if (sorted) return;
            // Sorts by Order ascending, then by Sequence, so equal orders keep registration order;
            // the unique sequence makes the unstable sort give a fixed result.
            entries.Sort((left, right) =>
            {
                int order = left.Order.CompareTo(right.Order);
                return order != 0 ? order : left.Sequence.CompareTo(right.Sequence);
            });
            sorted = true;
        }

        private static bool Invoke(Entry entry, string phase)
        {
            try
            {
                entry.Callback();
                return true;
            }
            catch (Exception exception)
            {
                // Faulted is per entry, so each entry warns on its first throw only and keeps
                // being called afterwards.
                if (!entry.Faulted)
                {
                    entry.Faulted = true;
                    // Formatting {4} uses the exception's ToString, which includes its stack
                    // trace.
                    WarnOwner(entry.Owner, string.Format(
                        "[ZENRIRIX] Module {0} '{1}' ({2}, order {3}) threw and was isolated; later subscribers still ran. First failure: {4}",
                        phase, entry.Label, entry.Owner, entry.Order, exception));
                }
                return false;
            }
        }

        internal static void WarnOwner(string owner, string message)
        {
            try
            {
                // The sink or the writer it returns may be null; either way the message is
                // dropped.
                SinkForOwner?.Invoke(owner)?.Invoke(message);
            }
            catch
            {
                // A failing sink never breaks the caller.
            }
        }

        /// <summary>
        /// Clears every static field, including the test timestamp hooks, and restarts the sequence
        /// at 0.
        /// </summary>
        public static void ResetForTests()
        {
            _ticks.Clear();
            _teardowns.Clear();
            _nextSequence = 0L;
            _ticksSorted = true;
            _teardownsSorted = true;
            _tornDownOwners.Clear();
            _lastTickedFrame = int.MinValue;
            SinkForOwner = null;
            _perfWindowOpen = false;
            _perfWindowStart = 0L;
            _perfWindowFrames = 0;
            _perfHasReported = false;
            _perfLastReport = 0L;
            TimestampSourceForTests = null;
            TimestampFrequencyForTests = 0L;
        }

        /// <summary>
        /// Kept mutable so that Tick can add timings in place, Invoke can set Faulted, and
        /// ClosePerfWindow can zero the window fields.
        /// </summary>
        private sealed class Entry
        {
            internal string Owner;
            internal int Order;
            internal long Sequence;
            internal string Label;
            internal Action Callback;
            internal bool Faulted;
            internal long WindowTicks;
            internal long WindowMaxTicks;
        }
    }
}
