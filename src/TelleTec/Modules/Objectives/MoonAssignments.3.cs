/*
 * Exposes an optional moon-assignment directory capability through static calls that keep provider
 * exceptions from reaching the caller, plus an immutable text bundle that lookups return. Each
 * call first resolves the directory from ModuleCapabilityRegistry under one capability key. When
 * it is absent, lookups and locks return false and refresh does nothing. A provider exception is
 * caught, reported through ModuleDiagnostics.WarnOnce under a per-operation key, and turned into
 * the same result as having no provider. The index and id variants of lookup and lock each share
 * one private helper, and a flag picks the directory method.
 */
using System;

namespace TelleTec.Modules.Objectives;

/// <summary>Read-only presentation text for one moon's assignment.</summary>
public readonly struct MoonAssignmentPresentation
{
    private readonly string _displayName;
    private readonly string _shortName;
    private readonly string _title;
    private readonly string _briefing;
    private readonly string _gameplayDescription;
    private readonly string _artKey;

    /// <summary>
    /// These getters coalesce null again because default(MoonAssignmentPresentation), which the
    /// lookups hand out on every failure path, skips the constructor and leaves all six fields
    /// null.
    /// </summary>
    public string DisplayName => _displayName ?? string.Empty;
    public string ShortName => _shortName ?? string.Empty;
    public string Title => _title ?? string.Empty;
    public string Briefing => _briefing ?? string.Empty;
    public string GameplayDescription => _gameplayDescription ?? string.Empty;
    public string ArtKey => _artKey ?? string.Empty;

    public MoonAssignmentPresentation(
        string displayName,
        string shortName,
        string title,
        string briefing,
        string gameplayDescription,
        string artKey)
    {
        _displayName = displayName ?? string.Empty;
        _shortName = shortName ?? string.Empty;
        _title = title ?? string.Empty;
        _briefing = briefing ?? string.Empty;
        _gameplayDescription = gameplayDescription ?? string.Empty;
        _artKey = artKey ?? string.Empty;
    }

    /// <summary>
    /// Only DisplayName, Title and Briefing count, so a value that carries only ShortName,
    /// GameplayDescription or ArtKey reports false, and so does default.
    /// </summary>
    public bool HasContent => DisplayName.Length > 0 || Title.Length > 0 || Briefing.Length > 0;
}

/// <summary>Stateless broker for read-only moon-assignment presentation lookups and the lock
/// request. Every method is non-throwing and feature-gated: with no provider installed
/// TryGet* resolve false and LockBy* resolve false.</summary>
public static class MoonAssignments
{
    /// <summary>True when the installed provider exposes the directory.</summary>
    public static bool IsAvailable =>
        ModuleCapabilityRegistry.IsAvailable("zenririx.objectives.assignments");

    /// <summary>Asks the provider to rebuild its mapping from current state.</summary>
    public static void RefreshAssignments(string reason)
    {
        IMoonAssignmentDirectory directory;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives.assignments", out directory))
            return;
        // A null reason is passed on as empty, so the provider never receives null here.
        try { directory.RefreshAssignments(reason ?? string.Empty); }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce("assignments.refresh",
                "[Assignments] Refresh failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public static bool TryGetByLevelIndex(int levelIndex, out MoonAssignmentPresentation presentation)
    {
        return TryGet("byLevelIndex", levelIndex, byIndex: true, out presentation);
    }

    public static bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation)
    {
        return TryGet("byLevelId", levelId, byIndex: false, out presentation);
    }

    private static bool TryGet(
        string key,
        int value,
        bool byIndex,
        out MoonAssignmentPresentation presentation)
    {
        // Assigned before any return so the out value is defined on the no-provider path; its
        // getters then yield empty strings.
        presentation = default;
        IMoonAssignmentDirectory directory;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives.assignments", out directory))
            return false;
        try
        {
            // The same int is read as a level index or a level id depending on byIndex, e.g.
            // TryGetByLevelId(7, …) reaches directory.TryGetByLevelId(7, …).
            return byIndex
                ? directory.TryGetByLevelIndex(value, out presentation)
                : directory.TryGetByLevelId(value, out presentation);
        }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce("assignments." + key,
                "[Assignments] Lookup '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            // Reset because the provider may have written the out value before throwing, and a
            // partial presentation must not come back alongside false.
            presentation = default;
            return false;
        }
    }

    /// <summary>Requests that the provider lock the assignment for the source level. Returns false
    /// when no provider is installed, the provider rejects it, or the provider fails.</summary>
    public static bool LockByLevelIndex(int levelIndex, string reason)
    {
        return Lock("lockByLevelIndex", levelIndex, reason, byIndex: true);
    }

    public static bool LockByLevelId(int levelId, string reason)
    {
        return Lock("lockByLevelId", levelId, reason, byIndex: false);
    }

    private static bool Lock(string key, int value, string reason, bool byIndex)
    {
        IMoonAssignmentDirectory directory;
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives.assignments", out directory))
            return false;
        try
        {
            return byIndex
                ? directory.LockByLevelIndex(value, reason ?? string.Empty)
                : directory.LockByLevelId(value, reason ?? string.Empty);
        }
        catch (Exception ex)
        {
            ModuleDiagnostics.WarnOnce("assignments." + key,
                "[Assignments] Lock '" + key + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            // A throwing provider gives false just as a rejection or a missing provider does, so
            // callers cannot tell these cases apart from the result.
            return false;
        }
    }
}
