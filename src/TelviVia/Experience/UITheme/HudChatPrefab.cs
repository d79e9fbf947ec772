/*
 * Replaces the stock chat panel with a themed one. The renderer builds an attachment bound to the
 * prefab's Plate, Rule, Log, Hint and Input nodes and passes it the stock visual paths found under
 * the stock chat canvas group. Text changes that take up space resize the panel through
 * HudChatWidth, so it hugs its content up to the prefab's starting width. The stock input field
 * keeps running: its nodes are never claimed, and one attachment at a time borrows it only to
 * switch off its background and fade its viewport, restoring both on release.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Adapts the exact Chat contract to the HUD. ChatPresentation, the core line
/// buffer, suppression routes, and real TMP_InputField remain owned elsewhere.
/// </summary>
public sealed class HudChatPrefabRenderer : HudPrefabRenderer
{
    public HudChatPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
        : base("Chat", source, parent) { }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
    {
        return new HudChatPrefabAttachment(binding, HudChatPrefabAttachment.StockPaths(HUDManager.Instance));
    }
}

internal sealed class HudChatPrefabAttachment : HudPrefabAttachment, IHudChatView
{
    /// <summary>
    /// Shared by every instance: the attachment that currently borrows the stock input field, or
    /// null when none does.
    /// </summary>
    private static HudChatPrefabAttachment? FieldHolder;

    private readonly RectTransform _root;
    private readonly CanvasGroup _group;
    private readonly Image _plate;
    private readonly Image _rule;
    private readonly TextMeshProUGUI _log;
    private readonly TextMeshProUGUI _hint;
    private readonly TextMeshProUGUI _input;

    private TMP_InputField? _field;
    private Image? _fieldBackground;
    private bool _backgroundEnabled;
    private CanvasGroup? _viewportGroup;
    private bool _viewportGroupAdded;
    private float _viewportAlpha;

    private string? _logText;
    private string? _hintText;
    private string? _inputText;
    /// <summary>
    /// Cached enabled states. The starting value -1 matches neither 1, which FitWidth reads as
    /// shown, nor 0.
    /// </summary>
    private int _hintShown = -1;
    private int _inputShown = -1;
    private int _plateShown = -1;
    private int _ruleShown = -1;

    // Hug-width state. The panel is 1/6-anchored, so its right edge stays put
    // while the content hugs the text; NaN primes the first publish.
    private readonly float _maxWidth;
    private readonly float _padding;
    private float _width = float.NaN;

    internal HudChatPrefabAttachment(HudPrefabBinding binding, System.Collections.Generic.IReadOnlyList<string> stockPaths)
        : base(binding, stockPaths)
    {
        _root = binding.Require<RectTransform>(string.Empty);
        _group = binding.Require<CanvasGroup>(string.Empty);
        _plate = binding.Require<Image>("Plate");
        _rule = binding.Require<Image>("Rule");
        _log = binding.RequireText("Log");
        _hint = binding.RequireText("Hint");
        _input = binding.RequireText("Input");
        // The prefab's authored width becomes the ceiling, and the layout group's horizontal
        // padding is added to each measured width.
        _maxWidth = _root != null ? _root.sizeDelta.x : 0f;
        var layout = _root != null ? _root.GetComponent<VerticalLayoutGroup>() : null;
        _padding = layout != null ? layout.padding.horizontal : 0f;
    }

    public void SetLog(string text)
    {
        if (WriteText(_log, ref _logText, text)) FitWidth();
    }

    public void SetHint(string text, bool shown)
    {
        var textChanged = WriteText(_hint, ref _hintText, text);
        WriteEnabled(_hint, ref _hintShown, shown);
        // Toggling the hint alone does not refit the panel; only a change to its text does.
        if (textChanged) FitWidth();
    }

    public void SetInput(string text, bool shown)
    {
        var wasShown = _inputShown;
        var textChanged = WriteText(_input, ref _inputText, text);
        WriteEnabled(_input, ref _inputShown, shown);
        // The input counts toward the content only while shown, so a change in its visibility also
        // refits.
        if (textChanged || wasShown != _inputShown) FitWidth();
    }

    public void SetAlpha(float alpha)
    {
        WriteAlpha(_group, alpha);
    }

    public void SetChrome(bool shown)
    {
        WriteEnabled(_plate, ref _plateShown, shown);
        WriteEnabled(_rule, ref _ruleShown, shown);
    }

    // The ceiling is the stock 1/6 panel. The floor is the hint's own width;
    // the input only counts toward the content while it is shown.
    private void FitWidth()
    {
        // Skips when there is no root, when Alive is false, or when the ceiling is not positive.
        // The negated test also rejects NaN.
        if (_root is null || !Alive || !(_maxWidth > 0f)) return;
        var contentPx = Preferred(_log);
        if (_inputShown == 1) contentPx = Mathf.Max(contentPx, Preferred(_input));
        contentPx += _padding;
        // Example: log 170px, input hidden, padding 12, hint 40px. Content is 182 and the floor is
        // 52, which rounds up to 192 under a 400px ceiling.
        var width = HudChatWidth.Compute(contentPx, Preferred(_hint) + _padding, _maxWidth);
        // _width starts as NaN, which equals nothing, so the first fit always writes.
        if (width == _width) return;
        _width = width;
        _root.sizeDelta = new Vector2(width, _root.sizeDelta.y);
    }

    private static float Preferred(TMPro.TMP_Text? text)
    {
        return text is not null ? text.preferredWidth : 0f;
    }

    internal static string[] StockPaths(HUDManager? hud)
    {
        var root = hud != null && hud.Chat != null ? hud.Chat.canvasGroup : null;
        if (root == null) return Array.Empty<string>();
        var rootTransform = root.transform;
        var log = hud!.chatText != null ? hud.chatText.transform : null;
        var inputRoot = hud.chatTextField != null ? hud.chatTextField.transform : null;
        var paths = new System.Collections.Generic.List<string>();
        for (var i = 0; i < rootTransform.childCount; i++)
        {
            var child = rootTransform.GetChild(i);
            // Only direct children that carry an Image are listed. A child is skipped if it
            // contains the log or the input field, so the branches holding them stay out of the
            // list.
            if (child.GetComponent<Image>() == null) continue;
            if (log != null && log.IsChildOf(child)) continue;
            if (inputRoot != null && inputRoot.IsChildOf(child)) continue;
            paths.Add(child.gameObject.name);
        }
        var logPath = log != null ? PathUnder(rootTransform, log) : null;
        // The log itself is listed by its slash path under the chat root instead.
        if (logPath != null) paths.Add(logPath);
        return paths.ToArray();
    }

    protected override void Drive(HudMotionCue cue)
    {
        // Cues other than Show and Hide leave the animator alone.
        switch (cue)
        {
            case HudMotionCue.Show: Trigger("Show"); break;
            case HudMotionCue.Hide: Trigger("Hide"); break;
        }
    }

    // Chat has one independent disable path: HUDManager.DisplayChatMessage
    // sets chatTextField.gameObject inactive and UseChat re-enables it. The
    // field is visual-only here and stock must own that lifecycle.
    protected override bool ClaimsStockNode(Transform node)
    {
        var hud = HUDManager.Instance;
        var field = hud != null ? hud.chatTextField : null;
        // IsChildOf is also true for the field itself, so the field and each of its ancestors stay
        // unclaimed. When there is no field, every node is claimed.
        return field == null || !field.transform.IsChildOf(node);
    }

    // The field's OnDeselect and CancelInput re-enable its own Image and
    // redraw, so the claim reaches the component rather than its node.
    // The first claiming attachment holds the borrow, later attachments leave
    // it alone, and only the holder releases it.
    protected override void ClaimOtherStock(Transform root)
    {
        if (ReferenceEquals(FieldHolder, this))
        {
            // While the borrowed field lives, keep its stock visuals off;
            // once it is gone, release the old borrow before claiming anew.
            if (_field != null)
            {
                // Only values that have drifted are rewritten, so a pass that finds them already
                // hidden writes nothing.
                if (_fieldBackground != null && _fieldBackground.enabled) _fieldBackground.enabled = false;
                if (_viewportGroup != null && _viewportGroup.alpha != 0f) _viewportGroup.alpha = 0f;
                return;
            }
            // _field compares as null once the field is destroyed, so the old borrow is restored
            // and this pass may claim again below.
            ReleaseOtherStock();
        }
        if (FieldHolder != null) return;
        var hud = HUDManager.Instance;
        var field = hud != null ? hud.chatTextField : null;
        if (field == null || root == null || !field.transform.IsChildOf(root)) return;
        FieldHolder = this;
        _field = field;
        _fieldBackground = field.GetComponent<Image>();
        if (_fieldBackground != null)
        {
            _backgroundEnabled = _fieldBackground.enabled;
            _fieldBackground.enabled = false;
        }
        var viewport = Viewport(field);
        // Without a viewport, only the background is borrowed. Release still works because the
        // viewport fields stay null.
        if (viewport == null) return;
        _viewportGroup = viewport.GetComponent<CanvasGroup>();
        // A CanvasGroup is added only when the viewport has none. This flag tells release to
        // destroy that group rather than restore a saved alpha.
        _viewportGroupAdded = _viewportGroup == null;
        if (_viewportGroupAdded) _viewportGroup = viewport.gameObject.AddComponent<CanvasGroup>();
        else _viewportAlpha = _viewportGroup!.alpha;
        _viewportGroup!.alpha = 0f;
    }

    protected override void ReleaseOtherStock()
    {
        if (!ReferenceEquals(FieldHolder, this)) return;
        FieldHolder = null;
        if (_fieldBackground != null) _fieldBackground.enabled = _backgroundEnabled;
        var group = _viewportGroup;
        if (group != null)
        {
            // DestroyImmediate removes the added group at once, so a later claim finds the
            // viewport without it.
            if (_viewportGroupAdded) UnityEngine.Object.DestroyImmediate(group);
            else group.alpha = _viewportAlpha;
        }
        _field = null;
        _fieldBackground = null;
        _viewportGroup = null;
        _viewportGroupAdded = false;
    }

    private static Transform? Viewport(TMP_InputField field)
    {
        var viewport = field.textViewport;
        if (viewport != null) return viewport;
        var text = field.textComponent;
        return text != null ? text.transform.parent : null;
    }

    /// <summary>
    /// Builds a path such as "A/B/Log" from root down to node. Returns null when node is the root
    /// itself or is not under it.
    /// </summary>
    private static string? PathUnder(Transform root, Transform node)
    {
        string? path = null;
        for (var current = node; current != null; current = current.parent)
        {
            if (current == root) return path;
            path = path == null ? current.gameObject.name : current.gameObject.name + "/" + path;
        }
        return null;
    }
}

/// <summary>
/// The panel's hug-width rule, kept pure: round the requested content width up
/// to whole retro texels so the stepped mesh still lands the grid, never past
/// the stock 1/6 ceiling, and never below the floor while content is shown.
/// </summary>
internal static class HudChatWidth
{
    /// <summary>
    /// One retro texel in pixels; widths round up to multiples of it.
    /// </summary>
    internal const float StepPx = 16f;

    internal static float Compute(float contentPx, float floorPx, float maxPx)
    {
        var desired = contentPx > floorPx ? contentPx : floorPx;
        // With no content and no floor, or with NaN, the panel gets the full ceiling instead of a
        // zero width.
        if (!(desired > 0f)) return maxPx;
        // Example: 182 / 16 = 11.375, which ceils to 12 and gives 192. The result is then capped
        // at maxPx, so the ceiling itself need not be a multiple of 16.
        desired = MathF.Ceiling(desired / StepPx) * StepPx;
        return desired < maxPx ? desired : maxPx;
    }
}
