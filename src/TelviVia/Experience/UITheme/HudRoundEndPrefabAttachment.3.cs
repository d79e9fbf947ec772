/*
 * Drives a round-end HUD prefab. The constructor binds its animator, four panels, report rows,
 * meter cells, fines, XP/rank and fired widgets by path. The public setters push text, colours,
 * sprites and visibility through cached writes, and Invalidate clears those caches. A meter reveal
 * runs from BeginReveal through RevealCell, SetCellValue and ConfirmCell to EndReveal, driving a
 * "Revealing" animator bool and per-slot triggers; it is deferred while the animator is inactive
 * until Reveal or SyncRevealing starts it. Cue and KeepHidden steer the Show/Advance/Hide states,
 * while the stock hooks disable graphics in another HUD tree and restore them through a static
 * list that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

internal sealed class HudRoundEndPrefabAttachment : HudPrefabAttachment, IHudRoundEndView
{
    internal const string ProbeName = "ZENRIRIX_RoundEndProbe";

    private const string HiddenState = "Hidden";
    private const string HideState = "Hide";
    private const string ShowState = "Show";
    private const string ShownState = "Shown";
    private const string AdvanceState = "Advance";
    /// <summary>
    /// Root alpha at or below this counts as not drawn in KeepHidden, so it is snapped or left
    /// alone rather than faded again.
    /// </summary>
    private const float UndrawnAlpha = 0.02f;
    private const int PanelCount = 4;
    private const int RowCount = 4;
    private const int CellCount = 6;
    /// <summary>
    /// The last meter slot is reserved for the grade cell; slots 0 to 4 take the other footer cells
    /// in order.
    /// </summary>
    private const int GradeCell = 5;
    private const string NotesHeading = "Notes:";
    private const string ShiftTotalLine = "> Shift total:";
    private const string TotalCaption = "SHIFT TOTAL  ";
    private const string MoreSuffix = " more";
    private const string XpSuffix = " XP";
    private const string NextCaption = "NEXT: ";
    private const string NextGap = "  ";

    /// <summary>
    /// Static, so holds from every instance see each other; when two holds claim the same Graphic,
    /// the original enabled state is carried between them and restored only by the last one
    /// released.
    /// </summary>
    private static readonly List<GraphicHold> Holds = new();
    /// <summary>
    /// Precomputed hashes compared against the animator's current shortNameHash in KeepHidden.
    /// </summary>
    private static readonly int HiddenHash = Animator.StringToHash(HiddenState);
    private static readonly int HideHash = Animator.StringToHash(HideState);
    private static readonly int ShowHash = Animator.StringToHash(ShowState);
    private static readonly int ShownHash = Animator.StringToHash(ShownState);
    private static readonly int AdvanceHash = Animator.StringToHash(AdvanceState);

    private readonly Animator _animator;
    private readonly CanvasGroup _rootGroup;
    private readonly CanvasGroup[] _panels = new CanvasGroup[PanelCount];
    private readonly TextMeshProUGUI _title;
    private readonly TextMeshProUGUI _outcome;
    private readonly GameObject _outcomeNode;
    private readonly Color _outcomeSuccessColor;
    private readonly Color _outcomeFailureColor;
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
    /// <summary>
    /// Holds for the other stock's graphics, built once from the stock's Graphics list followed by
    /// its KeepDrawn list.
    /// </summary>
    private readonly GraphicHold[] _holds;

    /// <summary>
    /// Write-through caches: null strings, -1 active flags, UnsetColor and NaN fill mean "unknown",
    /// so the next setter call always writes.
    /// </summary>
    private string _titleText;
    private string _outcomeText;
    private int _outcomeActive = -1;
    private Color _outcomeColor = UnsetColor;
    private int _rowCount;
    private readonly int[] _rowActive = UnsetStates(RowCount);
    private readonly string[] _rowNameText = new string[RowCount];
    private readonly string[] _rowNotesText = new string[RowCount];
    /// <summary>
    /// Raw notes and the line cap they were last split with; a cap of 0 means the row was never
    /// split as column notes.
    /// </summary>
    private readonly string[] _rowNotesSource = new string[RowCount];
    private readonly int[] _rowNotesCap = new int[RowCount];
    private readonly string[] _rowTotalText = new string[RowCount];
    private readonly int[] _rowTotalActive = UnsetStates(RowCount);
    private readonly StringBuilder _notesScratch = new();
    private readonly Sprite[] _rowSprite = new Sprite[RowCount];
    private readonly bool[] _rowSpriteKnown = new bool[RowCount];
    private readonly int[] _cellActive = UnsetStates(CellCount);
    private readonly string[] _cellLabelText = new string[CellCount];
    private readonly string[] _cellValueText = new string[CellCount];
    private readonly int[] _cellQualifierActive = UnsetStates(CellCount);
    private readonly string[] _cellQualifierText = new string[CellCount];
    /// <summary>
    /// Settled holds the value from SetFooterCells; reveal holds a value being animated in, and
    /// takes precedence while a reveal runs.
    /// </summary>
    private readonly string[] _cellSettledText = new string[CellCount];
    private readonly string[] _cellRevealText = new string[CellCount];
    private string _finesTitleText;
    private string _finesLineText;
    private string _finesTotalText;
    private string _rankText;
    private Color _rankColor = UnsetColor;
    /// <summary>
    /// -1 unknown, 0 colour tags honoured, 1 colour tags overridden.
    /// </summary>
    private int _rankOverrideTags = -1;
    /// <summary>
    /// Latches after a Promote trigger so the same rank change cannot fire it twice; cleared when
    /// promoted is false or by PlayXpShow.
    /// </summary>
    private bool _promoteFired;
    private string _xpValueText;
    private float _xpFillCache = float.NaN;
    private int _xpGainValue;
    private string _xpGainText;
    private int _xpGainActive = -1;
    private string _xpNextRank;
    /// <summary>
    /// -1 means no remaining-XP figure is shown in the Next line.
    /// </summary>
    private int _xpNextRemaining = -1;
    private string _xpNextText;
    private int _xpNextActive = -1;
    private string _firedTitleText;
    private string _firedBodyText;
    /// <summary>
    /// Last panel passed to SetPanel; -1 until one is chosen. The Promote trigger only fires while
    /// it is XpRank.
    /// </summary>
    private int _selectedPanel = -1;
    /// <summary>
    /// -1 unknown, 0 after StartHidden deactivated the instance (the only state Reveal reacts to),
    /// 1 after Reveal reactivated it.
    /// </summary>
    private int _rootActive = -1;
    /// <summary>
    /// Revealing means the animator bool was raised and slots may trigger; pending means
    /// BeginReveal ran while the animator was inactive; held means the "Revealing" bool is still
    /// set true in the animator, even after _revealing has dropped.
    /// </summary>
    private bool _revealing;
    private bool _revealPending;
    private bool _revealingHeld;

    internal HudRoundEndPrefabAttachment(HudPrefabBinding binding, HudRoundEndStock stock) : base(binding, stock.Groups)
    {
        // An empty path binds the prefab root itself.
        _animator = binding.Require<Animator>(string.Empty);
        _rootGroup = binding.Require<CanvasGroup>(string.Empty);

        // Each panel is both a RectTransform and a CanvasGroup; SetPanel switches between them by
        // alpha, indexed by the HudRoundEndPanel value.
        _panels[(int)HudRoundEndPanel.Report] = Panel(binding, "Report");
        _panels[(int)HudRoundEndPanel.Fines] = Panel(binding, "Fines");
        _panels[(int)HudRoundEndPanel.XpRank] = Panel(binding, "XpRank");
        _panels[(int)HudRoundEndPanel.Fired] = Panel(binding, "Fired");

        _title = binding.RequireText("Report/Title");
        _outcome = binding.RequireText("Report/Outcome");
        _outcomeNode = _outcome != null ? _outcome.gameObject : null;
        binding.Require<RectTransform>("Report/Rows");
        for (int i = 0; i < RowCount; i++)
        {
            string row = HudPrefabContract.RoundEndPath.Row(i);
            RectTransform rowRect = binding.Require<RectTransform>(row);
            _rows[i] = rowRect != null ? rowRect.gameObject : null;
            _rowNames[i] = binding.RequireText(Child(row, "Name"));
            _rowStates[i] = binding.Require<Image>(Child(row, "State"));
            _rowNotes[i] = binding.RequireText(Child(row, "Notes"));
            // Total is optional: rows that have it get their notes split into a body and a
            // separate shift-total caption, and rows without it show the notes unchanged.
            _rowTotals[i] = binding.OptionalText(Child(row, "Total"));
            _rowTotalNodes[i] = _rowTotals[i] != null ? _rowTotals[i].gameObject : null;
        }

        binding.Require<RectTransform>("Report/Meters");
        binding.Require<HorizontalLayoutGroup>("Report/Meters");
        for (int i = 0; i < CellCount; i++)
        {
            string cell = HudPrefabContract.RoundEndPath.MeterCell(i);
            RectTransform cellRect = binding.Require<RectTransform>(cell);
            _cells[i] = cellRect != null ? cellRect.gameObject : null;
            _cellLabels[i] = binding.RequireText(Child(cell, "Label"));
            _cellValues[i] = binding.RequireText(Child(cell, "Value"));
            _cellQualifiers[i] = binding.RequireText(Child(cell, "Qualifier"));
            _cellQualifierNodes[i] = _cellQualifiers[i] != null ? _cellQualifiers[i].gameObject : null;
        }

        binding.Require<RectTransform>("Report/Rows/AllDead");
        _allDead = binding.Require<CanvasGroup>("Report/Rows/AllDead");
        TextMeshProUGUI survivors = binding.Require<TextMeshProUGUI>("Report/Rows/AllDead/Survivors");
        // Outcome colours come from the authored prefab: success uses the outcome text's own
        // colour, failure borrows the Survivors text colour, falling back to success if that text
        // is absent.
        _outcomeSuccessColor = _outcome != null ? _outcome.color : Color.white;
        _outcomeFailureColor = survivors != null ? survivors.color : _outcomeSuccessColor;
        binding.Require<TextMeshProUGUI>("Report/Rows/AllDead/Scrap");

        _finesTitle = binding.RequireText("Fines/Title");
        _finesLine = binding.RequireText("Fines/Line");
        _finesTotal = binding.RequireText("Fines/Total");

        _rank = binding.RequireText("XpRank/Rank");
        // Kept so SetXpRankColor(null) can restore the authored rank colour.
        _rankAuthoredColor = _rank != null ? _rank.color : Color.white;
        _xpValue = binding.RequireText("XpRank/Value");
        _xpFill = binding.Require<Image>("XpRank/Fill");
        _xpGain = binding.OptionalText("XpRank/Gain");
        _xpGainNode = _xpGain != null ? _xpGain.gameObject : null;
        _xpNext = binding.OptionalText("XpRank/Next");
        _xpNextNode = _xpNext != null ? _xpNext.gameObject : null;

        _firedTitle = binding.RequireText("Fired/Title");
        _firedBody = binding.RequireText("Fired/Body");

        _holds = NewHolds(stock);

        if (_animator != null)
        {
            // Lets the animator keep its current state and parameters when its object is disabled,
            // so hiding the instance does not reset a hidden or revealing state.
            _animator.keepAnimatorStateOnDisable = true;
        }
    }

    public void SetPanel(HudRoundEndPanel panel)
    {
        // The unsigned cast rejects negative values and anything from 4 up in one check.
        if ((uint)panel >= PanelCount)
        {
            return;
        }
        for (int i = 0; i < PanelCount; i++)
        {
            WriteAlpha(_panels[i], i == (int)panel ? 1f : 0f);
        }
        _selectedPanel = (int)panel;
    }

    public void SetTitle(string text)
    {
        WriteText(_title, ref _titleText, text);
    }

    public void SetOutcome(string text, bool success)
    {
        // Empty text only hides the node; the previous text and colour stay cached.
        bool show = !string.IsNullOrEmpty(text);
        if (show)
        {
            WriteText(_outcome, ref _outcomeText, text);
            WriteColor(_outcome, ref _outcomeColor, success ? _outcomeSuccessColor : _outcomeFailureColor);
        }
        WriteActive(_outcomeNode, ref _outcomeActive, show);
    }

    public void SetRowCount(int count)
    {
        // _rowCount is clamped to 0..4 and drives the note cap; activation compares against the
        // raw count, which gives the same result because i never exceeds 3 and a negative count
        // shows no rows.
        _rowCount = count < 0 ? 0 : count > RowCount ? RowCount : count;
        for (int i = 0; i < RowCount; i++)
        {
            WriteActive(_rows[i], ref _rowActive[i], i < count);
        }

        // Rows already split with a different cap are re-split, since the number of visible rows
        // changes how many note lines each may keep, e.g. going from 2 to 3 rows drops the cap
        // from 8 to 6.
        int cap = NoteLineCap(_rowCount);
        for (int i = 0; i < _rowCount; i++)
        {
            if (_rowNotesCap[i] != 0 && _rowNotesCap[i] != cap)
            {
                WriteColumnNotes(i, _rowNotesSource[i]);
            }
        }
    }

    public void SetRow(int index, string name, string notes)
    {
        if ((uint)index >= RowCount)
        {
            return;
        }
        WriteText(_rowNames[index], ref _rowNameText[index], name);
        // Rows with a Total node use split column notes; others write the notes string directly.
        if (_rowTotals[index] != null)
        {
            WriteColumnNotes(index, notes);
            return;
        }
        WriteText(_rowNotes[index], ref _rowNotesText[index], notes);
    }

    /// <summary>
    /// Fewer rows leave more vertical room: 0 or 1 rows keep 10 lines, 2 rows keep 8, 3 or more
    /// keep 6.
    /// </summary>
    internal static int NoteLineCap(int rows)
    {
        if (rows <= 1)
        {
            return 10;
        }
        return rows == 2 ? 8 : 6;
    }

    /// <summary>
    /// Strips a leading "Notes:" heading line, lifts a trailing "&gt; Shift total:" line out as a
    /// caption, and truncates the remaining lines to cap. For example "Notes:\nA\nB\n&gt; Shift
    /// total: 120" returns "SHIFT TOTAL  120" with body "A\nB". Returns null when there is no total
    /// line; the result and body may live in scratch's output.
    /// </summary>
    internal static string SplitColumnNotes(string notes, int cap, StringBuilder scratch, out string body)
    {
        notes = notes ?? string.Empty;
        ReadOnlySpan<char> rest = notes.AsSpan().TrimEnd();

        int firstBreak = rest.IndexOf('\n');
        // Only the first line is tested; when there is no newline, the whole trimmed text is that
        // line and matching it leaves nothing.
        if (rest.Slice(0, firstBreak < 0 ? rest.Length : firstBreak).Trim().SequenceEqual(NotesHeading.AsSpan()))
        {
            rest = firstBreak < 0 ? ReadOnlySpan<char>.Empty : rest.Slice(firstBreak + 1);
        }

        string totalCaption = null;
        int lastBreak = rest.LastIndexOf('\n');
        // With no newline, lastBreak is -1, so the slice starts at 0 and the whole text is the
        // candidate total line.
        ReadOnlySpan<char> lastLine = rest.Slice(lastBreak + 1).Trim();
        if (lastLine.StartsWith(ShiftTotalLine.AsSpan(), StringComparison.Ordinal))
        {
            scratch.Length = 0;
            totalCaption = scratch.Append(TotalCaption).Append(lastLine.Slice(ShiftTotalLine.Length).Trim()).ToString();
            rest = lastBreak < 0 ? ReadOnlySpan<char>.Empty : rest.Slice(0, lastBreak).TrimEnd();
        }

        // Line count is newlines plus one, or 0 for empty text.
        int lines = rest.IsEmpty ? 0 : 1;
        for (int i = 0; i < rest.Length; i++)
        {
            if (rest[i] == '\n')
            {
                lines++;
            }
        }

        if (lines <= cap)
        {
            // Returns the caller's string unchanged when nothing was trimmed or removed, avoiding
            // a new allocation.
            body = rest.Length == notes.Length ? notes : rest.ToString();
            return totalCaption;
        }

        // Keeps cap - 1 lines and uses the last line for the overflow marker; e.g. cap 6 with 9
        // lines keeps 5 and appends "+4 more".
        int keep = Math.Max(0, cap - 1);
        int cut = 0;
        for (int i = 0; i < keep; i++)
        {
            // Each step moves cut past the next newline, so the kept text ends with a newline and
            // the "+N more" marker starts its own line.
            cut += rest.Slice(cut).IndexOf('\n') + 1;
        }
        scratch.Length = 0;
        scratch.Append(rest.Slice(0, cut)).Append('+').Append(lines - keep).Append(MoreSuffix);
        body = scratch.ToString();
        return totalCaption;
    }

    public void SetRowState(int index, Sprite state)
    {
        if ((uint)index >= RowCount)
        {
            return;
        }
        WriteSprite(_rowStates[index], ref _rowSprite[index], ref _rowSpriteKnown[index], state);
    }

    public void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells)
    {
        if (!Alive)
        {
            return;
        }

        // The last grade-flagged cell wins if several are flagged; the others are skipped because
        // only index grade is excluded below.
        int grade = -1;
        for (int i = cells.Length - 1; i >= 0; i--)
        {
            if (cells[i].IsGrade)
            {
                grade = i;
                break;
            }
        }

        int slot = 0;
        // Non-grade cells fill slots 0 to 4 in order, and extras beyond five are dropped. For
        // example [A, G, B] with G as grade puts A in slot 0, B in slot 1, hides slots 2 to 4 and
        // puts G in slot 5.
        for (int i = 0; i < cells.Length && slot < GradeCell; i++)
        {
            if (i == grade)
            {
                continue;
            }
            WriteCell(slot++, cells[i]);
        }
        for (; slot < GradeCell; slot++)
        {
            WriteActive(_cells[slot], ref _cellActive[slot], false);
        }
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
        WriteAlpha(_allDead, shown ? 1f : 0f);
    }

    public void SetFines(string title, string line, string total)
    {
        WriteText(_finesTitle, ref _finesTitleText, title);
        WriteText(_finesLine, ref _finesLineText, line);
        WriteText(_finesTotal, ref _finesTotalText, total);
    }

    public void SetXpRank(string rank, string value, bool promoted)
    {
        string before = _rankText;
        // WriteText's result is used as "the rank text was written", which together with the
        // checks below separates a real rank change from a repeat.
        bool renamed = WriteText(_rank, ref _rankText, rank);
        if (!promoted)
        {
            _promoteFired = false;
        }
        else if (renamed && !_promoteFired && !string.IsNullOrEmpty(before) && !string.IsNullOrEmpty(rank) && _selectedPanel == (int)HudRoundEndPanel.XpRank)
        {
            _promoteFired = true;
            Trigger("Promote");
        }
        WriteText(_xpValue, ref _xpValueText, value);
    }

    internal void PlayXpShow()
    {
        // Re-arms Promote so the next rank change after this show can fire it again.
        _promoteFired = false;
        Trigger("XpShow");
    }

    public void SetXpFill(float fill)
    {
        // NaN is ignored, which keeps the NaN cache sentinel meaning "unknown".
        if (!float.IsNaN(fill))
        {
            WriteFill(_xpFill, ref _xpFillCache, fill);
        }
    }

    public void SetXpDetail(int gain, string next, int remaining)
    {
        if (_xpGainNode is not null)
        {
            // The gain text is rebuilt only for a new non-zero gain; a zero just hides the node
            // and leaves the previous value cached.
            if (gain != 0 && gain != _xpGainValue)
            {
                _xpGainValue = gain;
                WriteText(_xpGain, ref _xpGainText, GainText(gain));
            }
            WriteActive(_xpGainNode, ref _xpGainActive, gain != 0);
        }

        if (_xpNextNode is not null)
        {
            bool hasNext = !string.IsNullOrEmpty(next);
            if (remaining < 0)
            {
                // Any negative remaining is normalized to -1, the "no figure" value NextText and
                // the cache both use.
                remaining = -1;
            }
            // Rebuilt only when the rank or remaining changes; e.g. next "chief" with 250
            // remaining becomes "NEXT: CHIEF  250 XP".
            if (hasNext && (remaining != _xpNextRemaining || !string.Equals(next, _xpNextRank, StringComparison.Ordinal)))
            {
                _xpNextRank = next;
                _xpNextRemaining = remaining;
                WriteText(_xpNext, ref _xpNextText, NextText(next, remaining));
            }
            WriteActive(_xpNextNode, ref _xpNextActive, hasNext);
        }
    }

    public void SetXpRankColor(Color? color)
    {
        // A null colour restores the authored colour and clears overrideColorTags, so rich-text
        // colour tags in the rank show again; a given colour sets it so the tags are ignored.
        WriteColor(_rank, ref _rankColor, color ?? _rankAuthoredColor);
        int override_ = color != null ? 1 : 0;
        if (_rank is not null && Alive && override_ != _rankOverrideTags)
        {
            _rankOverrideTags = override_;
            _rank.overrideColorTags = color != null;
        }
    }

    public void SetFired(string title, string body)
    {
        WriteText(_firedTitle, ref _firedTitleText, title);
        WriteText(_firedBody, ref _firedBodyText, body);
    }

    public void BeginReveal()
    {
        // A reveal already running or pending is ended first, restoring settled cell values before
        // the new one begins.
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
        }
        else
        {
            // Deferred until SyncRevealing sees the animator live, which Reveal calls after
            // reactivating the instance.
            _revealPending = true;
        }
    }

    public void RevealCell(int slot)
    {
        if ((uint)slot >= CellCount)
        {
            return;
        }
        // Any slot trigger arriving while the reveal is still pending abandons it rather than
        // starting it late; cells keep their settled values because pending values were never
        // written.
        if (_revealPending)
        {
            DropPendingReveal();
        }
        else if (_revealing && Alive)
        {
            Trigger(HudPrefabContract.RoundEndParam.Reveal[slot]);
        }
    }

    public void SetCellValue(int slot, string value)
    {
        // Values outside a reveal are ignored. While pending they are stored and written only when
        // StartReveal runs.
        if (!_revealing && !_revealPending || (uint)slot >= CellCount)
        {
            return;
        }
        value = value ?? string.Empty;
        _cellRevealText[slot] = value;
        if (_revealing)
        {
            WriteText(_cellValues[slot], ref _cellValueText[slot], value);
        }
    }

    public void ConfirmCell(int slot)
    {
        if ((uint)slot >= CellCount)
        {
            return;
        }
        if (_revealPending)
        {
            DropPendingReveal();
        }
        else if (_revealing && Alive)
        {
            Trigger(HudPrefabContract.RoundEndParam.Confirm[slot]);
        }
    }

    /// <summary>
    /// Puts back the settled value in every slot that showed a reveal value, then tries to lower
    /// the animator bool.
    /// </summary>
    public void EndReveal()
    {
        _revealing = false;
        _revealPending = false;
        for (int i = 0; i < CellCount; i++)
        {
            if (_cellRevealText[i] != null)
            {
                _cellRevealText[i] = null;
                WriteText(_cellValues[i], ref _cellValueText[i], _cellSettledText[i]);
            }
        }
        ReleaseRevealing();
    }

    internal Transform InstanceParent
    {
        get
        {
            GameObject instance = Instance;
            return instance != null ? instance.transform.parent : null;
        }
    }

    internal float RootAlpha => _rootGroup != null ? _rootGroup.alpha : float.NaN;

    /// <summary>
    /// Moves the instance to sit directly before cardRoot among shared siblings. If the instance is
    /// currently earlier, removing it shifts the card down one; e.g. instance at 1 and card at 4
    /// gives index 3.
    /// </summary>
    internal void PlaceBefore(Transform cardRoot)
    {
        GameObject instance = Instance;
        if (instance == null || cardRoot == null || !ReferenceEquals(cardRoot.parent, instance.transform.parent))
        {
            return;
        }
        int index = cardRoot.GetSiblingIndex();
        if (instance.transform.GetSiblingIndex() < index)
        {
            index--;
        }
        instance.transform.SetSiblingIndex(index);
    }

    internal void StartHidden()
    {
        if (!Alive)
        {
            return;
        }
        // With a live animator that has a "Hidden" state, jumps to its end and evaluates at zero
        // time so the pose applies at once; otherwise the whole instance is deactivated.
        if (_animator != null && _animator.isActiveAndEnabled)
        {
            int state = Animator.StringToHash(HiddenState);
            if (_animator.HasState(0, state))
            {
                _animator.Play(state, 0, 1f);
                _animator.Update(0f);
                return;
            }
        }
        WriteActive(Instance, ref _rootActive, false);
    }

    internal void Reveal()
    {
        // Only undoes a deactivation done by StartHidden; an unknown or already active root is
        // left as it is.
        if (_rootActive != 0)
        {
            return;
        }
        WriteActive(Instance, ref _rootActive, true);
        // Activating the instance may bring the animator live, so a pending reveal can start now.
        SyncRevealing();
    }

    /// <summary>
    /// Clears every write cache so the next setters rewrite all widgets. Panel selection, root
    /// activity, reveal flags, settled and reveal cell text, row count and the promote latch are
    /// kept.
    /// </summary>
    internal void Invalidate()
    {
        _titleText = null;
        _outcomeText = null;
        _outcomeActive = -1;
        _outcomeColor = UnsetColor;

        for (int i = 0; i < RowCount; i++)
        {
            _rowActive[i] = -1;
            _rowNameText[i] = null;
            _rowNotesText[i] = null;
            _rowNotesSource[i] = null;
            _rowNotesCap[i] = 0;
            _rowTotalText[i] = null;
            _rowTotalActive[i] = -1;
            _rowSprite[i] = null;
            _rowSpriteKnown[i] = false;
        }
        for (int i = 0; i < CellCount; i++)
        {
            _cellActive[i] = -1;
            _cellLabelText[i] = null;
            _cellValueText[i] = null;
            _cellQualifierActive[i] = -1;
            _cellQualifierText[i] = null;
        }

        _finesTitleText = null;
        _finesLineText = null;
        _finesTotalText = null;

        _rankText = null;
        _rankColor = UnsetColor;
        _rankOverrideTags = -1;
        _xpValueText = null;
        _xpFillCache = float.NaN;
        _xpGainValue = 0;
        _xpGainText = null;
        _xpGainActive = -1;
        _xpNextRank = null;
        _xpNextRemaining = -1;
        _xpNextText = null;
        _xpNextActive = -1;

        _firedTitleText = null;
        _firedBodyText = null;
    }

    internal void SyncRevealing()
    {
        if (_revealPending)
        {
            if (AnimatorLive)
            {
                StartReveal();
            }
            return;
        }
        // Retries lowering the bool when an earlier ReleaseRevealing could not set it.
        if (_revealingHeld && !_revealing)
        {
            ReleaseRevealing();
        }
    }

    internal bool Cue(HudMotionCue cue)
    {
        if (!Alive)
        {
            return false;
        }
        // Each cue clears the opposing trigger first so Show or Advance and Hide cannot both be
        // queued.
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
    /// Tries to keep the view hidden and reports how. Already transitioning or in Hide/Hidden gives
    /// Hiding; a Show, Shown or Advance state at near-zero alpha snaps to the end of Hidden;
    /// otherwise Hide is fired. Without a live animator, the root alpha is set to 0. Any other case
    /// gives None.
    /// </summary>
    internal HudRoundEndHold KeepHidden()
    {
        if (!Alive || _rootActive == 0)
        {
            return HudRoundEndHold.None;
        }

        if (_animator != null && _animator.isActiveAndEnabled)
        {
            if (!Declares(HideState))
            {
                return HudRoundEndHold.None;
            }
            if (_animator.IsInTransition(0))
            {
                return HudRoundEndHold.Hiding;
            }
            int current = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (current == HideHash || current == HiddenHash)
            {
                return HudRoundEndHold.Hiding;
            }
            // Unrecognized states are left alone rather than forced into Hide.
            if (current != ShowHash && current != ShownHash && current != AdvanceHash)
            {
                return HudRoundEndHold.None;
            }
            ResetTrigger(ShowState);
            ResetTrigger(AdvanceState);
            if (_rootGroup != null && _rootGroup.alpha <= UndrawnAlpha && _animator.HasState(0, HiddenHash))
            {
                // Hide is cleared too, since the state is set directly and a leftover trigger
                // would replay the hide.
                ResetTrigger(HideState);
                _animator.Play(HiddenHash, 0, 1f);
                return HudRoundEndHold.Snapped;
            }
            return Trigger(HideState) ? HudRoundEndHold.Reasserted : HudRoundEndHold.None;
        }

        GameObject instance = Instance;
        if (_rootGroup == null || instance == null || !instance.activeInHierarchy || _rootGroup.alpha <= UndrawnAlpha)
        {
            return HudRoundEndHold.None;
        }
        WriteAlpha(_rootGroup, 0f);
        // Reports Zeroed only if the alpha write actually took.
        return _rootGroup.alpha <= UndrawnAlpha ? HudRoundEndHold.Zeroed : HudRoundEndHold.None;
    }

    protected override void Drive(HudMotionCue cue)
    {
        Cue(cue);
    }

    protected override bool ClaimsStockNode(Transform node)
    {
        // Any node under another root is claimed; nodes inside this attachment's own instance are
        // not.
        return !Owns(node);
    }

    protected override void ClaimOtherStock(Transform root)
    {
        for (int i = 0; i < _holds.Length; i++)
        {
            Hold(_holds[i], root);
        }
    }

    protected override void ReleaseOtherStock()
    {
        for (int i = 0; i < _holds.Length; i++)
        {
            Let(_holds[i]);
        }
    }

    /// <summary>
    /// Skips work when the same notes were already split with the current cap; the total node is
    /// shown only when a shift-total line was found.
    /// </summary>
    private void WriteColumnNotes(int index, string notes)
    {
        int cap = NoteLineCap(_rowCount);
        if (_rowNotesCap[index] == cap && string.Equals(_rowNotesSource[index], notes, StringComparison.Ordinal))
        {
            return;
        }
        _rowNotesSource[index] = notes;
        _rowNotesCap[index] = cap;

        string body;
        string totalCaption = SplitColumnNotes(notes, cap, _notesScratch, out body);
        WriteText(_rowNotes[index], ref _rowNotesText[index], body);
        if (totalCaption != null)
        {
            WriteText(_rowTotals[index], ref _rowTotalText[index], totalCaption);
        }
        WriteActive(_rowTotalNodes[index], ref _rowTotalActive[index], totalCaption != null);
    }

    private void WriteCell(int index, HudRoundEndFooterCell cell)
    {
        WriteActive(_cells[index], ref _cellActive[index], true);
        WriteText(_cellLabels[index], ref _cellLabelText[index], cell.Label);
        _cellSettledText[index] = cell.Value;
        // During a reveal, a slot that has a reveal value keeps showing it; the settled value is
        // stored for EndReveal to restore.
        if (!_revealing || _cellRevealText[index] == null)
        {
            WriteText(_cellValues[index], ref _cellValueText[index], cell.Value);
        }
        WriteText(_cellQualifiers[index], ref _cellQualifierText[index], cell.Qualifier);
        WriteActive(_cellQualifierNodes[index], ref _cellQualifierActive[index], !string.IsNullOrEmpty(cell.Qualifier));
    }

    private bool AnimatorLive => Alive && _animator != null && _animator.isActiveAndEnabled;

    private void StartReveal()
    {
        _revealPending = false;
        // An animator without the "Revealing" parameter gets no reveal: stored values are
        // discarded and _revealing stays false.
        if (!Declares("Revealing"))
        {
            Array.Clear(_cellRevealText, 0, CellCount);
            return;
        }
        if (_revealingHeld)
        {
            ReleaseRevealing();
        }
        // Clears leftover per-slot triggers from an earlier reveal so they cannot fire in the new
        // one.
        for (int i = 0; i < CellCount; i++)
        {
            ResetTrigger(HudPrefabContract.RoundEndParam.Reveal[i]);
            ResetTrigger(HudPrefabContract.RoundEndParam.Confirm[i]);
        }
        _animator.Update(0f);
        SetBool("Revealing", true);
        _revealing = true;
        _revealingHeld = true;
        // Shows values that arrived while the reveal was pending.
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
        // _revealingHeld is cleared only when the bool was actually set false, so SyncRevealing
        // can retry.
        if (Alive && SetBool("Revealing", false))
        {
            _revealingHeld = false;
        }
    }

    private bool Owns(Transform node)
    {
        GameObject instance = Instance;
        return instance != null && node.IsChildOf(instance.transform);
    }

    /// <summary>
    /// Claims one graphic under root. Missing paths are retried on later calls; a path that
    /// resolves to root, to this attachment's instance, or to a node with no Graphic that isn't
    /// KeepDrawn is refused for good. Each call disables the claimed graphic again if it was
    /// re-enabled, and KeepDrawn nodes get a probe.
    /// </summary>
    private void Hold(GraphicHold hold, Transform root)
    {
        if (hold.Refused || root == null)
        {
            return;
        }
        // Reference-not-null but Unity-null means the node was destroyed; the hold is released
        // before looking the path up again.
        if (hold.Node is not null && hold.Node == null)
        {
            Let(hold);
        }
        if (hold.Node is null)
        {
            Transform node = root.Find(hold.Path);
            if (node == null)
            {
                return;
            }
            Graphic graphic = node.GetComponent<Graphic>();
            if (node == root || Owns(node) || (graphic == null && !hold.KeepDrawn))
            {
                hold.Refused = true;
                return;
            }
            hold.Node = node;
            if (graphic != null)
            {
                hold.Graphic = graphic;
                // If another hold already disabled this graphic, its recorded state is the
                // original one, so it is copied instead of reading the now-disabled flag.
                hold.WasEnabled = SharedSnapshot(graphic);
                Holds.Add(hold);
            }
        }
        Graphic claimed = hold.Graphic;
        if (claimed != null && claimed.enabled)
        {
            hold.WasEnabled = true;
            claimed.enabled = false;
        }
        if (hold.KeepDrawn && hold.Probe == null)
        {
            hold.Probe = NewProbe(hold.Node);
        }
    }

    /// <summary>
    /// Releases one hold: destroys its probe, then either passes the original enabled state to
    /// another hold on the same graphic or, as the last holder, re-enables the graphic if it was
    /// enabled before.
    /// </summary>
    private static void Let(GraphicHold hold)
    {
        GameObject probe = hold.Probe;
        hold.Probe = null;
        hold.Node = null;
        if (probe != null)
        {
            UnityEngine.Object.DestroyImmediate(probe);
        }
        Graphic graphic = hold.Graphic;
        if (graphic is null)
        {
            return;
        }
        hold.Graphic = null;
        Holds.Remove(hold);
        bool was = hold.WasEnabled;
        hold.WasEnabled = false;
        // A destroyed graphic needs no restoring, but the hold is still removed from the shared
        // list.
        if (graphic == null)
        {
            return;
        }
        for (int i = 0; i < Holds.Count; i++)
        {
            if (Holds[i].Graphic == graphic)
            {
                Holds[i].WasEnabled |= was;
                return;
            }
        }
        if (was && !graphic.enabled)
        {
            graphic.enabled = true;
        }
    }

    private static bool SharedSnapshot(Graphic graphic)
    {
        for (int i = 0; i < Holds.Count; i++)
        {
            if (Holds[i].Graphic == graphic)
            {
                return Holds[i].WasEnabled;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds an invisible, non-interactive Image child on the node's layer, hidden by a zero-alpha
    /// CanvasGroup and excluded from raycasts.
    /// </summary>
    private static GameObject NewProbe(Transform node)
    {
        GameObject probe = new GameObject(ProbeName, typeof(RectTransform))
        {
            layer = node.gameObject.layer
        };
        probe.transform.SetParent(node, false);
        CanvasGroup group = probe.AddComponent<CanvasGroup>();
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
        GraphicHold[] holds = new GraphicHold[stock.Graphics.Count + stock.KeepDrawn.Count];
        int i = 0;
        for (int g = 0; g < stock.Graphics.Count; g++)
        {
            holds[i++] = new GraphicHold(stock.Graphics[g], false);
        }
        for (int k = 0; k < stock.KeepDrawn.Count; k++)
        {
            holds[i++] = new GraphicHold(stock.KeepDrawn[k], true);
        }
        return holds;
    }

    private static CanvasGroup Panel(HudPrefabBinding binding, string path)
    {
        binding.Require<RectTransform>(path);
        return binding.Require<CanvasGroup>(path);
    }

    private static string Child(string parent, string child)
    {
        return parent + "/" + child;
    }

    private static string GainText(int gain)
    {
        string magnitude = gain.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Positive gains get an explicit plus, e.g. 40 gives "+40 XP"; negatives keep their minus,
        // e.g. "-15 XP".
        return gain > 0 ? "+" + magnitude + XpSuffix : magnitude + XpSuffix;
    }

    private static string NextText(string next, int remaining)
    {
        string upper = next.ToUpperInvariant();
        return remaining < 0
            ? NextCaption + upper
            : NextCaption + upper + NextGap + remaining.ToString(System.Globalization.CultureInfo.InvariantCulture) + XpSuffix;
    }

    /// <summary>
    /// Per-path claim state. Node, Graphic and Probe are set while held; WasEnabled is the
    /// graphic's state before the first claim; Refused stops further attempts on that path.
    /// </summary>
    private sealed class GraphicHold
    {
        internal readonly string Path;
        internal readonly bool KeepDrawn;
        internal Transform Node;
        internal Graphic Graphic;
        internal bool WasEnabled;
        internal GameObject Probe;
        internal bool Refused;

        internal GraphicHold(string path, bool keepDrawn)
        {
            Path = path;
            KeepDrawn = keepDrawn;
        }
    }
}
