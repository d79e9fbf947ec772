/*
 * Keeps ticks and teardowns in static lists shared across the process. Registration appends with a
 * growing sequence number and marks the list unsorted, and the next Tick or RunTeardown sorts it.
 * Tick runs every callback and times each one against a pluggable clock; once ten seconds of
 * timestamps have passed it closes a window that may send one cost report through SinkForOwner.
 * RunTeardown records owners as torn down, runs their teardowns and deletes all their entries.
 * From then on Add refuses those owners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace TelleTec.Lifecycle
{
    /// <summary>
    /// Ordered per-frame tick and teardown registry shared by every ZENRIRIX module.
    /// Ticks dispatch in (order, registration) order; teardowns run once per owner and remove that owner's
    /// registrations. A throwing callback is isolated (warned once per callback, the rest still run).
    /// Registrations for an owner whose teardown has already run are refused; only ResetForTests clears
    /// the torn-down markers. Per-tick timings are collected over a window and reported when costly.
    /// </summary>
    public static class ModuleTickRegistry
    {
        private static readonly List<Entry> _ticks = new List<Entry>();
        private static readonly List<Entry> _teardowns = new List<Entry>();
        /// <summary>
        /// Owners recorded by RunTeardown. Only ResetForTests removes them.
        /// </summary>
        private static readonly HashSet<string> _tornDownOwners = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Faulted limits warnings to each entry's first exception. WindowTicks is the sum, and
        /// WindowMaxTicks the largest single duration, for the current perf window, both in
        /// timestamp units.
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

        /// <summary>
        /// The sequence counter is shared by both lists and only ResetForTests resets it, so it
        /// breaks order ties by registration time. The sorted flags start true because both lists
        /// start empty.
        /// </summary>
        private static long _nextSequence;
        private static bool _ticksSorted = true;
        private static bool _teardownsSorted = true;

        /// <summary>
        /// The window length and cooldown are in seconds and are multiplied by the timestamp
        /// frequency before comparison. The 0.25 threshold decides whether to report at all, and
        /// the 0.02 threshold decides which entries are listed.
        /// </summary>
        private const long PerfWindowSeconds = 10L;
        private const long PerfReportCooldownSeconds = 30L;
        private const double PerfReportThresholdMsPerFrame = 0.25;
        private const double PerfListThresholdMsPerFrame = 0.02;

        /// <summary>
        /// The first Tick opens the window, so the first window starts there and not at load.
        /// </summary>
        private static bool _perfWindowOpen;
        private static long _perfWindowStart;
        private static int _perfWindowFrames;
        private static bool _perfHasReported;
        private static long _perfLastReport;

        /// <summary>
        /// When set, these replace the Stopwatch clock and its frequency. A frequency of zero or
        /// less falls back to Stopwatch.Frequency.
        /// </summary>
        internal static Func<long> TimestampSourceForTests { get; set; }

        internal static long TimestampFrequencyForTests { get; set; }

        /// <summary>True when every registered teardown owner has been torn down and at least one owner is known.</summary>
        public static bool HasTornDown
        {
            get
            {
                for (int index = 0; index < _teardowns.Count; index++)
                {
                    if (!_tornDownOwners.Contains(_teardowns[index].Owner)) return false;
                }

                // RunTeardown deletes the entries of torn-down owners. With no teardown entries
                // left, the result depends on whether any owner was ever torn down, so an
                // untouched empty registry reports false.
                return _teardowns.Count > 0 || _tornDownOwners.Count > 0;
            }
        }

        /// <summary>
        /// True once <paramref name="owner"/> has run its tear-down. Register* methods refuse signups for such an owner.
        /// </summary>
        public static bool HasOwnerTornDown(string owner)
        {
            return owner != null && _tornDownOwners.Contains(owner);
        }

        /// <summary>
        /// Registers a per-frame callback. Lower <paramref name="order"/> runs first; ties run in
        /// registration order.
        /// </summary>
        public static bool RegisterTick(string owner, int order, string label, Action callback)
        {
            return Add(_ticks, owner, order, label, callback, ref _ticksSorted);
        }

        /// <summary>Registers a tear-down callback, run once when its owner is torn down.</summary>
        public static bool RegisterTeardown(string owner, int order, string label, Action callback)
        {
            return Add(_teardowns, owner, order, label, callback, ref _teardownsSorted);
        }

        /// <summary>
        /// A null callback or a torn-down owner is refused with false. A null or empty owner is
        /// stored as a placeholder and is never refused, because the torn-down check only looks at
        /// non-empty owners. An empty label is replaced the same way.
        /// </summary>
        private static bool Add(List<Entry> into, string owner, int order, string label, Action callback, ref bool sorted)
        {
            if (callback == null) return false;
            if (!string.IsNullOrEmpty(owner) && _tornDownOwners.Contains(owner)) return false;

            into.Add(new Entry
            {
                Owner = string.IsNullOrEmpty(owner) ? "<unowned>" : owner,
                Order = order,
                Sequence = _nextSequence++,
                Label = string.IsNullOrEmpty(label) ? "<unlabelled>" : label,
                Callback = callback,
            });
            // Sorting waits for the next Tick or RunTeardown, so many registrations cost only one
            // sort.
            sorted = false;
            return true;
        }

        /// <summary>
        /// Frame-token-gated tick: only the first callsite reaching a given
        /// <see cref="UnityEngine.Time.frameCount"/> dispatches the registry. Returns the number of
        /// callbacks run (0 for repeat callsites).
        /// </summary>
        public static int Tick(int frameToken)
        {
            // Example: two hosts that both call Tick(120) in one frame run the callbacks once, and
            // the second call returns 0. The token only has to differ from the previous call, so
            // 120, 121, 120 would dispatch three times.
            if (_lastTickedFrame == frameToken) return 0;
            _lastTickedFrame = frameToken;
            return Tick();
        }

        /// <summary>
        /// Starting at int.MinValue means any ordinary frame count dispatches on the first call.
        /// </summary>
        private static int _lastTickedFrame = int.MinValue;

        /// <summary>LateUpdate dispatch in ascending (order, registration) order. Returns the number of callbacks run.</summary>
        public static int Tick()
        {
            EnsureSorted(_ticks, ref _ticksSorted);

            // One timestamp is read before the loop and one after each callback. Each delta
            // therefore charges a callback with its own run time plus the bookkeeping since the
            // previous read, and a callback that throws is still timed.
            long now = ReadTimestamp();
            if (!_perfWindowOpen)
            {
                _perfWindowOpen = true;
                _perfWindowStart = now;
            }

            int invoked = 0;
            for (int index = 0; index < _ticks.Count; index++)
            {
                Entry entry = _ticks[index];
                // A throwing callback counts as not invoked, but it stays registered and runs
                // again next frame.
                if (Invoke(entry, "tick")) invoked++;

                long after = ReadTimestamp();
                long delta = after - now;
                now = after;
                entry.WindowTicks += delta;
                if (delta > entry.WindowMaxTicks) entry.WindowMaxTicks = delta;
            }

            // Example: at a frequency of 1,000,000 the window closes on the first Tick whose last
            // timestamp is at least 10,000,000 units after the window start.
            _perfWindowFrames++;
            long frequency = TimestampFrequency;
            if (now - _perfWindowStart >= PerfWindowSeconds * frequency)
            {
                ClosePerfWindow(now, frequency);
            }

            return invoked;
        }

        private static long TimestampFrequency
        {
            get
            {
                long frequency = TimestampFrequencyForTests;
                return frequency > 0 ? frequency : Stopwatch.Frequency;
            }
        }

        private static long ReadTimestamp()
        {
            Func<long> source = TimestampSourceForTests;
            return source != null ? source() : Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Reports only when all of these hold: some entry averaged at least 0.25 ms per frame, a
        /// sink is set, and either no report has been made yet or 30 seconds have passed since the
        /// last one. Example: frequency 1,000,000 gives msPerTick 0.001, and 3,000,000 units over
        /// 600 frames average 5 ms/frame and trigger a report. The counters and window start reset
        /// either way.
        /// </summary>
        private static void ClosePerfWindow(long now, long frequency)
        {
            // Tick increments the frame count before calling here, so frames is at least 1 and the
            // divisions below never divide by zero.
            int frames = _perfWindowFrames;
            double msPerTick = 1000.0 / frequency;
            bool overThreshold = false;
            for (int index = 0; index < _ticks.Count; index++)
            {
                if (_ticks[index].WindowTicks * msPerTick / frames >= PerfReportThresholdMsPerFrame)
                {
                    overThreshold = true;
                    break;
                }
            }

            bool cooldownClear = !_perfHasReported || now - _perfLastReport >= PerfReportCooldownSeconds * frequency;
            if (overThreshold && cooldownClear && SinkForOwner != null)
            {
                _perfHasReported = true;
                _perfLastReport = now;
                WarnOwner(ModuleHarmonyIds.Core, DescribePerfWindow((now - _perfWindowStart) * msPerTick / 1000.0, frames, msPerTick));
            }

            for (int index = 0; index < _ticks.Count; index++)
            {
                _ticks[index].WindowTicks = 0;
                _ticks[index].WindowMaxTicks = 0;
            }

            _perfWindowStart = now;
            _perfWindowFrames = 0;
        }

        /// <summary>
        /// Builds one line with the window length, frame count and average total cost. Then it
        /// lists every entry averaging at least 0.02 ms per frame, costliest first, with ties by
        /// registration. max is the single longest call in milliseconds, not an average.
        /// </summary>
        private static string DescribePerfWindow(double windowSeconds, int frames, double msPerTick)
        {
            long total = 0;
            List<Entry> listed = new List<Entry>();
            for (int index = 0; index < _ticks.Count; index++)
            {
                Entry entry = _ticks[index];
                total += entry.WindowTicks;
                if (entry.WindowTicks * msPerTick / frames >= PerfListThresholdMsPerFrame)
                {
                    listed.Add(entry);
                }
            }

            listed.Sort((a, b) =>
            {
                int byCost = b.WindowTicks.CompareTo(a.WindowTicks);
                return byCost != 0 ? byCost : a.Sequence.CompareTo(b.Sequence);
            });

            CultureInfo invariant = CultureInfo.InvariantCulture;
            StringBuilder builder = new StringBuilder("[ModuleTickRegistry.Perf] window=");
            builder.Append(windowSeconds.ToString("F3", invariant)).Append("s frames=").Append(frames.ToString(invariant))
                .Append(" total=").Append((total * msPerTick / frames).ToString("F3", invariant)).Append("ms/frame");
            for (int index = 0; index < listed.Count; index++)
            {
                Entry entry = listed[index];
                builder.Append("; ")
                    .Append(entry.Owner).Append('/').Append(entry.Label)
                    .Append('=').Append((entry.WindowTicks * msPerTick / frames).ToString("F3", invariant)).Append("ms/frame")
                    .Append(" max=").Append((entry.WindowMaxTicks * msPerTick).ToString("F3", invariant)).Append("ms");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Runs tear-downs ascending by (order, registration). Empty <paramref name="owners"/> runs
        /// the whole registry; otherwise only the named owners' callbacks run. Owners already torn
        /// down are skipped. Every callback for a run owner is executed even if an earlier one throws.
        /// Tick and teardown registrations for a run owner are removed. Returns the number of
        /// callbacks run successfully.
        /// </summary>
        public static int RunTeardown(params string[] owners)
        {
            EnsureSorted(_teardowns, ref _teardownsSorted);

            // With no owners given, the scope is every owner that currently holds a teardown
            // entry. An owner that registered only ticks is then left untouched, and its ticks
            // keep running.
            HashSet<string> scope = new HashSet<string>(StringComparer.Ordinal);
            if (owners == null || owners.Length == 0)
            {
                for (int index = 0; index < _teardowns.Count; index++) scope.Add(_teardowns[index].Owner);
            }
            else
            {
                for (int index = 0; index < owners.Length; index++)
                {
                    if (!string.IsNullOrEmpty(owners[index])) scope.Add(owners[index]);
                }
            }

            // HashSet.Add returns false for an owner already marked, so this one pass marks new
            // owners as torn down and drops the ones already torn down. Named owners that never
            // registered are still marked, and their later registrations are refused.
            // The "<unowned>" placeholder is never marked, so its later registrations still tear down.
            scope.RemoveWhere(owner => owner != "<unowned>" && !_tornDownOwners.Add(owner));
            if (scope.Count == 0) return 0;

            int invoked = 0;
            // Runs in sorted teardown order across every owner in scope, so owners interleave by
            // order value instead of running one at a time.
            for (int index = 0; index < _teardowns.Count; index++)
            {
                Entry entry = _teardowns[index];
                if (!scope.Contains(entry.Owner)) continue;
                if (Invoke(entry, "teardown")) invoked++;
            }

            // Entries are removed only after every callback in scope has run, so the loop above
            // never sees the list change under it.
            _ticks.RemoveAll(entry => scope.Contains(entry.Owner));
            _teardowns.RemoveAll(entry => scope.Contains(entry.Owner));
            return invoked;
        }

        /// <summary>
        /// The Sequence tie-break gives registration order for equal Order values, which List.Sort
        /// alone does not guarantee because it is not stable.
        /// </summary>
        private static void EnsureSorted(List<Entry> entries, ref bool sorted)
        {
            if (sorted) return;
            entries.Sort((a, b) =>
            {
                int byOrder = a.Order.CompareTo(b.Order);
                return byOrder != 0 ? byOrder : a.Sequence.CompareTo(b.Sequence);
            });
            sorted = true;
        }

        /// <summary>
        /// Only the first failure of an entry produces a warning, which carries the full exception
        /// text. Later failures just return false.
        /// </summary>
        private static bool Invoke(Entry entry, string phase)
        {
            try
            {
                entry.Callback();
                return true;
            }
            catch (Exception exception)
            {
                if (!entry.Faulted)
                {
                    entry.Faulted = true;
                    string message = "[ZENRIRIX] Module " + phase + " '" + entry.Label + "' (" + entry.Owner + ", order " + entry.Order + ") threw and was "
                        + "isolated; later subscribers still ran. First failure: " + exception;
                    WarnOwner(entry.Owner, message);
                }

                return false;
            }
        }

        /// <summary>Owner-attributed warning sink.</summary>
        internal static Func<string, Action<string>> SinkForOwner { get; set; }

        /// <summary>
        /// Resolves a logger for the owner and passes it the message. An unset sink, a null logger
        /// or an exception from either is swallowed, so a warning never throws back into the
        /// dispatch loop.
        /// </summary>
        internal static void WarnOwner(string owner, string message)
        {
            try
            {
                SinkForOwner?.Invoke(owner)?.Invoke(message);
            }
            catch
            {
            }
        }

        /// <summary>Test hook: clears registrations, teardown markers, sink and timing state.</summary>
        public static void ResetForTests()
        {
            _ticks.Clear();
            _teardowns.Clear();
            _nextSequence = 0;
            _ticksSorted = true;
            _teardownsSorted = true;
            _tornDownOwners.Clear();
            _lastTickedFrame = int.MinValue;
            SinkForOwner = null;
            _perfWindowOpen = false;
            _perfWindowStart = 0;
            _perfWindowFrames = 0;
            _perfHasReported = false;
            _perfLastReport = 0;
            TimestampSourceForTests = null;
            TimestampFrequencyForTests = 0;
        }
    }
}
