/*
 * Binds the desk-sale prefab's heading, scroll hint, sixteen name/value rows and total footer, and
 * on each setter call writes only what changed. SetRows fills the first rows and hides the rest.
 * When any of those writes reports a change, it rebuilds the list's layout and reapplies the
 * stored scroll. SetScroll stores a clamped fraction and reapplies it directly, so a new row set
 * keeps the reader's relative position. Show and Hide cues fire animator triggers, and Show is
 * evaluated at once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Renders the desk-sale screen from its prefab: a heading, then up to sixteen entry rows scrolled inside a masked window, with a total footer.
    /// </summary>
    public sealed class HudDeskSalePrefabRenderer : HudPrefabRenderer
    {
        public HudDeskSalePrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
            : base("DeskSale", source, parent) { }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
            => new HudDeskSalePrefabAttachment(binding);
    }

    /// <summary>Live handles over desk-sale prefab's parts.</summary>
    internal sealed class HudDeskSalePrefabAttachment : HudPrefabAttachment, IHudDeskSaleView
    {
        /// <summary>The receipt's capacity.</summary>
        private const int RowCount = 16;

        /// <summary>
        /// The root's Animator is looked up without being required, so it may be null; Drive checks
        /// it before forcing an update.
        /// </summary>
        private readonly Animator _animator;
        private readonly GameObject[] _rowNodes = new GameObject[RowCount];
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
        private string _headingText, _hintText, _totalLabelText, _totalValueText;

        /// <remarks>The scroll fraction last applied, clamped to the unit interval; a NaN fraction leaves the previous position in place.</remarks>
        private float _scroll;

        /// <remarks>The scroll hint's last active state; it is shown only while it has text.</remarks>
        private int _hintActive = -1;

        /// <summary>
        /// Passes no stock child names to the base, unlike the loading cover. The mask, layout
        /// group and size fitter are required but not kept: the layout group and fitter give the
        /// list the height ApplyScroll measures, and the mask clips rows lying outside the window.
        /// </summary>
        internal HudDeskSalePrefabAttachment(HudPrefabBinding binding)
            : base(binding, Array.Empty<string>())
        {
            // The root carries a canvas group.
            binding.Require<CanvasGroup>(string.Empty);
            _animator = binding.Instance.GetComponent<Animator>();
            _heading = binding.RequireText("Heading");
            _scrollHint = binding.RequireText("ScrollHint");
            _window = binding.Require<RectTransform>("Rows");
            binding.Require<RectMask2D>("Rows");
            _list = binding.Require<RectTransform>("Rows/List");
            binding.Require<VerticalLayoutGroup>("Rows/List");
            binding.Require<ContentSizeFitter>("Rows/List");
            for (int i = 0; i < RowCount; i++)
            {
                // Each row's node, name and value are looked up under the contract's row path; a
                // missing node is stored as null rather than stopping the loop.
                string row = HudPrefabContract.DeskSalePath.Row(i);
                RectTransform node = binding.Require<RectTransform>(row);
                _rowNodes[i] = node != null ? node.gameObject : null;
                _names[i] = binding.RequireText(row + "/Name");
                _values[i] = binding.RequireText(row + "/Value");
                // Entry text is shown literally, so tags typed into it never render.
                if (_names[i] != null)
                {
                    _names[i].richText = false;
                }

                if (_values[i] != null)
                {
                    _values[i].richText = false;
                }
            }

            _totalLabel = binding.RequireText("Total/Label");
            _totalValue = binding.RequireText("Total/Value");
        }

        public void SetHeading(string text) => WriteText(_heading, ref _headingText, text);

        /// <summary>
        /// Only the first sixteen entries are shown and extra entries are dropped. Rows past the
        /// filled count are hidden without writing their text, so a row that comes back is compared
        /// against the last string it showed.
        /// </summary>
        public void SetRows(ReadOnlySpan<HudDeskSaleRow> rows)
        {
            int filled = Math.Min(rows.Length, RowCount);
            bool laid = false;
            for (int i = 0; i < RowCount; i++)
            {
                bool has = i < filled;
                if (has)
                {
                    // A true return from either text write, or from the active toggle below, is
                    // treated as a change that needs a layout rebuild.
                    laid |= WriteText(_names[i], ref _nameTexts[i], rows[i].Name);
                    laid |= WriteText(_values[i], ref _valueTexts[i], rows[i].Value);
                }

                laid |= WriteActive(_rowNodes[i], ref _rowActive[i], has);
            }

            // The window's max is a layout fact, so a changed list is rebuilt before the scroll is clamped against it.
            if (!laid || !Alive || _list is null)
            {
                return;
            }

            // Rebuilding first brings _list.rect.height up to date for this call, so the scroll is
            // clamped against the new list height rather than the old one.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_list);
            ApplyScroll();
        }

        /// <summary>
        /// NaN is ignored entirely; any other value goes through Unit before being stored.
        /// </summary>
        public void SetScroll(float fraction)
        {
            if (float.IsNaN(fraction))
            {
                return;
            }

            _scroll = Unit(fraction);
            ApplyScroll();
        }

        public void SetScrollHint(string text)
        {
            WriteText(_scrollHint, ref _hintText, text);
            // The hint object is hidden for null or empty text and shown otherwise, after its text
            // is written.
            WriteActive(_scrollHint != null ? _scrollHint.gameObject : null, ref _hintActive, !string.IsNullOrEmpty(text));
        }

        public void SetTotal(string label, string value)
        {
            WriteText(_totalLabel, ref _totalLabelText, label);
            WriteText(_totalValue, ref _totalValueText, value);
        }

        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                case HudMotionCue.Show:
                    Trigger("Show");
                    // Animator.Update(0f) evaluates the controller with no elapsed time, so the
                    // Show trigger's state takes effect in this call rather than on the animator's
                    // next tick; a missing or inactive animator is skipped.
                    if (!(_animator is null) && _animator.isActiveAndEnabled)
                    {
                        _animator.Update(0f);
                    }

                    break;
                case HudMotionCue.Hide:
                    Trigger("Hide");
                    break;
            }
        }

        /// <summary>Offsets the list inside its window by the current fraction of the overflow; a desk that fits its window rests at zero.</summary>
        private void ApplyScroll()
        {
            if (!Alive || _list is null || _window is null)
            {
                return;
            }

            // Example: a list 800 high in a 300 window gives overflow 500, and a fraction of 0.4
            // sets y to 200. A list shorter than its window gives overflow 0, so y is 0 whatever
            // the fraction.
            float overflow = Mathf.Max(0f, _list.rect.height - _window.rect.height);
            Vector2 position = _list.anchoredPosition;
            float target = overflow * _scroll;
            // An unchanged position is not written back to the RectTransform.
            if (position.y == target)
            {
                return;
            }

            position.y = target;
            _list.anchoredPosition = position;
        }
    }
}
