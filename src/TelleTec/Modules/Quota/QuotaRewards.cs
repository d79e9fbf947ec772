/*
 * Holds three small rules around the quota roll. The first says which reward results finish a
 * grant. The second tells whether a quota actually rolled over. The third is a lock-guarded buffer
 * that collects objective outcomes reported before a roll until the roll takes them.
 */
namespace TelleTec.Modules.Quota;

/// <summary>
/// Whether a reward result consumes the grant. Only Granted does; every other result leaves the
/// grant eligible to be offered again.
/// </summary>
public static class QuotaRewardOutcome
{
    /// <summary>True when the grant is done (Granted).</summary>
    public static bool Consumes(QuotaRewardResult result)
    {
        // NoHeadroom and Deferred both fall outside this, so a grant that hit the ceiling stays
        // open for another offer.
        return result == QuotaRewardResult.Granted;
    }

    /// <summary>
    /// True for every result that does not consume the grant. <see cref="Consumes"/> and
    /// <see cref="IsRetryEligible"/> partition the results.
    /// </summary>
    public static bool IsRetryEligible(QuotaRewardResult result)
    {
        return !Consumes(result);
    }
}

/// <summary>
/// Whether a quota roll happened, judged by the fulfilled-quota count rather than by profit values.
/// </summary>
public static class QuotaRolloverCheck
{
    public static bool QuotaAdvanced(int timesFulfilledBefore, int timesFulfilledAfter)
    {
        // Example: counts 3 then 4 mean a roll; 4 then 4, or a count that went down, do not.
        return timesFulfilledAfter > timesFulfilledBefore;
    }
}

/// <summary>
/// Stages objective outcomes reported before a quota roll so the roll can consume them once.
/// Repeated reports accumulate their deltas; "counted toward quota" is set if any report set it.
/// </summary>
public static class QuotaRolloverOutcomeStaging
{
    private static readonly object Gate = new object();
    private static int _delta;
    private static bool _countedTowardQuota;
    private static bool _hasStaged;

    public static bool HasStagedOutcome
    {
        get
        {
            lock (Gate)
            {
                return _hasStaged;
            }
        }
    }

    /// <summary>
    /// Stages one objective callback. Every callback received before consumption is preserved.
    /// </summary>
    public static void ReportObjectiveOutcome(int delta, bool countedTowardQuota)
    {
        lock (Gate)
        {
            // Later reports add to the first: (5, false) followed by (-2, true) consume as (3,
            // true).
            if (_hasStaged)
            {
                _delta += delta;
                _countedTowardQuota |= countedTowardQuota;
                return;
            }

            // The first report after a consume overwrites rather than adds, so nothing from a
            // consumed batch leaks into the next one.
            _hasStaged = true;
            _delta = delta;
            _countedTowardQuota = countedTowardQuota;
        }
    }

    /// <summary>
    /// Consumes the staged outcome and clears it. With nothing staged, yields 0 and false.
    /// </summary>
    public static void Consume(out int delta, out bool countedTowardQuota)
    {
        lock (Gate)
        {
            // All fields are read and reset inside one lock, so a concurrent report lands wholly
            // before or wholly after this consume.
            delta = _hasStaged ? _delta : 0;
            countedTowardQuota = _hasStaged && _countedTowardQuota;
            _hasStaged = false;
            _delta = 0;
            _countedTowardQuota = false;
        }
    }

    /// <summary>Abandons a staged outcome.</summary>
    public static void Discard()
    {
        Consume(out _, out _);
    }

    public static void ResetRunState()
    {
        Discard();
    }
}
