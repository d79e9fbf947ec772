/*
 * Binds sixteen node hierarchies from the prefab once, then keeps their positions, texts, colours
 * and tag layout in step with calls through IHudScanView. Setters write through change-checking
 * helpers and use PlaceFrom to record the lowest index whose layout may have moved. SetNode and
 * SetNodeCount then call PlaceTags, which consumes that index, re-measures dirty tags and lays out
 * every node from there upward. This incremental pass works because tag i only avoids plates of
 * lower indices, so plates below the recorded index stay valid. Point and tag-position caches
 * start at NaN, which never compares equal, so the first finite value is always written.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme
{
    // Sixteen pooled scan nodes. Placement is the only O(N2) step: each tag starts at its
    // rest point around the root's centre, is shifted inside the root's horizontal edges,
    // then pushed past plates already placed; the stem reaches down to the tag's bottom.
    // A resize of the root is noticed on each node count update.
    internal sealed class HudScanPrefabAttachment : HudPrefabAttachment, IHudScanView
    {
        private const int NodeCount = 16;
        private const float TagEdgeMargin = 4f;
        private const float TagStackGap = 8f;
        /// <summary>
        /// Names are capped at the width of this many '0' glyphs, measured with each node's own
        /// name component.
        /// </summary>
        private const int NameWrapGlyphs = 18;
        private static readonly string NameWrapProbe = new string('0', NameWrapGlyphs);

        private readonly Color[] _classColours;

        private readonly RectTransform _root;
        private readonly GameObject[] _nodeObjects = new GameObject[NodeCount];
        private readonly RectTransform[] _nodes = new RectTransform[NodeCount];
        private readonly Animator[] _animators = new Animator[NodeCount];
        private readonly RectTransform[] _lines = new RectTransform[NodeCount];
        private readonly Image[] _stems = new Image[NodeCount];
        private readonly RectTransform[] _stemRects = new RectTransform[NodeCount];
        private readonly Image[] _dots = new Image[NodeCount];
        private readonly RectTransform[] _tags = new RectTransform[NodeCount];
        private readonly Image[] _edges = new Image[NodeCount];
        private readonly TextMeshProUGUI[] _names = new TextMeshProUGUI[NodeCount];
        private readonly LayoutElement[] _nameLayouts = new LayoutElement[NodeCount];
        private readonly TextMeshProUGUI[] _values = new TextMeshProUGUI[NodeCount];
        private readonly TextMeshProUGUI _total;
        private readonly CanvasGroup _totalGroup;

        /// <summary>
        /// These hold the last state written by WriteActive and WriteEnabled; PlaceTags treats only
        /// the value 1 in _active as on screen.
        /// </summary>
        private readonly int[] _active = UnsetStates(NodeCount);
        private readonly int[] _valueShown = UnsetStates(NodeCount);
        private readonly int[] _visible = new int[NodeCount];
        private readonly string[][] _parameters = new string[NodeCount][];
        private readonly string[] _nameTexts = new string[NodeCount];
        private readonly string[] _valueTexts = new string[NodeCount];
        private readonly Color[] _edgeColours = new Color[NodeCount];
        private readonly Color[] _stemColours = new Color[NodeCount];
        private readonly Color[] _dotColours = new Color[NodeCount];
        private readonly Color[] _valueColours = new Color[NodeCount];
        /// <summary>
        /// The last node point applied by Place, distinct from the authored tag rest and offset
        /// captured once in the constructor and never updated.
        /// </summary>
        private readonly Vector2[] _points = new Vector2[NodeCount];
        private readonly Vector2[] _tagRests = new Vector2[NodeCount];
        private readonly Vector2[] _tagOffsets = new Vector2[NodeCount];
        /// <summary>
        /// The stem's bottom edge in node-local y, the fixed end from which the stem length is
        /// measured.
        /// </summary>
        private readonly float[] _stemFeet = new float[NodeCount];
        /// <summary>
        /// The tag's own rect, refreshed only by FitTag; plate bounds are this rect moved into
        /// root-local space.
        /// </summary>
        private readonly Rect[] _tagRects = new Rect[NodeCount];
        private readonly bool[] _tagDirty = new bool[NodeCount];
        private readonly bool[] _nameDirty = new bool[NodeCount];
        private readonly float[] _nameWrapWidths = UnsetCaches(NodeCount);
        private readonly float[] _nameWidths = UnsetCaches(NodeCount);
        private readonly Vector2[] _tagPositions = new Vector2[NodeCount];
        private readonly float[] _stemLengths = UnsetCaches(NodeCount);
        /// <summary>
        /// The plates from the last pass, in root-local space; entries below a pass's start index
        /// are reused as they stand.
        /// </summary>
        private readonly bool[] _placed = new bool[NodeCount];
        private readonly Vector2[] _plateMins = new Vector2[NodeCount];
        private readonly Vector2[] _plateMaxes = new Vector2[NodeCount];
        private int _count;
        /// <summary>
        /// NodeCount means nothing needs arranging; any lower value is the first index PlaceTags
        /// will redo.
        /// </summary>
        private int _placeFrom = NodeCount;
        private Rect _box;
        private string _totalText;

        internal HudScanPrefabAttachment(HudPrefabBinding binding, Color[] classColours)
            : base(binding)
        {
            _classColours = classColours;
            _root = binding.Require<RectTransform>(string.Empty);
            for (int i = 0; i < NodeCount; i++)
            {
                string node = HudPrefabContract.ScanPath.Node(i);
                var nodeRect = binding.Require<RectTransform>(node);
                _nodes[i] = nodeRect;
                _nodeObjects[i] = nodeRect != null ? nodeRect.gameObject : null;
                _animators[i] = binding.Require<Animator>(node);
                string line = Child(node, "Line");
                _lines[i] = binding.Require<RectTransform>(line);
                // Components required here but not stored are never touched again by this class.
                binding.Require<Image>(line);
                string stem = Child(node, "Stem");
                _stems[i] = binding.Require<Image>(stem);
                _stemRects[i] = binding.Require<RectTransform>(stem);
                _dots[i] = binding.Require<Image>(Child(node, "Dot"));
                string tag = Child(node, "Tag");
                _tags[i] = binding.Require<RectTransform>(tag);
                binding.Require<VerticalLayoutGroup>(tag);
                binding.Require<ContentSizeFitter>(tag);
                string plate = Child(node, "Tag/Plate");
                binding.Require<Image>(plate);
                binding.Require<LayoutElement>(plate);
                string edge = Child(node, "Tag/Edge");
                _edges[i] = binding.Require<Image>(edge);
                binding.Require<LayoutElement>(edge);
                string label = Child(node, "Tag/Label/Name");
                _names[i] = binding.RequireText(label);
                _nameLayouts[i] = binding.Require<LayoutElement>(label);
                _values[i] = binding.RequireText(Child(node, "Tag/Label/Value"));
                // Nodes start flagged visible, so only the count hides them until SetNode says
                // otherwise.
                _visible[i] = 1;
                _points[i] = new Vector2(float.NaN, float.NaN);
                _tagPositions[i] = new Vector2(float.NaN, float.NaN);
                _edgeColours[i] = UnsetColor;
                _stemColours[i] = UnsetColor;
                _dotColours[i] = UnsetColor;
                _valueColours[i] = UnsetColor;

                RectTransform tagRect = _tags[i];
                if (tagRect != null)
                {
                    // Offset is how far the tag's localPosition sits from its anchored position,
                    // so offset plus an anchored position later gives the tag's local origin
                    // inside the node while anchors stay as authored.
                    Vector2 rest = tagRect.anchoredPosition;
                    Vector3 authored = tagRect.localPosition;
                    _tagRests[i] = rest;
                    _tagOffsets[i] = new Vector2(authored.x - rest.x, authored.y - rest.y);
                    _tagRects[i] = tagRect.rect;
                }

                RectTransform stemRect = _stemRects[i];
                if (stemRect != null)
                {
                    // Example: a stem localPosition.y of 5 and rect.yMin of -5 give a foot of 0.
                    _stemFeet[i] = stemRect.localPosition.y + stemRect.rect.yMin;
                }
            }

            _total = binding.OptionalText("Total");
            _totalGroup = binding.Optional<CanvasGroup>("Total");
        }

        public void SetNodeCount(int active)
        {
            if (!Alive)
            {
                return;
            }

            // Clamped to 0..16, so 20 becomes 16 and -3 becomes 0; every node is re-evaluated
            // because the count can hide or show any of them.
            _count = Math.Max(0, Math.Min(NodeCount, active));
            for (int i = 0; i < NodeCount; i++)
            {
                Show(i);
            }
            // A resized root moves every tag.
            Rect box = _root.rect;
            // PlaceTags would also notice the resize, but it returns early unless something is
            // pending, so the pending index has to be set here.
            if (box.x != _box.x || box.y != _box.y
                || box.width != _box.width || box.height != _box.height)
            {
                PlaceFrom(0);
            }
            PlaceTags();
        }

        public void SetNode(int index, in HudScanNode node)
        {
            if ((uint)index >= NodeCount || !Alive)
            {
                return;
            }

            // Stored before Show so Show evaluates the new visibility.
            _visible[index] = node.Visible ? 1 : 0;
            Show(index);
            // A moved point shifts this plate and therefore every later one; earlier tags do not
            // depend on it.
            if (Place(index, node.Point))
            {
                PlaceFrom(index);
            }
            // Only a changed name marks the cached name width stale; value changes re-measure the
            // tag but keep that width.
            if (WriteText(_names[index], ref _nameTexts[index], node.Header))
            {
                _nameDirty[index] = true;
                RefitTag(index);
            }
            bool hasValue = !string.IsNullOrEmpty(node.Sub);
            // Read before WriteEnabled so the value text being switched on or off refits the tag
            // even when the text itself is unchanged.
            int shown = _valueShown[index];
            bool textChanged = WriteText(_values[index], ref _valueTexts[index], node.Sub);
            WriteEnabled(_values[index], ref _valueShown[index], hasValue);
            if (textChanged || shown != _valueShown[index])
            {
                RefitTag(index);
            }
            // Placement runs once after all marks, so several changes in one call cost one pass.
            PlaceTags();
        }

        public void SetNodeClass(int index, int nodeClass)
        {
            // The uint casts make negative indices and classes fail the same upper-bound test; an
            // out-of-range class leaves colours as they were.
            if ((uint)index >= NodeCount || (uint)nodeClass >= (uint)_classColours.Length
                || !Alive)
            {
                return;
            }

            // One class colour goes to edge, stem, dot and value text; the name text is not
            // recoloured here.
            Color colour = _classColours[nodeClass];
            WriteColor(_edges[index], ref _edgeColours[index], colour);
            WriteColor(_stems[index], ref _stemColours[index], colour);
            WriteColor(_dots[index], ref _dotColours[index], colour);
            WriteColor(_values[index], ref _valueColours[index], colour);
        }

        public void PlayNodeAppear(int index)
        {
            // Out-of-range indices are ignored; each node triggers its own animator with its own
            // parameter cache.
            if ((uint)index < NodeCount)
            {
                TriggerPooled(_animators[index], ref _parameters[index], "Appear");
            }
        }

        public void HideNode(int index)
        {
            if ((uint)index < NodeCount)
            {
                TriggerPooled(_animators[index], ref _parameters[index], "Hide");
            }
        }

        public void SetTotal(string text, bool visible)
        {
            WriteText(_total, ref _totalText, text);
            // Visibility is alpha only, 1 or 0 on the optional group; the text is written either
            // way.
            WriteAlpha(_totalGroup, visible ? 1f : 0f);
        }

        public void PlayShow()
        {
            Play(HudMotionCue.Show);
        }

        public void PlayHide()
        {
            Play(HudMotionCue.Hide);
        }

        protected override void Drive(HudMotionCue cue)
        {
            // Only Show and Hide map to animator triggers; any other cue does nothing here.
            switch (cue)
            {
                case HudMotionCue.Show:
                    Trigger("Show");
                    break;
                case HudMotionCue.Hide:
                    Trigger("Hide");
                    break;
            }
        }

        // A node is on screen when it is inside the count and flagged visible; a change
        // reruns placement from that index.
        private void Show(int index)
        {
            GameObject node = _nodeObjects[index];
            ref int active = ref _active[index];
            // Placement is redone from this index only when WriteActive reports a change, since a
            // plate appearing or vanishing affects only later tags.
            if (WriteActive(node, ref active, index < _count && _visible[index] != 0))
            {
                PlaceFrom(index);
            }
        }

        // The rest point and the connector that is always one segment from the root to that
        // point. False when nothing moved or the point is not finite.
        private bool Place(int index, Vector2 point)
        {
            Vector2 previous = _points[index];
            if (point.x == previous.x && point.y == previous.y
                || !Finite(point.x) || !Finite(point.y))
            {
                return false;
            }
            _points[index] = point;
            _nodes[index].anchoredPosition = point;
            RectTransform line = _lines[index];
            // The line is offset back by -point from the node, stretched to the point's length and
            // rotated toward it; for example, point (3, 4) gives length 5 and angle atan2(4, 3),
            // about 53.13 degrees.
            line.anchoredPosition = -point;
            line.sizeDelta = new Vector2(point.magnitude, line.sizeDelta.y);
            line.localEulerAngles = new Vector3(0f, 0f,
                Mathf.Atan2(point.y, point.x) * Mathf.Rad2Deg);
            return true;
        }

        // Changed content: the tag is measured again at the next placement.
        private void RefitTag(int index)
        {
            // Measurement is deferred to PlaceTags, which fits a dirty tag only while its node is
            // active in the hierarchy; otherwise the tag stays dirty for a later pass.
            _tagDirty[index] = true;
            PlaceFrom(index);
        }

        // What may have moved since the last arrangement starts where this says, and indices
        // below it are never rewritten.
        private void PlaceFrom(int index)
        {
            // Keeps the minimum, so marks at 7 then 3 leave 3.
            if (index < _placeFrom)
            {
                _placeFrom = index;
            }
        }

        // The tags: each at its rest point, kept inside the root's horizontal edges, then
        // nudged past every plate placed before it. The whole pass is a no-op without a
        // PlaceFrom since the last arrangement.
        private void PlaceTags()
        {
            int from = _placeFrom;
            if (from >= NodeCount || !Alive)
            {
                return;
            }
            _placeFrom = NodeCount;

            Rect box = _root.rect;
            if (box.x != _box.x || box.y != _box.y
                || box.width != _box.width || box.height != _box.height)
            {
                // A resize moves the root's centre and edges, so the pass restarts at 0 whatever
                // was marked.
                from = 0;
            }
            _box = box;
            float left = box.xMin + TagEdgeMargin;
            float right = box.xMax - TagEdgeMargin;
            Vector2 centre = box.center;
            for (int i = from; i < NodeCount; i++)
            {
                // Cleared first so an inactive node leaves no stale plate for later tags to avoid.
                _placed[i] = false;
                if (_active[i] != 1)
                {
                    continue;
                }
                if (_tagDirty[i] && _nodeObjects[i].activeInHierarchy)
                {
                    FitTag(i);
                }
                Vector2 point = _nodes[i].anchoredPosition;
                Vector2 rest = _tagRests[i];
                Vector2 offset = _tagOffsets[i];
                Rect rect = _tagRects[i];
                // The tag's root-local origin is root centre plus node point plus offset and rest;
                // for example, centre (0, 0), point (100, 50), offset (0, 0) and rest (0, 20) give
                // (100, 70), so a rect of -40..40 by 0..20 spans x 60..140 and y 70..90.
                float x = centre.x + point.x + offset.x + rest.x;
                float y = centre.y + point.y + offset.y + rest.y;
                float minX = x + rect.xMin;
                float maxX = x + rect.xMax;
                float minY = y + rect.yMin;
                float maxY = y + rect.yMax;

                // Horizontal first: the root's edge moves x, the vertical stack moves y.
                float shiftX = 0f;
                // When the plate is wider than the span, the left edge wins and maxX stays past
                // right; for example, left 4 and minX -10 give shiftX 14.
                if (minX < left)
                {
                    shiftX = left - minX;
                }
                else if (maxX > right)
                {
                    shiftX = right - maxX;
                }
                minX += shiftX;
                maxX += shiftX;

                // Vertical: sweep until a full pass finds nothing to push, so a shifted
                // tag cannot come to rest inside another plate.
                float shiftY = 0f;
                bool nudged = true;
                while (nudged)
                {
                    nudged = false;
                    for (int j = 0; j < i; j++)
                    {
                        // Edges that merely touch do not count as overlap, and each test uses the
                        // already shifted bottom and top.
                        if (!_placed[j] || minX >= _plateMaxes[j].x || _plateMins[j].x >= maxX
                            || minY + shiftY >= _plateMaxes[j].y
                            || _plateMins[j].y >= maxY + shiftY)
                        {
                            continue;
                        }
                        // Lifts the tag's bottom to TagStackGap above that plate's top, so a tag
                        // at y 100..130 against a plate at 90..120 gets shiftY 28 and a bottom of
                        // 128. Because shiftY only grows and each push clears its plate by 8, no
                        // plate triggers twice, so the sweep ends after at most i pushes.
                        shiftY += (_plateMaxes[j].y - (minY + shiftY)) + TagStackGap;
                        nudged = true;
                    }
                }

                _placed[i] = true;
                _plateMins[i] = new Vector2(minX, minY + shiftY);
                _plateMaxes[i] = new Vector2(maxX, maxY + shiftY);
                // The authored rest plus the shifts only, written to the RectTransform only when
                // it differs from the last write.
                Vector2 nudge = new Vector2(rest.x + shiftX, rest.y + shiftY);
                if (nudge.x != _tagPositions[i].x || nudge.y != _tagPositions[i].y)
                {
                    _tagPositions[i] = nudge;
                    _tags[i].anchoredPosition = nudge;
                }

                // The stem's length is the tag's bottom minus the foot in node-local y, clamped at
                // zero; offset.y 0, nudge.y 40, rect.yMin -10 and a foot of 0 give 30.
                float length = Mathf.Max(0f, offset.y + nudge.y + rect.yMin - _stemFeet[i]);
                if (length != _stemLengths[i])
                {
                    _stemLengths[i] = length;
                    RectTransform stem = _stemRects[i];
                    stem.sizeDelta = new Vector2(stem.sizeDelta.x, length);
                }
            }
        }

        // The name's natural width, capped at the width of the wrap probe; the tag's layout
        // is rebuilt so its rect is read after the new content has been laid out.
        private void FitTag(int index)
        {
            // The name is re-measured only when its text changed, but the tag rect is re-read on
            // every fit.
            _tagDirty[index] = false;
            if (_nameDirty[index])
            {
                _nameDirty[index] = false;
                TextMeshProUGUI name = _names[index];
                if (float.IsNaN(_nameWrapWidths[index]))
                {
                    // The probe width is measured once per node and kept for later fits.
                    _nameWrapWidths[index] = name.GetPreferredValues(NameWrapProbe).x;
                }
                // Example: a natural width of 120 against a probe width of 90 yields 90, which
                // holds the label's LayoutElement at 90.
                float preferred = Mathf.Min(name.GetPreferredValues(_nameTexts[index]).x,
                    _nameWrapWidths[index]);
                if (preferred != _nameWidths[index])
                {
                    _nameWidths[index] = preferred;
                    _nameLayouts[index].preferredWidth = preferred;
                }
            }
            RectTransform tag = _tags[index];
            LayoutRebuilder.ForceRebuildLayoutImmediate(tag);
            // This cached rect feeds every later pass until the next fit.
            _tagRects[index] = tag.rect;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Builds a path relative to the node, such as node + "/Tag/Label/Name".
        /// </summary>
        private static string Child(string node, string child)
        {
            return node + "/" + child;
        }

        void IHudScanView.SetNode(int index, in HudScanNode node)
        {
            // Interface calls go through the public method, so both routes share the same checks
            // and placement.
            SetNode(index, node);
        }
    }
}
