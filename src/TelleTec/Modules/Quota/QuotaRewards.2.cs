/*
 * Decides how a provider's QuotaRewardResult is read, and carries the figures of one finished
 * quota rollover. QuotaRewardOutcome maps a result to consumed or retry-eligible.
 * QuotaRolloverFinalized is an immutable value holding the quota figures before and after a
 * rollover.
 */
using System;

namespace TelleTec.Modules.Quota
{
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

        /// <summary>
        /// Defined as the negation of Consumes, so the two answers never disagree for any result
        /// value, Deferred included.
        /// </summary>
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
        /// <summary>
        /// All fields are readonly on a readonly struct, so a rollover value cannot change once
        /// built.
        /// </summary>
        public readonly int CompletedQuotaCount;
        public readonly int ProfitQuotaBefore;
        public readonly int QuotaFulfilledBefore;
        public readonly int ProfitQuotaAfter;
        public readonly int DaysUntilDeadlineAfter;
        public readonly int ObjectiveOutcomeDelta;
        public readonly bool OutcomeCountedTowardQuota;

        /// <summary>
        /// Stores every argument as given with no range or consistency checks, so negative or
        /// mismatched figures pass through untouched.
        /// </summary>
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
