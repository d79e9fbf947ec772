/*
 * Records what settlement did with one planned effect. The outcome is one of four statuses:
 * Applied with the amount actually applied, or Owed, Suppressed or Rejected with zero. The
 * constructor is private and only the named factories build receipts, so status and amount always
 * agree. FromBrokerResult turns a reward provider's QuotaRewardResult into Applied or Owed.
 * ContractEffectText.Format(receipt) then renders the receipt with a status tag.
 */
namespace TelleTec.Modules.Quota
{
    public readonly struct ContractEffectReceipt
    {
        public readonly ContractEffect Planned;
        public readonly ContractEffectDirection Direction;
        public readonly ContractEffectStatus Status;
        public readonly double AppliedAmount;

        private ContractEffectReceipt(
            ContractEffect planned,
            ContractEffectDirection direction,
            ContractEffectStatus status,
            double appliedAmount)
        {
            Planned = planned;
            Direction = direction;
            Status = status;
            // Any status other than Applied stores 0 whatever amount is passed. Example: if the
            // constructor were given status Owed with amount 5, AppliedAmount would still read 0.
            AppliedAmount = status == ContractEffectStatus.Applied ? appliedAmount : 0.0;
        }

        public bool IsApplied => Status == ContractEffectStatus.Applied;

        public static ContractEffectReceipt Applied(
            ContractEffect effect,
            ContractEffectDirection direction,
            double appliedAmount)
        {
            return new ContractEffectReceipt(
                effect,
                direction,
                ContractEffectStatus.Applied,
                appliedAmount);
        }

        public static ContractEffectReceipt Owed(
            ContractEffect effect,
            ContractEffectDirection direction)
        {
            return new ContractEffectReceipt(effect, direction, ContractEffectStatus.Owed, 0.0);
        }

        public static ContractEffectReceipt Suppressed(
            ContractEffect effect,
            ContractEffectDirection direction)
        {
            return new ContractEffectReceipt(
                effect,
                direction,
                ContractEffectStatus.Suppressed,
                0.0);
        }

        public static ContractEffectReceipt Rejected(
            ContractEffect effect,
            ContractEffectDirection direction)
        {
            return new ContractEffectReceipt(
                effect,
                direction,
                ContractEffectStatus.Rejected,
                0.0);
        }

        // Single mapping from a reward consumer's verdict to a settlement receipt.
        public static ContractEffectReceipt FromBrokerResult(
            ContractEffect effect,
            ContractEffectDirection direction,
            QuotaRewardResult result)
        {
            // Payment is all or nothing. A consumed result applies the full planned amount. Any
            // result that Consumes does not accept becomes Owed, which keeps the effect open for a
            // later pass.
            return QuotaRewardOutcome.Consumes(result)
                ? Applied(effect, direction, effect.Amount)
                : Owed(effect, direction);
        }
    }
}
