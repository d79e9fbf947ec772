/*
 * Pays credit-kind reward grants into a balance held behind IQuotaCreditPurse, turning each
 * grant's fractional amount into whole credits clamped at int.MaxValue. TryGrant first rejects
 * unpayable or sub-one grants. It then clears its per-action memory whenever the purse reports a
 * new session generation and skips action ids it already paid. Finally it reads, raises and writes
 * the balance, recording the action id only after the write succeeds. The memory lives only in
 * this object, so the same id can pay again after a generation change.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Quota;

/// <summary>
/// Core's bundled default reward provider: settles <c>kind: credits</c> rewards against the
/// credit balance through <see cref="IQuotaCreditPurse"/>.
///
/// Two properties it guarantees:
///  - <b>idempotent per action</b> — replaying an action id that already paid within the current
///    session reports Granted without paying the credit twice;
///  - <b>saturating</b> — the grant clamps to the int limit rather than overflowing.
///
/// The provider holds no saved state of its own, so the guard only lives for the current session.
/// </summary>
internal sealed class QuotaCreditsRewardProvider : IQuotaRewardProvider
{
    private readonly IQuotaCreditPurse _purse;

    // Per-session idempotency: the action ids whose credit has already landed, plus the purse's
    // session generation they landed in. When the generation changes, this memory expires.
    private readonly HashSet<string> _paidActions = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// _hasSession makes the very first grant adopt the purse's generation, even when that
    /// generation equals the default value of _sessionGeneration.
    /// </summary>
    private bool _hasSession;
    private int _sessionGeneration;

    internal QuotaCreditsRewardProvider(IQuotaCreditPurse purse)
    {
        _purse = purse ?? throw new ArgumentNullException(nameof(purse));
    }

    public string RewardKind => "credits";

    /// <inheritdoc />
    public QuotaRewardResult TryGrant(QuotaRewardGrant grant)
    {
        if (!grant.IsPayable)
        {
            return QuotaRewardResult.Deferred;
        }

        double truncated = Math.Truncate(grant.Amount);
        // Written as a negated comparison so that a NaN amount is rejected too; an amount of 0.7
        // truncates to 0 and is deferred even though IsPayable passed.
        if (!(truncated >= 1.0))
        {
            return QuotaRewardResult.Deferred;
        }

        // Runs before the paid-id check so that an id remembered from an earlier generation is not
        // reported as Granted in the new one.
        ForgetPaidActionsOnNewSession();

        // Replay of an already-paid action: report done without paying again.
        if (_paidActions.Contains(grant.ActionId))
        {
            return QuotaRewardResult.Granted;
        }

        if (!_purse.TryGetBalance(out int current))
        {
            return QuotaRewardResult.Deferred;
        }

        // Example: balance 100 and amount 2.9 pay 2 for a new balance of 102; balance
        // int.MaxValue-1 and amount 5 clamp the sum to int.MaxValue, so only 1 is paid.
        long credit = truncated >= int.MaxValue ? int.MaxValue : (long)truncated;
        long sum = (long)current + credit;
        int next = sum >= int.MaxValue ? int.MaxValue : (int)sum;

        if (next <= current)
        {
            // Already at the ceiling: granting would change nothing.
            return QuotaRewardResult.NoHeadroom;
        }

        if (!_purse.TrySetBalance(next))
        {
            // Nothing went through: keep the grant pending for a redelivery that can reach the balance.
            return QuotaRewardResult.Deferred;
        }

        // Added only after a successful write, so Deferred and NoHeadroom leave the id free for a
        // later offer.
        _paidActions.Add(grant.ActionId);
        return QuotaRewardResult.Granted;
    }

    /// <summary>
    /// Forgets the per-action memory when the purse's session generation changed since the last
    /// grant, so the new session's action ids are treated independently.
    /// </summary>
    private void ForgetPaidActionsOnNewSession()
    {
        int generation = _purse.SessionGeneration;
        if (_hasSession && generation == _sessionGeneration)
        {
            return;
        }

        _paidActions.Clear();
        _sessionGeneration = generation;
        _hasSession = true;
    }
}
