/*
 * Drives a mission card built from a bound prefab. The constructor looks up the header, the four
 * objective rows, the side, fault and result rows and the belt dock, records each row's text inset
 * and the authored plate width, and stretches the card over its parent. Setters write only changed
 * values into cached fields and mark the layout dirty. PreferredHeight later rebuilds the header,
 * snaps the panel width in 40 px steps through HudContractCardWidth, rebuilds the rows and
 * measures the height. An underlaid font material is acquired once at bind time and handed back in
 * ReleaseOtherStock, and ReturnBorrowed moves non-authored belt-dock children back out.
 */
namespace TelviVia.Experience.UITheme;

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Experience.Fonts;

/// <summary>Live mission read-out.</summary>
internal sealed class HudContractCardPrefabAttachment : HudPrefabAttachment, IHudContractCardView
{
    /// <summary>
    /// Fixed number of objective slots; SetObjective ignores any index outside 0..3.
    /// </summary>
    private const int ObjectiveCount = 4;
    private readonly RectTransform _card;
    private readonly RectTransform _header;
    private readonly TextMeshProUGUI _title;
    private readonly Image _icon;
    private readonly RectTransform _rows;
    private readonly GameObject[] _objectives = new GameObject[ObjectiveCount];
    private readonly TextMeshProUGUI[] _objectiveTexts = new TextMeshProUGUI[ObjectiveCount];
    private readonly CanvasGroup[] _objectiveDone = new CanvasGroup[ObjectiveCount];
    private readonly CanvasGroup[] _objectiveFailed = new CanvasGroup[ObjectiveCount];
    private readonly GameObject _side;
    private readonly TextMeshProUGUI _sideText;
    private readonly TextMeshProUGUI _sideLabel;
    private readonly CanvasGroup _sideDone;
    private readonly CanvasGroup _sideFailed;
    private readonly GameObject _fault;
    private readonly TextMeshProUGUI _faultText;
    private readonly GameObject _result;
    private readonly TextMeshProUGUI _resultText;
    private readonly RectTransform _beltDock;
    private readonly CanvasGroup _beltGroup;
    private Material _underlaid;
    private readonly RectTransform _plate;
    private readonly RectTransform _frame;
    private readonly RectTransform _headerDock;
    private readonly HorizontalLayoutGroup _headerLayout;
    private readonly VerticalLayoutGroup _rowsLayout;
    /// <summary>
    /// Seven measured slots: the four objectives at 0-3, then side, fault and result at 4, 5 and 6.
    /// Measure fills them in the constructor and FitWidth reads them.
    /// </summary>
    private readonly GameObject[] _measuredRows = new GameObject[7];
    private readonly TextMeshProUGUI[] _measuredTexts = new TextMeshProUGUI[7];
    /// <summary>
    /// Horizontal padding of each row's own VerticalLayoutGroup, or 0 when the row has none;
    /// FitWidth adds it to that row's text width.
    /// </summary>
    private readonly float[] _measuredInsets = new float[7];
    /// <summary>
    /// Plate width as authored in the prefab, read once before any resize; the plate inset is
    /// taken from it.
    /// </summary>
    private readonly float _authoredPlate;
    /// <summary>
    /// Authored difference between plate and rows widths, kept constant as the panel widens; for
    /// example, a 560 px plate over 520 px rows gives 40.
    /// </summary>
    private readonly float _plateInset;
    /// <summary>
    /// Last width from HudContractCardWidth.Compute, in docked-scale pixels. It starts at 0, below
    /// Compute's 320 minimum, so the first fit always applies sizes.
    /// </summary>
    private float _widthPx;
    /// <summary>
    /// When true, the next fit may shrink the card; otherwise the width only grows. Binding a
    /// source or changing the title text sets it, and each fit clears it.
    /// </summary>
    private bool _widthRebound = true;
    /// <summary>
    /// Children the belt dock holds at construction; ReturnBorrowed leaves these in place.
    /// </summary>
    private readonly Transform[] _dockChrome;
    /// <summary>
    /// Gap from the card top to the header top, reused as space below the last row in
    /// PreferredHeight.
    /// </summary>
    private readonly float _bottomMargin;
    private readonly int[] _objectiveActive = UnsetStates(ObjectiveCount);
    private readonly string[] _objectiveTextCache = new string[ObjectiveCount];
    private string _titleText;
    private Sprite _iconSprite;
    private bool _iconKnown;
    private int _sideActive = -1;
    private string _sideTextCache;
    /// <summary>
    /// -1 differs from every value SetSideVisibleCharacters stores (a count of 0 or more, or
    /// int.MaxValue), so its first call always writes.
    /// </summary>
    private int _sideVisibleCharacters = -1;
    private int _faultActive = -1;
    private string _faultTextCache;
    private int _resultActive = -1;
    private string _resultTextCache;
    /// <summary>
    /// -1 matches neither 0 nor 1, so the first SetBeltShown call on a live card always counts as a
    /// change and marks the layout dirty.
    /// </summary>
    private int _beltShown = -1;
    /// <summary>
    /// Starts dirty so the first PreferredHeight read measures; every setter that can change the
    /// size sets it again.
    /// </summary>
    private bool _layoutDirty = true;
    /// <summary>
    /// Last measured height, returned while the layout is clean or while the card is inactive in
    /// the hierarchy.
    /// </summary>
    private float _preferredHeight;

