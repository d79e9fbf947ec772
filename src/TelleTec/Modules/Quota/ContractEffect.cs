/*
 * An immutable value for one planned effect: a kind, an amount and, for item and upgrade kinds, a
 * target id with an optional display label. The constructor replaces null target strings with
 * empty ones and trims them. IsValid decides whether settlement and text formatting have a usable
 * effect.
 */
using System;

namespace TelleTec.Modules.Quota
{
    public readonly struct ContractEffect
    {
        private readonly string _targetId;
        private readonly string _targetLabel;

        public readonly ContractEffectKind Kind;
        public readonly double Amount;

        public string TargetId
        {
            get { return _targetId ?? string.Empty; }
        }

        public string TargetLabel
        {
            // A missing label falls back to the id, so text formatting shows the raw id rather
            // than nothing.
            get { return string.IsNullOrEmpty(_targetLabel) ? TargetId : _targetLabel; }
        }

        public ContractEffect(ContractEffectKind kind, double amount)
            : this(kind, amount, string.Empty, string.Empty)
        {
        }

        public ContractEffect(
            ContractEffectKind kind,
            double amount,
            string targetId,
            string targetLabel)
        {
            Kind = kind;
            Amount = amount;
            _targetId = (targetId ?? string.Empty).Trim();
            _targetLabel = (targetLabel ?? string.Empty).Trim();
        }

        public bool IsValid
        {
            get
            {
                // Worked cases: Credits with amount 0 is invalid. NextLandingItem with amount 2
                // and an empty target is invalid. Any NaN or infinite amount is invalid. A kind
                // whose ToId is empty is invalid.
                return ContractEffectKinds.ToId(Kind).Length > 0
                    && !double.IsNaN(Amount)
                    && !double.IsInfinity(Amount)
                    && Amount > 0.0
                    && (!ContractEffectKinds.RequiresTarget(Kind) || TargetId.Length > 0);
            }
        }
    }
}
