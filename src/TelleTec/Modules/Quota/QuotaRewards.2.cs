using System;

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// One payable completion event. <c>RewardKind</c> narrows which capability is consulted; <c>ActionId</c> is the
    /// dedup key.
    /// </summary>
    public readonly struct QuotaRewardGrant
    {
        readonly string _rewardKind, _actionId;

        public readonly int Quota;
        public readonly double Amount;
        public readonly bool IsReplay;

        public string RewardKind { get { return _rewardKind ?? string.Empty; } }
        public string ActionId { get { return _actionId ?? string.Empty; } }

        public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount)
            : this(rewardKind, actionId, quota, amount, false)
        { }

        public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount, bool isReplay)
        {
            _rewardKind = ModuleCapabilityRegistry.Normalize(rewardKind);
            _actionId = (actionId ?? string.Empty).Trim();
            this.Quota = quota;
            this.Amount = amount;
            this.IsReplay = isReplay;
        }

        public bool IsPayable
        {
            get { return RewardKind.Length > 0 && ActionId.Length > 0 && Amount > 0d && !double.IsNaN(Amount); }
        }

        /// <summary>Same identity and amount, flagged as a replay.</summary>
        public QuotaRewardGrant AsReplay()
        {
            return new QuotaRewardGrant(RewardKind, ActionId, Quota, Amount, true);
        }
    }

    /// <summary>
    /// Provider outcomes are deliberately not a boolean. Only a granted result consumes the grant; every other
    /// outcome stays eligible for retry.
    /// </summary>
    public static class QuotaRewardOutcome
    {
        public static bool Consumes(QuotaRewardResult result)
        {
            return result == QuotaRewardResult.Granted;
        }

        public static bool IsRetryEligible(QuotaRewardResult result)
        {
            return !Consumes(result);
        }
    }

    /// <summary>
    /// One finalized quota rollover.
    /// </summary>
    public readonly struct QuotaRolloverFinalized
    {
        public readonly int CompletedQuotaCount;
        public readonly int ProfitQuotaBefore;
        public readonly int QuotaFulfilledBefore;
        public readonly int ProfitQuotaAfter;
        public readonly int DaysUntilDeadlineAfter;
        public readonly int ObjectiveOutcomeDelta;
        public readonly bool OutcomeCountedTowardQuota;

        public QuotaRolloverFinalized(
            int completedQuotaCount,
            int profitQuotaBefore,
            int quotaFulfilledBefore,
            int profitQuotaAfter,
            int daysUntilDeadlineAfter,
            int objectiveOutcomeDelta,
            bool outcomeCountedTowardQuota)
        {
            CompletedQuotaCount = completedQuotaCount;
            ProfitQuotaBefore = profitQuotaBefore;
            QuotaFulfilledBefore = quotaFulfilledBefore;
            ProfitQuotaAfter = profitQuotaAfter;
            DaysUntilDeadlineAfter = daysUntilDeadlineAfter;
            ObjectiveOutcomeDelta = objectiveOutcomeDelta;
            OutcomeCountedTowardQuota = outcomeCountedTowardQuota;
        }
    }
}
