/*
 * Exposes per-level assignment briefing text from whichever module registers the assignments
 * directory capability, and passes refresh and lock requests to that directory.
 * MoonAssignmentPresentation is an immutable value holding eight strings and a no-assignment flag,
 * with nulls replaced by empty strings both in the constructor and in each property.
 * MoonAssignments looks the directory up on every call and funnels the index and level-id variants
 * through one private helper per operation. It turns an absent directory or an exception into
 * false or a no-op, logging with one key per operation kind.
 */
using System;

namespace TelleTec.Modules.Objectives;

/// <summary>
/// One assignment's terminal-facing text (MODULE-API.md §8.13.6) — a copied snapshot of its
/// strings, so nothing held by a caller can change under it.
/// <para />
/// <see cref="DisplayName"/> and <see cref="ShortName"/> are identity; <see cref="Title"/> and
/// <see cref="Briefing"/> are the briefing heading and body; <see cref="GameplayDescription"/>
/// summarizes how the assignment plays.
/// </summary>
public readonly struct MoonAssignmentPresentation
{
    /// <summary>
    /// These fields stay null in default(MoonAssignmentPresentation); the properties read them as
    /// empty, so a default value has no content.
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

    /// <summary>Opaque stable art selection key; empty for text-only definitions.</summary>
    public string ArtKey => _artKey ?? string.Empty;

    public string RewardSummary => _rewardSummary ?? string.Empty;

    public string PenaltySummary => _penaltySummary ?? string.Empty;

    /// <summary>
    /// Independent of the text: a value can carry NoAssignment with every string empty, and
    /// HasContent is then false.
    /// </summary>
    public bool NoAssignment { get; }

    /// <summary>
    /// The shorter constructors chain down, filling empty reward and penalty summaries and
    /// NoAssignment false.
    /// </summary>
    public MoonAssignmentPresentation(string displayName, string shortName, string title, string briefing,
        string gameplayDescription, string artKey)
        : this(displayName, shortName, title, briefing, gameplayDescription, artKey,
            string.Empty, string.Empty)
    {
    }

    public MoonAssignmentPresentation(string displayName, string shortName, string title, string briefing,
        string gameplayDescription, string artKey, string rewardSummary, string penaltySummary)
        : this(displayName, shortName, title, briefing, gameplayDescription, artKey,
            rewardSummary, penaltySummary, noAssignment: false)
    {
    }

    /// <param name="noAssignment">
    /// This level runs no assignment at all. It is set only through the constructor, so a
    /// received snapshot cannot be flipped afterwards.
    /// </param>
    public MoonAssignmentPresentation(string displayName, string shortName, string title, string briefing,
        string gameplayDescription, string artKey, string rewardSummary, string penaltySummary,
        bool noAssignment)
    {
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

    /// <summary>True when there is any text worth drawing; the renderer's validity test.</summary>
    public bool HasContent => DisplayName.Length > 0 || Title.Length > 0 || Briefing.Length > 0;

}

/// <summary>
/// Reader side of the moon-assignment text catalog (MODULE-API.md §8.13.6). Absent capability
/// or a throwing source means no briefing text (<c>docs/Modules/MODULE_ROBUSTNESS.md</c> §4).
/// </summary>
public static class MoonAssignments
{
    public static bool IsAvailable => ModuleCapabilityRegistry.IsAvailable("zenririx.objectives.assignments");

    /// <summary>
    /// Asks the assignment directory to refresh its assignments. Fail-safe: a missing provider
    /// does nothing, and a provider that throws is logged once.
    /// </summary>
    public static void RefreshAssignments(string reason)
    {
        if (!ModuleCapabilityRegistry.TryGet("zenririx.objectives.assignments",
                out IMoonAssignmentDirectory directory))
        {
            return;
        }

        try
        {
            // A null reason is passed on as empty, so the directory never receives null.
            directory.RefreshAssignments(reason ?? string.Empty);
        }
        catch (Exception exception)
        {
            ModuleDiagnostics.WarnOnce("assignments.refresh",
                "[Assignments] Refresh failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Looks up the assignment at a level index. Fail-closed: false on an absent capability or a
    /// throwing source.
    /// </summary>
    public static bool TryGetByLevelIndex(int levelIndex, out MoonAssignmentPresentation presentation)
    {
        // Example: with no directory registered, TryGetByLevelIndex(2, out p) returns false and p
        // is the default value, whose HasContent is false.
        return TryGet("byLevelIndex", levelIndex, byIndex: true, out presentation);
    }

    /// <summary>
    /// Looks up the assignment for a moon's level id.
    /// Fail-closed identically to <see cref="TryGetByLevelIndex"/>.
    /// </summary>
    public static bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation)
    {
        return TryGet("byLevelId", levelId, byIndex: false, out presentation);
    }

    private static bool TryGet(string key, int value, bool byIndex,
        out MoonAssignmentPresentation presentation)
    {
        // Set before the lookup, so every early false return hands back the empty default.
        presentation = default;
        if (!ModuleCapabilityRegistry.TryGet(
                "zenririx.objectives.assignments", out IMoonAssignmentDirectory directory))
        {
            return false;
        }

        try
        {
            // byIndex picks the directory method; key serves only the warning text and its warn
            // key.
            return byIndex
                ? directory.TryGetByLevelIndex(value, out presentation)
                : directory.TryGetByLevelId(value, out presentation);
        }
        catch (Exception exception)
        {
            // Keyed per lookup kind, so index failures and level-id failures are logged under
            // separate keys.
            ModuleDiagnostics.WarnOnce(
                "assignments." + key,
                "[Assignments] Lookup '" + key + "' failed: "
                + exception.GetType().Name + ": " + exception.Message);
            // Reset because the directory may have filled presentation through the out parameter
            // before it threw.
            presentation = default;
            return false;
        }
    }

    /// <summary>
    /// Locks an assignment's presentation by level index. False on an absent capability or a
    /// throwing source.
    /// </summary>
    public static bool LockByLevelIndex(int levelIndex, string reason)
    {
        return Lock("lockByLevelIndex", levelIndex, reason, byIndex: true);
    }

    /// <summary>
    /// Locks an assignment's presentation by moon level id.
    /// </summary>
    public static bool LockByLevelId(int levelId, string reason)
    {
        return Lock("lockByLevelId", levelId, reason, byIndex: false);
    }

    private static bool Lock(string key, int value, string reason, bool byIndex)
    {
        if (!ModuleCapabilityRegistry.TryGet(
                "zenririx.objectives.assignments", out IMoonAssignmentDirectory directory))
        {
            return false;
        }

        try
        {
            // Each lock variant passes the reason, with null mapped to empty, and returns the
            // directory's own answer.
            return byIndex
                ? directory.LockByLevelIndex(value, reason ?? string.Empty)
                : directory.LockByLevelId(value, reason ?? string.Empty);
        }
        catch (Exception exception)
        {
            // Lock failures use their own keys, separate from lookup failures on the same
            // capability.
            ModuleDiagnostics.WarnOnce(
                "assignments." + key,
                "[Assignments] Lock '" + key + "' failed: "
                + exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }
}
