/*
 * Carries per-moon assignment text as a null-proof value struct. It exposes lookup, refresh and
 * lock calls that forward to an optional assignment directory, fetched from the module capability
 * registry on each call. When the module is absent, every call returns false or does nothing. Any
 * exception the directory throws is reported through ModuleDiagnostics.WarnOnce and turned into
 * that same failure result.
 */
using System;
using TelleTec.Modules.Objectives;

namespace TelleTec.Modules.Objectives;

public readonly struct MoonAssignmentPresentation
{
    /// <summary>
    /// These fields can still be null when the struct is made with default, as TryGet does before a
    /// lookup, so each property below coalesces again.
    /// </summary>
    private readonly string _displayName;
    private readonly string _shortName;
    private readonly string _title;
    private readonly string _briefing;
    private readonly string _gameplayDescription;
    private readonly string _artKey;
    private readonly string _rewardSummary;
    private readonly string _penaltySummary;

    public string DisplayName => _displayName ?? string.Empty;
    public string ShortName => _shortName ?? string.Empty;
    public string Title => _title ?? string.Empty;
    public string Briefing => _briefing ?? string.Empty;
    public string GameplayDescription => _gameplayDescription ?? string.Empty;
    public string ArtKey => _artKey ?? string.Empty;
    public string RewardSummary => _rewardSummary ?? string.Empty;
    public string PenaltySummary => _penaltySummary ?? string.Empty;

    /// The current subject has no assignment today, as opposed to HasContent = false,
    /// which is merely unknown or unavailable.
    public bool NoAssignment { get; }

    /// <summary>
    /// Six-field form: the reward and penalty summaries are empty and NoAssignment is false.
    /// </summary>
    public MoonAssignmentPresentation(
        string? displayName,
        string? shortName,
        string? title,
        string? briefing,
        string? gameplayDescription,
        string? artKey)
        : this(displayName, shortName, title, briefing, gameplayDescription, artKey, null, null)
    {
    }

    public MoonAssignmentPresentation(
        string? displayName,
        string? shortName,
        string? title,
        string? briefing,
        string? gameplayDescription,
        string? artKey,
        string? rewardSummary,
        string? penaltySummary)
        : this(displayName, shortName, title, briefing, gameplayDescription, artKey, rewardSummary, penaltySummary, noAssignment: false)
    {
    }

    public MoonAssignmentPresentation(
        string? displayName,
        string? shortName,
        string? title,
        string? briefing,
        string? gameplayDescription,
        string? artKey,
        string? rewardSummary,
        string? penaltySummary,
        bool noAssignment)
    {
        // Nulls become empty strings here, so a constructed value never holds null.
        _displayName = displayName ?? string.Empty;
        _shortName = shortName ?? string.Empty;
        _title = title ?? string.Empty;
        _briefing = briefing ?? string.Empty;
        _gameplayDescription = gameplayDescription ?? string.Empty;
        _artKey = artKey ?? string.Empty;
        _rewardSummary = rewardSummary ?? string.Empty;
        _penaltySummary = penaltySummary ?? string.Empty;
        NoAssignment = noAssignment;
    }

    /// <summary>
    /// Only the display name, title and briefing count. A value with just ShortName or ArtKey set
    /// reports false, and so does default.
    /// </summary>
    public bool HasContent => DisplayName.Length > 0 || Title.Length > 0 || Briefing.Length > 0;
}

public static class MoonAssignments
{
    /// <summary>
    /// The same id is used for the availability check and for every directory lookup.
    /// </summary>
    private const string AssignmentsModuleId = "zenririx.objectives.assignments";

    public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable(AssignmentsModuleId);

    public static void RefreshAssignments(string reason)
    {
        // Without the module, a refresh does nothing.
        if (!ModuleCapabilityRegistry.TryGet<IMoonAssignmentDirectory>(AssignmentsModuleId, out var directory))
        {
            return;
        }

        try
        {
            directory.RefreshAssignments(reason ?? string.Empty);
        }
        catch (Exception exception)
        {
            // A refresh failure is reported under one fixed key and is not rethrown.
            ModuleDiagnostics.WarnOnce("assignments.refresh", $"[Assignments] Refresh failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    public static bool TryGetByLevelIndex(int levelIndex, out MoonAssignmentPresentation presentation)
    {
        // The key string labels this lookup in the warning key and the message.
        return TryGet("byLevelIndex", levelIndex, byIndex: true, out presentation);
    }

    public static bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation)
    {
        return TryGet("byLevelId", levelId, byIndex: false, out presentation);
    }

    private static bool TryGet(string key, int value, bool byIndex, out MoonAssignmentPresentation presentation)
    {
        presentation = default;
        if (!ModuleCapabilityRegistry.TryGet<IMoonAssignmentDirectory>(AssignmentsModuleId, out var directory))
        {
            return false;
        }

        try
        {
            // byIndex chooses which directory method runs; both methods share the key-tagged error
            // path below.
            return byIndex ? directory.TryGetByLevelIndex(value, out presentation) : directory.TryGetByLevelId(value, out presentation);
        }
        catch (Exception exception)
        {
            ModuleDiagnostics.WarnOnce("assignments." + key, $"[Assignments] Lookup '{key}' failed: {exception.GetType().Name}: {exception.Message}");
            // Reset because the directory may have written to the out parameter before throwing.
            presentation = default;
            return false;
        }
    }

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
        if (!ModuleCapabilityRegistry.TryGet<IMoonAssignmentDirectory>(AssignmentsModuleId, out var directory))
        {
            return false;
        }

        try
        {
            // A null reason is passed on as an empty string. The result is whatever the directory
            // reports, or false if it throws.
            return byIndex ? directory.LockByLevelIndex(value, reason ?? string.Empty) : directory.LockByLevelId(value, reason ?? string.Empty);
        }
        catch (Exception exception)
        {
            ModuleDiagnostics.WarnOnce("assignments." + key, $"[Assignments] Lock '{key}' failed: {exception.GetType().Name}: {exception.Message}");
            return false;
        }
    }
}
