using System.Diagnostics;

namespace TelleTec.Lifecycle
{
    // The Core-owned update/teardown fan-out for the split plugins. Core owns only ORDERING and
    // describing the ordering. Tick/RunTeardown are the ONLY callers of a registered callback, so a
    // subscriber never sees its own exception crossing into Unity's message loop, and an
    // unsubscribed module never runs. The (order, registration sequence) key is total and
    // independent of any container's iteration order.
    public static class ModuleTickRegistry
    {
        private sealed class Entry
        {
            internal string Owner = null!;
            internal int Order;
            internal long Sequence;
            internal string Label = null!;
            internal System.Action Callback = null!;
            internal bool Faulted;
            // Per-subscriber elapsed-time accounting, sampled from timestamps around each
            // invocation.
            internal long TotalTicks;
            internal long Calls;
            internal long MaxTicks;
            // Current performance-report window. These values are cleared when the next
            // 10-second window opens.
            internal long WindowTicks;
            internal long WindowMaxTicks;
        }

        private static readonly System.Collections.Generic.List<Entry> _ticks = new System.Collections.Generic.List<Entry>();
        private static readonly System.Collections.Generic.List<Entry> _teardowns = new System.Collections.Generic.List<Entry>();
        // First-failure records, one per subscriber. Cleared only by ResetForTests.
        private static readonly System.Collections.Generic.List<string> _faultLog = new System.Collections.Generic.List<string>();

        private static long _nextSequence;
        private static bool _ticksSorted = true;
        private static bool _teardownsSorted = true;
        private const long PerfWindowSeconds = 10L;
        private const long PerfReportCooldownSeconds = 30L;
        private const double PerfReportThresholdMsPerFrame = 0.25;
        private const double PerfListThresholdMsPerFrame = 0.02;
        private static bool _perfWindowOpen;
        private static long _perfWindowStart;
        private static int _perfWindowFrames;
        private static bool _perfHasReported;
        private static long _perfLastReport;

        // Owners whose teardown has run. Later registrations from them are refused, so a torn-down
        // plugin's subscribers stay gone for the rest of the session.
        private static readonly System.Collections.Generic.HashSet<string> _tornDownOwners =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        // The frame token the last throttled tick ran under. int.MinValue is the un-ticked state so
        // a frame token of 0 or -1 still runs once, and Tick() without a staleness guard is
        // deliberately unaffected.
        private static int _lastTickedFrame = int.MinValue;

        public static System.Action<string> WarningSink { get; set; }
        internal static System.Func<long> TimestampSourceForTests { get; set; }
        internal static long TimestampFrequencyForTests { get; set; }

        // True when every registered teardown belongs to a torn-down owner and there is at least
        // one teardown or torn-down owner.
        public static bool HasTornDown
        {
            get
            {
                for (int i = 0; i < _teardowns.Count; i++)
                    if (!_tornDownOwners.Contains(_teardowns[i].Owner))
                        return false;
                return _teardowns.Count > 0 || _tornDownOwners.Count > 0;
            }
        }

        public static bool HasOwnerTornDown(string owner)
            => owner != null && _tornDownOwners.Contains(owner);

        public static int TickCount => _ticks.Count;

        public static int TeardownCount => _teardowns.Count;

        public static bool RegisterTick(string owner, int order, string label, System.Action callback)
            => Add(_ticks, owner, order, label, callback, ref _ticksSorted);

        public static bool RegisterTeardown(string owner, int order, string label, System.Action callback)
            => Add(_teardowns, owner, order, label, callback, ref _teardownsSorted);

        private static bool Add(System.Collections.Generic.List<Entry> into, string owner, int order,
                                string label, System.Action callback, ref bool sorted)
        {
            if (callback == null)
                return false;
            if (!string.IsNullOrEmpty(owner) && _tornDownOwners.Contains(owner))
                return false;
            into.Add(new Entry
            {
                Owner = string.IsNullOrEmpty(owner) ? "<unowned>" : owner,
                Order = order,
                Sequence = _nextSequence++,
                Label = string.IsNullOrEmpty(label) ? "<unlabelled>" : label,
                Callback = callback,
            });
            sorted = false;
            return true;
        }

        // Runs every tick subscriber in order, at most once per frame token. A second call under
        // the same token reports zero invocations instead of ticking the whole registry twice.
        public static int Tick(int frameToken)
        {
            if (_lastTickedFrame == frameToken)
                return 0;
            _lastTickedFrame = frameToken;
            return Tick();
        }

