/*
 * Builds and drives the ControlTips prefab. The renderer hands each binding to a new attachment,
 * which binds twelve tip lines under "Lines" and a cursor with its ring, hold image and text.
 * SetLine and SetCursor push values into these parts and return early for an out-of-range index or
 * a prefab that is gone. LineRows reports how many rows a line's text wraps to; it measures once
 * and keeps the count until that line's text changes. Drive ignores every motion cue.
 */
using System;

namespace TelviVia.Experience.UITheme
{
    public sealed class HudControlTipsPrefabRenderer : HudPrefabRenderer
    {
        public HudControlTipsPrefabRenderer(IHudPrefabSource source, Func<UnityEngine.Transform> parent)
            : base("ControlTips", source, parent) { }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) =>
            new HudControlTipsPrefabAttachment(binding);
    }

    // Behavior for the ControlTips prefab: twelve tip lines in a vertical layout, and a cursor with its
    // ring, hold fill and text.
    internal sealed class HudControlTipsPrefabAttachment : HudPrefabAttachment, IHudControlTipsView
    {
        private const int LineCount = 12;

        private readonly UnityEngine.GameObject[] _lines = new UnityEngine.GameObject[LineCount];
        private readonly UnityEngine.CanvasGroup[] _lineGroups = new UnityEngine.CanvasGroup[LineCount];
        private readonly TMPro.TextMeshProUGUI[] _lineTexts = new TMPro.TextMeshProUGUI[LineCount];
        private readonly UnityEngine.RectTransform _cursor;
        private readonly UnityEngine.CanvasGroup _cursorGroup;
        private readonly UnityEngine.UI.Image _hold;
        private readonly TMPro.TextMeshProUGUI _cursorText;

        /// <summary>
        /// LineRows treats only state 1 as a shown line.
        /// </summary>
        private readonly int[] _active = UnsetStates(LineCount);
        private readonly string[] _texts = new string[LineCount];
        /// <summary>
        /// Cached row count per line, where 0 means not measured yet.
        /// </summary>
        private readonly int[] _rows = new int[LineCount];
        private string _cursorTip;
        /// <summary>
        /// NaN coordinates never compare equal, so the first finite point is always applied.
        /// </summary>
        private UnityEngine.Vector2 _point = new UnityEngine.Vector2(float.NaN, float.NaN);
        private float _holdFill = float.NaN;

        internal HudControlTipsPrefabAttachment(HudPrefabBinding binding) : base(binding)
        {
            binding.Require<UnityEngine.RectTransform>("Lines");
            binding.Require<UnityEngine.UI.VerticalLayoutGroup>("Lines");
            for (var i = 0; i < LineCount; i++)
            {
                var line = HudPrefabContract.ControlTipsPath.Line(i);
                var root = binding.Require<UnityEngine.RectTransform>(line);
                _lines[i] = root != null ? root.gameObject : null;
                _lineGroups[i] = binding.Require<UnityEngine.CanvasGroup>(line);
                _lineTexts[i] = binding.RequireText(line + "/Text");
            }

            _cursor = binding.Require<UnityEngine.RectTransform>("Cursor");
            _cursorGroup = binding.Require<UnityEngine.CanvasGroup>("Cursor");
            binding.Require<UnityEngine.UI.Image>("Cursor/Ring");
            _hold = binding.Require<UnityEngine.UI.Image>("Cursor/Hold");
            _cursorText = binding.RequireText("Cursor/Text");
        }

        public void SetLine(int index, string text, float alpha, bool active)
        {
            // The uint cast also rejects negative indices; for example, -1 becomes 4294967295,
            // which is not below 12.
            if ((uint)index >= LineCount || !Alive) return;
            WriteActive(_lines[index], ref _active[index], active);
            // Changed text clears the cached row count, so LineRows measures the line again.
            if (WriteText(_lineTexts[index], ref _texts[index], text)) _rows[index] = 0;
            WriteAlpha(_lineGroups[index], alpha);
        }

        public void SetCursor(bool visible, UnityEngine.Vector2 point, float hold, string text)
        {
            if (!Alive) return;
            WriteAlpha(_cursorGroup, visible ? 1f : 0f);
            // The inequality test alone would accept NaN, because NaN differs from everything, so
            // non-finite points are rejected here and the cursor stays where it was.
            if ((point.x != _point.x || point.y != _point.y) && Finite(point.x) && Finite(point.y))
            {
                _point = point;
                _cursor.anchoredPosition = point;
            }
            WriteFill(_hold, ref _holdFill, hold);
            WriteText(_cursorText, ref _cursorTip, text);
        }

        public int LineRows(int index)
        {
            if ((uint)index >= LineCount || !Alive || _active[index] != 1) return 0;
            var cached = _rows[index];
            if (cached > 0) return cached;
            var text = _lineTexts[index];
            // Makes TextMeshPro regenerate the text now, so textInfo holds the line count for the
            // current text.
            text.ForceMeshUpdate(true, false);
            var info = text.textInfo;
            // Missing info or a count of 0 or 1 is stored as one row, so the cache always holds at
            // least 1 and the cached check above returns it next time; text that wraps to 3 lines
            // caches 3.
            cached = info != null && info.lineCount > 1 ? info.lineCount : 1;
            _rows[index] = cached;
            return cached;
        }

        /// <summary>
        /// ControlTips reacts to no motion cue.
        /// </summary>
        protected override void Drive(HudMotionCue cue)
        {
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
