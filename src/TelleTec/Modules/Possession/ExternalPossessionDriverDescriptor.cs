/*
 * Describes how one enemy type is driven while possessed: a module builds an immutable descriptor
 * holding names, behaviour flags, tuning numbers and callbacks. The constructor validates and
 * normalises everything once. Code reading a descriptor can therefore rely on trimmed non-blank
 * names, a non-null tick handler and tuning values that are finite and not negative.
 */
using System;

namespace TelleTec.Modules.Possession
{
    /// <summary>
    /// Contract through which gameplay modules expose specialised possession control for one
    /// enemy type. <see cref="OnPossessionTick"/> is required; every other handler may be null.
    /// </summary>
    public sealed class ExternalPossessionDriverDescriptor
    {
        public string EnemyTypeName { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Flags are stored exactly as passed; the descriptor attaches no behaviour to them itself.
        /// </summary>
        public bool UsesGatedVanillaContactAttack { get; }
        public bool AllowsAutomaticVanillaContactAttack { get; }
        public bool SupportsIdleTurnInPlace { get; }
        /// <summary>
        /// Measured in degrees per second, and stored as 0 for any negative, NaN or infinite input.
        /// </summary>
        public float IdleTurnAngularSpeedDegPerSec { get; }
        /// <summary>
        /// This is the only flag that defaults to true, so descriptors that omit it are built with
        /// it set.
        /// </summary>
        public bool SuppressVanillaDoAIInterval { get; }
        public bool SuppressVanillaUpdate { get; }
        public float DefaultOrbitDistance { get; }
        public float DefaultPivotHeight { get; }
        public ExternalPossessionEligibilityHandler? CanPossess { get; }
        public ExternalPossessionStartHandler? OnPossessionStart { get; }
        /// <summary>
        /// The constructor guarantees this is non-null, so it can be invoked without a check.
        /// </summary>
        public ExternalPossessionTickHandler OnPossessionTick { get; }
        public ExternalPossessionEnemyHandler? OnLateUpdate { get; }
        public ExternalPossessionEnemyHandler? OnPossessionEnd { get; }
        public ExternalPossessionEnemyPredicate? SuspendOffNavMeshRelease { get; }
        public ExternalPossessionEnemyPredicate? SuspendSpecialAnimationRelease { get; }
        public ExternalPossessionEnemyPredicate? DeferAgentRestoreOnRelease { get; }
        public ExternalPossessionContactAttackHandler? AllowVanillaContactAttackOnClient { get; }
        public ExternalPossessionClientLeaseHandler? OnClientLeaseChanged { get; }
        public ExternalPossessionCameraOverrideHandler? TryGetCameraOverride { get; }
        public ExternalPossessionHudTipsHandler? BuildHudTips { get; }
        public ExternalPossessionGhostOutlinesHandler? CollectGhostOutlineTargets { get; }

        /// <summary>
        /// The defaults give a minimal descriptor: names plus a tick handler, every flag false
        /// except suppressVanillaDoAIInterval, numbers 0 and no optional handlers.
        /// </summary>
        public ExternalPossessionDriverDescriptor(
            string enemyTypeName,
            string displayName,
            ExternalPossessionTickHandler onPossessionTick,
            bool usesGatedVanillaContactAttack = false,
            bool allowsAutomaticVanillaContactAttack = false,
            bool supportsIdleTurnInPlace = false,
            float idleTurnAngularSpeedDegPerSec = 0f,
            bool suppressVanillaDoAIInterval = true,
            bool suppressVanillaUpdate = false,
            float defaultOrbitDistance = 0f,
            float defaultPivotHeight = 0f,
            ExternalPossessionEligibilityHandler? canPossess = null,
            ExternalPossessionStartHandler? onPossessionStart = null,
            ExternalPossessionEnemyHandler? onLateUpdate = null,
            ExternalPossessionEnemyHandler? onPossessionEnd = null,
            ExternalPossessionEnemyPredicate? suspendOffNavMeshRelease = null,
            ExternalPossessionEnemyPredicate? suspendSpecialAnimationRelease = null,
            ExternalPossessionEnemyPredicate? deferAgentRestoreOnRelease = null,
            ExternalPossessionContactAttackHandler? allowVanillaContactAttackOnClient = null,
            ExternalPossessionClientLeaseHandler? onClientLeaseChanged = null,
            ExternalPossessionCameraOverrideHandler? tryGetCameraOverride = null,
            ExternalPossessionHudTipsHandler? buildHudTips = null,
            ExternalPossessionGhostOutlinesHandler? collectGhostOutlineTargets = null)
        {
            // Checks run in order: a blank enemy type name is reported first, then a blank display
            // name, then a null tick handler.
            if (string.IsNullOrWhiteSpace(enemyTypeName))
                throw new ArgumentException("An enemy type name is required.", nameof(enemyTypeName));
            if (string.IsNullOrWhiteSpace(displayName))
                throw new ArgumentException("A display name is required.", nameof(displayName));
            OnPossessionTick = onPossessionTick ?? throw new ArgumentNullException(nameof(onPossessionTick));
            // Trimming happens after validation, so " Name " is stored as "Name", while
            // whitespace-only names never get this far.
            EnemyTypeName = enemyTypeName.Trim();
            DisplayName = displayName.Trim();
            UsesGatedVanillaContactAttack = usesGatedVanillaContactAttack;
            AllowsAutomaticVanillaContactAttack = allowsAutomaticVanillaContactAttack;
            SupportsIdleTurnInPlace = supportsIdleTurnInPlace;
            // Tuning numbers pass through PositiveOrZero. For example, -2.5 and NaN become 0,
            // while 1.5 is kept.
            IdleTurnAngularSpeedDegPerSec = PositiveOrZero(idleTurnAngularSpeedDegPerSec);
            SuppressVanillaDoAIInterval = suppressVanillaDoAIInterval;
            SuppressVanillaUpdate = suppressVanillaUpdate;
            DefaultOrbitDistance = PositiveOrZero(defaultOrbitDistance);
            DefaultPivotHeight = PositiveOrZero(defaultPivotHeight);
            // Optional handlers are stored as given, including null.
            CanPossess = canPossess;
            OnPossessionStart = onPossessionStart;
            OnLateUpdate = onLateUpdate;
            OnPossessionEnd = onPossessionEnd;
            SuspendOffNavMeshRelease = suspendOffNavMeshRelease;
            SuspendSpecialAnimationRelease = suspendSpecialAnimationRelease;
            DeferAgentRestoreOnRelease = deferAgentRestoreOnRelease;
            AllowVanillaContactAttackOnClient = allowVanillaContactAttackOnClient;
            OnClientLeaseChanged = onClientLeaseChanged;
            TryGetCameraOverride = tryGetCameraOverride;
            BuildHudTips = buildHudTips;
            CollectGhostOutlineTargets = collectGhostOutlineTargets;
        }

        private static float PositiveOrZero(float value)
        {
            // NaN fails the > 0 test and positive infinity fails IsFinite, so both fall to 0 along
            // with zero and negatives.
            return value > 0f && float.IsFinite(value) ? value : 0f;
        }
    }
}