        // Runs every tick subscriber in order. Returns how many subscribers invoked cleanly.
        public static int Tick()
        {
            EnsureSorted(_ticks, ref _ticksSorted);
            long previous = ReadTimestamp();
            if (!_perfWindowOpen)
            {
                _perfWindowOpen = true;
                _perfWindowStart = previous;
            }
            int invoked = 0;
            for (int i = 0; i < _ticks.Count; i++)
            {
                Entry entry = _ticks[i];
                if (Invoke(entry, "tick"))
                    invoked++;
                long now = ReadTimestamp();
                long elapsed = now - previous;
                previous = now;
                entry.TotalTicks += elapsed;
                entry.Calls++;
                if (elapsed > entry.MaxTicks)
                    entry.MaxTicks = elapsed;
                entry.WindowTicks += elapsed;
                if (elapsed > entry.WindowMaxTicks)
                    entry.WindowMaxTicks = elapsed;
            }
            _perfWindowFrames++;
            long frequency = TimestampFrequency;
            if (previous - _perfWindowStart >= PerfWindowSeconds * frequency)
                ClosePerfWindow(previous, frequency);
            return invoked;
        }

        // Snapshot of per-subscriber cost in tick order, in milliseconds.
        public static int CopyTickCosts(System.Collections.Generic.List<ModuleTickCost> into)
        {
            if (into == null)
                throw new System.ArgumentNullException(nameof(into));
            EnsureSorted(_ticks, ref _ticksSorted);
            into.Clear();
            double msPerTick = 1000.0 / TimestampFrequency;
            for (int i = 0; i < _ticks.Count; i++)
            {
                Entry entry = _ticks[i];
                into.Add(new ModuleTickCost(entry.Owner, entry.Label, entry.Calls,
                                            entry.TotalTicks * msPerTick, entry.MaxTicks * msPerTick));
            }
            return into.Count;
        }

        private static long TimestampFrequency
        {
            get
            {
                long frequency = TimestampFrequencyForTests;
                return frequency > 0L ? frequency : Stopwatch.Frequency;
            }
        }

        private static long ReadTimestamp()
        {
            System.Func<long> testSource = TimestampSourceForTests;
            return testSource != null ? testSource() : Stopwatch.GetTimestamp();
        }

        private static void ClosePerfWindow(long now, long frequency)
        {
            int frames = _perfWindowFrames;
            double msPerTick = 1000.0 / frequency;
            bool significant = false;
            for (int i = 0; i < _ticks.Count; i++)
            {
                if (_ticks[i].WindowTicks * msPerTick / frames >= PerfReportThresholdMsPerFrame)
                {
                    significant = true;
                    break;
                }
            }
            bool cooldownElapsed = !_perfHasReported ||
                                   now - _perfLastReport >= PerfReportCooldownSeconds * frequency;
            System.Action<string> sink = WarningSink;
            if (significant && cooldownElapsed && sink != null)
            {
                _perfHasReported = true;
                _perfLastReport = now;
                string report = DescribePerfWindow((now - _perfWindowStart) * msPerTick / 1000.0,
                                                   frames,
                                                   msPerTick);
                try { sink(report); } catch { }
            }
            for (int i = 0; i < _ticks.Count; i++)
            {
                _ticks[i].WindowTicks = 0L;
                _ticks[i].WindowMaxTicks = 0L;
            }
            _perfWindowStart = now;
            _perfWindowFrames = 0;
        }

        private static string DescribePerfWindow(double windowSeconds, int frames, double msPerTick)
        {
            long windowTicks = 0L;
            System.Collections.Generic.List<Entry> slow = new System.Collections.Generic.List<Entry>();
            for (int i = 0; i < _ticks.Count; i++)
            {
                Entry entry = _ticks[i];
                windowTicks += entry.WindowTicks;
                if (entry.WindowTicks * msPerTick / frames >= PerfListThresholdMsPerFrame)
                    slow.Add(entry);
            }
            slow.Sort((a, b) =>
            {
                int cpu = b.WindowTicks.CompareTo(a.WindowTicks);
                return cpu != 0 ? cpu : a.Sequence.CompareTo(b.Sequence);
            });
            System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
            System.Text.StringBuilder summary = new System.Text.StringBuilder();
            summary.Append("[ModuleTickRegistry.Perf] window=")
                   .Append(windowSeconds.ToString("F3", invariant))
                   .Append("s frames=").Append(frames.ToString(invariant))
                   .Append(" total=")
                   .Append((windowTicks * msPerTick / frames).ToString("F3", invariant))
                   .Append("ms/frame");
            for (int i = 0; i < slow.Count; i++)
            {
                Entry entry = slow[i];
                summary.Append("; ").Append(entry.Owner).Append('/').Append(entry.Label)
                       .Append('=')
                       .Append((entry.WindowTicks * msPerTick / frames).ToString("F3", invariant))
                       .Append("ms/frame max=")
                       .Append((entry.WindowMaxTicks * msPerTick).ToString("F3", invariant))
                       .Append("ms");
            }
            return summary.ToString();
        }

