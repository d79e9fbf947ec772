/*
 * Drives a prefab copy of the end-of-round report through four panels (report, fines, XP and rank,
 * fired), whose canvas-group alphas SetPanel switches, while the game's own report graphics are
 * held disabled through a list of GraphicHold entries. Crew rows go into one wide column for up to
 * eight rows or two split columns beyond that, cloning authored rows on demand, and per-row note
 * and XP flags decide whether the column heads show. Footer cells are tied to reveal slots, with
 * any grade cell last under slot five. Between BeginReveal and EndReveal, RevealCell, SetCellValue
 * and ConfirmCell repaint those cells from placeholders through count-up to settled values, and
 * the body stays dimmed until the first slot lands. Held stock graphics are tracked in a static
 * list shared by every instance, so two holds on one graphic share the enabled state that is
 * restored on release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Draws the settlement report, the vanilla overlay restyled to the prefab.
/// </summary>
internal sealed class HudRoundEndPrefabAttachment : HudPrefabAttachment, IHudRoundEndView
{
    /// <summary>
    /// Name given to the invisible child objects that NewProbe adds under kept-drawn stock nodes.
    /// </summary>
    internal const string ProbeName = "ZENRIRIX_RoundEndProbe";
    /// <summary>
    /// Row counts up to this go to the single wide column; larger counts are split across the Left
    /// and Right columns.
    /// </summary>
    internal const int WideMaxRows = 8;

    const int ThreeLineMaxRows = 4;
    const string HiddenState = "Hidden";
    const int PanelCount = 4;
    /// <summary>
    /// SetRowCount clamps to this, and the per-row noted and paid flag arrays are sized to it.
    /// </summary>
    const int MaxRows = 50;
    const int CellCount = 4;
    /// <summary>
    /// Reveal slots run 0 to 5: each non-grade footer cell uses its cell index as its slot, and the
    /// grade cell uses GradeSlot.
    /// </summary>
    const int SlotCount = 6;
    const int GradeSlot = 5;
    const int MarkCount = 3;
    const string ValuePlaceholder = "---";
    const string GradePlaceholder = "-";
    const string XpSuffix = " XP";
    const string NextCaption = "NEXT: ";
    const string NextGap = "  ";

    /// <summary>The name of the vanilla all-dead stock node.</summary>
    const string VanillaAllDead = "AllDead";

    /// <summary>
    /// Static, so shared by every attachment: it lists each hold that currently has a graphic,
    /// letting two holds on the same graphic pass the original enabled state between them.
    /// </summary>
    static readonly List<GraphicHold> Holds = new List<GraphicHold>();

    readonly Animator _animator;
    readonly CanvasGroup _rootGroup;
    readonly TextMeshProUGUI _title;
    readonly TextMeshProUGUI _outcome;
    readonly GameObject _outcomeNode;
    readonly Color _successColor;
    readonly Color _failureColor;
    readonly CanvasGroup _crew;

    readonly CrewColumn _wide;
    readonly CrewColumn _left;
    readonly CrewColumn _right;

    /// <summary>The casualty line under the crew.</summary>
    readonly CanvasGroup _finesRowGroup;
    readonly GameObject _finesRow;
    readonly TextMeshProUGUI _finesRowText;
    readonly GameObject _finesRule;

    /// <summary>
    /// The all-dead overlay, shown only while the theme marks the scrap as lost.
    /// </summary>
    readonly CanvasGroup _allDead;

    readonly TextMeshProUGUI _finesTitle;
    readonly TextMeshProUGUI _finesLine;
    readonly TextMeshProUGUI _finesTotal;
    readonly TextMeshProUGUI _rank;
    readonly Color _rankAuthoredColor;
    readonly TextMeshProUGUI _xpValue;
    readonly Image _xpFill;

    readonly TextMeshProUGUI _xpGain;
    readonly GameObject _xpGainNode;
    readonly TextMeshProUGUI _xpNext;
    readonly GameObject _xpNextNode;
    readonly TextMeshProUGUI _firedTitle;
    readonly TextMeshProUGUI _firedBody;

    /// <summary>
    /// Built once from the stock lists: plain graphic holds first, then kept-drawn holds.
    /// </summary>
    readonly GraphicHold[] _holds;
    /// <summary>
    /// The first hold that disabled a graphic or added a probe on the last HoldOtherStock pass;
    /// DescribeHeld reports its path.
    /// </summary>
    GraphicHold _firstHeldGraphic;
    string _titleText;
    string _outcomeText;
    bool _outcomeSuccess;

    readonly CanvasGroup[] _panels = new CanvasGroup[PanelCount];
    readonly GameObject[] _cells = new GameObject[CellCount];
    readonly TextMeshProUGUI[] _cellLabels = new TextMeshProUGUI[CellCount];
    readonly TextMeshProUGUI[] _cellValues = new TextMeshProUGUI[CellCount];
    readonly Color[] _labelColors = new Color[CellCount];
    readonly Color[] _valueColors = new Color[CellCount];

    /// <summary>
    /// Cache fields that start at -1, UnsetColor, NaN or int.MinValue are in their not-yet-written
    /// state; Invalidate returns them there.
    /// </summary>
    int _outcomeActive = -1;
    Color _outcomeColor = UnsetColor;

    /// <summary>
    /// Flags are kept per row index beyond the current row count, so SetRowCount recounts them when
    /// the count shrinks and grows again.
    /// </summary>
    readonly bool[] _rowNoted = new bool[MaxRows];
    readonly bool[] _rowPaid = new bool[MaxRows];
    readonly List<HudRoundEndNoteLine> _splitNotes = new List<HudRoundEndNoteLine>(PanelCount);
    int _rowCount;
    int _notedRows;
    int _paidRows;
    int _finesCasualties = -1;
    int _finesBodies = int.MinValue;
    int _finesRowActive = -1;
    int _finesRuleActive = -1;
    string _finesRowTextText;
    readonly int[] _cellActive = UnsetStates(CellCount);
    readonly string[] _cellLabelText = new string[CellCount];
    readonly string[] _cellValueText = new string[CellCount];
    readonly Color[] _cellLabelColor = UnsetColors(CellCount);
    readonly Color[] _cellValueColor = UnsetColors(CellCount);
    /// <summary>
    /// The value a cell ends on; PaintCell shows it once its slot has stopped waiting and no
    /// count-up text is set.
    /// </summary>
    readonly string[] _cellSettled = new string[CellCount];
    readonly HudRoundEndCellTone[] _cellTone = new HudRoundEndCellTone[CellCount];
    /// <summary>
    /// Links each cell to its reveal slot; -1 means no slot, so CellOf finds no cell for any slot
    /// before SetFooterCells runs.
    /// </summary>
    readonly int[] _cellSlot = new int[] { -1, -1, -1, -1 };
    readonly bool[] _slotWaiting = new bool[SlotCount];
    /// <summary>
    /// Count-up text per slot; null means the cell falls back to its settled value.
    /// </summary>
    readonly string[] _slotCountUp = new string[SlotCount];
    bool _revealing;
    bool _bodyWaiting;
    string _finesTitleText;
    string _finesLineText;
    string _finesTotalText;
    string _rankText;
    Color _rankColor = UnsetColor;
    int _rankOverrideTags = -1;
    bool _promoteFired;
    string _xpValueText;
    float _xpFillCache = float.NaN;
    int _xpGainValue;
    string _xpGainText;
    int _xpGainActive = -1;
    string _xpNextRank;
    int _xpNextRemaining = -1;
    string _xpNextText;
    int _xpNextActive = -1;
    string _firedTitleText;
    string _firedBodyText;
    int _selectedPanel = -1;
    int _rootActive = -1;

    /// <summary>
    /// Alpha applied to the body, outcome and cells while they wait during a reveal; 1 leaves them
    /// undimmed.
    /// </summary>
    internal float RevealDim { get; set; } = 1f;

    internal HudRoundEndPrefabAttachment(HudPrefabBinding binding, HudRoundEndStock stock)
        : base(binding, stock.Groups, stock.ChildGroupsOf)
    {
        // An empty path binds components on the prefab's root object.
        _animator = binding.Require<Animator>(string.Empty);
        _rootGroup = binding.Require<CanvasGroup>(string.Empty);

        _panels[0] = Panel(binding, "Report");
        _panels[1] = Panel(binding, "Fines");
        _panels[2] = Panel(binding, "XpRank");
        _panels[3] = Panel(binding, "Fired");

        _title = binding.RequireText("Report/Title");
        _outcome = binding.RequireText("Report/Outcome");
        _outcomeNode = _outcome != null ? _outcome.gameObject : null;
        _crew = Panel(binding, "Report/Crew");
        // The wide column carries three note lines per row for up to eight rows; the split columns
        // carry one line per row.
        _wide = Column(binding, "Report/Crew/Wide", 3, WideMaxRows);
        // Each split column holds half of the fifty-row limit.
        _left = Column(binding, "Report/Crew/Left", 1, WideMaxRows + 17);
        _right = Column(binding, "Report/Crew/Right", 1, WideMaxRows + 17);
        _finesRowGroup = Panel(binding, "Report/FinesRow");
        _finesRow = _finesRowGroup != null ? _finesRowGroup.gameObject : null;
        _finesRowText = binding.RequireText("Report/FinesRow/Text");
        var rule = binding.Require<RectTransform>("Report/FinesRule");
        _finesRule = rule != null ? rule.gameObject : null;
        // The report's foot is the four-cell account line.
        binding.Require<RectTransform>("Report/Cells");
        for (int i = 0; i < CellCount; i++)
        {
            string path = HudPrefabContract.RoundEndPath.Cell(i);
            var cell = binding.Require<RectTransform>(path);
            _cells[i] = cell != null ? cell.gameObject : null;
            _cellLabels[i] = binding.RequireText(Child(path, "Label"));
            _cellValues[i] = binding.RequireText(Child(path, "Value"));
            // Authored colours are kept so Ink-toned values and settled labels return to them
            // after dimming.
            _labelColors[i] = _cellLabels[i] != null ? _cellLabels[i].color : Color.white;
            _valueColors[i] = _cellValues[i] != null ? _cellValues[i].color : Color.white;
        }
        // The AllDead node is required both as a rect and as the canvas group whose alpha
        // SetAllDead drives.
        binding.Require<RectTransform>("Report/Crew/AllDead");
        _allDead = binding.Require<CanvasGroup>("Report/Crew/AllDead");
        var survivors = binding.Require<TextMeshProUGUI>("Report/Crew/AllDead/Survivors");
        _successColor = _outcome != null ? _outcome.color : Color.white;
        // Failure tone takes the survivors text's authored colour, falling back to the success
        // colour when that text is missing.
        _failureColor = survivors != null ? survivors.color : _successColor;
        // The survivors text only lends its colour; it is never drawn.
        if (survivors != null) survivors.enabled = false;
        // Required to exist, but no reference is kept.
        binding.Require<TextMeshProUGUI>("Report/Crew/AllDead/Scrap");
        _finesTitle = binding.RequireText("Fines/Title");
        _finesLine = binding.RequireText("Fines/Line");
        _finesTotal = binding.RequireText("Fines/Total");
        _rank = binding.RequireText("XpRank/Rank");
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
        // Keeps the animator's current state when the root is deactivated, so Reveal resumes where
        // StartHidden or an animation left it.
        if (_animator != null)
            _animator.keepAnimatorStateOnDisable = true;
    }

    /// <summary>
    /// The installed report page, or <c>null</c> until one is installed.
    /// </summary>
    internal IHudRoundEndReportPage ReportPage { get; private set; }

    /// <summary>
    /// Installs a report page in place of the authored report panel, keeping the selected
    /// panel's visibility.
    /// </summary>
    internal void InstallReport(Func<Transform, IHudRoundEndReportPage> factory)
    {
        // Only the first page installed is used; later calls return without calling the factory.
        if (ReportPage != null)
            return;
        // The factory receives the instance transform to build the page under.
        var page = factory(Instance.transform);
        // A null page or a page without a group leaves the authored report panel in place.
        if (page?.Group == null)
            return;
        // The authored panel is zeroed before it is replaced, so it does not stay visible under
        // the page.
        WriteAlpha(_panels[(int)HudRoundEndPanel.Report], 0f);
        _panels[(int)HudRoundEndPanel.Report] = page.Group;
        WriteAlpha(
            _panels[(int)HudRoundEndPanel.Report],
            _selectedPanel == (int)HudRoundEndPanel.Report ? 1f : 0f);
        ReportPage = page;
    }

    /// <summary>Draws the installed report page, held while the grade slot still waits.</summary>
    internal void DrawReport()
    {
        // Passes true only while a reveal runs and slot five still waits; outside a reveal it
        // always passes false.
        ReportPage?.Draw(_revealing && _slotWaiting[GradeSlot]);
    }

    public void SetPanel(HudRoundEndPanel panel)
    {
        // The uint cast rejects negative values and values of four or more in one comparison.
        if ((uint)panel >= PanelCount)
            return;
        for (int i = 0; i < PanelCount; i++)
            WriteAlpha(_panels[i], i == (int)panel ? 1f : 0f);
        _selectedPanel = (int)panel;
    }

    public void SetTitle(string text)
    {
        WriteText(_title, ref _titleText, text);
    }

    public void SetOutcome(string text, bool success)
    {
        // Null or empty text only hides the outcome node, leaving the previous text and colour in
        // place.
        bool shown = !string.IsNullOrEmpty(text);
        if (shown)
        {
            WriteText(_outcome, ref _outcomeText, text);
            _outcomeSuccess = success;
            PaintOutcome();
        }
        WriteActive(_outcomeNode, ref _outcomeActive, shown);
    }

    public void SetRowCount(int count)
    {
        // Clamped to 0..50, so -3 gives 0 and 60 gives 50; for 11 rows, leftRows is (11 + 1) / 2 =
        // 6 and the right column gets 5.
        int total = count < 0 ? 0 : count > MaxRows ? MaxRows : count;
        _rowCount = total;
        bool wide = total <= WideMaxRows;
        int leftRows = wide ? 0 : (total + 1) / 2;
        // An inactive column is also passed zero rows, so all of its bound rows deactivate.
        ShowColumn(_wide, wide, wide ? total : 0);
        ShowColumn(_left, !wide, leftRows);
        ShowColumn(_right, !wide, wide ? 0 : total - leftRows);
        // Recounted from the stored flags of rows inside the new count, so rows beyond it no
        // longer show the column heads.
        _notedRows = 0;
        _paidRows = 0;
        for (int i = 0; i < total; i++)
        {
            if (_rowNoted[i])
                _notedRows++;
            if (_rowPaid[i])
                _paidRows++;
        }
        WriteHeads();
    }

    public void SetRow(int index, string name, string notes)
    {
        // The shared _splitNotes list is filled by HudRoundEndNotes.Split and read by SetRowLines
        // before any other call can refill it.
        if ((uint)index >= (uint)_rowCount)
            return;
        HudRoundEndNotes.Split(notes, _splitNotes);
        SetRowLines(index, name, _splitNotes);
    }

    /// <summary>
    /// Writes a row from its note lines, so an XP line keeps the amount the report paid for
    /// instead of re-deriving it by parsing its own rendering.
    /// </summary>
    internal void SetRowLines(int index, string name, IReadOnlyList<HudRoundEndNoteLine> lines)
    {
        // RowAt returns null for an index outside the count or a row that could not be cloned.
        var slot = RowAt(index);
        if (slot == null)
            return;

        WriteText(slot.Name, ref slot.NameText, name);

        int lineCount = lines != null ? lines.Count : 0;
        // For example, six rows give two lines per row; a column's own line slots cap this
        // further, and the split columns have only one.
        int displayed = LinesPerRow(_rowCount);
        bool rowXp = false;
        for (int i = 0; i < slot.Lines.Length; i++)
        {
            var line = slot.Lines[i];
            // A line shows only when it is within both the displayed count and the supplied lines.
            bool show = i < displayed && i < lineCount;
            if (show)
            {
                var source = lines[i];
                WriteText(line.Label, ref line.LabelText, source.Text);
                bool paid = source.Xp != 0;
                if (paid)
                {
                    // Rewritten when the amount changes or the XP text was never written or was
                    // invalidated; an Xp of 40 gives "40 XP".
                    if (source.Xp != line.Amount || line.XpText == null)
                    {
                        line.Amount = source.Xp;
                        WriteText(
                            line.Xp,
                            ref line.XpText,
                            source.Xp.ToString(CultureInfo.InvariantCulture) + XpSuffix);
                    }
                }
                // Leader and XP nodes follow whether this line carries XP; a line that is not
                // shown keeps its previous state, hidden under its own node.
                WriteActive(line.Leader, ref line.LeaderActive, paid);
                WriteActive(line.XpNode, ref line.XpActive, paid);
                rowXp |= paid;
            }
            WriteActive(line.Node, ref line.Active, show);
        }

        // The counters change only when a row's flag flips, so writing the same row twice does not
        // count it twice.
        bool noted = lineCount > 0;
        if (noted != _rowNoted[index])
        {
            _rowNoted[index] = noted;
            _notedRows += noted ? 1 : -1;
        }
        if (rowXp != _rowPaid[index])
        {
            _rowPaid[index] = rowXp;
            _paidRows += rowXp ? 1 : -1;
        }
        WriteHeads();
    }

    internal void SetRowMark(int index, string stateName)
    {
        var slot = RowAt(index);
        if (slot == null)
            return;
        // An unknown state name gives -1, which hides all three marks.
        int active = MarkOf(stateName);
        for (int i = 0; i < MarkCount; i++)
            WriteActive(slot.Marks[i], ref slot.MarkActive[i], i == active);
    }

    /// <summary>
    /// Three lines per row up to four rows, two up to eight rows, one beyond.
    /// </summary>
    internal static int LinesPerRow(int rows)
    {
        // Example: 6 rows gives 2 lines and 9 rows gives 1.
        if (rows > 8)
            return 1;
        return rows > 4 ? 2 : 3;
    }

    public void SetRowState(int index, Sprite state)
    {
        // State is conveyed by the mark glyph under SetRowMark; the row object draws no sprite.
    }

    public void SetFooterCells(ReadOnlySpan<HudRoundEndFooterCell> cells)
    {
        if (!Alive)
            return;

        // Scans from the end, so only the last grade cell is treated as the grade; any earlier
        // grade cell is placed as an ordinary cell.
        int grade = -1;
        for (int i = cells.Length - 1; i >= 0; i--)
        {
            if (cells[i].IsGrade)
            {
                grade = i;
                break;
            }
        }

        // With five cells and a grade at index 2, cells 0, 1 and 3 fill cells 0 to 2 with slots 0
        // to 2, cell 4 is dropped, and the grade takes cell 3 with slot 5.
        int shown = grade >= 0 ? CellCount - 1 : CellCount;
        int slot = 0;
        for (int i = 0; i < cells.Length && slot < shown; i++)
        {
            if (i == grade)
                continue;
            // The slot argument equals the cell index for non-grade cells.
            WriteCell(slot, cells[i].Label, cells[i].Value, cells[i].Tone, slot);
            slot++;
        }
        if (grade >= 0)
        {
            WriteCell(slot, cells[grade].Label, cells[grade].Value, cells[grade].Tone, GradeSlot);
            slot++;
        }
        // Unused cells are written empty.
        while (slot < CellCount)
        {
            // Empty cells get slot -1, so they never wait for a reveal and keep the authored
            // colours.
            WriteCell(slot, null, null, HudRoundEndCellTone.Ink, -1);
            slot++;
        }
    }

    public void SetAllDead(bool shown)
    {
        // Drawn only while the theme marks the scrap as lost.
        WriteAlpha(
            _allDead,
            shown && HudRoundEndStamps.ScrapLost(HudRoundEndStamps.Theme) ? 1f : 0f);
    }

    /// <summary>
    /// The casualty line under the crew.
    /// </summary>
    /// <param name="casualties">Crew lost; the line shows only while there are any.</param>
    /// <param name="bodies">
    /// Of those lost, how many bodies were recovered; negative leaves the recovered count out.
    /// </param>
    internal void SetFinesRow(int casualties, int bodies)
    {
        // The line shows only for a positive count, and its text is rebuilt only when either
        // number changes; the initial sentinels force the first build.
        bool shown = casualties > 0;
        if (shown && (casualties != _finesCasualties || bodies != _finesBodies))
        {
            _finesCasualties = casualties;
            _finesBodies = bodies;
            string text = HudRoundEndFines.CasualtiesText(casualties);
            // For casualties 3 and bodies 1 the text is CasualtiesText(3) followed by
            // RecoveredText(1) in parentheses; a negative count leaves out the parenthesised part.
            if (bodies >= 0)
                text = text + " (" + HudRoundEndFines.RecoveredText(bodies) + ")";
            WriteText(_finesRowText, ref _finesRowTextText, text);
        }
        WriteActive(_finesRow, ref _finesRowActive, shown);
        WriteActive(_finesRule, ref _finesRuleActive, shown);
    }

    public void SetFines(string title, string line, string total)
    {
        WriteText(_finesTitle, ref _finesTitleText, title);
        WriteText(_finesLine, ref _finesLineText, line);
        WriteText(_finesTotal, ref _finesTotalText, total);
    }

    public void SetXpRank(string rank, string value, bool promoted)
    {
        // Captured before the write, because WriteText updates _rankText through its ref argument.
        string previous = _rankText;
        bool renamed = WriteText(_rank, ref _rankText, rank);
        // Any call that is not a promotion rearms the trigger for the next promotion.
        if (!promoted)
        {
            _promoteFired = false;
        }
        else if (renamed && !_promoteFired && !string.IsNullOrEmpty(previous)
            && !string.IsNullOrEmpty(rank) && _selectedPanel == (int)HudRoundEndPanel.XpRank)
        {
            // Fires once per promotion, only when a known rank changes while the XP panel shows.
            _promoteFired = true;
            Trigger("Promote");
        }
        WriteText(_xpValue, ref _xpValueText, value);
    }

    /// <summary>Restarts the meter's fill animation.</summary>
    internal void PlayXpShow()
    {
        _promoteFired = false; /* a new fill pass; the next promotion fires again */
        Trigger("XpShow");
    }

    public void SetXpFill(float fill)
    {
        // A NaN fill is dropped here; the cache itself starts as NaN until the first real fill
        // arrives.
        if (float.IsNaN(fill))
            return;
        WriteFill(_xpFill, ref _xpFillCache, fill);
    }

    public void SetXpDetail(int gain, string next, int remaining)
    {
        // The object cast compares references and skips Unity's overloaded null test, so this
        // checks only whether the optional text was bound.
        if ((object)_xpGainNode != null)
        {
            // A zero gain hides the node but keeps the stored gain, so showing that same gain
            // again does not rewrite the text.
            if (gain != 0 && gain != _xpGainValue)
            {
                _xpGainValue = gain;
                WriteText(_xpGain, ref _xpGainText, GainText(gain));
            }
            WriteActive(_xpGainNode, ref _xpGainActive, gain != 0);
        }
        if ((object)_xpNextNode != null)
        {
            bool shown = !string.IsNullOrEmpty(next);
            // Every negative remaining value is folded to -1, so each negative compares equal to
            // the cached value.
            if (remaining < 0)
                remaining = -1;
            // For next "veteran" and remaining 120 the text becomes "NEXT: VETERAN  120 XP"; with
            // -1 it is "NEXT: VETERAN".
            if (shown && (remaining != _xpNextRemaining
                || !string.Equals(next, _xpNextRank, StringComparison.Ordinal)))
            {
                _xpNextRank = next;
                _xpNextRemaining = remaining;
                WriteText(_xpNext, ref _xpNextText, NextText(next, remaining));
            }
            WriteActive(_xpNextNode, ref _xpNextActive, shown);
        }
    }

    public void SetXpRankColor(Color? color)
    {
        // A null colour restores the rank text's authored colour.
        WriteColor(_rank, ref _rankColor, color ?? _rankAuthoredColor);
        // The rank's colour tags are overridden only while a colour is given.
        int tags = color.HasValue ? 1 : 0;
        if ((object)_rank != null && Alive && tags != _rankOverrideTags)
        {
            _rankOverrideTags = tags;
            _rank.overrideColorTags = color.HasValue;
        }
    }

    public void SetFired(string title, string body)
    {
        WriteText(_firedTitle, ref _firedTitleText, title);
        WriteText(_firedBody, ref _firedBodyText, body);
    }

    // ---- Animation, driven by the game's hooks ----

    /// <summary>
    /// Called on each flush of the card. BeginReveal starts a reveal at once, so no reveal is ever
    /// left pending here and there is nothing to sync.
    /// </summary>
    internal void SyncRevealing()
    {
    }

    /// <summary>Entry of the reveal: dim everything the animation will bring in.</summary>
    public void BeginReveal()
    {
        if (!Alive)
            return;
        _revealing = true;
        _bodyWaiting = true;
        // Every slot waits, including slots with no cell, and old count-up text is cleared.
        for (int slot = 0; slot < SlotCount; slot++)
        {
            _slotWaiting[slot] = true;
            _slotCountUp[slot] = null;
        }
        // Dims the body and outcome and puts placeholders into every cell linked to a slot.
        PaintReveal();
    }

    /// <summary>A slot has landed: its cell and the report body stop waiting.</summary>
    public void RevealCell(int slot)
    {
        // Calls outside a reveal or with an out-of-range slot are ignored.
        if (!_revealing || (uint)slot >= SlotCount)
            return;
        _slotWaiting[slot] = false;
        // The first slot to land undims the body and outcome; later slots skip this step.
        if (_bodyWaiting)
        {
            _bodyWaiting = false;
            PaintBody();
        }
        PaintSlot(slot);
    }

    /// <summary>One frame of a slot's count-up.</summary>
    public void SetCellValue(int slot, string value)
    {
        if (!_revealing || (uint)slot >= SlotCount)
            return;
        // Null is stored as an empty string so the cell shows an empty frame rather than the
        // settled value; while the slot still waits, PaintCell keeps showing the placeholder.
        _slotCountUp[slot] = value ?? string.Empty;
        PaintSlot(slot);
    }

    /// <summary>Fires the confirm trigger of the cell that shows the slot.</summary>
    public void ConfirmCell(int slot)
    {
        if (!_revealing || (uint)slot >= SlotCount)
            return;
        // A slot with no cell fires nothing; otherwise the trigger named for that cell index
        // fires.
        int cell = CellOf(slot);
        if (cell >= 0)
            Trigger(HudPrefabContract.RoundEndParam.Confirm[cell]);
    }

    public void EndReveal()
    {
        // With waiting and count-up cleared, PaintReveal shows settled values in their tone
        // colours at full alpha.
        _revealing = false;
        _bodyWaiting = false;
        Array.Clear(_slotWaiting, 0, SlotCount);
        Array.Clear(_slotCountUp, 0, SlotCount);
        PaintReveal();
    }

    internal void Reveal()
    {
        // Only reverses StartHidden's deactivation; a root that was never written (-1) or is
        // already active is left alone.
        if (_rootActive == 0)
            WriteActive(Instance, ref _rootActive, true);
    }

    internal void Invalidate()
    {
        // Only cached drawn values are reset; reveal state, cell slot links, row flags and the
        // selected panel are kept, so the next Set and Paint calls redraw on top of them.
        _titleText = null;
        _outcomeText = null;
        _outcomeActive = -1;
        _outcomeColor = UnsetColor;
        Invalidate(_wide);
        Invalidate(_left);
        Invalidate(_right);
        _finesCasualties = -1;
        _finesBodies = int.MinValue;
        _finesRowTextText = null;
        _finesRowActive = -1;
        _finesRuleActive = -1;
        for (int i = 0; i < CellCount; i++)
        {
            _cellActive[i] = -1;
            _cellLabelText[i] = null;
            _cellValueText[i] = null;
            _cellLabelColor[i] = UnsetColor;
            _cellValueColor[i] = UnsetColor;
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

    void ShowColumn(CrewColumn column, bool active, int rows)
    {
        if (column == null)
            return;
        // Clones are made only when more rows are needed than the column has bound.
        if (rows > column.Bound)
            CloneRows(column, rows);
        WriteActive(column.Node, ref column.Active, active);
        // Rows beyond the requested count are deactivated, including clones left over from an
        // earlier, larger count.
        for (int i = 0; i < column.Bound; i++)
        {
            var row = column.Rows[i];
            WriteActive(row.Node, ref row.Active, i < rows);
        }
    }

    /// <summary>
    /// Copies the first authored row for rows beyond what the column binds, each copy placed
    /// right after the row before it.
    /// </summary>
    void CloneRows(CrewColumn column, int count)
    {
        // Clones copy the seed's current drawn state; each new row's caches start unwritten, so
        // the next writes cover every part of it.
        var seed = column.Rows[0];
        if (!Alive || seed == null || seed.Node == null)
            return;
        // Capped at the column's capacity; for example, a left column asked for 6 rows with 4
        // bound clones Row4 and Row5.
        int bound = count < column.Rows.Length ? count : column.Rows.Length;
        while (column.Bound < bound)
        {
            int i = column.Bound;
            var last = column.Rows[i - 1].Node.transform;
            var copy = UnityEngine.Object.Instantiate(seed.Node, last.parent, false);
            // On failure the loop stops with Bound unchanged, and RowAt returns null for rows past
            // it.
            if (copy == null)
                return;
            // Copies are named like the authored rows.
            copy.name = "Row" + i.ToString(CultureInfo.InvariantCulture);
            copy.transform.SetSiblingIndex(last.GetSiblingIndex() + 1);
            column.Rows[i] = FindRow(copy.transform, column.LineCount);
            column.Bound++;
        }
    }

    CrewRow RowAt(int index)
    {
        if ((uint)index >= (uint)_rowCount)
            return null;
        var column = _wide;
        // With 11 rows, left is 6, so index 7 maps to row 1 of the right column.
        if (_rowCount > WideMaxRows)
        {
            int left = (_rowCount + 1) / 2;
            column = index < left ? _left : _right;
            if (index >= left)
                index -= left;
        }
        if (column == null || index >= column.Bound)
            return null;
        return column.Rows[index];
    }

    void WriteHeads()
    {
        WriteHeads(_wide);
        WriteHeads(_left);
        WriteHeads(_right);
    }

    void WriteHeads(CrewColumn column)
    {
        if (column == null)
            return;
        // The heads of all three columns follow the same totals across all rows.
        WriteActive(column.NotesHead, ref column.NotesHeadActive, _notedRows > 0);
        WriteActive(column.XpHead, ref column.XpHeadActive, _paidRows > 0);
    }

    void WriteCell(int index, string label, string value, HudRoundEndCellTone tone, int slot)
    {
        // Every cell is activated, even one written empty.
        WriteActive(_cells[index], ref _cellActive[index], true);
        WriteText(_cellLabels[index], ref _cellLabelText[index], label);
        // The value is only stored here; PaintCell decides whether a placeholder, count-up text or
        // this value is shown.
        _cellSettled[index] = value;
        _cellTone[index] = tone;
        _cellSlot[index] = slot;
        PaintCell(index);
    }

    void PaintReveal()
    {
        PaintBody();
        for (int index = 0; index < CellCount; index++)
            PaintCell(index);
    }

    void PaintBody()
    {
        float alpha = _bodyWaiting ? RevealDim : 1f;
        WriteAlpha(_crew, alpha);
        WriteAlpha(_finesRowGroup, alpha);
        // The outcome is repainted only while it is shown, so a hidden outcome keeps its last
        // colour.
        if (_outcomeActive == 1)
            PaintOutcome();
    }

    void PaintOutcome()
    {
        Color color = _outcomeSuccess ? _successColor : _failureColor;
        // With RevealDim 0.3 and an opaque colour, the outcome is drawn at alpha 0.3 until the
        // body stops waiting.
        if (_bodyWaiting)
            color.a *= RevealDim;
        WriteColor(_outcome, ref _outcomeColor, color);
    }

    void PaintSlot(int slot)
    {
        int index = CellOf(slot);
        if (index >= 0)
            PaintCell(index);
    }

    void PaintCell(int index)
    {
        int slot = _cellSlot[index];
        string value;
        Color color;
        Color label = _labelColors[index];
        // While waiting, both alphas are set to RevealDim, replacing the authored alpha instead of
        // scaling it.
        if (slot >= 0 && _slotWaiting[slot])
        {
            // Placeholders until the animation lands them; the grade slot has its own.
            value = slot == GradeSlot ? GradePlaceholder : ValuePlaceholder;
            color = _valueColors[index];
            color.a = RevealDim;
            label.a = RevealDim;
        }
        else
        {
            // Count-up text takes priority over the settled value while it is set.
            value = slot >= 0 ? _slotCountUp[slot] : null;
            if (value == null)
                value = _cellSettled[index];
            // Success and Failure use the outcome colours; any other tone keeps the value's
            // authored colour.
            color = _cellTone[index] == HudRoundEndCellTone.Success
                ? _successColor
                : _cellTone[index] == HudRoundEndCellTone.Failure ? _failureColor : _valueColors[index];
        }
        WriteText(_cellValues[index], ref _cellValueText[index], value);
        WriteColor(_cellValues[index], ref _cellValueColor[index], color);
        WriteColor(_cellLabels[index], ref _cellLabelColor[index], label);
    }

    int CellOf(int slot)
    {
        // Linear search returning the first cell linked to the slot, or -1 when no cell has it.
        for (int i = 0; i < CellCount; i++)
            if (_cellSlot[i] == slot)
                return i;
        return -1;
    }

    static int MarkOf(string stateName)
    {
        // Comparisons are ordinal and case-sensitive, so "Alive" matches no mark.
        if (string.Equals(stateName, "alive", StringComparison.Ordinal))
            return 0;
        if (string.Equals(stateName, "dead", StringComparison.Ordinal))
            return 1;
        return string.Equals(stateName, "missing", StringComparison.Ordinal) ? 2 : -1;
    }

    static void Invalidate(CrewColumn column)
    {
        if (column == null)
            return;
        column.Active = -1;
        column.NotesHeadActive = -1;
        column.XpHeadActive = -1;
        // Only bound rows are reset; clearing Amount and XpText makes SetRowLines rewrite each XP
        // text.
        for (int i = 0; i < column.Bound; i++)
        {
            var row = column.Rows[i];
            row.Active = -1;
            row.NameText = null;
            for (int m = 0; m < MarkCount; m++)
                row.MarkActive[m] = -1;
            for (int l = 0; l < row.Lines.Length; l++)
            {
                var line = row.Lines[l];
                line.Active = -1;
                line.LabelText = null;
                line.LeaderActive = -1;
                line.XpActive = -1;
                line.XpText = null;
                line.Amount = 0;
            }
        }
    }

    static string Child(string parent, string child) => parent + "/" + child;

    static CrewColumn Column(HudPrefabBinding binding, string path, int lines, int capacity)
    {
        // Only the authored rows and their parts are required through the binding; the references
        // kept are found again under each row transform by FindRow, in the same way as for cloned
        // rows.
        var node = binding.Require<RectTransform>(path);
        var notesHead = binding.Require<TextMeshProUGUI>(Child(path, "Heads/Notes"));
        var xpHead = binding.Require<TextMeshProUGUI>(Child(path, "Heads/Xp"));
        var column = new CrewColumn(capacity, lines)
        {
            Node = node != null ? node.gameObject : null,
            NotesHead = notesHead != null ? notesHead.gameObject : null,
            XpHead = xpHead != null ? xpHead.gameObject : null,
        };
        for (int i = 0; i < 4; i++)
        {
            string rowPath = HudPrefabContract.RoundEndPath.Row(path, i);
            var row = binding.Require<RectTransform>(rowPath);
            binding.RequireText(Child(rowPath, "Name"));
            binding.Require<Image>(Child(rowPath, "State/Alive"));
            binding.Require<Image>(Child(rowPath, "State/Dead"));
            binding.Require<Image>(Child(rowPath, "State/Missing"));
            for (int l = 0; l < lines; l++)
            {
                string line = Child(rowPath, HudPrefabContract.RoundEndPath.Line(l));
                binding.Require<RectTransform>(line);
                binding.RequireText(Child(line, "Label"));
                binding.Require<TextMeshProUGUI>(Child(line, "Leader"));
                binding.RequireText(Child(line, "Xp"));
            }
            // A missing authored row leaves a null entry, which RowAt hands back as null.
            column.Rows[i] = row != null ? FindRow(row, lines) : null;
        }
        column.Bound = 4;
        return column;
    }

    static CrewRow FindRow(Transform row, int lines)
    {
        // Missing children become null references; each new line's caches start unwritten.
        var slot = new CrewRow(lines) { Node = row.gameObject, Name = Find<TextMeshProUGUI>(row, "Name") };
        slot.Marks[0] = NodeAt(row, "State/Alive");
        slot.Marks[1] = NodeAt(row, "State/Dead");
        slot.Marks[2] = NodeAt(row, "State/Missing");
        for (int l = 0; l < lines; l++)
        {
            var line = row.Find(HudPrefabContract.RoundEndPath.Line(l));
            var xpText = line != null ? Find<TextMeshProUGUI>(line, "Xp") : null;
            slot.Lines[l] = new NoteLine
            {
                Node = line != null ? line.gameObject : null,
                Label = line != null ? Find<TextMeshProUGUI>(line, "Label") : null,
                Leader = line != null ? NodeAt(line, "Leader") : null,
                Xp = xpText,
                XpNode = xpText != null ? xpText.gameObject : null,
            };
        }
        return slot;
    }

    static T Find<T>(Transform root, string path) where T : Component
    {
        var node = root.Find(path);
        return node != null ? node.GetComponent<T>() : null;
    }

    static GameObject NodeAt(Transform root, string path)
    {
        var node = root.Find(path);
        return node != null ? node.gameObject : null;
    }

    static Color[] UnsetColors(int length)
    {
        var colors = new Color[length];
        for (int i = 0; i < length; i++)
            colors[i] = UnsetColor;
        return colors;
    }

    /// <summary>
    /// Path is looked up under the stock root; KeepDrawn holds add a probe child; Refused marks a
    /// path that is never looked up again.
    /// </summary>
    sealed class GraphicHold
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

    /// <summary>
    /// One crew column, with rows cloned beyond the four the prefab authors.
    /// </summary>
    sealed class CrewColumn
    {
        /// <summary>
        /// Rows is sized to the capacity; only entries below Bound, the four authored rows plus any
        /// clones, are in use.
        /// </summary>
        internal readonly CrewRow[] Rows;
        internal readonly int LineCount;
        internal GameObject Node;
        internal GameObject NotesHead;
        internal GameObject XpHead;
        internal int Bound;
        internal int Active = -1;
        internal int NotesHeadActive = -1;
        internal int XpHeadActive = -1;

        internal CrewColumn(int capacity, int lines)
        {
            Rows = new CrewRow[capacity];
            LineCount = lines;
        }
    }

    sealed class CrewRow
    {
        internal readonly NoteLine[] Lines;
        internal GameObject Node;
        internal TextMeshProUGUI Name;
        internal string NameText;
        internal readonly GameObject[] Marks = new GameObject[MarkCount];
        internal readonly int[] MarkActive = UnsetStates(MarkCount);
        internal int Active = -1;

        internal CrewRow(int lines)
        {
            Lines = new NoteLine[lines];
        }
    }

    sealed class NoteLine
    {
        internal GameObject Node;
        internal TextMeshProUGUI Label;
        internal string LabelText;
        internal GameObject Leader;
        internal TextMeshProUGUI Xp;
        internal GameObject XpNode;
        internal string XpText;
        internal int Amount;
        internal int Active = -1;
        internal int LeaderActive = -1;
        internal int XpActive = -1;
    }

    internal Transform InstanceParent
    {
        get
        {
            GameObject node = Instance;
            // Null when there is no instance.
            return node != null ? node.transform.parent : null;
        }
    }

    /// <summary>
    /// NaN without a root group, which keeps a missing group distinct from a fully transparent one.
    /// </summary>
    internal float RootAlpha => _rootGroup != null ? _rootGroup.alpha : float.NaN;

    /// <summary>
    /// Places the copy just before the card root among their shared siblings.
    /// </summary>
    internal void PlaceBefore(Transform cardRoot)
    {
        GameObject node = Instance;
        // Acts only when both share a parent; the copy takes the card's index, one lower when it
        // already sits before the card.
        if (node == null || cardRoot == null || cardRoot.parent != node.transform.parent)
            return;
        int index = cardRoot.GetSiblingIndex();
        if (node.transform.GetSiblingIndex() < index)
            index--;
        node.transform.SetSiblingIndex(index);
    }

    /// <summary>
    /// Starts the overlay hidden: in the animator's hidden state where it has one, otherwise with
    /// the root deactivated.
    /// </summary>
    internal void StartHidden()
    {
        if (!Alive)
            return;
        // Falls through to deactivating the root when the animator is missing, inactive or has no
        // Hidden state on layer 0.
        if (_animator != null && _animator.isActiveAndEnabled)
        {
            int hidden = Animator.StringToHash(HiddenState);
            if (_animator.HasState(0, hidden))
            {
                // Normalized time 1 jumps to the end of the hidden state, and Update(0) applies
                // that pose now without advancing time.
                _animator.Play(hidden, 0, 1f);
                _animator.Update(0f);
                WriteAlpha(_rootGroup, 0f);
                return;
            }
        }
        // Records 0, which Reveal and KeepHidden read as deactivated by this call.
        WriteActive(Instance, ref _rootActive, false);
    }

    internal bool Cue(HudMotionCue cue)
    {
        if (!Alive)
            return false;
        // Opposing triggers are reset first so one set earlier cannot fire after this cue; the
        // result is Trigger's, and other cues return false.
        switch (cue)
        {
            case HudMotionCue.Show:
                ResetTrigger("Hide");
                return Trigger("Show");
            case HudMotionCue.Advance:
                ResetTrigger("Hide");
                return Trigger("Advance");
            case HudMotionCue.Hide:
                ResetTrigger("Show");
                ResetTrigger("Advance");
                return Trigger("Hide");
            default:
                return false;
        }
    }

    /// <summary>
    /// No hold is taken once the root has been deactivated or the instance is gone.
    /// </summary>
    internal HudRoundEndHold KeepHidden() => Alive && _rootActive != 0 ? KeepRootHidden(_rootGroup) : HudRoundEndHold.None;

    protected override void Drive(HudMotionCue cue) => Cue(cue);

    /// <summary>Claims every stock node outside the instance.</summary>
    protected override bool ClaimsStockNode(Transform node) => !Owns(node);

    /// <summary>
    /// Holds the stock graphics the stock lists.
    /// </summary>
    protected override void ClaimOtherStock(Transform root)
    {
        for (int i = 0; i < _holds.Length; i++)
            Hold(_holds[i], root);
    }

    protected override void ReleaseOtherStock()
    {
        for (int i = 0; i < _holds.Length; i++)
            Let(_holds[i]);
    }

    protected override bool ClaimsStockChild(Transform child, string parent, string name)
    {
        // Children inside the instance, the vanilla AllDead node and paths handled by graphic
        // holds are left to their own handling.
        if (Owns(child))
            return false;

        if (string.Equals(name, VanillaAllDead, StringComparison.Ordinal))
            return false;

        string path = parent + "/" + name;
        for (int i = 0; i < _holds.Length; i++)
            if (string.Equals(_holds[i].Path, path, StringComparison.Ordinal))
                return false;
        return true;
    }

    protected override int HoldOtherStock()
    {
        // Runs each pass and counts only holds that disabled a graphic or created a probe on this
        // pass.
        _firstHeldGraphic = null;
        int held = 0;
        for (int i = 0; i < _holds.Length; i++)
        {
            var hold = _holds[i];
            if (hold.Node == null)
                continue;
            bool observed = false;
            var graphic = hold.Graphic;
            if (graphic != null && graphic.enabled)
            {
                hold.WasEnabled = true;
                graphic.enabled = false;
                observed = true;
            }
            // A probe that was destroyed compares equal to null and is created again.
            if (hold.KeepDrawn && hold.Probe == null)
            {
                hold.Probe = NewProbe(hold.Node);
                observed = true;
            }
            if (!observed)
                continue;
            held++;
            _firstHeldGraphic ??= hold;
        }
        return held;
    }

    internal bool DescribeHeld(out string key, out string value)
    {
        float alpha;
        // A held group reported by the base class takes priority over graphic holds.
        string group = FirstHeldGroup(out alpha);
        if (group != null)
        {
            key = "group";
            // For example, a group at half alpha yields its name followed by "alpha=0.50".
            value = group + " alpha=" + alpha.ToString("F2", CultureInfo.InvariantCulture);
            return true;
        }
        var graphic = _firstHeldGraphic;
        key = "graphic";
        value = graphic != null ? graphic.Path : null;
        return graphic != null;
    }

    internal bool Owns(Transform node)
    {
        GameObject instance = Instance;
        // IsChildOf is also true for the instance's own transform.
        return instance != null && node.IsChildOf(instance.transform);
    }

    void Hold(GraphicHold hold, Transform root)
    {
        // Refused holds and calls without a root do nothing.
        if (hold.Refused || root == null)
            return;

        // A held node destroyed since the last pass is let go first.
        if ((object)hold.Node != null && hold.Node == null)
            Let(hold);
        // An unbound hold looks up its path under the root on every pass until the node exists.
        if ((object)hold.Node == null)
        {
            var node = root.Find(hold.Path);
            if (node == null)
                return;
            var graphic = node.GetComponent<Graphic>();
            // The stock root itself, nodes inside the instance, and non-graphic nodes that are not
            // kept-drawn are refused permanently.
            if (node == root || Owns(node) || (graphic == null && !hold.KeepDrawn))
            {
                hold.Refused = true;
                return;
            }
            hold.Node = node;
            if (graphic != null)
            {
                hold.Graphic = graphic;
                // Inherits another holder's snapshot, so a second hold on a graphic the first
                // already disabled still records it as originally enabled.
                hold.WasEnabled = SharedSnapshot(graphic);
                Holds.Add(hold);
            }
        }

        var held = hold.Graphic;
        // A graphic re-enabled since the last pass is disabled again and recorded as enabled.
        if (held != null && held.enabled)
        {
            hold.WasEnabled = true;
            held.enabled = false;
        }
        if (hold.KeepDrawn && hold.Probe == null)
            hold.Probe = NewProbe(hold.Node);
    }

    static void Let(GraphicHold hold)
    {
        // The probe is destroyed immediately so it is gone before the stock node draws again.
        var probe = hold.Probe;
        hold.Probe = null;
        hold.Node = null;
        if (probe != null)
            UnityEngine.Object.DestroyImmediate(probe);

        var graphic = hold.Graphic;
        // A kept-drawn hold without a graphic has nothing more to release.
        if ((object)graphic == null)
            return;
        hold.Graphic = null;
        Holds.Remove(hold);
        bool enable = hold.WasEnabled;
        hold.WasEnabled = false;
        // A destroyed graphic has nothing to restore.
        if (graphic == null)
            return;
        // While another hold still covers the same graphic, its enabled flag passes to that hold
        // and the graphic stays disabled.
        for (int i = 0; i < Holds.Count; i++)
            if (ReferenceEquals(Holds[i].Graphic, graphic))
            {
                Holds[i].WasEnabled |= enable;
                return;
            }
        // The last hold to release re-enables the graphic only if some holder saw it enabled.
        if (enable && !graphic.enabled)
            graphic.enabled = true;
    }

    /// <summary>
    /// The state a second holder of the same graphic inherits.
    /// </summary>
    static bool SharedSnapshot(Graphic graphic)
    {
        for (int i = 0; i < Holds.Count; i++)
            if (ReferenceEquals(Holds[i].Graphic, graphic))
                return Holds[i].WasEnabled;
        return false;
    }

    /// <summary>
    /// Adds an invisible, non-raycasting image child on the held node's layer.
    /// </summary>
    static GameObject NewProbe(Transform node)
    {
        // The probe is an invisible, non-interactive Image at alpha 0, placed on the held node's
        // layer.
        var probe = new GameObject(ProbeName, typeof(RectTransform))
        {
            layer = node.gameObject.layer,
        };
        probe.transform.SetParent(node, false);
        var group = probe.AddComponent<CanvasGroup>();
        group.alpha = 0f;
        group.interactable = false;
        group.blocksRaycasts = false;
        var image = probe.AddComponent<Image>();
        image.color = Color.white;
        image.raycastTarget = false;
        return probe;
    }

    static GraphicHold[] NewHolds(HudRoundEndStock stock)
    {
        var holds = new GraphicHold[stock.Graphics.Count + stock.KeepDrawn.Count];
        int index = 0;
        for (int i = 0; i < stock.Graphics.Count; i++)
            holds[index++] = new GraphicHold(stock.Graphics[i], false);
        for (int i = 0; i < stock.KeepDrawn.Count; i++)
            holds[index++] = new GraphicHold(stock.KeepDrawn[i], true);
        return holds;
    }

    static CanvasGroup Panel(HudPrefabBinding binding, string path)
    {
        // Requires the path as a rect first, then returns its canvas group.
        binding.Require<RectTransform>(path);
        return binding.Require<CanvasGroup>(path);
    }

    static string GainText(int gain)
    {
        string text = gain.ToString(CultureInfo.InvariantCulture);
        // 25 gives "+25 XP", -10 gives "-10 XP", and 0 gives "0 XP".
        return gain > 0 ? "+" + text + XpSuffix : text + XpSuffix;
    }

    static string NextText(string next, int remaining)
    {
        string name = next.ToUpperInvariant();
        // Upper-casing uses the invariant culture, so the result does not depend on the player's
        // locale.
        return remaining < 0
            ? NextCaption + name
            : NextCaption + name + NextGap + remaining.ToString(CultureInfo.InvariantCulture) + XpSuffix;
    }
}