    internal HudContractCardPrefabAttachment(
        HudPrefabBinding binding,
        IReadOnlyList<string> stockVisualPaths)
        : base(binding, stockVisualPaths)
    {
        // The results of these lookups are discarded; these calls only have the binding look the
        // components up.
        binding.Require<CanvasGroup>(string.Empty);
        _plate = binding.Require<RectTransform>("Plate");
        binding.Require<Image>("Plate");
        _frame = binding.Require<RectTransform>("Frame");
        binding.Require<Image>("Frame");
        _headerDock = binding.Require<RectTransform>("HeaderDock");
        _header = binding.Require<RectTransform>("HeaderDock/Header");
        _headerLayout = binding.Require<HorizontalLayoutGroup>("HeaderDock/Header");
        binding.Require<ContentSizeFitter>("HeaderDock/Header");
        _icon = binding.Require<Image>("HeaderDock/Header/Icon");
        _title = binding.RequireText("HeaderDock/Header/Title");
        _rows = binding.Require<RectTransform>("Rows");
        _rowsLayout = binding.Require<VerticalLayoutGroup>("Rows");
        binding.Require<ContentSizeFitter>("Rows");
        for (var i = 0; i < ObjectiveCount; i++)
        {
            // Paths come from HudPrefabContract; each row supplies its text and its done and
            // failed mark groups.
            _objectives[i] = BindCheckRow(binding, HudPrefabContract.ContractCardPath.Objective(i), out _objectiveTexts[i], out _objectiveDone[i], out _objectiveFailed[i]);
        }

        _side = BindCheckRow(binding, "Rows/Side", out _sideText, out _sideDone, out _sideFailed);
        // The side row's Label text, kept only so UnderlayRowTexts can switch its material.
        _sideLabel = binding.Require<TextMeshProUGUI>(Child("Rows/Side", "Label"));
        _fault = BindTextRow(binding, "Rows/Fault", out _faultText);
        _result = BindTextRow(binding, "Rows/Result", out _resultText);
        _beltDock = binding.Require<RectTransform>("BeltDock");
        _beltGroup = binding.Require<CanvasGroup>("BeltDock");
        // Snapshot taken at construction, so ReturnBorrowed can tell authored dock children from
        // nodes added later.
        _dockChrome = Children(_beltDock);
        // Slots 0-3 take the objectives; the next three calls fill slots 4-6.
        for (var i = 0; i < ObjectiveCount; i++)
        {
            Measure(i, _objectives[i], _objectiveTexts[i]);
        }

        Measure(ObjectiveCount, _side, _sideText);
        Measure(ObjectiveCount + 1, _fault, _faultText);
        Measure(ObjectiveCount + 2, _result, _resultText);
        // Both widths are read before FitWidth ever resizes them, so they hold the prefab's
        // authored values; if either rect is missing, both fields stay 0.
        if (_plate != null && _rows != null)
        {
            _authoredPlate = _plate.sizeDelta.x;
            _plateInset = _authoredPlate - _rows.sizeDelta.x;
        }

        _card = Instance.transform as RectTransform;
        if (_card != null)
        {
            // The card is stretched over its parent with zero offsets so its rect matches the
            // parent; PreferredHeight measures from this rect's top.
            _card.anchorMin = Vector2.zero;
            _card.anchorMax = Vector2.one;
            _card.offsetMin = Vector2.zero;
            _card.offsetMax = Vector2.zero;
            if (_header != null)
            {
                // Computed after stretching, so it uses the stretched height; the clamp keeps a
                // header placed above the top from giving a negative margin.
                _bottomMargin = Mathf.Max(0.0f, TopInset(_card, _header));
            }
        }
        // Only runs when binding.Failures is null; UnderlayRowTexts reads the row texts without
        // null checks.
        if (binding.Failures == null)
        {
            UnderlayRowTexts();
        }
    }

