using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

// SURFACE HUD-7: the 16-row sale ledger. Rows size to content; the masked
// window scrolls the list by one fraction.
internal sealed class HudDeskSalePrefabAttachment : HudPrefabAttachment, IHudDeskSaleView {
    private const int RowCount = 16;

    private readonly GameObject[] _rowNodes = new GameObject[RowCount];
    private readonly Animator _animator;
    private readonly TMPro.TextMeshProUGUI[] _names = new TMPro.TextMeshProUGUI[RowCount];
    private readonly TMPro.TextMeshProUGUI[] _values = new TMPro.TextMeshProUGUI[RowCount];
    private readonly TMPro.TextMeshProUGUI _heading;
    private readonly TMPro.TextMeshProUGUI _scrollHint;
    private readonly TMPro.TextMeshProUGUI _totalLabel;
    private readonly TMPro.TextMeshProUGUI _totalValue;
    private readonly RectTransform _window;
    private readonly RectTransform _list;
    private readonly string[] _nameTexts = new string[RowCount];
    private readonly string[] _valueTexts = new string[RowCount];
    private readonly int[] _rowActive = UnsetStates(RowCount);
    private string _headingText;
    private string _hintText;
    private string _totalLabelText;
    private string _totalValueText;
    private int _hintActive = -1;
    private float _scroll;

    internal HudDeskSalePrefabAttachment(HudPrefabBinding binding) : base(binding, Array.Empty<string>()) {
        binding.Require<CanvasGroup>("");
        _animator = binding.Instance.GetComponent<Animator>();
        _heading = binding.RequireText("Heading");
        _scrollHint = binding.RequireText("ScrollHint");
        _window = binding.Require<RectTransform>("Rows");
        binding.Require<RectMask2D>("Rows");
        _list = binding.Require<RectTransform>("Rows/List");
        binding.Require<VerticalLayoutGroup>("Rows/List");
        binding.Require<ContentSizeFitter>("Rows/List");
        for (var slot = 0; slot < RowCount; slot++) {
            var path = HudPrefabContract.DeskSalePath.Row(slot);
            var row = binding.Require<RectTransform>(path);
            _rowNodes[slot] = row == null ? null : row.gameObject;
            _names[slot] = binding.RequireText(path + "/Name");
            _values[slot] = binding.RequireText(path + "/Value");
            // A rendered value is data, never markup: "<" stays text, never a command.
            if (_names[slot] != null) _names[slot].richText = false;
            if (_values[slot] != null) _values[slot].richText = false;
        }

        _totalLabel = binding.RequireText("Total/Label");
        _totalValue = binding.RequireText("Total/Value");
    }

    public void SetHeading(string text) => WriteText(_heading, ref _headingText, text);

    public void SetRows(ReadOnlySpan<HudDeskSaleRow> rows) {
        // Unfilled slots are PARKED, never destroyed: the pool is the bound and
        // re-issuing the same strings does not move the list.
        var active = Math.Min(rows.Length, RowCount);
        var moved = false;
        for (var slot = 0; slot < RowCount; slot++) {
            var filled = slot < active;
            if (filled) {
                moved |= WriteText(_names[slot], ref _nameTexts[slot], rows[slot].Name);
                moved |= WriteText(_values[slot], ref _valueTexts[slot], rows[slot].Value);
            }
            moved |= WriteActive(_rowNodes[slot], ref _rowActive[slot], filled);
        }

        if (!moved || !Alive || _list is null) return;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_list);
        ApplyScroll();
    }

    public void SetScroll(float fraction) {
        if (float.IsNaN(fraction)) return; // a NaN fraction never reaches the offset
        _scroll = Unit(fraction);
        ApplyScroll();
    }

    public void SetScrollHint(string text) {
        WriteText(_scrollHint, ref _hintText, text);
        WriteActive(_scrollHint == null ? null : _scrollHint.gameObject, ref _hintActive,
            !string.IsNullOrEmpty(text));
    }

    public void SetTotal(string label, string value) {
        WriteText(_totalLabel, ref _totalLabelText, label);
        WriteText(_totalValue, ref _totalValueText, value);
    }

    protected override void Drive(HudMotionCue cue) {
        // HUD-8: Show and Hide map onto the animator's two triggers; Show
        // settles its first frame at once.
        switch (cue) {
            case HudMotionCue.Show:
                Trigger("Show");
                if (_animator is not null && _animator.isActiveAndEnabled) _animator.Update(0f);
                break;
            case HudMotionCue.Hide:
                Trigger("Hide");
                break;
        }
    }

    private void ApplyScroll() {
        if (!Alive || _list is null || _window is null) return;
        // Compare against the live offset rather than a cache: after a rebuild
        // the layout may snap the content to its top under an unchanged fraction.
        var overflow = Mathf.Max(0f, _list.rect.height - _window.rect.height);
        var position = _list.anchoredPosition;
        var next = overflow * _scroll;
        if (position.y == next) return;
        position.y = next;
        _list.anchoredPosition = position;
    }
}
