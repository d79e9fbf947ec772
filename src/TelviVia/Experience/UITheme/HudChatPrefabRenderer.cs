/*
 * Replaces the stock chat panel with a prefab view. The renderer hands each binding to a
 * HudChatPrefabAttachment, which resolves the prefab's components once at construction and then
 * only mirrors what the chat code pushes through the IHudChatView setters. Each text or visibility
 * change that can alter the needed width re-runs FitWidth, which measures the texts and asks
 * HudChatWidth for a stepped width capped at the prefab's authored width. StockPaths names the
 * stock panel's image children for the base class to take over. The stock input field stays live
 * but hidden, and a static holder lets only one attachment hide it at a time and restore it on
 * release.
 */
namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// Prefab-based replacement for the stock chat panel. The prefab provides
    /// Plate, Rule, Log, Hint and Input children.
    /// </summary>
    public sealed class HudChatPrefabRenderer : HudPrefabRenderer
    {
        public HudChatPrefabRenderer(IHudPrefabSource source, System.Func<UnityEngine.Transform> parent)
            : base("Chat", source, parent)
        {
        }

        internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
        {
            // StockPaths reads HUDManager.Instance when the attachment is made, so the stock nodes
            // listed are those present at bind time.
            return new HudChatPrefabAttachment(binding, HudChatPrefabAttachment.StockPaths(HUDManager.Instance));
        }
    }

    /// <summary>
    /// Passive adapter over the chat prefab: the existing chat code keeps
    /// ownership of timing, input and history and drives the view through
    /// these setters.
    /// </summary>
    internal sealed class HudChatPrefabAttachment : HudPrefabAttachment, IHudChatView
    {
        /// <summary>
        /// Static, so every attachment shares it: it records which instance has the stock input
        /// field hidden, and ClaimOtherStock will not claim while another instance holds it.
        /// </summary>
        private static HudChatPrefabAttachment FieldHolder;
        private readonly UnityEngine.RectTransform _root;
        private readonly UnityEngine.CanvasGroup _group;
        private readonly TMPro.TextMeshProUGUI _log;
        private readonly TMPro.TextMeshProUGUI _hint;
        private readonly TMPro.TextMeshProUGUI _input;
        /// <summary>
        /// Cached values passed to WriteText by reference; the setters treat its bool result as
        /// "text changed" and refit only then.
        /// </summary>
        private string _logText;
        private string _hintText;
        private string _inputText;
        /// <summary>
        /// Width the prefab root was authored with, read once from sizeDelta.x. FitWidth never sets
        /// a wider width, and it does nothing when this is zero or less, for example when the root
        /// is missing.
        /// </summary>
        private readonly float _maxWidth;
        /// <summary>
        /// Horizontal padding of the root's VerticalLayoutGroup, or 0 without one. It is added to
        /// each measured text width so the text plus padding fits inside the panel.
        /// </summary>
        private readonly float _padding;
        /// <summary>
        /// Saved stock input-field state, filled only while this instance is FieldHolder and
        /// cleared on release so a later claim starts from scratch.
        /// </summary>
        private TMPro.TMP_InputField _field;
        private UnityEngine.UI.Image _fieldBackground;
        private bool _backgroundEnabled;
        private UnityEngine.CanvasGroup _viewportGroup;
        private bool _viewportGroupAdded;
        private float _viewportAlpha;
        /// <summary>
        /// Both start at -1, which matches neither state; FitWidth counts the input width only when
        /// _inputShown is 1.
        /// </summary>
        private int _hintShown = -1;
        private int _inputShown = -1;
        /// <summary>
        /// NaN never equals any width, so the first FitWidth always writes sizeDelta; later calls
        /// skip the write when the stepped width is unchanged.
        /// </summary>
        private float _width = float.NaN;

        internal HudChatPrefabAttachment(HudPrefabBinding binding, System.Collections.Generic.IReadOnlyList<string> stockPaths)
            : base(binding, stockPaths)
        {
            // Both of these are requested with an empty path, while the lookups that follow name
            // the prefab's children.
            _root = binding.Require<UnityEngine.RectTransform>(string.Empty);
            _group = binding.Require<UnityEngine.CanvasGroup>(string.Empty);
            // Required only so a broken prefab fails at bind time; the adapter
            // does not drive these images.
            binding.Require<UnityEngine.UI.Image>("Plate");
            binding.Require<UnityEngine.UI.Image>("Rule");
            _log = binding.RequireText("Log");
            _hint = binding.RequireText("Hint");
            _input = binding.Require<TMPro.TextMeshProUGUI>("Input");
            _maxWidth = _root != null ? _root.sizeDelta.x : 0f;
            UnityEngine.UI.VerticalLayoutGroup layout = _root != null
                ? _root.GetComponent<UnityEngine.UI.VerticalLayoutGroup>()
                : null;
            _padding = layout != null ? layout.padding.horizontal : 0f;
        }

        public void SetLog(string text)
        {
            if (WriteText(_log, ref _logText, text))
            {
                FitWidth();
            }
        }

        public void SetHint(string text, bool shown)
        {
            // A change in hint visibility alone does not refit, because FitWidth uses the hint
            // width as the floor whether or not the hint is shown.
            bool textChanged = WriteText(_hint, ref _hintText, text);
            WriteEnabled(_hint, ref _hintShown, shown);
            if (textChanged)
            {
                FitWidth();
            }
        }

        public void SetInput(string text, bool shown)
        {
            // The previous visibility is kept because the input width counts only while the input
            // is shown. Showing or hiding it must therefore refit even when the text is unchanged.
            int shownBefore = _inputShown;
            bool textChanged = WriteText(_input, ref _inputText, text);
            WriteEnabled(_input, ref _inputShown, shown);
            if (textChanged || shownBefore != _inputShown)
            {
                FitWidth();
            }
        }

        public void SetAlpha(float alpha)
        {
            // Fades the whole prefab through its CanvasGroup; the width is not affected.
            WriteAlpha(_group, alpha);
        }

        private void FitWidth()
        {
            // Returns early when there is no root, when the attachment is no longer Alive, or when
            // _maxWidth is not positive; the negated test also catches NaN.
            if (ReferenceEquals(_root, null) || !Alive || !(_maxWidth > 0f))
            {
                return;
            }
            float needed = Preferred(_log);
            if (_inputShown == 1)
            {
                needed = UnityEngine.Mathf.Max(needed, Preferred(_input));
            }
            // Example: log 150, input hidden, hint 90, padding 20. The content is 170 and the
            // floor 110, so the width steps up to 176 (11 steps of 16) and is then capped at
            // _maxWidth.
            float width = HudChatWidth.Compute(needed + _padding, Preferred(_hint) + _padding, _maxWidth);
            if (width == _width)
            {
                return;
            }
            _width = width;
            _root.sizeDelta = new UnityEngine.Vector2(width, _root.sizeDelta.y);
        }

        private static float Preferred(TMPro.TMP_Text text)
        {
            // A missing text element counts as zero width instead of being read.
            return ReferenceEquals(text, null) ? 0f : text.preferredWidth;
        }

        internal static string[] StockPaths(HUDManager hud)
        {
            UnityEngine.CanvasGroup stock = hud != null && hud.Chat != null ? hud.Chat.canvasGroup : null;
            if (stock == null)
            {
                return System.Array.Empty<string>();
            }
            UnityEngine.Transform stockRoot = stock.transform;
            UnityEngine.Transform bezel = hud.chatText != null ? hud.chatText.transform : null;
            UnityEngine.Transform viewport = hud.chatTextField != null ? hud.chatTextField.transform : null;
            System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>();
            // Collect the panel's image-bearing children, except those holding
            // the chat text or the input field; the chat text's own path follows.
            for (int c = 0; c < stockRoot.childCount; c++)
            {
                UnityEngine.Transform child = stockRoot.GetChild(c);
                // Children without an Image are left out. Each path added is only the child's
                // name, so it is relative to the stock root.
                if (child.GetComponent<UnityEngine.UI.Image>() == null)
                {
                    continue;
                }
                // IsChildOf is also true for the transform itself, so a child that is the chat
                // text, or contains it, is skipped here and added below by its full path.
                if (bezel != null && bezel.IsChildOf(child))
                {
                    continue;
                }
                if (viewport != null && viewport.IsChildOf(child))
                {
                    continue;
                }
                paths.Add(child.gameObject.name);
            }
            // The chat text path is added only when the text sits under the stock root; otherwise
            // PathUnder returns null.
            string viewportPath = bezel != null ? PathUnder(stockRoot, bezel) : null;
            if (viewportPath != null)
            {
                paths.Add(viewportPath);
            }
            return paths.ToArray();
        }

        protected override void Drive(HudMotionCue cue)
        {
            // Only Show and Hide map to prefab triggers of the same name; any other cue is
            // ignored.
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

        // A stock node is claimed unless it holds the chat input field, which
        // stays live for typing.
        protected override bool ClaimsStockNode(UnityEngine.Transform node)
        {
            HUDManager hud = HUDManager.Instance;
            TMPro.TMP_InputField field = hud != null ? hud.chatTextField : null;
            // With no stock input field, every node is claimed. Otherwise the field's own node and
            // every node containing it are left to the stock UI.
            return field == null || !field.transform.IsChildOf(node);
        }

        // The input field stays in use but is hidden: its background image is
        // disabled and its text viewport is faded out through a CanvasGroup.
        // Only one attachment holds the field at a time; the previous state is
        // restored on release.
        protected override void ClaimOtherStock(UnityEngine.Transform root)
        {
            // The holder re-applies the hidden state on each call. Anything that re-enabled the
            // background or raised the viewport alpha since the last call is undone.
            if (ReferenceEquals(FieldHolder, this))
            {
                if (_field != null)
                {
                    if (_fieldBackground != null && _fieldBackground.enabled)
                    {
                        _fieldBackground.enabled = false;
                    }
                    if (_viewportGroup != null && _viewportGroup.alpha != 0f)
                    {
                        _viewportGroup.alpha = 0f;
                    }
                    return;
                }
                // The held field is gone: release it and claim again.
                ReleaseOtherStock();
            }
            // Another attachment holds the field, so this one leaves it untouched.
            if (FieldHolder != null)
            {
                return;
            }
            HUDManager hud = HUDManager.Instance;
            TMPro.TMP_InputField field = hud != null ? hud.chatTextField : null;
            // The field is taken only when it lies under the root being claimed.
            if (field == null || root == null || !field.transform.IsChildOf(root))
            {
                return;
            }
            FieldHolder = this;
            _field = field;
            _fieldBackground = field.GetComponent<UnityEngine.UI.Image>();
            if (_fieldBackground != null)
            {
                // The prior enabled state is saved so that release restores it rather than forcing
                // it on.
                _backgroundEnabled = _fieldBackground.enabled;
                _fieldBackground.enabled = false;
            }
            UnityEngine.Transform viewport = Viewport(field);
            // With no viewport the field is still held, with only its background hidden.
            if (viewport == null)
            {
                return;
            }
            _viewportGroup = viewport.GetComponent<UnityEngine.CanvasGroup>();
            // Remembers whether the CanvasGroup was added here, so release removes it rather than
            // restoring an alpha that was never saved.
            _viewportGroupAdded = _viewportGroup == null;
            if (_viewportGroupAdded)
            {
                _viewportGroup = viewport.gameObject.AddComponent<UnityEngine.CanvasGroup>();
            }
            else
            {
                _viewportAlpha = _viewportGroup.alpha;
            }
            _viewportGroup.alpha = 0f;
        }

        protected override void ReleaseOtherStock()
        {
            // Only the holder restores state; other instances return without touching the field.
            if (!ReferenceEquals(FieldHolder, this))
            {
                return;
            }
            FieldHolder = null;
            if (_fieldBackground != null)
            {
                _fieldBackground.enabled = _backgroundEnabled;
            }
            UnityEngine.CanvasGroup viewportGroup = _viewportGroup;
            if (viewportGroup != null)
            {
                // DestroyImmediate removes the added group at once. Destroy would keep it until
                // the frame ends, and a claim in the same frame would find it there and treat it
                // as pre-existing with alpha 0.
                if (_viewportGroupAdded)
                {
                    // Remove the CanvasGroup this attachment added.
                    UnityEngine.Object.DestroyImmediate(viewportGroup);
                }
                else
                {
                    viewportGroup.alpha = _viewportAlpha;
                }
            }
            _field = null;
            _fieldBackground = null;
            _viewportGroup = null;
            _viewportGroupAdded = false;
        }

        private static UnityEngine.Transform Viewport(TMPro.TMP_InputField field)
        {
            // textViewport is used first. Without it, the parent of the text component is used,
            // and the result is null when neither is set.
            UnityEngine.RectTransform viewport = field.textViewport;
            if (viewport != null)
            {
                return viewport;
            }
            TMPro.TMP_Text text = field.textComponent;
            return text != null ? text.transform.parent : null;
        }

        // Slash-separated path of node below root, or null when node is not
        // below root.
        private static string PathUnder(UnityEngine.Transform root, UnityEngine.Transform node)
        {
            // Walks upward from node and prepends each name; for example, root/Panel/Bezel/Text
            // gives Panel/Bezel/Text. If node is root itself, path is still null when root is
            // reached, so null is returned.
            string path = null;
            for (UnityEngine.Transform at = node; at != null; at = at.parent)
            {
                if (at == root)
                {
                    return path;
                }
                path = path == null ? at.gameObject.name : at.gameObject.name + "/" + path;
            }
            return null;
        }
    }

    /// <summary>
    /// Width rule for the chat panel: the wider of content and floor, rounded
    /// up to a fixed step so small text changes do not re-layout the panel,
    /// capped at the maximum width.
    /// </summary>
    internal static class HudChatWidth
    {
        internal const float StepPx = 16f;

        internal static float Compute(float contentPx, float floorPx, float maxPx)
        {
            // Example: content 120, floor 80, max 300. The width is 120, and 120/16 = 7.5 rounds
            // up to 8 steps, giving 128, which is below the cap, so 128 is returned.
            float width = contentPx > floorPx ? contentPx : floorPx;
            // Zero, negative or NaN widths give the full maximum width.
            if (!(width > 0f))
            {
                return maxPx;
            }
            width = System.MathF.Ceiling(width / StepPx) * StepPx;
            return width < maxPx ? width : maxPx;
        }
    }
}
