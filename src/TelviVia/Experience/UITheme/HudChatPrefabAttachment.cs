/*
 * Drives a themed chat panel whose setters push log, hint and input text and visibility into the
 * bound prefab and refit the root width through HudChatWidth. StockPaths chooses which of the
 * game's own chat children the theme covers: children that carry an Image but hold neither the log
 * nor the entry field, plus the log's own relative path. The game's input field is handled apart:
 * ClaimOtherStock lets a single instance at a time, tracked by the static FieldHolder, hide its
 * background image and zero its viewport alpha. It records the prior state so ReleaseOtherStock
 * can put it back.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

internal sealed class HudChatPrefabAttachment : HudPrefabAttachment, IHudChatView
{
    /// <summary>
    /// Set while one attachment holds the game's chat input field; every other instance returns
    /// early from ClaimOtherStock until it is released.
    /// </summary>
    private static HudChatPrefabAttachment? FieldHolder;

    private readonly RectTransform _root;
    private readonly CanvasGroup _group;
    private readonly Image _plate;
    private readonly Image _rule;
    private readonly TextMeshProUGUI _log;
    private readonly TextMeshProUGUI _hint;
    private readonly TextMeshProUGUI _input;

    /// <summary>
    /// Last text written to each element, passed by ref so WriteText can report whether anything
    /// changed.
    /// </summary>
    private string? _logText;
    private string? _hintText;
    private string? _inputText;
    /// <summary>
    /// Authored root width, used as the upper bound for fitting; it stays 0 when the root is
    /// missing, which disables FitWidth.
    /// </summary>
    private readonly float _maxWidth;
    /// <summary>
    /// Horizontal layout padding, added to every measured text width so the fitted box includes its
    /// margins.
    /// </summary>
    private readonly float _padding;

    /// <summary>
    /// State captured on claim so release can restore it: the background's original enabled flag,
    /// whether the viewport CanvasGroup was added here, and its original alpha.
    /// </summary>
    private TMP_InputField? _field;
    private Image? _fieldBackground;
    private bool _backgroundEnabled;
    private CanvasGroup? _viewportGroup;
    private bool _viewportGroupAdded;
    private float _viewportAlpha;

    /// <summary>
    /// -1 marks "not yet written"; FitWidth treats _inputShown == 1 as the input being visible.
    /// </summary>
    private int _hintShown = -1;
    private int _inputShown = -1;
    private int _plateShown = -1;
    private int _ruleShown = -1;
    /// <summary>
    /// NaN never compares equal, so the first fitted width is always applied.
    /// </summary>
    private float _width = float.NaN;

    internal HudChatPrefabAttachment(HudPrefabBinding binding, IReadOnlyList<string> stockPaths) : base(binding, stockPaths)
    {
        _root = binding.Require<RectTransform>(string.Empty);
        _group = binding.Require<CanvasGroup>(string.Empty);
        _plate = binding.Require<Image>("Plate");
        _rule = binding.Require<Image>("Rule");
        _log = binding.RequireText("Log");
        _hint = binding.RequireText("Hint");
        _input = binding.RequireText("Input");
        _maxWidth = _root != null ? _root.sizeDelta.x : 0f;
        VerticalLayoutGroup? layout = _root != null ? _root.GetComponent<VerticalLayoutGroup>() : null;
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
        // Only a text change refits, because the hint's width is measured as the floor whether or
        // not it is shown.
        bool changed = WriteText(_hint, ref _hintText, text);
        WriteEnabled(_hint, ref _hintShown, shown);
        if (changed)
        {
            FitWidth();
        }
    }

    public void SetInput(string text, bool shown)
    {
        // Kept so that toggling input visibility alone also refits, since FitWidth counts the
        // input width only while it is shown.
        int prior = _inputShown;
        bool changed = WriteText(_input, ref _inputText, text);
        WriteEnabled(_input, ref _inputShown, shown);
        if (changed || prior != _inputShown)
        {
            FitWidth();
        }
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

    private void FitWidth()
    {
        if (_root == null || !Alive || _maxWidth <= 0f)
        {
            return;
        }
        // Example: log 250, hidden input, hint 100, padding 20 gives Compute(270, 120, max), which
        // rounds 270 up to 272.
        float log = Preferred(_log);
        if (_inputShown == 1)
        {
            log = Mathf.Max(log, Preferred(_input));
        }
        float fit = HudChatWidth.Compute(log + _padding, Preferred(_hint) + _padding, _maxWidth);
        // An unchanged width leaves sizeDelta untouched.
        if (fit == _width)
        {
            return;
        }
        _width = fit;
        _root.sizeDelta = new Vector2(fit, _root.sizeDelta.y);
    }

    private static float Preferred(TMP_Text? text)
    {
        return text == null ? 0f : text.preferredWidth;
    }

    internal static string[] StockPaths(HUDManager? hud)
    {
        CanvasGroup? chat = hud != null && hud.Chat != null ? hud.Chat.canvasGroup : null;
        if (chat == null)
        {
            return Array.Empty<string>();
        }
        Transform chatParent = chat.transform;
        // hud cannot be null here, because a non-null chat group could only come from it.
        Transform? log = hud!.chatText != null ? hud.chatText.transform : null;
        Transform? entry = hud.chatTextField != null ? hud.chatTextField.transform : null;

        List<string> paths = new();
        for (int i = 0; i < chatParent.childCount; i++)
        {
            Transform child = chatParent.GetChild(i);
            if (child.GetComponent<Image>() == null)
            {
                continue;
            }
            // Children that contain the log or the entry field are skipped; the log is added below
            // by its full path instead.
            if (log != null && log.IsChildOf(child))
            {
                continue;
            }
            if (entry != null && entry.IsChildOf(child))
            {
                continue;
            }
            paths.Add(child.gameObject.name);
        }
        if (log != null)
        {
            string? logPath = PathUnder(chatParent, log);
            if (logPath != null)
            {
                paths.Add(logPath);
            }
        }
        return paths.ToArray();
    }

    /// <summary>
    /// Maps the Show and Hide cues to animator triggers; any other cue is ignored.
    /// </summary>
    protected override void Drive(HudMotionCue cue)
    {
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

    protected override bool ClaimsStockNode(Transform node)
    {
        HUDManager? hud = HUDManager.Instance;
        TMP_InputField? entry = hud != null ? hud.chatTextField : null;
        // Refuses any node that contains the entry field, so the field's ancestors are never
        // claimed; with no field, every node is accepted.
        return entry == null || !entry.transform.IsChildOf(node);
    }

    protected override void ClaimOtherStock(Transform root)
    {
        // The holder reasserts the hidden background and zero alpha each call. If the held field
        // compares null, as a destroyed Unity object does, it releases and tries to claim again.
        if (FieldHolder == this)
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
            ReleaseOtherStock();
        }
        if (FieldHolder != null)
        {
            return;
        }

        HUDManager? hud = HUDManager.Instance;
        TMP_InputField? entry = hud != null ? hud.chatTextField : null;
        // A claim is made only when the entry field lies under this attachment's root.
        if (entry == null || root == null || !entry.transform.IsChildOf(root))
        {
            return;
        }

        FieldHolder = this;
        _field = entry;
        _fieldBackground = entry.GetComponent<Image>();
        if (_fieldBackground != null)
        {
            _backgroundEnabled = _fieldBackground.enabled;
            _fieldBackground.enabled = false;
        }
        // Without a viewport the claim stands with only the background hidden.
        Transform? viewport = Viewport(entry);
        if (viewport == null)
        {
            return;
        }
        _viewportGroup = viewport.GetComponent<CanvasGroup>();
        // Records whether the group was created here, so release destroys it rather than restoring
        // an alpha.
        _viewportGroupAdded = _viewportGroup == null;
        if (_viewportGroupAdded)
        {
            _viewportGroup = viewport.gameObject.AddComponent<CanvasGroup>();
        }
        else
        {
            _viewportAlpha = _viewportGroup!.alpha;
        }
        _viewportGroup.alpha = 0f;
    }

    protected override void ReleaseOtherStock()
    {
        // Only the current holder restores anything, so a release from another instance does
        // nothing.
        if (FieldHolder != this)
        {
            return;
        }
        FieldHolder = null;
        if (_fieldBackground != null)
        {
            _fieldBackground.enabled = _backgroundEnabled;
        }
        CanvasGroup? group = _viewportGroup;
        if (group != null)
        {
            if (_viewportGroupAdded)
            {
                UnityEngine.Object.DestroyImmediate(group);
            }
            else
            {
                group.alpha = _viewportAlpha;
            }
        }
        _field = null;
        _fieldBackground = null;
        _viewportGroup = null;
        _viewportGroupAdded = false;
    }

    /// <summary>
    /// Falls back to the text component's parent when the field has no textViewport assigned.
    /// </summary>
    private static Transform? Viewport(TMP_InputField field)
    {
        RectTransform? viewport = field.textViewport;
        if (viewport != null)
        {
            return viewport;
        }
        TMP_Text? glyph = field.textComponent;
        return glyph != null ? glyph.transform.parent : null;
    }

    /// <summary>
    /// Builds a slash path by walking up and prepending names, e.g. root &gt; Panel &gt; Log gives
    /// "Panel/Log". It returns null when node is not under root, or when node is root.
    /// </summary>
    private static string? PathUnder(Transform root, Transform node)
    {
        string? path = null;
        for (Transform? at = node; at != null; at = at.parent)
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