    public RectTransform BeltDock => Alive ? _beltDock : null;

    public void SetBeltShown(bool shown)
    {
        // The alpha is written on every call, even when unchanged; only a change of shown state
        // marks the layout dirty.
        WriteAlpha(_beltGroup, shown ? 1.0f : 0.0f);
        var value = shown ? 1 : 0;
        if (value == _beltShown || !Alive)
        {
            return;
        }
        _beltShown = value;
        _layoutDirty = true;
    }

    /// <summary>
    /// The source itself is ignored; a new source lets the next fit shrink the card and forces a
    /// fresh measure.
    /// </summary>
    public override void BindSource(IHudSurfaceSource source)
    {
        _widthRebound = true;
        _layoutDirty = true;
    }

    public float PreferredHeight
    {
        get
        {
            if (!Alive)
            {
                return 0.0f;
            }
            if (!_layoutDirty)
            {
                return _preferredHeight;
            }
            // An inactive card is not measured: the previous height is returned and the layout
            // stays dirty, so HeightIsProvisional keeps reporting true until an active read
            // succeeds.
            if (!Instance.activeInHierarchy)
            {
                return _preferredHeight;
            }
            // Order matters: the header is rebuilt first so its title and icon sizes are current
            // for FitWidth. The rows are rebuilt after FitWidth has set their width, so their
            // heights reflect text laid out at that width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_header);
            FitWidth();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rows);
            _layoutDirty = false;
            // Height runs from the card's top down to the rows' bottom edge in card space, plus
            // the top gap again below. For example, top 200, rows bottom at -40 and margin 12 give
            // 252.
            _preferredHeight = Mathf.Max(0.0f, _card.rect.yMax - BottomEdge(_rows)) + _bottomMargin;
            return _preferredHeight;
        }
    }

    public bool HeightIsProvisional => Alive && _layoutDirty;

    public void SetTitle(string text, Sprite icon)
    {
        // Only a title text change lets the width shrink again; an icon change alone just marks
        // the layout dirty.
        var width = WriteText(_title, ref _titleText, text);
        if (width)
        {
            _widthRebound = true;
        }
        // The non-short-circuit | makes sure the sprite is still written when the text changed.
        if (width | WriteSprite(_icon, ref _iconSprite, ref _iconKnown, icon))
        {
            _layoutDirty = true;
        }
    }

    public void SetObjective(int index, string text, HudCheckState state, bool active)
    {
        // The unsigned cast rejects negative indices and indices of 4 or more in one check.
        if ((uint)index >= ObjectiveCount || !Alive)
        {
            return;
        }
        // | rather than || makes sure the active state and the row's text and marks are both
        // written on every call.
        if (WriteActive(_objectives[index], ref _objectiveActive[index], active) |
            WriteCheckRow(_objectiveTexts[index], ref _objectiveTextCache[index], _objectiveDone[index], _objectiveFailed[index], text, state))
        {
            _layoutDirty = true;
        }
    }

    public void SetSide(string text, HudCheckState state, bool active)
    {
        if (!Alive)
        {
            return;
        }
        if (WriteActive(_side, ref _sideActive, active) |
            WriteCheckRow(_sideText, ref _sideTextCache, _sideDone, _sideFailed, text, state))
        {
            _layoutDirty = true;
        }
    }

    public void SetSideVisibleCharacters(int count)
    {
        // Negative counts mean no limit and map to int.MaxValue, so -1 and -5 share one cached
        // value.
        var value = count < 0 ? int.MaxValue : count;
        // The object cast tests only for a null reference, bypassing Unity's destroyed-object
        // comparison.
        if ((object)_sideText == null || value == _sideVisibleCharacters || !Alive)
        {
            return;
        }
        _sideVisibleCharacters = value;
        _sideText.maxVisibleCharacters = value;
    }

    public void SetFault(string text, bool active)
    {
        // Both writes run because of |; either change marks the layout dirty.
        if (WriteActive(_fault, ref _faultActive, active) | WriteText(_faultText, ref _faultTextCache, text))
        {
            _layoutDirty = true;
        }
    }

    public void SetResult(string text, bool active)
    {
        if (WriteActive(_result, ref _resultActive, active) | WriteText(_resultText, ref _resultTextCache, text))
        {
            _layoutDirty = true;
        }
    }

    public void PlayIntro() => Play(HudMotionCue.Intro);

    public void PlayHide() => Play(HudMotionCue.Hide);

    /// <summary>
    /// Each handled cue maps to a Trigger call of the same name; any other cue does nothing.
    /// </summary>
    protected override void Drive(HudMotionCue cue)
    {
        switch (cue)
        {
            case HudMotionCue.Intro:
                Trigger("Intro");
                break;
            case HudMotionCue.Hide:
                Trigger("Hide");
                break;
            case HudMotionCue.Warning:
                Trigger("Warning");
                break;
        }
    }

    /// <summary>
    /// Canvas nodes are never claimed, and neither is anything inside this attachment's own
    /// instance; with no instance, every non-Canvas node is claimed.
    /// </summary>
    protected override bool ClaimsStockNode(Transform node)
    {
        if (node.GetComponent<Canvas>() != null)
        {
            return false;
        }
        var own = Instance;
        return own == null || !node.IsChildOf(own.transform);
    }

    protected override void ReturnBorrowed(Transform root)
    {
        var dock = _beltDock;
        if (root == null || dock == null)
        {
            return;
        }
        // The index advances only past authored children. SetParent removes a borrowed child from
        // the dock, so the next child shifts into the same index. Borrowed children move to root
        // with worldPositionStays false.
        var index = 0;
        while (index < dock.childCount)
        {
            var child = dock.GetChild(index);
            if (Array.IndexOf(_dockChrome, child) >= 0)
            {
                ++index;
                continue;
            }
            child.SetParent(root, false);
        }
    }

    protected override void ReleaseOtherStock()
    {
        // The field is cleared before release, so a second call finds null and returns without
        // releasing again.
        var held = _underlaid;
        if ((object)held == null)
        {
            return;
        }
        _underlaid = null;
        VanillaFonts.ReleaseUnderlaid(held);
    }

    /// <summary>
    /// Each mark shows by alpha 1 or 0, so at most one is visible, and any other state hides both.
    /// Only the text write's result is returned, so a mark change alone leaves the layout clean.
    /// </summary>
    private bool WriteCheckRow(TextMeshProUGUI text, ref string cache, CanvasGroup done, CanvasGroup failed, string value, HudCheckState state)
    {
        WriteAlpha(done, state == HudCheckState.Done ? 1.0f : 0.0f);
        WriteAlpha(failed, state == HudCheckState.Failed ? 1.0f : 0.0f);
        return WriteText(text, ref cache, value);
    }

    private void UnderlayRowTexts()
    {
        // Objective 0's shared material is the reference: the underlaid material is acquired for
        // it, and only texts still using that exact material are switched.
        var source = _objectiveTexts[0].fontSharedMaterial;
        var underlaid = VanillaFonts.AcquireUnderlaid(source, VanillaFonts.HudClockMaterial());
        // When nothing comes back, or the source itself comes back, nothing is held and
        // ReleaseOtherStock later has nothing to release.
        if (underlaid == null || (object)underlaid == source)
        {
            return;
        }
        _underlaid = underlaid;
        for (var i = 0; i < ObjectiveCount; i++)
        {
            Underlay(_objectiveTexts[i], source);
        }
        Underlay(_sideText, source);
        Underlay(_sideLabel, source);
        Underlay(_faultText, source);
        Underlay(_resultText, source);
    }

    private void Underlay(TextMeshProUGUI text, Material source)
    {
        if ((object)text.fontSharedMaterial != source)
        {
            return;
        }
        text.fontSharedMaterial = _underlaid;
        // Assigning a new material can change TextMeshPro's mesh padding, so the padding is
        // recalculated after the swap.
        text.UpdateMeshPadding();
    }

    private void FitWidth()
    {
        if (_plate == null || _frame == null || _headerDock == null || _rows == null || _beltDock == null)
        {
            return;
        }
        // Header content width: horizontal padding plus icon width, spacing and the title's
        // preferred width.
        var header = _headerLayout.padding.horizontal + Width(_icon.transform) + _headerLayout.spacing + _title.preferredWidth;
        var urgent = 0.0f;
        // Widest active row text plus its row inset; rows whose own GameObject is inactive are
        // skipped.
        for (var i = 0; i < _measuredRows.Length; i++)
        {
            if (_measuredRows[i] != null && _measuredRows[i].activeSelf && _measuredTexts[i] != null)
            {
                urgent = Mathf.Max(urgent, _measuredInsets[i] + _measuredTexts[i].preferredWidth);
            }
        }
        if (urgent > 0.0f)
        {
            // Rows raise the estimate only when some row is active, adding the rows layout's own
            // padding.
            header = Mathf.Max(header, _rowsLayout.padding.horizontal + urgent);
        }
        // Content is converted to docked scale before stepping. For example, header 380 and inset
        // 40 give (380 + 40) × 0.75 = 315, which Compute raises to the 320 minimum.
        var width = HudContractCardWidth.Compute((header + _plateInset) * HudContractCardWidth.DockedScale, _widthPx, _widthRebound);
        _widthRebound = false;
        // An unchanged width leaves all rects untouched.
        if (width == _widthPx)
        {
            return;
        }
        _widthPx = width;
        // Back to unscaled units: 320 / 0.75 ≈ 426.7 goes to the plate, frame and belt dock, and
        // the rows get that width less the plate inset.
        var panel = width / HudContractCardWidth.DockedScale;
        SetWidth(_plate, panel);
        SetWidth(_frame, panel);
        SetWidth(_beltDock, panel);
        SetWidth(_rows, panel - _plateInset);
        // The header dock spans the same width as the panel, so it widens along with the card.
        SetWidth(_headerDock, panel);
    }

    private void Measure(int slot, GameObject row, TextMeshProUGUI text)
    {
        _measuredRows[slot] = row;
        _measuredTexts[slot] = text;
        var rows = row != null ? row.GetComponent<VerticalLayoutGroup>() : null;
        _measuredInsets[slot] = rows != null ? rows.padding.horizontal : 0.0f;
    }

    private static float Width(Transform node)
    {
        var rect = node as RectTransform;
        return (object)rect == null ? 0.0f : rect.rect.width;
    }

    private static void SetWidth(RectTransform node, float width)
        => node.sizeDelta = new Vector2(width, node.sizeDelta.y);

    /// <summary>
    /// Distance from the card's top edge down to the child's top edge, taken from the child's top
    /// anchor and top offset.
    /// </summary>
    private static float TopInset(RectTransform card, RectTransform child)
        => card.rect.height * (1.0f - child.anchorMax.y) - child.offsetMax.y;

    /// <summary>
    /// The child's bottom edge in its parent's local space: its position plus its scaled rect
    /// bottom, ignoring rotation.
    /// </summary>
    private static float BottomEdge(RectTransform child)
        => child.localPosition.y + child.rect.yMin * child.localScale.y;

    private static Transform[] Children(Transform node)
    {
        if (node == null)
        {
            return Array.Empty<Transform>();
        }
        var value = new Transform[node.childCount];
        for (var i = 0; i < value.Length; i++)
        {
            value[i] = node.GetChild(i);
        }
        return value;
    }

    /// <summary>
    /// Binds a row with Box, Done, Failed and Text children. It returns the row object, or null
    /// when the row's RectTransform is missing; the out values are whatever the binding returned.
    /// </summary>
    private static GameObject BindCheckRow(HudPrefabBinding binding, string row, out TextMeshProUGUI text, out CanvasGroup done, out CanvasGroup failed)
    {
        var instance = binding.Require<RectTransform>(row);
        binding.Require<CanvasGroup>(row);
        binding.Require<Image>(Child(row, "Box"));
        binding.Require<Image>(Child(row, "Done"));
        done = binding.Require<CanvasGroup>(Child(row, "Done"));
        binding.Require<Image>(Child(row, "Failed"));
        failed = binding.Require<CanvasGroup>(Child(row, "Failed"));
        text = binding.RequireText(Child(row, "Text"));
        return instance != null ? instance.gameObject : null;
    }

    /// <summary>
    /// Same as BindCheckRow without marks: the row, its CanvasGroup and a Text child.
    /// </summary>
    private static GameObject BindTextRow(HudPrefabBinding binding, string row, out TextMeshProUGUI text)
    {
        var instance = binding.Require<RectTransform>(row);
        binding.Require<CanvasGroup>(row);
        text = binding.RequireText(Child(row, "Text"));
        return instance != null ? instance.gameObject : null;
    }

    private static string Child(string row, string child)
        => row + "/" + child;
}

