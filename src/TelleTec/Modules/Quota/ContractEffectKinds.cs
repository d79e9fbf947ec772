/*
 * Maps each ContractEffectKind to its lowercase string id and back, and sorts kinds into groups:
 * quota adjustments, kinds a penalty may act on, kinds that have a reward consumer, and kinds that
 * need a named target. ToId is the only place the id strings are chosen. TryParse tries only the
 * integer values 0 through Xp, casts each one and compares it with ToId, so a kind outside that
 * range is never parsed. ContractEffect, ContractEffectText and the reward provider all call these
 * helpers instead of switching on kinds themselves.
 */
using System;

namespace TelleTec.Modules.Quota
{
    public static class ContractEffectKinds
    {
        public const string QuotaPercent = "quota_percent";
        public const string QuotaFlat = "quota_flat";
        public const string Credits = "credits";
        public const string NextLandingItem = "next_landing_item";
        public const string ShipUpgrade = "ship_upgrade";
        public const string Xp = "xp";

        /// <summary>
        /// An unrecognised enum value gets an empty id. ContractEffect.IsValid uses that empty id
        /// to refuse the kind.
        /// </summary>
        public static string ToId(ContractEffectKind kind)
        {
            switch (kind)
            {
                case ContractEffectKind.QuotaPercent:
                    return QuotaPercent;
                case ContractEffectKind.QuotaFlat:
                    return QuotaFlat;
                case ContractEffectKind.Credits:
                    return Credits;
                case ContractEffectKind.NextLandingItem:
                    return NextLandingItem;
                case ContractEffectKind.ShipUpgrade:
                    return ShipUpgrade;
                case ContractEffectKind.Xp:
                    return Xp;
                default:
                    return string.Empty;
            }
        }

        public static bool TryParse(string id, out ContractEffectKind kind)
        {
            // Null input and surrounding whitespace are normalised before the comparison. The
            // comparison ignores case, so " Credits " parses to Credits.
            var wanted = id == null ? string.Empty : id.Trim();
            for (var value = 0; value <= (int)ContractEffectKind.Xp; value++)
            {
                if (!string.Equals(wanted, ToId((ContractEffectKind)value), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                kind = (ContractEffectKind)value;
                return true;
            }

            // On failure the out value is set to QuotaPercent only because an out parameter must
            // be assigned. Callers must check the return value.
            kind = ContractEffectKind.QuotaPercent;
            return false;
        }

        public static bool IsQuotaEffect(ContractEffectKind kind)
        {
            return kind == ContractEffectKind.QuotaPercent || kind == ContractEffectKind.QuotaFlat;
        }

        // The kinds the penalty settlement can act on.
        internal static bool PenaltyAccepts(ContractEffectKind kind)
        {
            switch (kind)
            {
                case ContractEffectKind.QuotaPercent:
                case ContractEffectKind.QuotaFlat:
                case ContractEffectKind.Credits:
                    return true;
                // NextLandingItem, ShipUpgrade and Xp fall through to false, so a penalty is never
                // asked to remove items, upgrades or XP.
                default:
                    return false;
            }
        }

        /// <summary>
        /// The reward-kind string equals the effect id. This is how
        /// NextLandingItemRewardProvider.RewardKind lines up with NextLandingItem effects. Quota
        /// and XP kinds have no reward consumer and return false.
        /// </summary>
        public static bool TryGetRewardKind(ContractEffectKind kind, out string rewardKind)
        {
            switch (kind)
            {
                case ContractEffectKind.Credits:
                    rewardKind = Credits;
                    return true;
                case ContractEffectKind.NextLandingItem:
                    rewardKind = NextLandingItem;
                    return true;
                case ContractEffectKind.ShipUpgrade:
                    rewardKind = ShipUpgrade;
                    return true;
                default:
                    rewardKind = string.Empty;
                    return false;
            }
        }

        /// <summary>
        /// Item and upgrade effects must name a target. ContractEffect.IsValid rejects them when
        /// TargetId is empty.
        /// </summary>
        public static bool RequiresTarget(ContractEffectKind kind)
        {
            return kind == ContractEffectKind.NextLandingItem || kind == ContractEffectKind.ShipUpgrade;
        }
    }
}
