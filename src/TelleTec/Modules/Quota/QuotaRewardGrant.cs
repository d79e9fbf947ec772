/*
 * Carries one reward request through the broker to a provider, trimming its text fields at
 * construction so providers compare trimmed ids. IsPayable is the shared gate that both the broker
 * and the credits provider check before doing any work.
 */
using System;

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// A reward grant for one action id. Providers pay a given action id at most once.
    /// </summary>
    public readonly struct QuotaRewardGrant
    {
        /// <summary>
        /// These are nullable because default(QuotaRewardGrant) leaves them null; the properties
        /// below turn null into an empty string.
        /// </summary>
        private readonly string? _rewardKind;
        private readonly string? _actionId;
        private readonly string? _targetId;

        public readonly int Quota;
        public readonly double Amount;
        /// <summary>
        /// Whether this is a re-offer of an already-planned grant.
        /// </summary>
        public readonly bool IsReplay;

        public string RewardKind => _rewardKind ?? string.Empty;
        public string ActionId => _actionId ?? string.Empty;
        /// <summary>
        /// Stable identity of what the behaviour granted. Empty for grants with no such subject.
        /// </summary>
        public string TargetId => _targetId ?? string.Empty;

        public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount)
            : this(rewardKind, actionId, quota, amount, false)
        {
        }

        public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount, bool isReplay)
            : this(rewardKind, actionId, quota, amount, isReplay, string.Empty)
        {
        }

        public QuotaRewardGrant(string rewardKind, string actionId, int quota, double amount, bool isReplay, string targetId)
        {
            _rewardKind = ModuleCapabilityRegistry.Normalize(rewardKind);
            // Trimming makes " a1 " and "a1" name the same action, and a whitespace-only id
            // becomes empty and unpayable.
            _actionId = (actionId ?? string.Empty).Trim();
            _targetId = (targetId ?? string.Empty).Trim();
            Quota = quota;
            Amount = amount;
            IsReplay = isReplay;
        }

        /// <summary>
        /// Quota and TargetId are not checked. Positive infinity passes, while NaN, zero and
        /// negatives fail.
        /// </summary>
        public bool IsPayable =>
            RewardKind.Length > 0 &&
            ActionId.Length > 0 &&
            Amount > 0d && !double.IsNaN(Amount);

        /// <summary>Returns this grant marked as a re-offer; every other field is preserved.</summary>
        public QuotaRewardGrant AsReplay() => new(RewardKind, ActionId, Quota, Amount, isReplay: true, TargetId);
    }
}
