/*
 * Collects quota-outcome reports from several modules under one lock until a single consumer takes
 * them, then starts empty again. Discard and ResetRunState drop whatever is staged through the
 * same path as Consume.
 */
namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// Process-lifetime accumulator for quota-outcome deltas reported by cooperating modules.
    ///
    /// Reports made before the staged value is consumed accumulate: deltas are summed and
    /// `countedTowardQuota` is set if any report set it. <see cref="Consume"/> returns the
    /// staged value once and clears it.
    /// </summary>
    public static class QuotaRolloverOutcomeStaging
    {
        private static readonly object Gate = new();
        private static int _delta;
        private static bool _countedTowardQuota;
        /// <summary>
        /// Tells "nothing reported" apart from a report whose deltas sum to zero; HasStagedOutcome
        /// reads it.
        /// </summary>
        private static bool _hasStaged;

        public static bool HasStagedOutcome
        {
            get
            {
                lock (Gate) return _hasStaged;
            }
        }

        public static void ReportObjectiveOutcome(int delta, bool countedTowardQuota)
        {
            lock (Gate)
            {
                if (_hasStaged)
                {
                    _delta += delta;
                    // Once any report counts toward the quota, later false reports cannot unset
                    // it.
                    _countedTowardQuota |= countedTowardQuota;
                }
                else
                {
                    _hasStaged = true;
                    _delta = delta;
                    _countedTowardQuota = countedTowardQuota;
                }
            }
        }

        public static void Consume(out int delta, out bool countedTowardQuota)
        {
            lock (Gate)
            {
                // For example, reports (+2, false) then (-1, true) consume as delta 1 and counted
                // true. A second Consume right after gives 0 and false.
                delta = _hasStaged ? _delta : 0;
                countedTowardQuota = _hasStaged && _countedTowardQuota;
                _hasStaged = false;
                _delta = 0;
                _countedTowardQuota = false;
            }
        }

        public static void Discard()
        {
            Consume(out _, out _);
        }

        public static void ResetRunState()
        {
            Discard();
        }
    }
}
