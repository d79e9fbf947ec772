/*
 * Publishes a rollover-finalized event only when the completed-quota count rises, stages objective
 * outcome deltas until they are consumed, and holds three pending takeover flags that raise
 * Changed when one actually changes. The first two classes guard their static state with a private
 * lock, and QuotaRolloverNotifications.ResetRunState also clears the staged outcome.
 * QuotaTakeoverHandoff reads and writes its flags without a lock. Both event-raising classes call
 * each subscriber on its own and catch and warn on exceptions, so one failing handler does not
 * stop the ones after it.
 */
using System;

namespace TelleTec.Modules.Quota;

public static class QuotaRolloverNotifications
{
    private static readonly object Gate = new();
    /// <summary>
    /// The int.MinValue start is not what admits the first publish; _hasPublished is, so the first
    /// payload is accepted whatever its count.
    /// </summary>
    private static int _lastPublishedQuotaCount = int.MinValue;
    private static bool _hasPublished;
    private static QuotaRolloverFinalized _lastPublished;

    public static event Action<QuotaRolloverFinalized> QuotaRolloverFinalized;

    public static bool HasPublished
    {
        get
        {
            lock (Gate) return _hasPublished;
        }
    }

    public static QuotaRolloverFinalized LastPublished
    {
        get
        {
            lock (Gate) return _lastPublished;
        }
    }

    public static bool PublishQuotaRolloverFinalized(QuotaRolloverFinalized payload)
    {
        lock (Gate)
        {
            // Only a strictly greater count is accepted: after publishing 3, a repeat of 3 or a
            // late 2 returns false and no subscriber runs, while 4 is recorded.
            if (_hasPublished && payload.CompletedQuotaCount <= _lastPublishedQuotaCount) return false;
            _hasPublished = true;
            _lastPublishedQuotaCount = payload.CompletedQuotaCount;
            _lastPublished = payload;
        }

        // Subscribers run after the lock is released, and the delegate is copied to a local first
        // so an unsubscribe between the null check and the loop cannot leave it null.
        Action<QuotaRolloverFinalized> subscribers = QuotaRolloverFinalized;
        if (subscribers == null) return true;
        // Calling each handler from GetInvocationList keeps later handlers running when an earlier
        // one throws, which a plain multicast invoke would not.
        foreach (Delegate handler in subscribers.GetInvocationList())
        {
            try { ((Action<QuotaRolloverFinalized>)handler)(payload); }
            catch (Exception ex)
            {
                ModuleDiagnostics.Warn("[QuotaRollover] Subscriber failed for completed quota " +
                    $"{payload.CompletedQuotaCount}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // True means the payload was recorded, whether or not there were subscribers or any of
        // them threw.
        return true;
    }

    public static void ResetRunState()
    {
        lock (Gate)
        {
            _hasPublished = false;
            _lastPublishedQuotaCount = int.MinValue;
            _lastPublished = default;
        }

        QuotaRolloverOutcomeStaging.ResetRunState();
    }

    public static void ResetForTests()
    {
        // Setting the event to null drops every subscriber before the run state is cleared.
        QuotaRolloverFinalized = null;
        ResetRunState();
    }
}

public static class QuotaRolloverOutcomeStaging
{
    private static readonly object Gate = new();
    private static int _delta;
    private static bool _countedTowardQuota;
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
            // Later reports accumulate until consumed: deltas add and the flag is ORed, e.g. (5,
            // false) then (-2, true) stages delta 3 with counted true.
            if (_hasStaged)
            {
                _delta += delta;
                _countedTowardQuota |= countedTowardQuota;
                return;
            }

            _hasStaged = true;
            _delta = delta;
            _countedTowardQuota = countedTowardQuota;
        }
    }

    public static void Consume(out int delta, out bool countedTowardQuota)
    {
        lock (Gate)
        {
            // Reading and clearing happen under one lock, so a staged outcome reaches at most one
            // Consume caller; with nothing staged it yields 0 and false.
            delta = _hasStaged ? _delta : 0;
            countedTowardQuota = _hasStaged && _countedTowardQuota;
            _hasStaged = false;
            _delta = 0;
            _countedTowardQuota = false;
        }
    }

    public static void Discard() => Consume(out _, out _);

    public static void ResetRunState() => Discard();
}

public static class QuotaTakeoverHandoff
{
    private static bool _quotaJustCompleted;
    private static bool _maskManPending;
    private static bool _finalEndingPending;

    public static bool QuotaJustCompleted
    {
        get => _quotaJustCompleted;
        // Assign raises Changed only when the value differs, so setting a flag to its current
        // value is silent.
        set => Assign(ref _quotaJustCompleted, value);
    }

    public static bool MaskManPending
    {
        get => _maskManPending;
        set => Assign(ref _maskManPending, value);
    }

    public static bool FinalEndingPending
    {
        get => _finalEndingPending;
        set => Assign(ref _finalEndingPending, value);
    }

    public static bool AnyPending =>
        _quotaJustCompleted || _maskManPending || _finalEndingPending;

    public static event Action Changed;

    public static void ClearAll()
    {
        // Returns without raising when no flag is set; otherwise all three flags clear and
        // listeners hear Changed once, not three times.
        if (!AnyPending) return;
        _quotaJustCompleted = false;
        _maskManPending = false;
        _finalEndingPending = false;
        Raise();
    }

    private static void Assign(ref bool field, bool value)
    {
        if (field == value) return;
        field = value;
        Raise();
    }

    private static void Raise()
    {
        Action listeners = Changed;
        if (listeners == null) return;
        foreach (Delegate handler in listeners.GetInvocationList())
        {
            try { ((Action)handler)(); }
            catch (Exception ex)
            {
                // Observer failure must never make quota cleanup or terminal UI unable to clear.
                ModuleDiagnostics.Warn($"[QuotaTakeover] Listener failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Clears flags and listeners without raising Changed.
    /// </summary>
    public static void ResetForTests()
    {
        _quotaJustCompleted = false;
        _maskManPending = false;
        _finalEndingPending = false;
        Changed = null;
    }
}
