/*
 * Fronts three optional quota capabilities: an unlock gate, an external unlock source and a
 * presentation policy. Each member resolves its capability from ModuleCapabilityRegistry and
 * catches provider exceptions, reporting them through WarnOnce. The fallbacks differ:
 * IsFeatureUnlocked answers true when input is empty, the gate is missing or it throws;
 * TryGetUnlockQuota answers false with quota 0; GetUnlockedAtQuota returns an empty list;
 * RewardsCeremonyEnabled returns false. Categories pass through the registry's Normalize, while
 * stable ids are only trimmed.
 */
using System;

namespace TelleTec.Modules.Quota;

public static class QuotaUnlockGates
{
    public static bool IsAvailable =>
        ModuleCapabilityRegistry.IsAvailable("zenririx.quota.unlocks");

    public static bool IsFeatureUnlocked(string category, string stableId, int completedQuotas)
    {
        string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
        string normalizedId = (stableId ?? string.Empty).Trim();
        // An empty category or id counts as unlocked without consulting the gate, e.g.
        // IsFeatureUnlocked("", "x", 0) returns true.
        if (normalizedCategory.Length == 0 || normalizedId.Length == 0) return true;

        IQuotaUnlockGate gate;
        if (!ModuleCapabilityRegistry.TryGet(
                "zenririx.quota.unlocks",
                out gate)) return true;
        // completedQuotas reaches the gate unchanged; no range check is applied here.
        try { return gate.IsFeatureUnlocked(normalizedCategory, normalizedId, completedQuotas); }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce("quota.isFeatureUnlocked",
                "[QuotaUnlocks] Gate failed for '" + normalizedCategory + "/" + normalizedId +
                "': " + ex.GetType().Name + ": " + ex.Message + ". Treating it as unlocked.");
            return true;
        }
    }

    public static bool TryGetUnlockQuota(string category, string stableId, out int quota)
    {
        // Zeroed first so that every false return reports quota 0.
        quota = 0;
        string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
        string normalizedId = (stableId ?? string.Empty).Trim();
        if (normalizedCategory.Length == 0 || normalizedId.Length == 0) return false;

        IQuotaUnlockGate gate;
        if (!ModuleCapabilityRegistry.TryGet(
                "zenririx.quota.unlocks",
                out gate)) return false;
        try { return gate.TryGetUnlockQuota(normalizedCategory, normalizedId, out quota); }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce("quota.tryGetUnlockQuota",
                "[QuotaUnlocks] Gate failed for '" + normalizedCategory + "/" + normalizedId +
                "': " + ex.GetType().Name + ": " + ex.Message);
            // Reset because the gate may have written quota before throwing.
            quota = 0;
            return false;
        }
    }
}

public static class ExternalQuotaUnlocks
{
    private static readonly string[] Empty = Array.Empty<string>();

    public static System.Collections.Generic.IReadOnlyList<string> GetUnlockedAtQuota(
        string category, int completedQuotas)
    {
        string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
        if (normalizedCategory.Length == 0) return Empty;

        IExternalQuotaUnlockSource source;
        if (!ModuleCapabilityRegistry.TryGet(
                "zenririx.quota.external_unlocks",
                out source)) return Empty;
        // A null list from the source becomes the shared empty array, so callers always get a
        // non-null list.
        try { return source.GetUnlockedAtQuota(normalizedCategory, completedQuotas) ?? Empty; }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce("quota.externalUnlocks",
                "[QuotaUnlocks] External unlock source failed for '" + normalizedCategory +
                "': " + ex.GetType().Name + ": " + ex.Message);
            return Empty;
        }
    }
}

public static class QuotaPresentationPolicy
{
    public static bool RewardsCeremonyEnabled
    {
        get
        {
            IQuotaPresentationPolicy policy;
            // With no policy installed, or one that throws below, the rewards ceremony counts as
            // disabled.
            if (!ModuleCapabilityRegistry.TryGet(
                    "zenririx.quota.presentation_policy",
                    out policy)) return false;
            try { return policy.RewardsCeremonyEnabled; }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("quota.rewardsCeremonyEnabled",
                    "[QuotaUnlocks] Presentation policy failed: " + ex.GetType().Name +
                    ": " + ex.Message);
                return false;
            }
        }
    }
}
