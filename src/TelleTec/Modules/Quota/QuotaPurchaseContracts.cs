using System.Collections.Generic;

namespace TelleTec.Modules.Quota;

/// <summary>Stable category namespace for the gate.</summary>
public static class QuotaUnlockCategories
{
    public const string Assignment = "assignment";
    public const string ShipUpgrade = "ship_upgrade";
    public const string Constellation = "constellation";
    public const string Suit = "suit";
    public const string StoreItem = "store_item";
    public const string Moon = "moon";
}

/// <summary>Reserved quota save keys owned by Core rather than a single emitter mod.</summary>
public static class QuotaSaveKeys
{
    /// <summary>Set when the Mask Man firing is served.</summary>
    public const string MaskManFired = "ZENRIRIX_MaskManFired";

    /// <summary>Set once the final ending is armed.</summary>
    public const string FinalEndingArmed = "ZENRIRIX_FinalEndingArmed";
}

/// <summary>Read bridge for external unlock context.</summary>
public interface IExternalQuotaUnlockSource
{
    /// <summary>Returns the stable IDs unlocked in <paramref name="category"/> at the given completed quota count.</summary>
    IReadOnlyList<string> GetUnlockedAtQuota(string category, int completedQuotas);
}

/// <summary>Optional, presentation-only reward adapter. An absent or faulting announcement, sound, or panel
/// never warrants withholding a persisted reward.</summary>
public interface IQuotaPresentationPolicy
{
    /// <summary>Whether the reward ceremony is shown. It never vetoes the reward itself.</summary>
    bool RewardsCeremonyEnabled { get; }
}

public enum QuotaRewardResult
{
    Granted,
    NoHeadroom,
    Deferred
}

public static class QuotaRewardKinds
{
    // Kept byte-compatible with pre-release reward cookies and optional integration callbacks.
    public const string Credits = "credits";
    public const string Tokens = "tokens";
    public const string ShipFuel = "ship_fuel";
}

/// <summary>One pure, integration-free unlock decision by category, stable ID, and completed quotas.</summary>
public interface IQuotaUnlockGate
{
    bool IsFeatureUnlocked(string category, string stableId, int completedQuotas);
    /// <summary>Exports the quota at which the feature first unlocks.</summary>
    bool TryGetUnlockQuota(string category, string stableId, out int quota);
}

/// <summary>Optional backend that grants a quota reward of kind <see cref="RewardKind"/>.</summary>
public interface IQuotaRewardProvider
{
    string RewardKind { get; }
    QuotaRewardResult TryGrant(QuotaRewardGrant grant);
}
