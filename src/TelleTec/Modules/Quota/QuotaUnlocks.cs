/*
 * Provides the quota-unlock reads that other modules call. It keeps a category-to-catalogue
 * registry here, plus wrappers that look up an unlock gate, an external unlock source and a
 * presentation policy on the capability registry. Each wrapper normalises its inputs first and
 * turns a missing capability or a thrown exception into a fixed answer with a diagnostic warning.
 * The defaults differ by purpose: gates answer unlocked, unlock lists answer empty, the
 * unlock-quota query answers unknown, and the ceremony policy answers false. Catalogue sources run
 * outside the registry lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleTec.Modules.Quota
{
    /// <summary>
    /// Catalogue membership on the quota capability plane: each registered category
    /// publishes the stable ids its catalogue contains.
    /// </summary>
    public static class QuotaUnlockCatalogs
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Keys match case-insensitively. Re-registering with different casing replaces the source
        /// but keeps the key spelling first stored, and that spelling is what RegisteredCategories
        /// lists.
        /// </summary>
        private static readonly Dictionary<string, Func<IReadOnlyList<string>?>> Sources =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] Empty = Array.Empty<string>();

        /// <summary>
        /// Publishes the stable ids of <paramref name="category"/>'s catalogue, evaluated on
        /// demand so a catalogue that gains entries later is seen as-is.
        /// Re-registering a category replaces its source.
        /// </summary>
        public static bool Register(string? category, Func<IReadOnlyList<string>?>? source)
        {
            // Blank categories and null sources are refused with false rather than an exception.
            string normalized = ModuleCapabilityRegistry.Normalize(category);
            if (normalized.Length == 0 || source == null)
                return false;
            lock (Gate)
            {
                // Indexer assignment adds or replaces, so registering twice for the same category
                // succeeds and the last source wins.
                Sources[normalized] = source;
                return true;
            }
        }

        /// <summary>Removes <paramref name="source"/> only if it is still the one registered, so a backend leaving cannot unpublish its successor.</summary>
        public static bool Unregister(string? category, Func<IReadOnlyList<string>?>? source)
        {
            string normalized = ModuleCapabilityRegistry.Normalize(category);
            if (normalized.Length == 0 || source == null)
                return false;
            lock (Gate)
            {
                // The comparison is by reference, so an equal but distinct delegate instance does
                // not match. A second method-group conversion of the same method is one such
                // instance.
                if (!Sources.TryGetValue(normalized, out Func<IReadOnlyList<string>?>? current) || !ReferenceEquals(current, source))
                    return false;
                Sources.Remove(normalized);
                return true;
            }
        }

        /// <summary>
        /// The registered category's stable ids as the source returns them. Empty when nothing
        /// is registered or the source throws.
        /// </summary>
        public static IReadOnlyList<string> GetStableIds(string? category)
        {
            string normalized = ModuleCapabilityRegistry.Normalize(category);
            if (normalized.Length == 0)
                return Empty;
            Func<IReadOnlyList<string>?>? source;
            // Only the lookup is locked, and the source is invoked after release. A slow or
            // re-entrant catalogue therefore does not hold Gate while others register or read.
            lock (Gate)
            {
                if (!Sources.TryGetValue(normalized, out source))
                    return Empty;
            }
            try
            {
                // The source's list is returned as-is, not copied, and a null result becomes the
                // shared empty array.
                return source() ?? Empty;
            }
            catch (Exception e)
            {
                ModuleDiagnostics.WarnOnce($"quota.catalog.{normalized}",
                    $"[QuotaUnlocks] Catalogue for '{normalized}' failed: {e.GetType().Name}: {e.Message}");
                return Empty;
            }
        }

        public static IReadOnlyList<string> RegisteredCategories
        {
            get
            {
                // Returns a sorted snapshot array, so callers can iterate while registrations
                // change.
                lock (Gate)
                    return Sources.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
            }
        }

        /// <summary>Tests only.</summary>
        public static void ResetForTests()
        {
            lock (Gate)
                Sources.Clear();
        }
    }

    /// <summary>
    /// Consumer-facing reads of the quota-unlock plane. Absence of the capability means
    /// "ungated" (never "locked") and "quota 0", so any consumer may ask unconditionally.
    /// </summary>
    public static class QuotaUnlockGates
    {
        /// <summary>
        /// IsAvailable and both gate reads share this key.
        /// </summary>
        private const string UnlocksCapability = "zenririx.quota.unlocks";

        /// <summary>Whether any quota-unlock system is present on the capability plane.</summary>
        public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable(UnlocksCapability);

        /// <summary>
        /// Whether the feature is usable at a run's <paramref name="completedQuotas"/>.
        /// True when no system publishes the gate or when it throws, so a missing or
        /// faulting system can never lock content out.
        /// </summary>
        public static bool IsFeatureUnlocked(string? category, string? stableId, int completedQuotas)
        {
            string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
            string normalizedId = (stableId ?? string.Empty).Trim();
            // A blank category or id is treated as ungated rather than rejected. For example, a
            // stable id of "  " returns true without consulting any gate.
            if (normalizedCategory.Length == 0 || normalizedId.Length == 0)
                return true;
            if (!ModuleCapabilityRegistry.TryGet(UnlocksCapability, out IQuotaUnlockGate? gate))
                return true;
            try
            {
                return gate!.IsFeatureUnlocked(normalizedCategory, normalizedId, completedQuotas);
            }
            catch (Exception e)
            {
                // The warning key is fixed per method, not per feature.
                ModuleDiagnostics.WarnOnce("quota.isFeatureUnlocked",
                    $"[QuotaUnlocks] Gate failed for '{normalizedCategory}/{normalizedId}': {e.GetType().Name}: {e.Message}. Treating it as unlocked.");
                return true;
            }
        }

        /// <summary>
        /// The quota a feature unlocks at, or false when the gate knows nothing about it (no
        /// system publishes one, or the system throws).
        /// Lets consumers name the quota in a refusal instead of only saying "not yet".
        /// </summary>
        public static bool TryGetUnlockQuota(string? category, string? stableId, out int quota)
        {
            // Set first, so every false return leaves quota at 0.
            quota = 0;
            string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
            string normalizedId = (stableId ?? string.Empty).Trim();
            if (normalizedCategory.Length == 0 || normalizedId.Length == 0)
                return false;
            if (!ModuleCapabilityRegistry.TryGet(UnlocksCapability, out IQuotaUnlockGate? gate))
                return false;
            try
            {
                return gate!.TryGetUnlockQuota(normalizedCategory, normalizedId, out quota);
            }
            catch (Exception e)
            {
                ModuleDiagnostics.WarnOnce("quota.tryGetUnlockQuota",
                    $"[QuotaUnlocks] Gate failed for '{normalizedCategory}/{normalizedId}': {e.GetType().Name}: {e.Message}");
                // Reset again because out is passed by reference, and a gate that assigned quota
                // before throwing would otherwise leave that value behind.
                quota = 0;
                return false;
            }
        }
    }

    /// <summary>
    /// Asks the external unlock source which stable ids of a category are unlocked at the given
    /// completed-quota count. A blank category, no registered source, a null answer or a thrown
    /// exception all give an empty list.
    /// </summary>
    public static class ExternalQuotaUnlocks
    {
        private static readonly string[] Empty = Array.Empty<string>();

        public static IReadOnlyList<string> GetUnlockedAtQuota(string? category, int completedQuotas)
        {
            string normalizedCategory = ModuleCapabilityRegistry.Normalize(category);
            if (normalizedCategory.Length == 0)
                return Empty;
            if (!ModuleCapabilityRegistry.TryGet("zenririx.quota.external_unlocks", out IExternalQuotaUnlockSource? source))
                return Empty;
            try
            {
                // As with GetStableIds, the source's list is passed through uncopied.
                return source!.GetUnlockedAtQuota(normalizedCategory, completedQuotas) ?? Empty;
            }
            catch (Exception e)
            {
                ModuleDiagnostics.WarnOnce("quota.externalUnlocks", $"[QuotaUnlocks] External unlock source failed for '{normalizedCategory}': {e.GetType().Name}: {e.Message}");
                return Empty;
            }
        }
    }

    /// <summary>
    /// Game-level presentation intent read from the capability plane. Absent policy means false.
    /// </summary>
    public static class QuotaPresentationPolicy
    {
        /// <summary>
        /// Unlike the gates this fails closed: without a policy, or when the policy throws, the
        /// ceremony stays off.
        /// </summary>
        public static bool RewardsCeremonyEnabled
        {
            get
            {
                if (!ModuleCapabilityRegistry.TryGet("zenririx.quota.presentation_policy", out IQuotaPresentationPolicy? policy))
                    return false;
                try
                {
                    return policy!.RewardsCeremonyEnabled;
                }
                catch (Exception e)
                {
                    ModuleDiagnostics.WarnOnce("quota.rewardsCeremonyEnabled",
                        $"[QuotaUnlocks] Presentation policy failed: {e.GetType().Name}: {e.Message}");
                    return false;
                }
            }
        }
    }
}