/// <summary>One checklist row: its text and completion state.</summary>
public readonly struct HudCheckRow
{
    public HudCheckRow(string text, HudCheckState state)
    {
        Text = text;
        State = state;
    }

    public string Text { get; }

    public HudCheckState State { get; }
}

/// <summary>Everything the mission card shows.</summary>
public sealed class HudContractCardState
{
    public string Title { get; set; }

    public Sprite Icon { get; set; }

    public string IconName { get; set; }

    public string Goal { get; set; }

    public string GoalContext { get; set; }

    public int MarksDone { get; set; }

    public int MarksTotal { get; set; }

    public string Timer { get; set; }

    public bool HasSide { get; set; }

    public HudCheckRow Side { get; set; }

    public string Fault { get; set; }

    public string Result { get; set; }

    public string BeltText { get; set; }

    public bool BeltLethal { get; set; }

    public List<HudCheckRow> Objectives { get; } = new List<HudCheckRow>();

    /// <summary>
    /// A negative value, like this default, means no limit when passed to SetSideVisibleCharacters.
    /// </summary>
    public int SideVisibleCharacters { get; set; } = -1;
}

internal static class HudContractCardWidth
{
    internal const float StepPx = 40.0f;

    internal const float MinWidthPx = 320.0f;

    internal const float PlateWidthPx = 560.0f;

    internal const float DockedScale = 0.75f;

    internal static float Compute(float contentPx, float previousPx, bool rebound)
    {
        // Content above 320 is rounded up to the next 40 px step, so 330 becomes 360; anything at
        // or below 320 becomes 320.
        var width = contentPx > MinWidthPx
            ? MathF.Ceiling(contentPx / StepPx) * StepPx
            : MinWidthPx;
        // Without a rebound the card never narrows: a previous 400 stays 400 even when 360 would
        // fit.
        if (!rebound && previousPx > width)
        {
            width = previousPx;
        }
        // Capped at 560 in every case, including a kept previous width.
        return width < PlateWidthPx ? width : PlateWidthPx;
    }
}
