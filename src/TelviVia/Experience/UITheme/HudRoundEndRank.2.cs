/*
 * Hooks the game's HUD level-up methods and its round-teardown methods through Harmony, and turns
 * what it reads into the state that the round-end screen draws. The patches work out rank detail
 * from the HUD's level table and hand it to HudRoundEndRank.SetVanilla. On ship leave, ship reset
 * or disconnect, they clear that entry and end the round-end card. HudRoundEndVanillaSource reads
 * the report, fines and fired panels and the XP bar into one shared HudRoundEndState, then lays
 * provider overrides over the vanilla values. It raises Changed after each read or override, and
 * raises Beat events while a cell reveal runs. Install must run once before any capture happens.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelleTec;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Harmony capture of vanilla's round-end rank detail; every vanilla method still runs.
/// </summary>
internal static class HudRoundEndRankPatches
{
    private const string LogPrefix = "[RoundEndRank]";

    /// <summary>
    /// Doubles as the installed flag. It is assigned before any lookup, so a failed or abandoned
    /// install is never retried.
    /// </summary>
    private static HarmonyLib.Harmony _harmony;
    /// <summary>
    /// One-shot log latches. They are static and never reset, so each kind of fault is logged at
    /// most once per session, and a card fault is still logged after an entry fault.
    /// </summary>
    private static bool _faultReported;
    private static bool _cardFaultReported;
    /// <summary>
    /// Bumped by every smooth-level prefix. SetPlayerLevel's prefix snapshots it so the postfix can
    /// tell whether a smooth run captured during that call.
    /// </summary>
    private static int _captures;

    internal static void Install()
    {
        // Repeat calls return here, including after a failed install, because the Harmony instance
        // is kept.
        if (_harmony != null)
        {
            return;
        }

        _harmony = new HarmonyLib.Harmony("com.zenririx.core.roundendrank");
        try
        {
            // The lookup matches these exact parameter types. GetMethod returns null rather than
            // throwing when no overload matches, which feeds the missing list below.
            var setPlayerLevel = typeof(HUDManager).GetMethod("SetPlayerLevel",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, new[] { typeof(bool), typeof(bool), typeof(bool) }, null);

            var smooth = HarmonyLib.AccessTools.Method(typeof(HUDManager), "SetPlayerLevelSmoothly",
                new[] { typeof(int) });

            var shipLeave = typeof(StartOfRound).GetMethod("ShipLeave",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, Type.EmptyTypes, null);

            var resetShip = typeof(StartOfRound).GetMethod("ResetShip",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, Type.EmptyTypes, null);

            var disconnect = typeof(GameNetworkManager).GetMethod("Disconnect",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, Type.EmptyTypes, null);

            // Builds a comma-joined list of absent members. For example, a missing SetPlayerLevel
            // and ShipLeave give "HUDManager.SetPlayerLevel(bool, bool, bool),
            // StartOfRound.ShipLeave()".
            string missing = null;
            if (setPlayerLevel == null) missing = AddMissing(missing, "HUDManager.SetPlayerLevel(bool, bool, bool)");
            if (smooth == null) missing = AddMissing(missing, "HUDManager.SetPlayerLevelSmoothly(int)");
            if (shipLeave == null) missing = AddMissing(missing, "StartOfRound.ShipLeave()");
            if (resetShip == null) missing = AddMissing(missing, "StartOfRound.ResetShip()");
            if (disconnect == null) missing = AddMissing(missing, "GameNetworkManager.Disconnect()");

            // Any absent target stops the install before a single patch is applied, so the hooks
            // go in all together or not at all.
            if (missing != null)
            {
                CorePlugin.Log?.LogWarning($"{LogPrefix} Vanilla members not found ({missing}); the round-end rank detail shows only what a provider publishes.");
                return;
            }

            // Clear the carried entry and end the card when the ship leaves, the ship resets or
            // the session disconnects.
            _harmony.Patch(shipLeave,
                prefix: Method(nameof(ResetEntryPrefix), 800));
            // ResetShip clears after vanilla's reset body has run. ShipLeave and Disconnect clear
            // in a prefix, before their bodies run.
            _harmony.Patch(resetShip, postfix: Method(nameof(ResetEntryPostfix), 400));
            _harmony.Patch(disconnect,
                prefix: Method(nameof(ResetEntryPrefix), 800));

            // Harmony runs higher priorities first. 800 puts these hooks ahead of other patches'
            // prefixes and postfixes, and 400 is Harmony's normal priority.
            _harmony.Patch(smooth, prefix: Method(nameof(SetPlayerLevelSmoothlyPrefix), 400));
            // The prefix and postfix share Harmony's __state. The prefix stores the capture count
            // and the postfix compares against it.
            _harmony.Patch(setPlayerLevel,
                prefix: Method(nameof(SetPlayerLevelPrefix), 800),
                postfix: Method(nameof(SetPlayerLevelPostfix), 800));

            CorePlugin.Log?.LogInfo($"{LogPrefix} Round-end rank capture active.");
        }
        catch (Exception e)
        {
            // The exception is logged here and not rethrown.
            CorePlugin.Log?.LogWarning($"{LogPrefix} Round-end rank capture could not be installed ({e.GetType().Name}: {e.Message}); the round-end rank detail shows only what a provider publishes.");
        }
    }

    private static HarmonyLib.HarmonyMethod Method(string name, int priority)
    {
        // Resolves a private static method of this class by name and wraps it with the given
        // ordering priority.
        return new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(HudRoundEndRankPatches), name)) { priority = priority };
    }

    private static string AddMissing(string list, string member)
    {
        return list == null ? member : list + ", " + member;
    }

    /// <summary>
    /// Thin entry points around ResetEntry. The hook chooses whether the clear happens before or
    /// after vanilla's body.
    /// </summary>
    private static void ResetEntryPrefix()
    {
        ResetEntry();
    }

    private static void ResetEntryPostfix()
    {
        ResetEntry();
    }

    /// <summary>
    /// Each step has its own try, so a failed entry clear still ends the card. Neither exception
    /// reaches the patched vanilla method.
    /// </summary>
    private static void ResetEntry()
    {
        try
        {
            HudRoundEndRank.ResetEntry();
        }
        catch (Exception e)
        {
            ReportFault("Clearing the XP entry", e);
        }

        // End the round-end card too.
        try
        {
            HudRoundEndCard.EndRound();
        }
        catch (Exception e)
        {
            ReportCardFault(e);
        }
    }

    // Counts the smooth run and captures the rank detail with the XP it is about to award.
    private static void SetPlayerLevelSmoothlyPrefix(HUDManager __instance, int XPGain)
    {
        try
        {
            // The counter rises before Capture, so even if Capture throws, the enclosing
            // SetPlayerLevel postfix sees that a smooth run happened and does not add a no-gain
            // entry.
            _captures++;
            HudRoundEndVanillaRankCapture.Capture(__instance, XPGain);
        }
        catch (Exception e)
        {
            ReportFault("Recording the XP entry", e);
        }
    }

    // A level refresh that no smooth run captured during its call is recorded with no gain.
    private static void SetPlayerLevelPrefix(out int __state)
    {
        // An out parameter must be assigned before any return, so it starts at 0 in case the read
        // below fails.
        __state = 0;
        try
        {
            __state = _captures;
        }
        catch (Exception e)
        {
            ReportFault("Starting the level-up", e);
        }
    }

    private static void SetPlayerLevelPostfix(HUDManager __instance, bool __runOriginal, int __state)
    {
        try
        {
            // __runOriginal is false when another prefix skipped vanilla, and then nothing is
            // recorded. For example, the snapshot is 5; if a smooth run fires during the call,
            // _captures becomes 6 and the postfix skips; otherwise it stays 5 and a gain of 0 is
            // captured.
            if (__runOriginal && _captures == __state)
            {
                HudRoundEndVanillaRankCapture.Capture(__instance, 0);
            }
        }
        catch (Exception e)
        {
            ReportFault("Recording the no-XP entry", e);
        }
    }

    private static void ReportFault(string action, Exception e)
    {
        // Only the first fault of any action is logged. All later ones are silent for the rest of
        // the session.
        if (_faultReported)
        {
            return;
        }

        _faultReported = true;
        CorePlugin.Log?.LogWarning($"{LogPrefix} {action} failed; vanilla's level-up continues. {e}");
    }

    private static void ReportCardFault(Exception e)
    {
        if (_cardFaultReported)
        {
            return;
        }

        _cardFaultReported = true;
        CorePlugin.Log?.LogWarning($"{LogPrefix} Ending the round-end card's report and XP failed; the cards may stay drawn until their next Show. {e}");
    }
}

/// <summary>One player row of the round-end report.</summary>
public sealed class HudRoundEndRow
{
    /// <summary>
    /// Index into vanilla's name, state and notes arrays that this row came from. It can differ
    /// from the row's position when blank names are skipped, and it keys the override notes.
    /// </summary>
    public int Slot { get; set; }
    public string Name { get; set; }
    public string Notes { get; set; }
    public Sprite State { get; set; }

    /// <summary>Which identity the state sprite resolved to; null when unknown.</summary>
    public string StateName { get; set; }

    /// <summary>
    /// Rows are reused rather than replaced, so Clear returns this one to blank.
    /// </summary>
    internal void Clear()
    {
        Slot = 0;
        Name = null;
        Notes = null;
        State = null;
        StateName = null;
    }
}

/// <summary>
/// The round-end display state: the player report, the fines notice, the fired notice and the
/// rank detail. Strings are null where unknown.
/// </summary>
public sealed class HudRoundEndState
{
    public HudRoundEndState()
    {
        // The four row objects are made once, so Rows always exposes four entries whatever
        // RowCount says.
        _rows = NewRows();
    }

    public const string StateAlive = "alive";
    public const string StateDead = "dead";
    public const string StateMissing = "missing";
    public const string GradeLabel = "GRADE";

    readonly HudRoundEndRow[] _rows;
    int _rowCount;

    public string Title { get; set; }

    /// <summary>Provider-set outcome line; null when none.</summary>
    public string Outcome { get; set; }

    public bool OutcomeSuccess { get; set; }

    /// <summary>Fixed four-slot array; slots past <see cref="RowCount"/> are cleared.</summary>
    public IReadOnlyList<HudRoundEndRow> Rows { get { return _rows; } }

    public int RowCount
    {
        get { return _rowCount; }
        // Clamps into 0..4. For example, 7 is stored as 4 and -2 as 0.
        set { _rowCount = value < 0 ? 0 : (value > 4 ? 4 : value); }
    }

    /// <summary>The captured letter; the GRADE label is rendered by the panel.</summary>
    public string Grade { get; set; }

    /// <summary>Provider-replaced letter ahead of the captured one; null keeps it.</summary>
    public string GradeOverride { get; set; }

    /// <summary>The grade shown: the override if set, otherwise the captured letter.</summary>
    public string EffectiveGrade
    {
        // A whitespace-only override counts as unset. For example, an override of " " with Grade
        // "B" gives "B". When both are blank the result is null, and that includes the empty
        // string that NormalizeGrade returns for blank input.
        get { return !string.IsNullOrWhiteSpace(GradeOverride) ? GradeOverride : (string.IsNullOrWhiteSpace(Grade) ? null : Grade); }
    }

    public bool AllDead { get; set; }

    /// <summary>The penalty panel's heading.</summary>
    public string FinesTitle { get; set; }

    /// <summary>Vanilla's penalty addition line.</summary>
    public string FinesLine { get; set; }

    /// <summary>Vanilla's penalty total.</summary>
    public string FinesTotal { get; set; }

    /// <summary>Vanilla's level label text.</summary>
    public string RankLabel { get; set; }

    /// <summary>Vanilla's XP counter text.</summary>
    public string RankValue { get; set; }

    /// <summary>Vanilla's level bar fill.</summary>
    public float RankFill { get; set; }

    /// <summary>Next level's name; null at the top tier.</summary>
    public string RankNext { get; set; }

    /// <summary>XP still needed for the next level; -1 when unknown.</summary>
    public int RankRemaining { get; set; } = -1;

    /// <summary>XP the captured entry awards; 0 when none.</summary>
    public int RankGain { get; set; }

    /// <summary>Captured level index; -1 when unknown.</summary>
    public int RankTier { get; set; } = -1;

    /// <summary>True when the captured gain reaches a higher level.</summary>
    public bool RankPromoted { get; set; }

    /// <summary>The fired panel's heading.</summary>
    public string FiredTitle { get; set; }

    /// <summary>The fired panel's reason line.</summary>
    public string FiredBody { get; set; }

    /// <summary>
    /// Only HudRoundEndVanillaSource's reveal methods set this.
    /// </summary>
    public bool Revealing { get; internal set; }

    /// <summary>
    /// Keeps the row objects and the footer list instance. The rank integers go back to their -1
    /// sentinels rather than 0.
    /// </summary>
    public void Clear()
    {
        Title = null;
        Outcome = null;
        OutcomeSuccess = false;
        for (int i = 0; i < _rows.Length; i++)
        {
            _rows[i].Clear();
        }

        _rowCount = 0;
        FooterCells.Clear();
        Grade = null;
        GradeOverride = null;
        AllDead = false;
        FinesTitle = null;
        FinesLine = null;
        FinesTotal = null;
        RankLabel = null;
        RankValue = null;
        RankFill = 0f;
        RankNext = null;
        RankRemaining = -1;
        RankGain = 0;
        RankTier = -1;
        RankPromoted = false;
        FiredTitle = null;
        FiredBody = null;
    }

    internal static HudRoundEndRow[] NewRows()
    {
        HudRoundEndRow[] rows = new HudRoundEndRow[4];
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i] = new HudRoundEndRow();
        }

        return rows;
    }

    /// <summary>
    /// The list instance is kept; ApplyReport replaces its contents.
    /// </summary>
    public List<HudRoundEndFooterCell> FooterCells { get; } = new List<HudRoundEndFooterCell>();
}

/// <summary>
/// Captures vanilla's rank detail for an XP entry: the current level, the level the pending
/// total reaches, the next level's name and the XP still needed. The patches call this.
/// </summary>
internal static class HudRoundEndVanillaRankCapture
{
    internal static void Capture(HUDManager hud, int gain)
    {
        if (hud == null)
        {
            return;
        }

        var levels = hud.playerLevels;
        // With no level table, an entry is still published with the gain but with unknown tiers
        // and no next level.
        int levelCount = levels != null ? levels.Length : 0;
        if (levelCount == 0)
        {
            HudRoundEndRank.SetVanilla(gain, -1, null, -1, null, -1, false);
            return;
        }

        // Clamps the HUD level into the table. With 5 levels, a level of 7 reads as tier 4 and -1
        // reads as tier 0.
        int tier = Math.Min(Math.Max(hud.localPlayerLevel, 0), levelCount - 1);
        string currentName = levels[tier]?.levelName;
        int total = Math.Max(hud.localPlayerXP + gain, 0);

        // With a gain, the level is the one whose span holds the pending total; past every span
        // it is the top level.
        int displayed = tier;
        // A gain of 0 keeps the current tier without scanning the table.
        if (gain != 0)
        {
            displayed = levelCount - 1;
            for (int i = 0; i < levelCount; i++)
            {
                var candidate = levels[i];
                // Spans are half-open, [XPMin, XPMax), and null entries are skipped. For example,
                // with spans 0–50, 50–100 and 100–200, XP 40 plus a gain of 30 gives a total of
                // 70, which lands on index 1.
                if (candidate != null && total >= candidate.XPMin && total < candidate.XPMax)
                {
                    displayed = i;
                    break;
                }
            }
        }

        // The next level is the one after the displayed level, not after the current one. A blank
        // name counts as none.
        string nextName = displayed + 1 < levelCount ? levels[displayed + 1]?.levelName : null;
        if (string.IsNullOrWhiteSpace(nextName))
        {
            nextName = null;
        }

        var display = levels[displayed];
        // Continuing the example, XPMax 100 minus 70 leaves 30, floored at 0. The value is -1 when
        // there is no next level or the displayed entry is null.
        int remaining = nextName != null && display != null ? Math.Max(display.XPMax - total, 0) : -1;
        // Promoted only when the displayed level is above the current one. A negative gain that
        // lands lower gives false.
        HudRoundEndRank.SetVanilla(gain, tier, currentName, displayed, nextName, remaining, displayed > tier);
    }
}

/// <summary>
/// Reads the round-end display from vanilla's HUD objects: the report stats, the penalty and
/// fired panels, and the XP bar.
/// </summary>
public sealed class HudRoundEndVanillaSource : IHudRoundEndSource, IHudSurfaceSource
{
    const string Collected = "COLLECTED";
    /// <summary>
    /// Paths are relative to the animator transforms and are resolved with Transform.Find.
    /// </summary>
    const string ReportTitlePath = "Text/HeaderText";
    const string PenaltyName = "Penalty";
    const string PenaltyHeaderName = "Header";
    const string FiredTitlePath = "MaskImage/HeaderText";
    const string FiredReasonPath = "MaskImage/HeaderText (1)";

    /// <summary>
    /// One instance, mutated in place. Listeners read it after Changed.
    /// </summary>
    public HudRoundEndState Current { get; } = new HudRoundEndState();

    /// <summary>
    /// Indexed by row position, not by slot, and refilled on each ReadReport.
    /// </summary>
    readonly string[] _vanillaNotes = new string[4];
    readonly List<HudRoundEndFooterCell> _vanillaFooter = new List<HudRoundEndFooterCell>(1);
    string _vanillaTitle;

    string _overrideTitle;
    readonly List<string> _overrideNotes = new List<string>();
    /// <summary>
    /// Separates "no override" from an override list. For the footer, an empty override list
    /// replaces vanilla's cells with none.
    /// </summary>
    bool _overridesNotes;
    readonly List<HudRoundEndFooterCell> _overrideFooter = new List<HudRoundEndFooterCell>();
    bool _overridesFooter;
    string _overrideGrade;
    string _overrideOutcome;
    bool _overrideOutcomeSuccess;

    public event Action Changed;
    public event Action<HudRoundEndBeat, int, string> Beat;

    /// <summary>
    /// Reads the report card: title, up to four named player rows, the quota footer, the grade
    /// and the all-dead flag, then the XP bar.
    /// </summary>
    public void ReadReport(HUDManager hud)
    {
        var current = Current;
        var stats = hud != null ? hud.statsUIElements : null;
        var report = hud != null && hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.transform : null;
        _vanillaTitle = TextAt(report, ReportTitlePath);

        int count = 0;
        var names = stats?.playerNamesText;
        var states = stats?.playerStates;
        var notes = stats?.playerNotesText;
        // Stops after four rows or at the end of the names, and skips blank names so rows stay
        // packed. For example, names ["A", "", "C"] fill row 0 from slot 0 and row 1 from slot 2.
        for (int i = 0; names != null && i < names.Length && count < 4; i++)
        {
            string name = Text(names[i]);
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var stateImage = states != null && i < states.Length ? states[i] : null;
            // A disabled state image counts as having no sprite.
            var sprite = stateImage != null && stateImage.enabled ? stateImage.sprite : null;
            string note = notes != null && i < notes.Length ? Text(notes[i]) : null;

            var row = current.Rows[count];
            row.Slot = i;
            row.Name = name;
            row.State = sprite;
            row.StateName = StateName(stats, sprite);
            _vanillaNotes[count] = note != null ? note.TrimEnd() : null;
            count++;
        }

        // Clears the leftover rows so data from an earlier read does not linger.
        for (int i = count; i < 4; i++)
        {
            current.Rows[i].Clear();
            _vanillaNotes[i] = null;
        }

        current.RowCount = count;

        _vanillaFooter.Clear();
        if (stats != null)
        {
            if (stats.quotaNumerator != null || stats.quotaDenominator != null)
            {
                // Added when either side exists. A missing side concatenates as empty, giving for
                // example "12 / ".
                _vanillaFooter.Add(new HudRoundEndFooterCell(Collected, Text(stats.quotaNumerator) + " / " + Text(stats.quotaDenominator), null, false));
            }
        }

        current.Grade = NormalizeGrade(stats != null ? Text(stats.gradeLetter) : null);

        // Vanilla carries the all-dead call on StartOfRound; the overlay is the fallback when no
        // StartOfRound is present.
        var round = StartOfRound.Instance;
        var overlay = stats != null ? stats.allPlayersDeadOverlay : null;
        current.AllDead = round != null ? round.allPlayersDead : (overlay != null && overlay.enabled && overlay.gameObject.activeSelf);

        // XP and overrides are applied before the single Raise, so listeners see one consistent
        // state per Changed.
        ReadXp(hud);
        ApplyReport();
        Raise();
    }

    /// <summary>
    /// Reads the fines notice; its header is found under the report's child that holds the
    /// penalty total.
    /// </summary>
    public void ReadFines(HUDManager hud)
    {
        var current = Current;
        var stats = hud != null ? hud.statsUIElements : null;
        current.FinesTitle = TextAt(Penalty(hud, stats), PenaltyHeaderName);
        current.FinesLine = stats != null ? Text(stats.penaltyAddition) : null;
        current.FinesTotal = stats != null ? Text(stats.penaltyTotal) : null;
        Raise();
    }

    public void ReadFired(HUDManager hud)
    {
        var current = Current;
        var fired = hud != null && hud.playersFiredAnimator != null ? hud.playersFiredAnimator.transform : null;
        current.FiredTitle = TextAt(fired, FiredTitlePath);
        string reason = TextAt(fired, FiredReasonPath);
        string body = hud != null ? Text(hud.EndOfRunStatsText) : null;
        if (string.IsNullOrWhiteSpace(body))
        {
            current.FiredBody = reason;
        }
        else
        {
            // The reason and the stats text are joined by a blank line. A blank body leaves the
            // reason alone, which may be null.
            current.FiredBody = string.IsNullOrEmpty(reason) ? body : reason + "\n\n" + body;
        }

        Raise();
    }

    /// <summary>Picks up vanilla's own XP/level writes between entries.</summary>
    public void Poll()
    {
        var hud = HUDManager.Instance;
        // Changed fires only when ReadXp reports a difference, so repeated polling stays quiet.
        if (hud != null && ReadXp(hud))
        {
            Raise();
        }
    }

    public void SetReportOverride(string title, IReadOnlyList<string> notesBySlot, IReadOnlyList<HudRoundEndFooterCell> footerCells, string gradeOverride,
        string outcome, bool outcomeSuccess)
    {
        // A null title or grade falls back to the vanilla value in ApplyReport. A null notes or
        // footer list means no override for that part.
        _overrideTitle = title;
        _overrideOutcome = outcome;
        _overrideOutcomeSuccess = outcomeSuccess;

        _overrideNotes.Clear();
        _overridesNotes = notesBySlot != null;
        if (notesBySlot != null)
        {
            // The lists are copied, so later edits to the caller's lists are not seen.
            for (int i = 0; i < notesBySlot.Count; i++)
            {
                _overrideNotes.Add(notesBySlot[i]);
            }
        }

        _overrideFooter.Clear();
        _overridesFooter = footerCells != null;
        if (footerCells != null)
        {
            for (int i = 0; i < footerCells.Count; i++)
            {
                _overrideFooter.Add(footerCells[i]);
            }
        }

        _overrideGrade = gradeOverride;

        ApplyReport();
        Raise();
    }

    public void ClearReportOverride()
    {
        ResetOverride();
        ApplyReport();
        // The End beat goes out after Changed, and only if a reveal was running.
        bool wasRevealing = StopReveal();
        Raise();
        if (wasRevealing)
        {
            RaiseBeat(HudRoundEndBeat.End, -1, null);
        }
    }

    public void Clear()
    {
        // Unlike ClearReportOverride, this also drops the vanilla data read so far.
        ResetOverride();
        _vanillaTitle = null;
        Array.Clear(_vanillaNotes, 0, _vanillaNotes.Length);
        _vanillaFooter.Clear();
        Current.Clear();
        bool wasRevealing = StopReveal();
        Raise();
        if (wasRevealing)
        {
            RaiseBeat(HudRoundEndBeat.End, -1, null);
        }
    }

    public void BeginReveal()
    {
        // A second Begin first emits End for the reveal already running.
        EndReveal();
        Current.Revealing = true;
        RaiseBeat(HudRoundEndBeat.Begin, -1, null);
    }

    public void RevealCell(int slot)
    {
        RaiseCellBeat(HudRoundEndBeat.Reveal, slot, null);
    }

    public void SetCellValue(int slot, string value)
    {
        // A null value is sent as an empty string.
        RaiseCellBeat(HudRoundEndBeat.Value, slot, value ?? string.Empty);
    }

    public void ConfirmCell(int slot)
    {
        RaiseCellBeat(HudRoundEndBeat.Confirm, slot, null);
    }

    public void EndReveal()
    {
        if (StopReveal())
        {
            RaiseBeat(HudRoundEndBeat.End, -1, null);
        }
    }

    /// <summary>
    /// The grade cell is the letter only; strips a stray GRADE label and its colon before the
    /// panel draws its own.
    /// </summary>
    internal static string NormalizeGrade(string value)
    {
        // Blank input gives an empty string, not null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Newlines become spaces, colons are dropped, and every GRADE is removed regardless of
        // case. For example, "GRADE:\nA" becomes "GRADE A", then " A", then "A".
        string letter = value.Replace("\r", " ").Replace("\n", " ").Replace(":", string.Empty).Trim();
        int label = letter.IndexOf("GRADE", StringComparison.OrdinalIgnoreCase);
        while (label >= 0)
        {
            letter = letter.Remove(label, "GRADE".Length);
            label = letter.IndexOf("GRADE", StringComparison.OrdinalIgnoreCase);
        }

        return letter.Trim();
    }

    void ApplyReport()
    {
        var current = Current;
        current.Title = _overrideTitle ?? _vanillaTitle;

        for (int i = 0; i < current.RowCount; i++)
        {
            var row = current.Rows[i];
            // Override notes are indexed by vanilla slot. The unsigned cast rejects negative and
            // out-of-range slots. A null entry falls back to that row's vanilla note.
            string note = _overridesNotes && (uint)row.Slot < (uint)_overrideNotes.Count ? _overrideNotes[row.Slot] : null;
            row.Notes = note ?? _vanillaNotes[i];
        }

        // An active footer override replaces vanilla's footer wholesale, even when it is empty.
        var footer = _overridesFooter ? _overrideFooter : _vanillaFooter;
        current.FooterCells.Clear();
        for (int i = 0; i < footer.Count; i++)
        {
            current.FooterCells.Add(footer[i]);
        }

        // Always copied, so clearing the overrides also nulls these on Current.
        current.GradeOverride = _overrideGrade;
        current.Outcome = _overrideOutcome;
        current.OutcomeSuccess = _overrideOutcomeSuccess;
    }

    void ResetOverride()
    {
        _overrideTitle = null;
        _overrideNotes.Clear();
        _overridesNotes = false;
        _overrideFooter.Clear();
        _overridesFooter = false;
        _overrideGrade = null;
        _overrideOutcome = null;
        _overrideOutcomeSuccess = false;
    }

    /// <summary>
    /// Reads vanilla's XP bar and the published rank detail for the current label; true when
    /// anything changed.
    /// </summary>
    bool ReadXp(HUDManager hud)
    {
        var current = Current;
        string label = hud != null ? Text(hud.playerLevelText) : null;
        string counter = hud != null ? Text(hud.playerLevelXPCounter) : null;
        float fill = hud != null && hud.playerLevelMeter != null ? hud.playerLevelMeter.fillAmount : 0f;

        bool changed = false;

        if (!SameText(label, current.RankLabel))
        {
            current.RankLabel = label;
            changed = true;
        }

        if (!SameText(counter, current.RankValue))
        {
            current.RankValue = counter;
            changed = true;
        }

        // NaN never equals itself, so without the second test a NaN fill would count as a change
        // on every poll.
        if (fill != current.RankFill && !(float.IsNaN(fill) && float.IsNaN(current.RankFill)))
        {
            current.RankFill = fill;
            changed = true;
        }

        int gain;
        int tier;
        string next;
        int remaining;
        bool promoted;
        // Passes the label just stored to HudRoundEndRank.Read, which fills the values compared
        // below.
        HudRoundEndRank.Read(current.RankLabel, out gain, out tier, out next, out remaining, out promoted);

        if (gain != current.RankGain)
        {
            current.RankGain = gain;
            changed = true;
        }

        if (tier != current.RankTier)
        {
            current.RankTier = tier;
            changed = true;
        }

        if (!SameText(next, current.RankNext))
        {
            current.RankNext = next;
            changed = true;
        }

        if (remaining != current.RankRemaining)
        {
            current.RankRemaining = remaining;
            changed = true;
        }

        if (promoted != current.RankPromoted)
        {
            current.RankPromoted = promoted;
            changed = true;
        }

        return changed;
    }

    void Raise()
    {
        Changed?.Invoke();
    }

    bool StopReveal()
    {
        // Returns whether a reveal was running, so callers raise End only once.
        var current = Current;
        if (!current.Revealing)
        {
            return false;
        }

        current.Revealing = false;
        return true;
    }

    void RaiseCellBeat(HudRoundEndBeat beat, int slot, string value)
    {
        // Beats are dropped unless a reveal is running. The unsigned cast accepts slots 0 to 5 and
        // rejects negatives.
        if (Current.Revealing && (uint)slot < 6u)
        {
            RaiseBeat(beat, slot, value);
        }
    }

    void RaiseBeat(HudRoundEndBeat beat, int slot, string value)
    {
        Beat?.Invoke(beat, slot, value);
    }

    static bool SameText(string a, string b)
    {
        // Two nulls count as equal.
        return ReferenceEquals(a, b) || string.Equals(a, b, StringComparison.Ordinal);
    }

    /// <summary>Maps a state sprite back to its identity; null for any other sprite.</summary>
    static string StateName(EndOfGameStatUIElements stats, Sprite sprite)
    {
        // Matches by reference against the stats icons, so an equal-looking but different sprite
        // maps to null.
        if (stats == null || sprite == null)
        {
            return null;
        }

        if (ReferenceEquals(sprite, stats.deceasedIcon))
        {
            return HudRoundEndState.StateDead;
        }

        if (ReferenceEquals(sprite, stats.missingIcon))
        {
            return HudRoundEndState.StateMissing;
        }

        if (ReferenceEquals(sprite, stats.aliveIcon))
        {
            return HudRoundEndState.StateAlive;
        }

        return null;
    }

    /// <summary>
    /// The penalty panel: the report's child that holds the penalty total, otherwise the
    /// report's child named Penalty.
    /// </summary>
    static Transform Penalty(HUDManager hud, EndOfGameStatUIElements stats)
    {
        var report = hud != null && hud.endgameStatsAnimator != null ? hud.endgameStatsAnimator.transform : null;
        if (report == null)
        {
            return null;
        }

        var total = stats != null ? stats.penaltyTotal : null;
        // Walks up from the total to the report's direct child. For example,
        // report/Penalty/Box/Total returns Penalty. If the total is not under the report, the
        // lookup falls back to the child named Penalty.
        for (var current = total != null ? total.transform : null; current != null; current = current.parent)
        {
            if (current.parent == report)
            {
                return current;
            }
        }

        return report.Find(PenaltyName);
    }

    static string TextAt(Transform root, string path)
    {
        // Gives null when the root, the child or its TMP_Text is missing.
        var child = root != null ? root.Find(path) : null;
        return child != null ? Text(child.GetComponent<TMPro.TMP_Text>()) : null;
    }

    static string Text(TMPro.TMP_Text text)
    {
        return text != null ? text.text : null;
    }
}
