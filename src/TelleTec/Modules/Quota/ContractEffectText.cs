/*
 * Builds the uppercase display text for single effects, whole plans and receipts. Direction
 * decides the wording: a penalty raises the quota and takes away credits, items or upgrades, while
 * a reward lowers the quota and adds them. Amounts are always printed as absolute values, so the
 * sign comes only from the direction. Plan text joins the non-empty parts with ", ". Receipt text
 * uses the applied amount for applied receipts and adds a status tag otherwise.
 */
using System;
using System.Globalization;
using System.Text;

namespace TelleTec.Modules.Quota
{
    public static class ContractEffectText
    {
        private const string Separator = ", ";

        public static string Format(ContractEffect effect, ContractEffectDirection direction)
        {
            var penalty = direction == ContractEffectDirection.Penalty;
            var amount = FormatAmount(effect.Amount);
            switch (effect.Kind)
            {
                case ContractEffectKind.QuotaPercent:
                    // Example: a reward of QuotaPercent 12.5 reads "QUOTA -12.5%", and the same
                    // effect as a penalty reads "QUOTA +12.5%".
                    return (penalty ? "QUOTA +" : "QUOTA -") + amount + "%";
                case ContractEffectKind.QuotaFlat:
                    return (penalty ? "QUOTA +$" : "QUOTA -$") + amount;
                case ContractEffectKind.Credits:
                    return (penalty ? "-$" : "+$") + amount + " CREDITS";
                case ContractEffectKind.NextLandingItem:
                    // Example: with label "Big bolt" and amount 3, a reward reads "3x BIG BOLT ON
                    // NEXT LANDING" and a penalty reads "LOSE 3x BIG BOLT". With no label and no
                    // id, the word ITEM is used instead.
                    var item = Label(effect, "ITEM");
                    return penalty
                        ? "LOSE " + amount + "x " + item
                        : amount + "x " + item + " ON NEXT LANDING";
                case ContractEffectKind.ShipUpgrade:
                    var upgrade = Label(effect, "UPGRADE");
                    if (penalty)
                    {
                        return "LOSE SHIP UPGRADE: " + upgrade;
                    }

                    // An amount of 1 or less, or NaN, omits the multiplier. Example: amount 1
                    // gives "SHIP UPGRADE: X", and amount 2 gives "SHIP UPGRADE: X x2".
                    return !(Math.Abs(effect.Amount) > 1.0)
                        ? "SHIP UPGRADE: " + upgrade
                        : "SHIP UPGRADE: " + upgrade + " x" + amount;
                case ContractEffectKind.Xp:
                    return (penalty ? "-" : "+") + amount + " XP";
            }

            // An unknown kind yields an empty string. Format(plan) skips such parts, and
            // Format(receipt) returns them untagged.
            return string.Empty;
        }

        public static string Format(ContractEffectPlan plan)
        {
            if (plan == null || plan.IsEmpty)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            var effects = plan.Effects;
            for (var index = 0; index < effects.Count; index++)
            {
                var part = Format(effects[index], plan.Direction);
                // Empty parts are skipped before the separator is written, so no doubled or
                // leading ", " appears.
                if (part.Length == 0)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(Separator);
                }

                builder.Append(part);
            }

            return builder.ToString();
        }

        public static string Format(ContractEffectReceipt receipt)
        {
            var planned = receipt.Planned;
            if (receipt.Status == ContractEffectStatus.Applied)
            {
                // The effect is rebuilt with AppliedAmount so the text shows what was actually
                // applied. The label passed in is already resolved and falls back to the id.
                return Format(
                    new ContractEffect(
                        planned.Kind,
                        receipt.AppliedAmount,
                        planned.TargetId,
                        planned.TargetLabel),
                    receipt.Direction);
            }

            var text = Format(planned, receipt.Direction);
            if (text.Length == 0)
            {
                return string.Empty;
            }

            // Example: an owed credits reward reads "+$50 CREDITS (OWED)".
            switch (receipt.Status)
            {
                case ContractEffectStatus.Owed:
                    return text + " (OWED)";
                case ContractEffectStatus.Suppressed:
                    return text + " (DISABLED)";
                case ContractEffectStatus.Rejected:
                    return text + " (REFUSED)";
                default:
                    return text;
            }
        }

        private static string FormatAmount(double amount)
        {
            // The "0.##" format with invariant culture gives 2.5 as "2.5", 3.456 as "3.46" and -40
            // as "40". Decimal points stay dots on every locale.
            return Math.Abs(amount).ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Label(ContractEffect effect, string fallback)
        {
            var label = effect.TargetLabel;
            return label.Length == 0 ? fallback : label.ToUpperInvariant();
        }
    }
}
