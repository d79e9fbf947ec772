/*
 * Gives other modules read access to quota unlock data supplied by some module, without ever
 * letting a missing or failing supplier break the caller. QuotaUnlockCatalogs keeps its own map of
 * per-category list providers; a register replaces an entry, and only the instance that owns it
 * can remove it. The gate, external-unlock and presentation readers instead look up a single
 * provider in the capability registry on each call. They turn absence or an exception into a fixed
 * default: unlocked for feature gates, no threshold, an empty list, and ceremony off. Failures are
 * logged through WarnOnce with a key per case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleTec.Modules.Quota;

/// <summary>
/// Reader side of the quota catalogue contract (MODULE-API.md §8.9.2). Categories are
/// normalized and matched case-insensitively.
/// </summary>
public static class QuotaUnlockCatalogs
{
    private static readonly object Gate = new object();
    /// <summary>
    /// Keys are stored normalized and compared ignoring case, so two spellings that differ only in
    /// case share one slot.
    /// </summary>
    private static readonly Dictionary<string, Func<IReadOnlyList<string>>> Sources
        = new Dictionary<string, Func<IReadOnlyList<string>>>(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] Empty = Array.Empty<string>();

    /// <summary>
    /// Registers the source provider for a category, replacing any earlier one. The provider is
    /// invoked live on every read. Returns false for a blank category or a null provider.
    /// </summary>
    public static bool Register(string category, Func<IReadOnlyList<string>> source)
    {
        string normalized = ModuleCapabilityRegistry.Normalize(category);
        if (normalized.Length == 0 || source == null)
        {
            return false;
        }

        lock (Gate)
        {
            // Indexer assignment replaces an earlier provider for the category instead of failing
            // on the duplicate.
            Sources[normalized] = source;
        }

        return true;
    }

    /// <summary>Releases the provider for a category, only if it is still the active one.</summary>
    public static bool Unregister(string category, Func<IReadOnlyList<string>> source)
    {
        string normalized = ModuleCapabilityRegistry.Normalize(category);
        if (normalized.Length == 0 || source == null)
        {
            return false;
        }

        lock (Gate)
        {
            // The reference check stops a module that was already replaced from removing its
            // successor's provider.
            if (!Sources.TryGetValue(normalized, out Func<IReadOnlyList<string>> current)
                || !ReferenceEquals(current, source))
            {
                return false;
            }

            Sources.Remove(normalized);
        }

        return true;
    }

    /// <summary>
    /// Live snapshot of every id the category's provider currently returns. Empty for an unknown
    /// category or when no provider is active; a provider that throws is handled the same way,
    /// with one diagnostic per category.
    /// </summary>
    public static IReadOnlyList<string> GetStableIds(string category)
    {
        string normalized = ModuleCapabilityRegistry.Normalize(category);
        if (normalized.Length == 0)
        {
            return Empty;
        }

        Func<IReadOnlyList<string>> source;
        // Only the provider reference is taken under the lock; the call happens after release, so
        // a slow provider does not hold up registrations or other reads.
        lock (Gate)
        {
            if (!Sources.TryGetValue(normalized, out source))
            {
                return Empty;
            }
        }

        try
        {
            // The provider's list is returned as given; a null result reads as empty.
            return source() ?? Empty;
        }
        catch (Exception exception)
        {
            // The warn key includes the normalized category, so each failing category has its own
            // key.
            ModuleDiagnostics.WarnOnce(
                "quota.catalog." + normalized,
                "[QuotaUnlocks] Catalogue for '" + normalized + "' failed: "
                + exception.GetType().Name + ": " + exception.Message);
            return Empty;
        }
    }

    /// <summary>
    /// Every category with an active provider, sorted by key.
    /// </summary>
    public static IReadOnlyList<string> RegisteredCategories
    {
        get
        {
            lock (Gate)
            {
                // Sorted ordinally into an array built under the lock, so callers get a stable
                // order that later registrations do not change.
                return Sources.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
            }
        }
    }

    /// <summary>Clears registered providers. Test support only.</summary>
    public static void ResetForTests()
    {
        lock (Gate)
        {
            Sources.Clear();
        }
    }
}

/// <summary>
/// Reader side of unlock gating (MODULE-API.md §8.9.6): absent capability or a
/// throwing source means nothing is gated.
/// </summary>
public static class QuotaUnlockGates
{
    public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable("zenririx.quota.unlocks");

    /// <summary>
    /// True when the feature is visible for a shift whose team has made
    /// <paramref name="completedQuotas"/> quotas. An absent or throwing gate source
    /// answers true; blank category or id also answer true.
    /// </summary>
    public static bool IsFeatureUnlocked(string category, string stableId, int completedQuotas)
    {
        string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
        string normalizedId = (stableId ?? string.Empty).Trim();
        // Blank input answers unlocked, so a caller with no id never hides a feature.
        if (normalizedCategory.Length == 0 || normalizedId.Length == 0)
        {
            return true;
        }

        if (!ModuleCapabilityRegistry.TryGet("zenririx.quota.unlocks", out IQuotaUnlockGate gate))
        {
            return true;
        }

        try
        {
            // The gate receives the normalized category and the trimmed id, not the caller's raw
            // strings.
            return gate.IsFeatureUnlocked(normalizedCategory, normalizedId, completedQuotas);
        }
        catch (Exception exception)
        {
            // The key names neither category nor id, so failures for every feature share this one
            // key.
            ModuleDiagnostics.WarnOnce(
                "quota.isFeatureUnlocked",
                "[QuotaUnlocks] Gate failed for '" + normalizedCategory + "/" + normalizedId + "': "
                + exception.GetType().Name + ": " + exception.Message + ". Treating it as unlocked.");
            return true;
        }
    }

    /// <summary>
    /// The completed-quota threshold that unlocks a feature, or false when the gate source has
    /// none, is absent, or throws.
    /// </summary>
    public static bool TryGetUnlockQuota(string category, string stableId, out int quota)
    {
        // quota starts at 0, so every false return below leaves it defined.
        quota = 0;
        string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
        string normalizedId = (stableId ?? string.Empty).Trim();
        if (normalizedCategory.Length == 0 || normalizedId.Length == 0)
        {
            return false;
        }

        if (!ModuleCapabilityRegistry.TryGet("zenririx.quota.unlocks", out IQuotaUnlockGate gate))
        {
            return false;
        }

        try
        {
            // Unlike IsFeatureUnlocked, a missing answer here is false: no threshold is claimed.
            return gate.TryGetUnlockQuota(normalizedCategory, normalizedId, out quota);
        }
        catch (Exception exception)
        {
            ModuleDiagnostics.WarnOnce(
                "quota.tryGetUnlockQuota",
                "[QuotaUnlocks] Gate failed for '" + normalizedCategory + "/" + normalizedId + "': "
                + exception.GetType().Name + ": " + exception.Message);
            // Reset because the gate may have written quota through the out parameter before it
            // threw.
            quota = 0;
            return false;
        }
    }
}

/// <summary>
/// Reader side of catalogue-only external unlock identity (MODULE-API.md §8.9.2).
/// </summary>
public static class ExternalQuotaUnlocks
{
    private static readonly string[] Empty = Array.Empty<string>();

    /// <summary>
    /// External rows the source reports as unlocked at <paramref name="completedQuotas"/>.
    /// Absent provider, a throwing provider, or invalid input is empty.
    /// </summary>
    public static IReadOnlyList<string> GetUnlockedAtQuota(string category, int completedQuotas)
    {
        string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
        if (normalizedCategory.Length == 0)
        {
            return Empty;
        }

        if (!ModuleCapabilityRegistry.TryGet(
                "zenririx.quota.external_unlocks",
                out IExternalQuotaUnlockSource source))
        {
            return Empty;
        }

        try
        {
            // completedQuotas is forwarded as given, negative values included; a null list reads
            // as empty.
            return source.GetUnlockedAtQuota(normalizedCategory, completedQuotas) ?? Empty;
        }
        catch (Exception exception)
        {
            ModuleDiagnostics.WarnOnce(
                "quota.externalUnlocks",
                "[QuotaUnlocks] External unlock source failed for '" + normalizedCategory + "': "
                + exception.GetType().Name + ": " + exception.Message);
            return Empty;
        }
    }
}

/// <summary>
/// Reader side of the presentation policy flag (MODULE-API.md §8.9.8). An absent or throwing
/// policy reads as disabled.
/// </summary>
public static class QuotaPresentationPolicy
{
    public static bool RewardsCeremonyEnabled
    {
        get
        {
            if (!ModuleCapabilityRegistry.TryGet(
                    "zenririx.quota.presentation_policy", out IQuotaPresentationPolicy policy))
            {
                // Fails closed, the opposite of the unlock gates: without a working policy the
                // ceremony is off.
                return false;
            }

            try
            {
                return policy.RewardsCeremonyEnabled;
            }
            catch (Exception exception)
            {
                ModuleDiagnostics.WarnOnce(
                    "quota.rewardsCeremonyEnabled",
                    "[QuotaUnlocks] Presentation policy failed: "
                    + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }
    }
}
