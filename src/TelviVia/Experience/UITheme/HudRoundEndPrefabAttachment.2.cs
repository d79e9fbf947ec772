/*
 * Maps the round-end view calls onto an authored prefab. The constructor binds the panels, report
 * rows, six footer cells, fines, XP/rank and fired texts, and every setter writes through cached
 * last values so unchanged data never touches the UI. Row notes are reshaped before they are
 * written: headings are dropped, a shift-total line is lifted into its own slot and long tails
 * collapse to a count. Footer reveals are staged. BeginReveal raises the Animator's Revealing
 * bool, or waits as pending until SyncRevealing finds the Animator running, and EndReveal restores
 * the settled values. While the prefab is adopted, stock round-end graphics are disabled through
 * holds kept in a static list shared by all attachments, so a graphic held twice is re-enabled
 * only by its last release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// The round-end panel authored as one prefab: its own <c>Animator</c> owns
/// the show, hide and reveal states; the report, fines, XP/rank and fired
/// bodies are authored child panels, and the footer's six meter cells sit
/// under <c>Report/Meters</c>'s horizontal group. While the prefab is
/// adopted the stock round-end graphics are held off, with probe nodes
/// mounted under the carriers that must keep drawing.
/// </summary>
internal sealed class HudRoundEndPrefabAttachment : HudPrefabAttachment, IHudRoundEndView
{
    /// <summary>
    /// Name given to every probe node that NewProbe mounts under a kept-drawn carrier.
    /// </summary>
    internal const string ProbeName = "ZENRIRIX_RoundEndProbe";

    /// <summary>
    /// Animator state and trigger names; StartHidden, KeepHidden and Cue use these strings.
    /// </summary>
    private const string HiddenState = "Hidden";
    private const string HideState = "Hide";
    private const string ShowState = "Show";
    private const string ShownState = "Shown";
    private const string AdvanceState = "Advance";

    /// <summary>Root alphas at or below this draw nothing.</summary>
    private const float UndrawnAlpha = 0.02f;

    /// <summary>
    /// Sizes of the bound panel, row and cell arrays; every per-index cache below is sized from the
    /// same constants.
    /// </summary>
    private const int PanelCount = 4;
    private const int RowCount = 4;
    private const int CellCount = 6;
    /// <summary>The footer slot that carries the grade cell.</summary>
    private const int GradeCell = CellCount - 1;

    /// <summary>Inline key heading dropped from the front of the notes.</summary>
    private const string NotesHeading = "Notes:";
    /// <summary>Inline key heading dropped the same way.</summary>
    private const string CauseOfDeathHeading = "Cause of Death:";
    /// <summary>The settlement line promoted to the row's total slot.</summary>
    private const string ShiftTotalLine = "> Shift total:";
    /// <summary>The total slot's caption, followed by the line's value.</summary>
    private const string TotalCaption = "SHIFT TOTAL  ";
    /// <summary>
    /// Appended to the overflow count, so nine note lines cut at a cap of 6 end in "+4 more".
    /// </summary>
    private const string MoreSuffix = " more";

    /// <summary>Suffix of the XP gain and distance readouts.</summary>
    private const string XpSuffix = " XP";

    /// <summary>
    /// NextText joins these as caption, upper-cased rank, gap and distance.
    /// </summary>
    private const string NextCaption = "NEXT: ";
    private const string NextGap = "  ";
    /// <summary>The stock all-dead node, never claimed as a stray child.</summary>
    private const string VanillaAllDead = "AllDead";

    /// <summary>
    /// Precomputed hashes, compared in KeepHidden against the current state's short name hash.
    /// </summary>
    private static readonly int HiddenHash = Animator.StringToHash("Hidden");
    private static readonly int HideHash = Animator.StringToHash("Hide");
    private static readonly int ShowHash = Animator.StringToHash("Show");
    private static readonly int ShownHash = Animator.StringToHash("Shown");
    private static readonly int AdvanceHash = Animator.StringToHash("Advance");

    /// <summary>
    /// One stock graphic path held off while the prefab is adopted; a
    /// kept-drawn hold also mounts a probe under its node.
    /// </summary>
    private sealed class GraphicHold
    {
        /// <summary>
        /// Path is resolved with Transform.Find under the stock root; Node and Graphic are filled
        /// once it resolves and cleared again by Let.
        /// </summary>
        internal readonly string Path;
        internal readonly bool KeepDrawn;
        internal Transform Node;
        internal Graphic Graphic;
        /// <summary>
        /// Whether the graphic was enabled before any hold switched it off; Let restores from it,
        /// or hands it to another hold of the same graphic.
        /// </summary>
        internal bool WasEnabled;
        /// <summary>
        /// Only kept-drawn holds create a probe; Let destroys it.
        /// </summary>
        internal GameObject Probe;
        /// <summary>The path resolved to nothing holdable; never retried.</summary>
        internal bool Refused;

        internal GraphicHold(string path, bool keepDrawn)
        {
            Path = path;
            KeepDrawn = keepDrawn;
        }
    }

    /// <summary>Every hold currently owning a graphic, across attachments,
    /// so a graphic shared by two holds restores its enabled state once.</summary>
    private static readonly List<GraphicHold> Holds = new();

    /// <summary>This attachment's holds, stock graphics first, then the
    /// kept-drawn ones.</summary>
    private readonly GraphicHold[] _holds;

    /// <summary>The first hold the last hold pass switched; diagnostics.</summary>
    private GraphicHold _firstHeldGraphic;

    /// <summary>The state Animator; driven by triggers only.</summary>
    private readonly Animator _animator;

    /// <summary>The root CanvasGroup the hidden pose is forced through.</summary>
    private readonly CanvasGroup _rootGroup;

    private readonly TextMeshProUGUI _title;
    private readonly TextMeshProUGUI _outcome;
    private readonly GameObject _outcomeNode;
    private readonly Color _outcomeSuccessColor;
    private readonly Color _outcomeFailureColor;
    private readonly CanvasGroup _allDead;
    private readonly TextMeshProUGUI _finesTitle;
    private readonly TextMeshProUGUI _finesLine;
    private readonly TextMeshProUGUI _finesTotal;
    private readonly TextMeshProUGUI _rank;
    private readonly Color _rankAuthoredColor;
    private readonly TextMeshProUGUI _xpValue;
    private readonly Image _xpFill;
    private readonly TextMeshProUGUI _xpGain;
    private readonly GameObject _xpGainNode;
    private readonly TextMeshProUGUI _xpNext;
    private readonly GameObject _xpNextNode;
    private readonly TextMeshProUGUI _firedTitle;
    private readonly TextMeshProUGUI _firedBody;

    /// <summary>The title last written; <c>null</c> until the first write.</summary>
    private string _titleText;

    /// <summary>The outcome line, under the title; <c>null</c> until written.</summary>
    private string _outcomeText;

    /// <summary>The band's row count; rows past it are hidden.</summary>
    private int _rowCount;

    /// <summary>A reveal is running on the Animator.</summary>
    private bool _revealing;

    /// <summary>A reveal was asked for while the Animator could not run it;
    /// it starts at the next <see cref="SyncRevealing"/>.</summary>
    private bool _revealPending;

    /// <summary>The Animator's <c>Revealing</c> bool is set and not yet
    /// released.</summary>
    private bool _revealingHeld;

    private string _finesTitleText;
    private string _finesLineText;
    private string _finesTotalText;
    private string _rankText;
    /// <summary>The promote trigger fired for the current promotion.</summary>
    private bool _promoteFired;
    private string _xpValueText;
    /// <summary>The gain last composed into text.</summary>
    private int _xpGainValue;
    private string _xpGainText;
    private string _xpNextRank;
    private string _xpNextText;
    private string _firedTitleText;
    private string _firedBodyText;

    private readonly CanvasGroup[] _panels = new CanvasGroup[PanelCount];
    private readonly GameObject[] _rows = new GameObject[RowCount];
    private readonly TextMeshProUGUI[] _rowNames = new TextMeshProUGUI[RowCount];
    private readonly Image[] _rowStates = new Image[RowCount];
    private readonly TextMeshProUGUI[] _rowTotals = new TextMeshProUGUI[RowCount];
    private readonly GameObject[] _rowTotalNodes = new GameObject[RowCount];
    private readonly TextMeshProUGUI[] _rowNotes = new TextMeshProUGUI[RowCount];
    private readonly GameObject[] _cells = new GameObject[CellCount];
    private readonly TextMeshProUGUI[] _cellLabels = new TextMeshProUGUI[CellCount];
    private readonly TextMeshProUGUI[] _cellValues = new TextMeshProUGUI[CellCount];
    private readonly TextMeshProUGUI[] _cellQualifiers = new TextMeshProUGUI[CellCount];
    private readonly GameObject[] _cellQualifierNodes = new GameObject[CellCount];
    /// <summary>
    /// UnsetState and UnsetColor mark a cache as unwritten, so the first call always writes.
    /// </summary>
    private int _outcomeActive = UnsetState;
    private Color _outcomeColor = HudPrefabAttachment.UnsetColor;

    /// <summary>
    /// Per-index active caches start unset, like the scalar ones.
    /// </summary>
    private readonly int[] _rowActive = UnsetStates(RowCount);
    private readonly string[] _rowNameText = new string[RowCount];
    private readonly string[] _rowNotesText = new string[RowCount];
    /// <summary>Per-row notes source and the cap it was cut at: the recut
    /// runs once per change, not every apply.</summary>
    private readonly string[] _rowNotesSource = new string[RowCount];
    /// <summary>
    /// 0 means the row was never cut through the total path, since NoteLineCap never returns 0;
    /// SetRowCount skips such rows.
    /// </summary>
    private readonly int[] _rowNotesCap = new int[RowCount];
    /// <summary>The total slot's written text and active state.</summary>
    private readonly string[] _rowTotalText = new string[RowCount];
    private readonly int[] _rowTotalActive = UnsetStates(RowCount);
    /// <summary>Scratch for <see cref="SplitColumnNotes"/>.</summary>
    private readonly StringBuilder _notesScratch = new();
    /// <summary>
    /// A separate known flag is needed because null is a valid sprite to write, so the cached
    /// sprite alone cannot mark the slot unwritten.
    /// </summary>
    private readonly Sprite[] _rowSprite = new Sprite[RowCount];
    private readonly bool[] _rowSpriteKnown = new bool[RowCount];

    private readonly int[] _cellActive = UnsetStates(CellCount);
    private readonly string[] _cellLabelText = new string[CellCount];
    private readonly string[] _cellValueText = new string[CellCount];
    private readonly int[] _cellQualifierActive = UnsetStates(CellCount);
    private readonly string[] _cellQualifierText = new string[CellCount];
    /// <summary>The cell's stock-decided value, restored when a reveal ends.</summary>
    private readonly string[] _cellSettledText = new string[CellCount];
    /// <summary>The value staged while the cell is being revealed; null once
    /// the reveal ends.</summary>
    private readonly string[] _cellRevealText = new string[CellCount];

    private Color _rankColor = HudPrefabAttachment.UnsetColor;
    /// <summary>The rank text's colour-tag override flag last applied.</summary>
    private int _rankOverrideTags = UnsetState;
    /// <summary>Fill value last applied; NaN when unwritten.</summary>
    private float _xpFillCache = float.NaN;
    /// <summary>The gain line's active state last applied.</summary>
    private int _xpGainActive = UnsetState;
    /// <summary>The NEXT line's distance and active state last applied.</summary>
    private int _xpNextRemaining = UnsetState;
    private int _xpNextActive = UnsetState;

    /// <summary>
    /// Gates the promote trigger in SetXpRank to when the XpRank panel is on show.
    /// </summary>
    private int _selectedPanel = UnsetState;
    /// <summary>
    /// Becomes 0 only when StartHidden deactivates the instance; Reveal and KeepHidden branch on
    /// it.
    /// </summary>
    private int _rootActive = UnsetState;

    /// <summary>
    /// Resolves the authored panel hierarchy and the Animator the cues
    /// drive; a missing member is reported by the binding.
    /// </summary>
    internal HudRoundEndPrefabAttachment(
        HudPrefabBinding binding,
        HudRoundEndStock stock) :
        base(binding, stock.Groups, stock.ChildGroupsOf)
    {
        // The Animator and root group sit on the prefab root.
        _animator = binding.Require<Animator>(string.Empty);
        _rootGroup = binding.Require<CanvasGroup>(string.Empty);
        // Panels are stored by enum value, so the four HudRoundEndPanel members must index 0 to 3;
        // SetPanel's bounds check uses the same range.
        _panels[(int)HudRoundEndPanel.Report] = Panel(binding, "Report");
        _panels[(int)HudRoundEndPanel.Fines] = Panel(binding, "Fines");
        _panels[(int)HudRoundEndPanel.XpRank] = Panel(binding, "XpRank");
        _panels[(int)HudRoundEndPanel.Fired] = Panel(binding, "Fired");

        _title = binding.RequireText("Report/Title");
        _outcome = binding.RequireText("Report/Outcome");
        _outcomeNode = _outcome != null ? _outcome.gameObject : null;

        // The Rows container is only checked for presence; each row is then bound through the
        // contract's path for its index.
        binding.Require<RectTransform>("Report/Rows");
        for (int i = 0; i < RowCount; i++)
        {
            string row = HudPrefabContract.RoundEndPath.Row(i);
            RectTransform rowRect = binding.Require<RectTransform>(row);
            _rows[i] = rowRect != null ? rowRect.gameObject : null;
            _rowNames[i] = binding.RequireText(Child(row, "Name"));
            _rowStates[i] = binding.Require<Image>(Child(row, "State"));
            _rowNotes[i] = binding.RequireText(Child(row, "Notes"));
            // The settlement slot is optional: without it the row keeps the
            // notes whole.
            _rowTotals[i] = binding.OptionalText(Child(row, "Total"));
            _rowTotalNodes[i] = _rowTotals[i] != null ? _rowTotals[i].gameObject : null;
        }

        // Meters as a horizontal group of cells.
        binding.Require<RectTransform>("Report/Meters");
        // The layout group is required but not kept, so a missing one is reported while the cells
        // are still bound.
        binding.Require<HorizontalLayoutGroup>("Report/Meters");
        for (int i = 0; i < CellCount; i++)
        {
            string cell = HudPrefabContract.RoundEndPath.MeterCell(i);
            RectTransform rect = binding.Require<RectTransform>(cell);
            _cells[i] = rect != null ? rect.gameObject : null;
            _cellLabels[i] = binding.RequireText(Child(cell, "Label"));
            _cellValues[i] = binding.RequireText(Child(cell, "Value"));
            _cellQualifiers[i] = binding.RequireText(Child(cell, "Qualifier"));
            _cellQualifierNodes[i] = _cellQualifiers[i] != null
                ? _cellQualifiers[i].gameObject
                : null;
        }

        // The all-dead placeholder under the rows.
        binding.Require<RectTransform>("Report/Rows/AllDead");
        _allDead = binding.Require<CanvasGroup>("Report/Rows/AllDead");
        TextMeshProUGUI survivors = binding.Require<TextMeshProUGUI>("Report/Rows/AllDead/Survivors");
        // The outcome's success tone is its authored colour; the failure
        // tone is borrowed from the survivors text.
        _outcomeSuccessColor = _outcome != null ? _outcome.color : Color.white;
        // Without a survivors text both tones fall back to the outcome's own colour, and without
        // an outcome text to white.
        _outcomeFailureColor = survivors != null
            ? survivors.color
            : _outcomeSuccessColor;

        // The survivors text only supplies a colour; it never draws.
        if (survivors != null)
        {
            survivors.enabled = false;
        }
        // The scrap text is required to exist but is never written here.
        binding.Require<TextMeshProUGUI>("Report/Rows/AllDead/Scrap");

        _finesTitle = binding.RequireText("Fines/Title");
        _finesLine = binding.RequireText("Fines/Line");
        _finesTotal = binding.RequireText("Fines/Total");
        _rank = binding.RequireText("XpRank/Rank");
        // The authored rank colour is what SetXpRankColor restores when the theme colour is
        // cleared.
        _rankAuthoredColor = _rank != null ? _rank.color : Color.white;
        _xpValue = binding.RequireText("XpRank/Value");
        _xpFill = binding.Require<Image>("XpRank/Fill");
        // Optional members: the gain line and the NEXT caption.
        _xpGain = binding.OptionalText("XpRank/Gain");
        _xpGainNode = _xpGain != null ? _xpGain.gameObject : null;
        _xpNext = binding.OptionalText("XpRank/Next");
        _xpNextNode = _xpNext != null ? _xpNext.gameObject : null;
        _firedTitle = binding.RequireText("Fired/Title");
        _firedBody = binding.RequireText("Fired/Body");

        // Holds are only built here; ClaimOtherStock resolves them later against the stock root.
        _holds = NewHolds(stock);

        if (_animator != null)
        {
            // Keeps the Animator's current state when the instance is deactivated, so the
            // StartHidden fallback and Reveal re-activate into the same pose instead of the
            // default state.
            _animator.keepAnimatorStateOnDisable = true;
        }
    }

    /// <summary>Shows the selected panel and hides the others.</summary>
    public void SetPanel(HudRoundEndPanel panel)
    {
        // The unsigned cast rejects negative values and values from four up in one compare; such
        // calls change nothing.
        if ((uint)panel >= (uint)PanelCount)
        {
            return;
        }

        for (int i = 0; i < PanelCount; i++)
        {
            // Panels switch by alpha alone, so every panel stays active and only the selected one
            // draws.
            WriteAlpha(_panels[i], i == (int)panel ? 1f : 0f);
        }

        _selectedPanel = (int)panel;
    }

    public void SetTitle(string text) => WriteText(_title, ref _titleText, text);

    /// <summary>
    /// A null or empty text hides the outcome line and keeps its last text and colour cached; a
    /// later non-empty call writes only what changed.
    /// </summary>
    public void SetOutcome(string text, bool success)
    {
        bool visible = !string.IsNullOrEmpty(text);
        if (visible)
        {
            WriteText(_outcome, ref _outcomeText, text);
            // The tone follows the success flag: the outcome's authored colour, or the colour
            // borrowed from the survivors text.
            WriteColor(_outcome, ref _outcomeColor, success
                ? _outcomeSuccessColor
                : _outcomeFailureColor);
        }

        WriteActive(_outcomeNode, ref _outcomeActive, visible);
    }

    public void SetRowCount(int count)
    {
        // Clamped to 0..4 for the note cap; for example 7 becomes 4 and -2 becomes 0.
        _rowCount = count < 0 ? 0 : (count > RowCount ? RowCount : count);
        for (int i = 0; i < RowCount; i++)
        {
            // Rows at or past the count are deactivated; a negative count hides all four.
            WriteActive(_rows[i], ref _rowActive[i], i < count);
        }

        // A count change alters the line cap, so notes cut under the old
        // cap are recut.
        for (int i = 0; i < _rowCount; i++)
        {
            // Only rows already cut at a different cap are recut, from their stored source; for
            // example going from one row to three changes the cap from 10 to 6.
            if (_rowNotesCap[i] != 0 && _rowNotesCap[i] != NoteLineCap(_rowCount))
            {
                WriteColumnNotes(i, _rowNotesSource[i]);
            }
        }
    }

    public void SetRow(int index, string name, string notes)
    {
        if ((uint)index >= (uint)RowCount)
        {
            return;
        }

        WriteText(_rowNames[index], ref _rowNameText[index], name);
        // The presence of the Total slot decides the path: with it the notes are shaped and the
        // total promoted, without it they are written verbatim.
        if (_rowTotals[index] != null)
        {
            WriteColumnNotes(index, notes);
            return;
        }

        // Without the settlement slot the notes stay unshortened.
        WriteText(_rowNotes[index], ref _rowNotesText[index], notes);
    }

    /// <summary>Note lines kept whole for a band of <paramref name="rows"/>
    /// rows; beyond it the overflow is counted.</summary>
    internal static int NoteLineCap(int rows)
    {
        // One row or none keeps 10 lines, two rows keep 8, and three or four rows keep 6.
        if (rows <= 1)
        {
            return 10;
        }

        return rows == 2 ? 8 : 6;
    }

    /// <summary>
    /// Shapes a row's notes: leading <c>Notes:</c> and <c>Cause of Death:</c>
    /// heading lines are dropped, a last <c>&gt; Shift total:</c> line is
    /// promoted out as the return value for the total slot, and when more
    /// than <paramref name="cap"/> lines remain the tail collapses to
    /// <c>+N more</c>. <paramref name="body"/> is <paramref name="notes"/>
    /// itself whenever nothing changes.
    /// </summary>
    internal static string SplitColumnNotes(
        string notes, int cap, StringBuilder scratch, out string body)
    {
        // Null reads as empty, which yields an empty body and a null total.
        notes ??= string.Empty;
        // Trailing whitespace is trimmed first, so a closing newline neither hides the shift-total
        // line nor counts as a line.
        ReadOnlySpan<char> rest = notes.AsSpan().TrimEnd();
        rest = DropHeading(rest, NotesHeading.AsSpan(), StringComparison.Ordinal);
        // The notes heading must match exactly but the cause-of-death heading ignores case; each
        // is dropped only from the first line left, so a cause-of-death heading after a notes
        // heading is dropped, but a notes heading after it is kept.
        rest = DropHeading(rest, CauseOfDeathHeading.AsSpan(), StringComparison.OrdinalIgnoreCase);
        string total = null;
        // Only the last line is checked for the total. Example: a notes heading, lines A and B,
        // and a last line "> Shift total: 120" give total "SHIFT TOTAL  120" and a body of A and B
        // on two lines.
        int cut = rest.LastIndexOf('\n');
        ReadOnlySpan<char> last = (cut < 0 ? rest : rest[(cut + 1)..]).Trim();
        if (last.StartsWith(ShiftTotalLine.AsSpan(), StringComparison.Ordinal))
        {
            scratch.Length = 0;
            // The total string is materialised before the scratch builder is cleared again for an
            // overflow body.
            total = scratch.Append(TotalCaption)
                .Append(last[ShiftTotalLine.Length..].Trim())
                .ToString();
            // A text whose only line is the total leaves an empty body.
            rest = cut < 0 ? ReadOnlySpan<char>.Empty : rest[..cut].TrimEnd();
        }

        // The line count is the newline count plus one, or zero for empty text.
        int lines = rest.Length > 0 ? 1 : 0;
        for (int i = 0; i < rest.Length; i++)
        {
            if (rest[i] == '\n')
            {
                lines++;
            }
        }

        if (lines <= cap)
        {
            // Keep the source string object when nothing was cut, so an
            // unchanged text never reassigns.
            body = rest.Length == notes.Length ? notes : rest.ToString();
            return total;
        }

        // Keeps cap - 1 whole lines so the count line takes the last place. Example: 9 lines at
        // cap 6 keep 5 and append "+4 more", six lines in all; a cap of 1 or less keeps only the
        // count line.
        int keep = Math.Max(0, cap - 1);
        int start = 0;
        for (int i = 0; i < keep; i++)
        {
            // Because lines exceeds cap, at least keep newlines exist, so IndexOf never returns -1
            // inside this loop.
            start += rest[start..].IndexOf('\n') + 1;
        }

        scratch.Length = 0;
        // The kept prefix ends with its newline, so the count starts a line of its own.
        scratch.Append(rest[..start]).Append('+').Append(lines - keep).Append(MoreSuffix);
        body = scratch.ToString();
        return total;
    }

    /// <summary>Removes a first line that is exactly the heading (trimmed),
    /// so text that merely starts like a heading passes through untouched.</summary>
    private static ReadOnlySpan<char> DropHeading(
        ReadOnlySpan<char> rest, ReadOnlySpan<char> heading, StringComparison comparison)
    {
        // Only the first line is compared, after trimming, so "Notes:" with spaces around it still
        // matches but a line like "Notes: cut" does not.
        int cut = rest.IndexOf('\n');
        if (!(cut < 0 ? rest : rest[..cut]).Trim().Equals(heading, comparison))
        {
            return rest;
        }

        // A heading-only text empties out.
        return cut < 0 ? ReadOnlySpan<char>.Empty : rest[(cut + 1)..];
    }

    public void SetRowState(int index, Sprite state)
    {
        if ((uint)index >= (uint)RowCount)
        {
            return;
        }

        WriteSprite(_rowStates[index], ref _rowSprite[index], ref _rowSpriteKnown[index], state);
    }

    public void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells)
    {
        // A destroyed instance takes no footer writes at all.
        if (!Alive)
        {
            return;
        }

        // The last grade entry goes to the grade slot; the others fill the
        // remaining slots in order.
        int grade = -1;
        // Scanned from the end so the last grade entry wins. Example: entries A, G1, B, G2 and C
        // with both G entries flagged fill slots 0 to 3 with A, G1, B and C, hide slot 4, and put
        // G2 in the grade slot; an earlier grade entry is shown as an ordinary cell.
        for (int source = cells.Length - 1; source >= 0; source--)
        {
            if (cells[source].IsGrade)
            {
                grade = source;
                break;
            }
        }

        int slot = 0;
        // At most five ordinary entries are shown; later ones are dropped.
        for (int source = 0; source < cells.Length && slot < GradeCell; source++)
        {
            if (source == grade)
            {
                continue;
            }

            WriteCell(slot++, cells[source]);
        }

        // Unused slots are hidden.
        for (; slot < GradeCell; slot++)
        {
            WriteActive(_cells[slot], ref _cellActive[slot], false);
        }

        // An absent grade hides the grade slot.
        if (grade >= 0)
        {
            WriteCell(GradeCell, cells[grade]);
        }
        else
        {
            WriteActive(_cells[GradeCell], ref _cellActive[GradeCell], false);
        }
    }

    public void SetAllDead(bool shown)
    {
        // The message only shows while the scrap is lost.
        WriteAlpha(
            _allDead,
            shown && HudRoundEndStamps.ScrapLost(HudRoundEndStamps.Theme) ? 1f : 0f);
    }

    public void SetFines(string title, string line, string total)
    {
        WriteText(_finesTitle, ref _finesTitleText, title);
        WriteText(_finesLine, ref _finesLineText, line);
        WriteText(_finesTotal, ref _finesTotalText, total);
    }

    public void SetXpRank(string rank, string value, bool promoted)
    {
        // Captured before the write: the promote trigger fires only when a
        // previously shown rank actually changes.
        string before = _rankText;
        // The trigger needs a true write result, non-empty old and new ranks and the XpRank panel
        // on show; it fires at most once until promoted goes false or PlayXpShow runs.
        bool wrote = WriteText(_rank, ref _rankText, rank);
        if (!promoted)
        {
            // The next promotion fires again.
            _promoteFired = false;
        }
        else if (wrote && !_promoteFired && !string.IsNullOrEmpty(before) && !string.IsNullOrEmpty(rank)
            && _selectedPanel == (int)HudRoundEndPanel.XpRank)
        {
            _promoteFired = true;
            Trigger("Promote");
        }

        WriteText(_xpValue, ref _xpValueText, value);
    }

    /// <summary>
    /// Plays the XP panel's show trigger and re-arms the promote trigger for the rank writes that
    /// follow.
    /// </summary>
    internal void PlayXpShow()
    {
        _promoteFired = false;
        Trigger("XpShow");
    }

    public void SetXpFill(float fill)
    {
        // A NaN fill is ignored and the bar keeps its last value; NaN is also the cache's
        // unwritten marker.
        if (!float.IsNaN(fill))
        {
            WriteFill(_xpFill, ref _xpFillCache, fill);
        }
    }

    public void SetXpDetail(int gain, string next, int remaining)
    {
        // The gain line is optional; without it the gain is ignored.
        if (_xpGainNode is not null)
        {
            // Zero hides the line but keeps its text and the cached gain, so a later identical
            // gain is not recomposed. Example: 150 gives "+150 XP" and -20 gives "-20 XP".
            if (gain != 0 && gain != _xpGainValue)
            {
                _xpGainValue = gain;
                WriteText(_xpGain, ref _xpGainText, GainText(gain));
            }

            WriteActive(_xpGainNode, ref _xpGainActive, gain != 0);
        }

        if (_xpNextNode is not null)
        {
            bool shown = !string.IsNullOrEmpty(next);
            // An unknown distance shows the bare caption and rank.
            if (remaining < 0)
            {
                // All negative distances fold to -1 so they compare equal in the cache.
                remaining = -1;
            }

            // The text recomposes only when the rank or distance changed.
            if (shown && (remaining != _xpNextRemaining
                || !string.Equals(next, _xpNextRank, StringComparison.Ordinal)))
            {
                _xpNextRank = next;
                _xpNextRemaining = remaining;
                WriteText(_xpNext, ref _xpNextText, NextText(next, remaining));
            }

            // A null or empty rank hides the line without touching its cached text.
            WriteActive(_xpNextNode, ref _xpNextActive, shown);
        }
    }

    public void SetXpRankColor(Color? color)
    {
        WriteColor(_rank, ref _rankColor, color ?? _rankAuthoredColor);

        // A theme colour overrides the rank text's own colour tags; the flag
        // is written only when it changes.
        bool overridden = color.HasValue;
        // The flag is not written for a missing rank text or a destroyed instance; the cache then
        // stays as it was, so the next call tries again.
        if (_rank is not null && Alive && (overridden ? 1 : 0) != _rankOverrideTags)
        {
            _rankOverrideTags = overridden ? 1 : 0;
            _rank.overrideColorTags = overridden;
        }
    }

    public void SetFired(string title, string body)
    {
        WriteText(_firedTitle, ref _firedTitleText, title);
        WriteText(_firedBody, ref _firedBodyText, body);
    }

    public void BeginReveal()
    {
        // A new reveal always starts clean: a running or pending one is ended first, which
        // restores the settled cell values.
        if (_revealing || _revealPending)
        {
            EndReveal();
        }

        if (!Alive)
        {
            return;
        }

        if (AnimatorLive)
        {
            StartReveal();
            return;
        }

        // The Animator cannot run the reveal yet; it starts at the next
        // SyncRevealing.
        _revealPending = true;
    }

    /// <summary>
    /// Reveal and Confirm triggers come from per-slot parameter names; out-of-range slots do
    /// nothing.
    /// </summary>
    public void RevealCell(int slot)
    {
        if ((uint)slot >= (uint)CellCount)
        {
            return;
        }

        // A cell cue arriving while the reveal is still pending abandons it: the staged values are
        // cleared and the cells keep their settled text.
        if (_revealPending)
        {
            DropPendingReveal();
            return;
        }

        // With no reveal running the cue is ignored.
        if (_revealing && Alive)
        {
            Trigger(HudPrefabContract.RoundEndParam.Reveal[slot]);
        }
    }

    public void SetCellValue(int slot, string value)
    {
        // Values are staged only while a reveal runs or waits; otherwise the call is dropped and
        // WriteCell's settled value stands.
        if ((!_revealing && !_revealPending) || (uint)slot >= (uint)CellCount)
        {
            return;
        }

        value ??= string.Empty;
        // Null stages as empty, so a staged slot stays non-null until the reveal ends; while
        // pending the value is only stored, and StartReveal writes it.
        _cellRevealText[slot] = value;
        if (_revealing)
        {
            WriteText(_cellValues[slot], ref _cellValueText[slot], value);
        }
    }

    public void ConfirmCell(int slot)
    {
        if ((uint)slot >= (uint)CellCount)
        {
            return;
        }

        if (_revealPending)
        {
            DropPendingReveal();
            return;
        }

        if (_revealing && Alive)
        {
            Trigger(HudPrefabContract.RoundEndParam.Confirm[slot]);
        }
    }

    public void EndReveal()
    {
        // With nothing running, only the release of the Revealing bool is attempted.
        _revealing = false;
        _revealPending = false;
        for (int i = 0; i < CellCount; i++)
        {
            // Only slots that staged a value are rewritten, back to the value the latest WriteCell
            // settled.
            if (_cellRevealText[i] is not null)
            {
                _cellRevealText[i] = null;
                WriteText(_cellValues[i], ref _cellValueText[i], _cellSettledText[i]);
            }
        }

        // If the bool cannot be cleared now, _revealingHeld stays set and SyncRevealing retries.
        ReleaseRevealing();
    }

    /// <summary>Diagnostics.</summary>
    internal Transform InstanceParent
    {
        get
        {
            GameObject instance = Instance;
            return instance != null ? instance.transform.parent : null;
        }
    }

    /// <summary>The root CanvasGroup's alpha; NaN without one. Diagnostics.</summary>
    internal float RootAlpha => _rootGroup != null ? _rootGroup.alpha : float.NaN;

    /// <summary>Places the instance directly before the stock card when
    /// both share a parent.</summary>
    internal void PlaceBefore(Transform cardRoot)
    {
        GameObject instance = Instance;
        // Sibling indices are per parent, so the move happens only when the card and the instance
        // share one.
        if (instance == null || cardRoot == null ||
            !ReferenceEquals(cardRoot.parent, instance.transform.parent))
        {
            return;
        }

        // The instance takes the card's sibling index, one lower when it already sits before the card.
        int index = cardRoot.GetSiblingIndex();
        if (instance.transform.GetSiblingIndex() < index)
        {
            index--;
        }

        instance.transform.SetSiblingIndex(index);
    }

    /// <summary>
    /// Snaps the Animator to the end of <c>Hidden</c> and zeroes the root
    /// group; without a usable Animator or state the instance is deactivated.
    /// </summary>
    internal void StartHidden()
    {
        if (!Alive)
        {
            return;
        }

        // Snapping needs an enabled Animator whose layer 0 has a Hidden state.
        if (_animator != null && _animator.isActiveAndEnabled)
        {
            int state = Animator.StringToHash(HiddenState);
            if (_animator.HasState(0, state))
            {
                // Normalized time 1 puts the Animator at the end of Hidden, and the zero-length
                // Update applies that pose at once rather than at the next Animator tick.
                _animator.Play(state, 0, 1f);
                _animator.Update(0f);
                WriteAlpha(_rootGroup, 0f);
                return;
            }
        }

        // The fallback deactivates the instance, which sets _rootActive to 0; Reveal acts only in
        // that state.
        WriteActive(Instance, ref _rootActive, false);
    }

    internal void Reveal()
    {
        // Only an instance StartHidden deactivated is re-activated.
        if (_rootActive != 0)
        {
            // Any other value, including unset, means this instance was never deactivated by
            // StartHidden.
            return;
        }

        WriteActive(Instance, ref _rootActive, true);
        // A reveal that went pending while the instance was off can start now.
        SyncRevealing();
    }

    /// <summary>Drops every written-value cache so the next pass re-writes
    /// this instance.</summary>
    internal void Invalidate()
    {
        // Only write caches are dropped; reveal state, settled cell values, the selected panel and
        // the root active state carry over.
        _titleText = null;
        _outcomeText = null;
        _outcomeActive = UnsetState;
        _outcomeColor = HudPrefabAttachment.UnsetColor;
        for (int i = 0; i < RowCount; i++)
        {
            _rowActive[i] = UnsetState;
            _rowNameText[i] = null;
            _rowNotesText[i] = null;
            _rowNotesSource[i] = null;
            _rowNotesCap[i] = 0;
            _rowTotalText[i] = null;
            _rowTotalActive[i] = UnsetState;
            _rowSprite[i] = null;
            _rowSpriteKnown[i] = false;
        }

        for (int i = 0; i < CellCount; i++)
        {
            _cellActive[i] = UnsetState;
            _cellLabelText[i] = null;
            _cellValueText[i] = null;
            _cellQualifierActive[i] = UnsetState;
            _cellQualifierText[i] = null;
        }

        _finesTitleText = null;
        _finesLineText = null;
        _finesTotalText = null;
        _rankText = null;
        _rankColor = HudPrefabAttachment.UnsetColor;
        _rankOverrideTags = UnsetState;
        _xpValueText = null;
        _xpFillCache = float.NaN;
        _xpGainValue = 0;
        _xpGainText = null;
        _xpGainActive = UnsetState;
        _xpNextRank = null;
        _xpNextRemaining = UnsetState;
        _xpNextText = null;
        _xpNextActive = UnsetState;
        _firedTitleText = null;
        _firedBodyText = null;
    }

    /// <summary>Starts a pending reveal once the Animator can run it, and
    /// releases a held <c>Revealing</c> bool no reveal still uses.</summary>
    internal void SyncRevealing()
    {
        if (_revealPending)
        {
            // While the Animator is not live the reveal stays pending.
            if (AnimatorLive)
            {
                StartReveal();
            }

            return;
        }

        // A bool left held because an earlier release failed is released once no reveal runs.
        if (_revealingHeld && !_revealing)
        {
            ReleaseRevealing();
        }
    }

    /// <summary>
    /// Sends the cue's trigger, clearing the opposing ones first. Returns
    /// false when the instance is gone or the cue is unknown.
    /// </summary>
    internal bool Cue(HudMotionCue cue)
    {
        if (!Alive)
        {
            return false;
        }

        // Each cue clears the opposing triggers first, so a trigger left set by an earlier cue
        // cannot fire after this one.
        switch (cue)
        {
            case HudMotionCue.Show:
                ResetTrigger(HideState);
                return Trigger(ShowState);
            case HudMotionCue.Advance:
                ResetTrigger(HideState);
                return Trigger(AdvanceState);
            case HudMotionCue.Hide:
                ResetTrigger(ShowState);
                ResetTrigger(AdvanceState);
                return Trigger(HideState);
            default:
                return false;
        }
    }

    /// <summary>
    /// Keeps the prefab hidden: reports a hide in progress, zeroes a root
    /// group left drawing in <c>Hidden</c>, snaps an undrawn show state to
    /// <c>Hidden</c>, or re-sends the hide trigger. Without a running
    /// Animator the root group is zeroed directly.
    /// </summary>
    internal HudRoundEndHold KeepHidden()
    {
        // A deactivated or destroyed instance draws nothing, so there is nothing to hold.
        if (!Alive || _rootActive == 0)
        {
            return HudRoundEndHold.None;
        }

        if (_animator != null && _animator.isActiveAndEnabled)
        {
            // A controller without a Hide parameter is left alone.
            if (!Declares(HideState))
            {
                return HudRoundEndHold.None;
            }

            // Any transition on layer 0 is treated as a hide already under way.
            if (_animator.IsInTransition(0))
            {
                return HudRoundEndHold.Hiding;
            }

            int state = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (state == HideHash)
            {
                return HudRoundEndHold.Hiding;
            }

            if (state == HiddenHash)
            {
                // In Hidden, an undrawn root counts as hiding; a root still drawing is zeroed and
                // the alpha is read back, so a write that did not take reports Hiding and the next
                // call tries again.
                if (_rootGroup == null || _rootGroup.alpha <= UndrawnAlpha)
                {
                    return HudRoundEndHold.Hiding;
                }

                WriteAlpha(_rootGroup, 0f);
                return _rootGroup.alpha <= UndrawnAlpha
                    ? HudRoundEndHold.Zeroed
                    : HudRoundEndHold.Hiding;
            }

            // States other than the three show states are not touched.
            if (state != ShowHash && state != ShownHash && state != AdvanceHash)
            {
                return HudRoundEndHold.None;
            }

            // In a show state the show and advance triggers are cleared first, so they cannot
            // bring the panel back.
            ResetTrigger(ShowState);
            ResetTrigger(AdvanceState);
            // A panel already drawing nothing snaps straight to the end of Hidden, with Hide
            // cleared so it does not fire afterwards; otherwise Hide is sent and the animation
            // runs.
            if (_rootGroup != null && _rootGroup.alpha <= UndrawnAlpha && _animator.HasState(0, HiddenHash))
            {
                ResetTrigger(HideState);
                _animator.Play(HiddenHash, 0, 1f);
                return HudRoundEndHold.Snapped;
            }

            return Trigger(HideState) ? HudRoundEndHold.Reasserted : HudRoundEndHold.None;
        }

        // Without a running Animator, only an active root that still draws is zeroed.
        GameObject instance = Instance;
        if (_rootGroup == null || instance == null || !instance.activeInHierarchy
            || _rootGroup.alpha <= UndrawnAlpha)
        {
            return HudRoundEndHold.None;
        }

        WriteAlpha(_rootGroup, 0f);
        return _rootGroup.alpha <= UndrawnAlpha ? HudRoundEndHold.Zeroed : HudRoundEndHold.None;
    }

    protected override void Drive(HudMotionCue cue)
    {
        // The cue's result is discarded here.
        Cue(cue);
    }

    /// <summary>True for every node outside the prefab instance.</summary>
    protected override bool ClaimsStockNode(Transform node) => !Owns(node);

    /// <summary>Holds every stock graphic path found under the root.</summary>
    protected override void ClaimOtherStock(Transform root)
    {
        for (int i = 0; i < _holds.Length; i++)
        {
            // Refused paths are skipped, and paths not found yet are tried again on the next
            // claim.
            Hold(_holds[i], root);
        }
    }

    /// <summary>Releases every hold, destroying its probe and restoring the
    /// graphic's enabled state.</summary>
    protected override void ReleaseOtherStock()
    {
        for (int i = 0; i < _holds.Length; i++)
        {
            Let(_holds[i]);
        }
    }

    /// <summary>Claims stock children except the prefab's own nodes, the
    /// stock all-dead node and the held graphic paths.</summary>
    protected override bool ClaimsStockChild(Transform child, string parent, string name)
    {
        // These are never claimed as stray children; held paths are managed through their holds
        // instead.
        if (Owns(child) || string.Equals(name, VanillaAllDead, StringComparison.Ordinal))
        {
            return false;
        }

        // Compared ordinally against each hold's path, so a held path matches only when spelled
        // exactly alike.
        string path = parent + "/" + name;
        for (int i = 0; i < _holds.Length; i++)
        {
            if (string.Equals(_holds[i].Path, path, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Re-disables held graphics stock turned back on and re-mounts missing
    /// probes, returning how many holds this pass switched.
    /// </summary>
    protected override int HoldOtherStock()
    {
        _firstHeldGraphic = null;
        int held = 0;
        for (int i = 0; i < _holds.Length; i++)
        {
            GraphicHold hold = _holds[i];
            // Holds that never resolved, were refused or were released have no node and are
            // skipped.
            if (hold.Node == null)
            {
                continue;
            }

            bool switched = false;
            Graphic graphic = hold.Graphic;
            if (graphic != null && graphic.enabled)
            {
                // Stock turned the graphic back on, so it is recorded as enabled and switched off
                // again.
                hold.WasEnabled = true;
                graphic.enabled = false;
                switched = true;
            }

            // A probe destroyed from outside is re-mounted.
            if (hold.KeepDrawn && hold.Probe == null)
            {
                hold.Probe = NewProbe(hold.Node);
                switched = true;
            }

            // Each hold counts once, even when it both disabled a graphic and re-mounted a probe.
            if (switched)
            {
                held++;
                if (_firstHeldGraphic == null)
                {
                    _firstHeldGraphic = hold;
                }
            }
        }

        return held;
    }

    /// <summary>Names the first held group, or else the first graphic the
    /// last hold pass switched. Diagnostics.</summary>
    internal bool DescribeHeld(out string key, out string value)
    {
        // A held group reported by the base takes precedence over a held graphic.
        string group = FirstHeldGroup(out float alpha);
        if (group != null)
        {
            key = "group";
            // Alpha is formatted with the invariant culture to two decimals; for example 0.5
            // becomes "0.50".
            value = group + " alpha=" + alpha.ToString("F2", CultureInfo.InvariantCulture);
            return true;
        }

        GraphicHold hold = _firstHeldGraphic;
        key = "graphic";
        value = hold != null ? hold.Path : null;
        return hold != null;
    }

    /// <summary>Cuts the row's notes at the current cap and writes the
    /// promoted total, once per source or cap change.</summary>
    private void WriteColumnNotes(int index, string notes)
    {
        int cap = NoteLineCap(_rowCount);
        // Skips when both cap and source are unchanged, so repeated applies with the same notes
        // cost one string compare.
        if (_rowNotesCap[index] == cap && string.Equals(_rowNotesSource[index], notes, StringComparison.Ordinal))
        {
            return;
        }

        _rowNotesSource[index] = notes;
        _rowNotesCap[index] = cap;
        string total = SplitColumnNotes(notes, cap, _notesScratch, out string body);
        WriteText(_rowNotes[index], ref _rowNotesText[index], body);
        // With no total the slot is hidden and its old text stays cached.
        if (total != null)
        {
            WriteText(_rowTotals[index], ref _rowTotalText[index], total);
        }

        WriteActive(_rowTotalNodes[index], ref _rowTotalActive[index], total != null);
    }

    /// <summary>Writes one footer cell; a value staged by a running reveal
    /// is kept until the reveal ends.</summary>
    private void WriteCell(int index, HudRoundEndFooterCell cell)
    {
        WriteActive(_cells[index], ref _cellActive[index], true);
        WriteText(_cellLabels[index], ref _cellLabelText[index], cell.Label);
        // The settled value is always recorded, so EndReveal can restore it even while a reveal
        // keeps it off screen.
        _cellSettledText[index] = cell.Value;
        // During a running reveal a staged value wins; while pending the settled value is written
        // and StartReveal replaces it.
        if (!_revealing || _cellRevealText[index] == null)
        {
            WriteText(_cellValues[index], ref _cellValueText[index], cell.Value);
        }

        WriteText(_cellQualifiers[index], ref _cellQualifierText[index], cell.Qualifier);
        WriteActive(_cellQualifierNodes[index], ref _cellQualifierActive[index], !string.IsNullOrEmpty(cell.Qualifier));
    }

    /// <summary>
    /// Reveals need the Animator active and enabled as well as the instance alive.
    /// </summary>
    private bool AnimatorLive => Alive && _animator != null && _animator.isActiveAndEnabled;

    /// <summary>Arms the Animator's reveal and writes the staged values; a
    /// controller without a <c>Revealing</c> parameter drops them.</summary>
    private void StartReveal()
    {
        _revealPending = false;
        // Without the bool parameter the reveal never starts: staged values are dropped and
        // _revealing stays false, so later cell cues are ignored.
        if (!Declares("Revealing"))
        {
            Array.Clear(_cellRevealText, 0, CellCount);
            return;
        }

        // A bool still held from an earlier reveal is released before it is raised again.
        if (_revealingHeld)
        {
            ReleaseRevealing();
        }

        // Stale per-slot triggers from an earlier reveal are cleared so they cannot fire into this
        // one.
        for (int i = 0; i < CellCount; i++)
        {
            ResetTrigger(HudPrefabContract.RoundEndParam.Reveal[i]);
            ResetTrigger(HudPrefabContract.RoundEndParam.Confirm[i]);
        }

        // A zero-length Update evaluates the Animator before Revealing is raised.
        _animator.Update(0f);
        SetBool("Revealing", true);
        _revealing = true;
        _revealingHeld = true;
        // Values staged while pending are written now.
        for (int i = 0; i < CellCount; i++)
        {
            if (_cellRevealText[i] != null)
            {
                WriteText(_cellValues[i], ref _cellValueText[i], _cellRevealText[i]);
            }
        }
    }

    private void DropPendingReveal()
    {
        _revealPending = false;
        Array.Clear(_cellRevealText, 0, CellCount);
    }

    private void ReleaseRevealing()
    {
        // _revealingHeld clears only when the instance is alive and SetBool reports success.
        if (Alive && SetBool("Revealing", false))
        {
            _revealingHeld = false;
        }
    }

    /// <summary>True for nodes inside the prefab instance.</summary>
    internal bool Owns(Transform node)
    {
        GameObject instance = Instance;
        // IsChildOf also counts the instance root itself.
        return instance != null && node.IsChildOf(instance.transform);
    }

    /// <summary>
    /// Resolves the hold's path under the stock root, disables its graphic
    /// and mounts a probe for a kept-drawn hold. A destroyed node is released
    /// first; a path that is the root itself, lies inside the prefab, or has
    /// no graphic to hold is refused for good.
    /// </summary>
    private void Hold(GraphicHold hold, Transform root)
    {
        if (hold.Refused || root == null)
        {
            return;
        }

        // A reference that is set but compares equal to null is a destroyed Unity object; the hold
        // is released before its path is resolved again.
        if (hold.Node is not null && hold.Node == null)
        {
            Let(hold);
        }

        if (hold.Node is null)
        {
            // A path not found yet stays unresolved and is tried on the next claim.
            Transform node = root.Find(hold.Path);
            if (node == null)
            {
                return;
            }

            Graphic found = node.GetComponent<Graphic>();
            // The root itself, a node inside the prefab, or a node without a Graphic on an
            // ordinary hold is refused for good; a kept-drawn hold needs only the node.
            if (node == root || Owns(node) || (found == null && !hold.KeepDrawn))
            {
                hold.Refused = true;
                return;
            }

            hold.Node = node;
            if (found != null)
            {
                hold.Graphic = found;
                // Starts from the state another hold of the same graphic recorded, since that hold
                // may already have disabled it; the enabled check below then adds the current
                // state.
                hold.WasEnabled = SharedSnapshot(found);
                // Only holds that own a graphic join the shared list.
                Holds.Add(hold);
            }
        }

        Graphic graphic = hold.Graphic;
        if (graphic != null && graphic.enabled)
        {
            hold.WasEnabled = true;
            graphic.enabled = false;
        }

        if (hold.KeepDrawn && hold.Probe == null)
        {
            hold.Probe = NewProbe(hold.Node);
        }
    }

    /// <summary>
    /// Releases a hold: destroys its probe and re-enables its graphic if it
    /// was enabled, unless another hold still owns the same graphic, which
    /// then inherits the enabled state.
    /// </summary>
    private static void Let(GraphicHold hold)
    {
        // The probe is destroyed at once, not at frame end, and the node is cleared so the next
        // Hold resolves the path afresh.
        GameObject probe = hold.Probe;
        hold.Probe = null;
        hold.Node = null;
        if (probe != null)
        {
            UnityEngine.Object.DestroyImmediate(probe);
        }

        Graphic graphic = hold.Graphic;
        // A hold that never owned a graphic has nothing to restore.
        if (graphic is null)
        {
            return;
        }

        hold.Graphic = null;
        Holds.Remove(hold);
        bool wasEnabled = hold.WasEnabled;
        hold.WasEnabled = false;
        // A graphic destroyed meanwhile is dropped from the list but not touched.
        if (graphic == null)
        {
            return;
        }

        // Worked case: holds A and B on one enabled graphic. A records true and disables it, and B
        // inherits true from SharedSnapshot. Releasing A passes true to B and leaves the graphic
        // off; releasing B then re-enables it.
        for (int i = 0; i < Holds.Count; i++)
        {
            if (ReferenceEquals(Holds[i].Graphic, graphic))
            {
                Holds[i].WasEnabled |= wasEnabled;
                return;
            }
        }

        // Re-enabled only if it was enabled before the first hold and is still off.
        if (wasEnabled && !graphic.enabled)
        {
            graphic.enabled = true;
        }
    }

    /// <summary>The enabled state another hold already recorded for the
    /// same graphic.</summary>
    private static bool SharedSnapshot(Graphic graphic)
    {
        for (int i = 0; i < Holds.Count; i++)
        {
            if (ReferenceEquals(Holds[i].Graphic, graphic))
            {
                return Holds[i].WasEnabled;
            }
        }

        // With no other hold the answer is false, and Hold's own enabled check decides.
        return false;
    }

    /// <summary>An invisible, non-interactive image node under the carrier.</summary>
    private static GameObject NewProbe(Transform node)
    {
        // The probe takes the carrier's layer.
        GameObject probe = new GameObject(ProbeName, typeof(RectTransform))
        {
            layer = node.gameObject.layer,
        };
        probe.transform.SetParent(node, false);
        CanvasGroup group = probe.AddComponent<CanvasGroup>();
        // The zero group alpha keeps the white image from showing, and with raycasts and
        // interaction off the probe does not catch input.
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;
        Image image = probe.AddComponent<Image>();
        image.color = Color.white;
        image.raycastTarget = false;
        return probe;
    }

    private static GraphicHold[] NewHolds(HudRoundEndStock stock)
    {
        // Ordinary paths come first, then kept-drawn ones, matching the order ClaimOtherStock and
        // HoldOtherStock walk.
        GraphicHold[] holds = new GraphicHold[stock.Graphics.Count + stock.KeepDrawn.Count];
        int next = 0;
        for (int i = 0; i < stock.Graphics.Count; i++)
        {
            holds[next++] = new GraphicHold(stock.Graphics[i], false);
        }

        for (int i = 0; i < stock.KeepDrawn.Count; i++)
        {
            holds[next++] = new GraphicHold(stock.KeepDrawn[i], true);
        }

        return holds;
    }

    private static CanvasGroup Panel(HudPrefabBinding binding, string path)
    {
        // The RectTransform is required only so the binding reports its absence; the CanvasGroup
        // is what SetPanel fades.
        binding.Require<RectTransform>(path);
        return binding.Require<CanvasGroup>(path);
    }

    private static string Child(string parent, string child) => parent + "/" + child;

    private static string GainText(int gain)
    {
        string text = gain.ToString(CultureInfo.InvariantCulture);
        // Positive gains get a plus sign; zero and negative gains keep their own form, so 0 gives
        // "0 XP".
        return gain <= 0 ? text + XpSuffix : "+" + text + XpSuffix;
    }

    private static string NextText(string next, int remaining)
    {
        // The rank is upper-cased with the invariant culture; for example "ace" with 300 gives
        // "NEXT: ACE  300 XP", and a distance of -1 gives "NEXT: ACE".
        string rank = next.ToUpperInvariant();
        if (remaining < 0)
        {
            return NextCaption + rank;
        }

        return NextCaption + rank + NextGap + remaining.ToString(CultureInfo.InvariantCulture) + XpSuffix;
    }
}
