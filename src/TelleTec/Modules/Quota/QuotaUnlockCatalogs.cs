/*
 * Keeps a registry from normalized category names to callbacks that return lists of stable ids.
 * Register overwrites any earlier source for a category, Unregister removes only the exact
 * delegate instance registered, and GetStableIds looks up the source under a lock but calls it
 * outside the lock, turning null or an exception into an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleTec.Modules.Quota;

public static class QuotaUnlockCatalogs
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Func<IReadOnlyList<string>>> Sources =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] Empty = Array.Empty<string>();

    public static bool Register(string category, Func<IReadOnlyList<string>> source)
    {
        string key = ModuleCapabilityRegistry.Normalize(category);
        if (key.Length == 0 || source == null) return false;
        // A later registration for the same category replaces the earlier one without notice.
        lock (Gate) Sources[key] = source;
        return true;
    }

    public static bool Unregister(string category, Func<IReadOnlyList<string>> source)
    {
        string key = ModuleCapabilityRegistry.Normalize(category);
        if (key.Length == 0 || source == null) return false;
        lock (Gate)
        {
            // The ReferenceEquals check keeps a stale owner from removing a source someone else
            // registered later for the same category.
            if (!Sources.TryGetValue(key, out Func<IReadOnlyList<string>> current) ||
                !ReferenceEquals(current, source)) return false;
            Sources.Remove(key);
        }
        return true;
    }

    public static IReadOnlyList<string> GetStableIds(string category)
    {
        string key = ModuleCapabilityRegistry.Normalize(category);
        if (key.Length == 0) return Empty;
        Func<IReadOnlyList<string>> source;
        lock (Gate)
        {
            if (!Sources.TryGetValue(key, out source)) return Empty;
        }
        // The callback runs outside the lock, so a slow or re-entrant source does not hold Gate.
        try { return source() ?? Empty; }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce("quota.catalog." + key,
                "[QuotaUnlocks] Catalogue for '" + key + "' failed: " + ex.GetType().Name +
                ": " + ex.Message);
            return Empty;
        }
    }

    public static IReadOnlyList<string> RegisteredCategories
    {
        get
        {
            // Returns a sorted copy, so later registrations do not change a list already handed
            // out.
            lock (Gate)
                return Sources.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();
        }
    }

    public static void ResetForTests()
    {
        lock (Gate) Sources.Clear();
    }
}
