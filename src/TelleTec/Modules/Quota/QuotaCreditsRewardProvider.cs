/*
 * Pays a credits reward by raising the purse balance by the whole-number part of the grant amount.
 * Each paid action id is remembered, so a repeated offer reports Granted without paying twice. The
 * remembered ids are dropped when the purse reports a different session generation. A failed
 * balance read or write returns Deferred and records nothing.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// Credits rewards are added to the caller's current terminal balance once per action id.
    /// </summary>
    internal sealed class QuotaCreditsRewardProvider : IQuotaRewardProvider
    {
        private readonly IQuotaCreditPurse _purse;
        private readonly HashSet<string> _paidActions = new(StringComparer.Ordinal);
        private bool _hasSession;
        private int _sessionGeneration;

        internal QuotaCreditsRewardProvider(IQuotaCreditPurse purse)
        {
            _purse = purse ?? throw new ArgumentNullException(nameof(purse));
        }

        public string RewardKind => "credits";

        public QuotaRewardResult TryGrant(QuotaRewardGrant grant)
        {
            if (!grant.IsPayable)
                return QuotaRewardResult.Deferred;

            double requested = Math.Truncate(grant.Amount);
            // Amounts below one after truncation, such as 0.7, pay nothing and stay deferred.
            if (requested < 1d)
                return QuotaRewardResult.Deferred;

            ForgetPaidActionsOnNewSession();
            if (_paidActions.Contains(grant.ActionId))
                return QuotaRewardResult.Granted;

            if (!_purse.TryGetBalance(out int current))
                return QuotaRewardResult.Deferred;

            // Clamping before the addition keeps huge or infinite amounts from overflowing. For
            // example, a balance of 2147483600 plus 100 gives int.MaxValue and pays only 47. A
            // balance already at int.MaxValue yields NoHeadroom.
            long requestedWhole = requested >= int.MaxValue ? int.MaxValue : (long)requested;
            long sum = (long)current + requestedWhole;
            int next = sum >= int.MaxValue ? int.MaxValue : (int)sum;
            if (next <= current)
                return QuotaRewardResult.NoHeadroom;

            if (!_purse.TrySetBalance(next))
                return QuotaRewardResult.Deferred;

            // The id is recorded only after the write succeeds, so a failed write can still be
            // retried.
            _paidActions.Add(grant.ActionId);
            return QuotaRewardResult.Granted;
        }

        private void ForgetPaidActionsOnNewSession()
        {
            int generation = _purse.SessionGeneration;
            if (_hasSession && generation == _sessionGeneration)
                return;

            _paidActions.Clear();
            _sessionGeneration = generation;
            _hasSession = true;
        }
    }
}
