using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Creates the strict ContractCard attachment of a prefab-owned surface, together with the stock
    /// visual paths that hide while the prefab presents.
    /// </summary>
    public sealed class HudContractCardPrefabRenderer : HudPrefabRenderer
    {
        private readonly string[] _stockVisualPaths;
        private readonly Func<float> _clock;

        /// <param name="source">Strict loader for the atlas that owns ContractCard.prefab.</param>
        /// <param name="stockVisualPaths">
        /// Root-relative stock nodes that hide while the prefab presents.
        /// </param>
        public HudContractCardPrefabRenderer(IHudPrefabSource source, IReadOnlyList<string> stockVisualPaths)
            : this(source, stockVisualPaths, null) { }

        // null clock means Time.unscaledTime. Tests inject a deterministic one.
        internal HudContractCardPrefabRenderer(
            IHudPrefabSource source, IReadOnlyList<string> stockVisualPaths, Func<float> clock)
            : base("ContractCard", source)
        {
            if (stockVisualPaths == null) throw new ArgumentNullException(nameof(stockVisualPaths));
            _clock = clock;
            _stockVisualPaths = new string[stockVisualPaths.Count];
            for (var i = 0; i < _stockVisualPaths.Length; i++) _stockVisualPaths[i] = stockVisualPaths[i];
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) =>
            new HudContractCardPrefabAttachment(binding, _stockVisualPaths, _clock);
    }

    // Behavior for the ContractCard prefab: binds its strict paths, routes the title, the four objectives and
    // the side, fault and result rows, fits its width to the content, and fades the check marks.
    internal sealed class HudContractCardPrefabAttachment : HudPrefabAttachment, IHudContractCardView
    {
        private const int ObjectiveCount = 4;
        private const float CheckFadeSeconds = 0.3f;

        private readonly Func<float> _clock;
        // Built once and subscribed only while a box is mid-fade, so a still card is a no-op.
        private readonly Canvas.WillRenderCanvases _renderChecks;
        private bool _checksSubscribed;
        private struct CheckFade
        {
            internal bool Rendered;
            internal HudCheckState State;
            internal bool Fading;
            internal float StartedAt;
        }

        private readonly RectTransform _card;
        private readonly RectTransform _header;
        private readonly TextMeshProUGUI _title;
        private readonly Image _icon;
        private readonly RectTransform _rows;

        private readonly GameObject[] _objectives = new GameObject[ObjectiveCount];
        private readonly TextMeshProUGUI[] _objectiveTexts = new TextMeshProUGUI[ObjectiveCount];
        private readonly CanvasGroup[] _objectiveDone = new CanvasGroup[ObjectiveCount];
        private readonly CanvasGroup[] _objectiveFailed = new CanvasGroup[ObjectiveCount];
        private readonly CheckFade[] _checks = new CheckFade[ObjectiveCount + 1];
        private readonly GameObject[] _measuredRows = new GameObject[ObjectiveCount + 3];
        private readonly TextMeshProUGUI[] _measuredTexts = new TextMeshProUGUI[ObjectiveCount + 3];
        private readonly float[] _measuredInsets = new float[ObjectiveCount + 3];
        private bool _widthRebound = true;
        private readonly GameObject _side;
        private readonly TextMeshProUGUI _sideText;
        private readonly CanvasGroup _sideDone, _sideFailed;
        private readonly GameObject _fault, _result;
        private readonly TextMeshProUGUI _faultText, _resultText;
        private readonly RectTransform _beltDock;
        private readonly CanvasGroup _beltGroup;
        private readonly RectTransform _plate, _frame, _headerDock;
        private readonly HorizontalLayoutGroup _headerLayout;
        private readonly VerticalLayoutGroup _rowsLayout;
        private readonly float _authoredPlate, _plateInset;
        private float _widthPx;
        private readonly Transform[] _dockChrome;
        private readonly float _bottomMargin;

        private readonly int[] _objectiveActive = UnsetStates(ObjectiveCount);
        private readonly string[] _objectiveTextCache = new string[ObjectiveCount];
        private string _titleText;
        private Sprite _iconSprite;
        private bool _iconKnown;
        private int _sideActive = -1, _faultActive = -1, _resultActive = -1;
        private string _sideTextCache, _faultTextCache, _resultTextCache;
        private bool _layoutDirty = true;
        private float _preferredHeight;

        internal HudContractCardPrefabAttachment(HudPrefabBinding binding,
            IReadOnlyList<string> stockVisualPaths, Func<float> clock) : base(binding, stockVisualPaths)
        {
            _clock = clock;
            _renderChecks = AdvanceChecks;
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
                _objectives[i] = BindCheckRow(binding, HudPrefabContract.ContractCardPath.Objective(i),
                    out _objectiveTexts[i], out _objectiveDone[i], out _objectiveFailed[i]);
            _side = BindCheckRow(binding, "Rows/Side", out _sideText, out _sideDone, out _sideFailed);
            binding.Require<TextMeshProUGUI>(Child("Rows/Side", "Label"));
            _fault = BindTextRow(binding, "Rows/Fault", out _faultText);
            _result = BindTextRow(binding, "Rows/Result", out _resultText);
            _beltDock = binding.Require<RectTransform>("BeltDock");
            _beltGroup = binding.Require<CanvasGroup>("BeltDock");
            _dockChrome = Children(_beltDock);

            // Slot order matches the check indices: objectives first, then side, fault and result.
            for (var i = 0; i < ObjectiveCount; i++) Measure(i, _objectives[i], _objectiveTexts[i]);
            Measure(ObjectiveCount, _side, _sideText);
            Measure(ObjectiveCount + 1, _fault, _faultText);
            Measure(ObjectiveCount + 2, _result, _resultText);
            if (_plate != null && _rows != null)
            {
                _authoredPlate = _plate.sizeDelta.x;
                _plateInset = _authoredPlate - _rows.sizeDelta.x;
            }

            _card = Instance.transform as RectTransform;
            // Pin the root to the canvas.
            if (_card != null)
            {
                _card.anchorMin = Vector2.zero; _card.anchorMax = Vector2.one;
                _card.offsetMin = Vector2.zero; _card.offsetMax = Vector2.zero;
                // The header's inset from the card's top, read once at the authored layout and added
                // back to the measured height.
                if (_header != null) _bottomMargin = Mathf.Max(0f, TopInset(_card, _header));
            }
        }

        /// <summary>The bottom dock that holds the stock belt; null once the prefab is gone.</summary>
        public RectTransform BeltDock => Alive ? _beltDock : null;

        public void SetBeltShown(bool shown) => WriteAlpha(_beltGroup, shown ? 1f : 0f);

        public override void BindSource(IHudSurfaceSource source)
        {
            _widthRebound = true;
            _layoutDirty = true;
            ResetChecks();
        }

        /// <summary>
        /// The card's laid-out height, which the surface's viewport follows. Cached until the next
        /// <c>Set*</c>: the viewport reads this on every tick, so an unchanged card must not force a
        /// layout rebuild, but every change must be reflected before the caller reads it.
        /// </summary>
        public float PreferredHeight
        {
            get
            {
                if (!Alive) return 0f;
                if (!_layoutDirty) return _preferredHeight;
                // A disabled hierarchy swallows a forced rebuild and reports its last measured size.
                if (!Instance.activeInHierarchy) return _preferredHeight;
                // Header first, so its size is known before the width is fitted.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_header);
                FitWidth();
                LayoutRebuilder.ForceRebuildLayoutImmediate(_rows);
                _layoutDirty = false;
                // The height follows the rows column from the card's top to the rows' lower edge.
                _preferredHeight = Mathf.Max(0f, _card.rect.yMax - BottomEdge(_rows)) + _bottomMargin;
                return _preferredHeight;
            }
        }

        public void SetTitle(string text, Sprite icon)
        {
            var retitled = WriteText(_title, ref _titleText, text);
            if (retitled) _widthRebound = true;
            if (retitled | WriteSprite(_icon, ref _iconSprite, ref _iconKnown, icon)) _layoutDirty = true;
        }

        public void SetObjective(int index, string text, HudCheckState state, bool active)
        {
            if ((uint)index >= ObjectiveCount || !Alive) return;
            if (WriteActive(_objectives[index], ref _objectiveActive[index], active)
                | SetCheckRow(_objectiveTexts[index], ref _objectiveTextCache[index],
                    _objectiveDone[index], _objectiveFailed[index], ref _checks[index],
                    text, state, active))
                _layoutDirty = true;
        }

        public void SetSide(string text, HudCheckState state, bool active)
        {
            if (!Alive) return;
            if (WriteActive(_side, ref _sideActive, active)
                | SetCheckRow(_sideText, ref _sideTextCache, _sideDone, _sideFailed,
                    ref _checks[ObjectiveCount], text, state, active))
                _layoutDirty = true;
        }

        public void SetFault(string text, bool active)
        {
            if (WriteActive(_fault, ref _faultActive, active) | WriteText(_faultText, ref _faultTextCache, text))
                _layoutDirty = true;
        }

        public void SetResult(string text, bool active)
        {
            if (WriteActive(_result, ref _resultActive, active) | WriteText(_resultText, ref _resultTextCache, text))
                _layoutDirty = true;
        }

        public void PlayIntro() => Play(HudMotionCue.Intro);
        public void PlayHide() => Play(HudMotionCue.Hide);

        protected override void Drive(HudMotionCue cue)
        {
            switch (cue)
            {
                case HudMotionCue.Intro:
                    Trigger("Intro");
                    break;
                case HudMotionCue.Hide:
                    ResetChecks();
                    Trigger("Hide");
                    break;
                case HudMotionCue.Warning:
                    Trigger("Warning");
                    break;
            }
        }

        // Canvas nodes are never claimed; any other node outside the prefab instance is.
        protected override bool ClaimsStockNode(Transform node)
        {
            if (node.GetComponent<Canvas>() != null) return false;
            var instance = Instance;
            return instance == null || !node.IsChildOf(instance.transform);
        }

        // Hands the borrowed belt content back to the stock root; the dock's own chrome stays.
        protected override void ReturnBorrowed(Transform root)
        {
            ResetChecks();
            var dock = _beltDock;
            if (root == null || dock == null) return;
            // Walk the live child list: each reparented child shifts the ones after it down.
            for (var i = 0; i < dock.childCount;)
            {
                var child = dock.GetChild(i);
                if (Array.IndexOf(_dockChrome, child) >= 0) { i++; continue; }
                child.SetParent(root, false);
            }
        }

        protected override void ReleaseOtherStock() => StopCheckUpdates();

        /// <summary>
        /// Writes a row's text and paints its box: a mark that is already set when the row is first rendered
        /// is drawn at once, and a Done or Failed mark raised later on an open row fades in.
        /// </summary>
        private bool SetCheckRow(TextMeshProUGUI text, ref string cache, CanvasGroup done, CanvasGroup failed,
            ref CheckFade fade, string value, HudCheckState state, bool active)
        {
            var changed = WriteText(text, ref cache, value);
            var now = Now;
            if (!active || !fade.Rendered || fade.State != state)
            {
                fade.Fading = active && fade.Rendered && fade.State == HudCheckState.Open
                    && (state == HudCheckState.Done || state == HudCheckState.Failed)
                    && done != null && failed != null;
                fade.StartedAt = now;
                fade.State = state;
            }
            fade.Rendered = active;
            PaintCheck(done, failed, ref fade, now);
            UpdateCheckSubscription();
            return changed;
        }

        // The injected clock when there is one, otherwise unscaled time.
        private float Now => _clock != null ? _clock() : Time.unscaledTime;

        private void AdvanceChecks()
        {
            if (!Alive)
            {
                StopCheckUpdates();
                return;
            }
            var now = Now;
            for (var i = 0; i < _checks.Length; i++)
            {
                if (!_checks[i].Fading) continue;
                var done = i < ObjectiveCount ? _objectiveDone[i] : _sideDone;
                var failed = i < ObjectiveCount ? _objectiveFailed[i] : _sideFailed;
                if (done == null || failed == null) { ResetChecks(); return; }
                PaintCheck(done, failed, ref _checks[i], now);
            }
            UpdateCheckSubscription();
        }

        private void PaintCheck(CanvasGroup done, CanvasGroup failed, ref CheckFade fade, float now)
        {
            var t = fade.Fading
                ? Mathf.Clamp01((now - fade.StartedAt) / CheckFadeSeconds) : 1f;
            if (t >= 1f) fade.Fading = false;
            if (done != null) WriteAlpha(done, fade.State == HudCheckState.Done ? t : 0f);
            if (failed != null) WriteAlpha(failed, fade.State == HudCheckState.Failed ? t : 0f);
        }

        private void UpdateCheckSubscription()
        {
            for (var i = 0; i < _checks.Length; i++)
            {
                if (!_checks[i].Fading) continue;
                if (!_checksSubscribed)
                {
                    Canvas.willRenderCanvases += _renderChecks;
                    _checksSubscribed = true;
                }
                return;
            }
            StopCheckUpdates();
        }

        private void StopCheckUpdates()
        {
            if (!_checksSubscribed) return;
            Canvas.willRenderCanvases -= _renderChecks;
            _checksSubscribed = false;
        }

        private void ResetChecks()
        {
            StopCheckUpdates();
            for (var i = 0; i < _checks.Length; i++)
            {
                _checks[i].Fading = false;
                _checks[i].Rendered = false;
                var done = i < ObjectiveCount ? _objectiveDone[i] : _sideDone;
                var failed = i < ObjectiveCount ? _objectiveFailed[i] : _sideFailed;
                PaintCheck(done, failed, ref _checks[i], 0f);
            }
        }

        /// <summary>
        /// Sizes the plate, frame, rows and belt dock to the wider of the header and the widest visible row,
        /// in the steps of <see cref="HudContractCardWidth"/>. The width only narrows after the content was
        /// rebound.
        /// </summary>
        private void FitWidth()
        {
            if (_plate == null || _frame == null || _headerDock == null || _rows == null || _beltDock == null) return;
            var headerWidth = _headerLayout.padding.horizontal + Width(_icon.transform)
                + _headerLayout.spacing + _title.preferredWidth;
            var rowWidth = 0f;
            for (var i = 0; i < _measuredRows.Length; i++)
            {
                if (_measuredRows[i] == null || !_measuredRows[i].activeSelf || _measuredTexts[i] == null) continue;
                rowWidth = Mathf.Max(rowWidth, _measuredInsets[i] + _measuredTexts[i].preferredWidth);
            }
            if (rowWidth > 0f) headerWidth = Mathf.Max(headerWidth, _rowsLayout.padding.horizontal + rowWidth);

            var width = HudContractCardWidth.Compute(
                (headerWidth + _plateInset) * HudContractCardWidth.DockedScale, _widthPx, _widthRebound);
            _widthRebound = false;
            if (width == _widthPx) return;
            _widthPx = width;

            var full = width / HudContractCardWidth.DockedScale;
            SetWidth(_plate, full);
            SetWidth(_frame, full);
            SetWidth(_beltDock, full);
            SetWidth(_rows, full - _plateInset);
            SetWidth(_headerDock, full);
        }

        private void Measure(int slot, GameObject row, TextMeshProUGUI text)
        {
            _measuredRows[slot] = row;
            _measuredTexts[slot] = text;
            var rowLayout = row != null ? row.GetComponent<VerticalLayoutGroup>() : null;
            _measuredInsets[slot] = rowLayout != null ? rowLayout.padding.horizontal : 0f;
        }

        private static float Width(Transform node) =>
            node is RectTransform rect ? rect.rect.width : 0f;

        private static void SetWidth(RectTransform node, float width) =>
            node.sizeDelta = new Vector2(width, node.sizeDelta.y);

        // Distance from the card's top edge to the node's top edge.
        private static float TopInset(RectTransform card, RectTransform child) =>
            card.rect.height * (1f - child.anchorMax.y) - child.offsetMax.y;

        // The node's lower edge in its parent's space, scaled with the node.
        private static float BottomEdge(RectTransform child) =>
            child.localPosition.y + child.rect.yMin * child.localScale.y;

        private static Transform[] Children(Transform node)
        {
            if (node == null) return Array.Empty<Transform>();
            var children = new Transform[node.childCount];
            for (var i = 0; i < children.Length; i++) children[i] = node.GetChild(i);
            return children;
        }

        private static GameObject BindCheckRow(HudPrefabBinding binding, string row,
            out TextMeshProUGUI text, out CanvasGroup done, out CanvasGroup failed)
        {
            Transform rootNode = binding.Require<RectTransform>(row);
            binding.Require<CanvasGroup>(row);
            binding.Require<Image>(Child(row, "Box"));
            var doneName = Child(row, "Done");
            binding.Require<Image>(doneName);
            done = binding.Require<CanvasGroup>(doneName);
            var failedName = Child(row, "Failed");
            binding.Require<Image>(failedName);
            failed = binding.Require<CanvasGroup>(failedName);
            text = binding.RequireText(Child(row, "Text"));
            return rootNode != null ? rootNode.gameObject : null;
        }

        private static GameObject BindTextRow(HudPrefabBinding binding, string row, out TextMeshProUGUI text)
        {
            Transform rootNode = binding.Require<RectTransform>(row);
            binding.Require<CanvasGroup>(row);
            text = binding.RequireText(Child(row, "Text"));
            return rootNode != null ? rootNode.gameObject : null;
        }

        private static string Child(string row, string child) => row + "/" + child;
    }
}