        // Owners == null or empty tears down every owner this registry knows about; a non-empty
        // set tears down exactly those owners and nothing else.
        public static int RunTeardown(params string[] owners)
        {
            EnsureSorted(_teardowns, ref _teardownsSorted);
            var scope = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            if (owners == null || owners.Length == 0)
            {
                for (int i = 0; i < _teardowns.Count; i++)
                    scope.Add(_teardowns[i].Owner);
                for (int i = 0; i < _ticks.Count; i++)
                    scope.Add(_ticks[i].Owner);
            }
            else
            {
                for (int i = 0; i < owners.Length; i++)
                    if (!string.IsNullOrEmpty(owners[i]))
                        scope.Add(owners[i]);
            }

            // An owner that already ran its one teardown must not run it again; a scope with
            // nothing left reports zero.
            scope.RemoveWhere(owner => !_tornDownOwners.Add(owner));
            if (scope.Count == 0)
                return 0;

            int invoked = 0;
            for (int i = 0; i < _teardowns.Count; i++)
                if (scope.Contains(_teardowns[i].Owner) && Invoke(_teardowns[i], "teardown"))
                    invoked++;

            // Tick and teardown are cleared together. Clearing only the teardowns would let a
            // torn-down plugin keep ticking its own torn state.
            _ticks.RemoveAll(entry => scope.Contains(entry.Owner));
            _teardowns.RemoveAll(entry => scope.Contains(entry.Owner));
            return invoked;
        }

        public static System.Collections.Generic.IReadOnlyList<string> DescribeTickOrder()
        {
            EnsureSorted(_ticks, ref _ticksSorted);
            return Describe(_ticks);
        }

        public static System.Collections.Generic.IReadOnlyList<string> DescribeTeardownOrder()
        {
            EnsureSorted(_teardowns, ref _teardownsSorted);
            return Describe(_teardowns);
        }

        public static System.Collections.Generic.IReadOnlyList<string> Faults() => _faultLog;

        private static System.Collections.Generic.List<string> Describe(System.Collections.Generic.List<Entry> entries)
        {
            var labels = new System.Collections.Generic.List<string>(entries.Count);
            for (int i = 0; i < entries.Count; i++)
                labels.Add(entries[i].Label);
            return labels;
        }

        private static void EnsureSorted(System.Collections.Generic.List<Entry> entries, ref bool sorted)
        {
            if (sorted)
                return;
            entries.Sort((a, b) =>
            {
                int byOrder = a.Order.CompareTo(b.Order);
                return byOrder != 0 ? byOrder : a.Sequence.CompareTo(b.Sequence);
            });
            sorted = true;
        }

        // The deliberate catch this registry's whole purpose rests on. Isolating the throw is only
        // safe because the exact same statement also records it below. The record is kept once
        // per subscriber, so a subscriber that throws every frame logs exactly one line.
        private static bool Invoke(Entry entry, string phase)
        {
            try
            {
                entry.Callback();
                return true;
            }
            catch (System.Exception exception)
            {
                if (!entry.Faulted)
                {
                    entry.Faulted = true;
                    string line = $"[ZENRIRIX] Module {phase} '{entry.Label}' (order {entry.Order}) threw and was " +
                                  $"isolated; later subscribers still ran. First failure: {exception}";
                    _faultLog.Add(line);
                    try
                    {
                        WarningSink?.Invoke(line);
                    }
                    catch
                    {
                    }
                }
                return false;
            }
        }

        public static void ResetForTests()
        {
            _ticks.Clear();
            _teardowns.Clear();
            _faultLog.Clear();
            _nextSequence = 0;
            _ticksSorted = true;
            _teardownsSorted = true;
            _tornDownOwners.Clear();
            _lastTickedFrame = int.MinValue;
            WarningSink = null;
            _perfWindowOpen = false;
            _perfWindowStart = 0L;
            _perfWindowFrames = 0;
            _perfHasReported = false;
            _perfLastReport = 0L;
            TimestampSourceForTests = null;
            TimestampFrequencyForTests = 0L;
        }
    }
}
