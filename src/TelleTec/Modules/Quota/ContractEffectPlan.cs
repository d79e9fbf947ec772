/*
 * Holds the effects of one contract outcome under a single direction, reward or penalty. The
 * constructor copies the input into a new array and exposes it only through a read-only wrapper.
 * Later changes to the caller's collection therefore never reach the plan, and callers cannot edit
 * its effects.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Quota
{
    public sealed class ContractEffectPlan
    {
        private static readonly ContractEffect[] NoEffects = new ContractEffect[0];
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<ContractEffect> _effects;

        public ContractEffectPlan(
            ContractEffectDirection direction,
            IEnumerable<ContractEffect> effects)
        {
            Direction = direction;
            // A null sequence yields an empty plan rather than an exception.
            var copy = effects == null
                ? NoEffects
                : new List<ContractEffect>(effects).ToArray();
            _effects = Array.AsReadOnly(copy);
        }

        /// <summary>
        /// The cast makes this constructor call the IEnumerable overload. Without it, the call
        /// would bind back to this params constructor.
        /// </summary>
        public ContractEffectPlan(
            ContractEffectDirection direction,
            params ContractEffect[] effects)
            : this(direction, (IEnumerable<ContractEffect>)effects)
        {
        }

        public ContractEffectDirection Direction { get; }

        public IReadOnlyList<ContractEffect> Effects => _effects;

        public bool IsEmpty => _effects.Count == 0;

        public static ContractEffectPlan Empty(ContractEffectDirection direction)
        {
            return new ContractEffectPlan(direction, (IEnumerable<ContractEffect>)NoEffects);
        }
    }
}
