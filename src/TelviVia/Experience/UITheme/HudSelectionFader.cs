using System;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

// SURFACE HUD-6: the selected square's linear alpha fade over the hotbar's
// slots (parked slots skipped).
internal sealed class HudPrefabSelectionFader : MonoBehaviour {
    internal const float AlphaPerSecond = 10f;

    // Handles into the same per-member slots the target cache indexes.
    private CanvasGroup[] _selected;
    private CanvasGroup[] _frames;
    private CanvasGroup[] _indices;
    private float[] _targets;

    // Rests the triad: the glint at alpha, frame and number at its complement.
    internal static void Pose(CanvasGroup selected, CanvasGroup frame, CanvasGroup index, float alpha) {
        selected.alpha = alpha;
        frame.alpha = 1f - alpha;
        index.alpha = 1f - alpha;
    }

    // The fader's rest predicate (and the fast path that must agree with it):
    // all three groups at the triad.
    internal static bool IsPosed(CanvasGroup selected, CanvasGroup frame, CanvasGroup index, float alpha) {
        return selected.alpha == alpha && frame.alpha == 1f - alpha && index.alpha == 1f - alpha;
    }

    // A member is held while any of its three groups is suppressed.
    internal static bool IsHeld(CanvasGroup selected, CanvasGroup frame, CanvasGroup index) {
        return HudSuppressionRegistry.IsSuppressed(selected) || HudSuppressionRegistry.IsSuppressed(frame) ||
               HudSuppressionRegistry.IsSuppressed(index);
    }

    internal void Bind(CanvasGroup[] selected, CanvasGroup[] frames, CanvasGroup[] indices, float[] targets) {
        _selected = selected;
        _frames = frames;
        _indices = indices;
        _targets = targets;
    }

    private void Update() => Advance(Time.unscaledDeltaTime);

    internal void Advance(float deltaTime) {
        var moving = false;
        if (_selected != null) {
            var step = deltaTime * AlphaPerSecond;
            for (var i = 0; i < _selected.Length; i++) {
                var target = _targets[i];
                var group = _selected[i];
                if (float.IsNaN(target) || group == null || IsHeld(group, _frames[i], _indices[i])) continue;
                var alpha = group.alpha;
                if (alpha != target) {
                    alpha = alpha < target ? Math.Min(alpha + step, target) : Math.Max(alpha - step, target);
                    Pose(group, _frames[i], _indices[i], alpha);
                    moving |= alpha != target;
                }
            }
        }

        if (!moving) enabled = false;
    }
}

// SURFACE HUD-7: the loading screen surface.
public sealed class HudLoadingPrefabRenderer : HudPrefabRenderer {
    public HudLoadingPrefabRenderer(IHudPrefabSource source, Func<Transform> parent) : base("Loading", source, parent) { }

    // The stock children this surface carries: the four stock loading graphics.
    internal static readonly string[] StockChildren = { "DarkenScreen", "TextBG", "LoadText", "LoadTextB" };

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding) => new HudLoadingPrefabAttachment(binding);
}

internal sealed class HudLoadingPrefabAttachment : HudPrefabAttachment, IHudLoadingView {
    private readonly TMPro.TextMeshProUGUI _status;
    private readonly TMPro.TextMeshProUGUI _hint;
    private readonly TMPro.TextMeshProUGUI _moon;
    private readonly TMPro.TextMeshProUGUI _weather;
    private readonly Animator _animator;
    private string _statusText;
    private string _hintText;
    private string _moonText;
    private string _weatherText;
    private int _hintActive = -1;
    private int _weatherActive = -1;
    private int _rootActive = -1;

    internal HudLoadingPrefabAttachment(HudPrefabBinding binding)
        : base(binding, HudLoadingPrefabRenderer.StockChildren) {
        // Root carries the fade group for the host's motion; the bands are
        // present for the prefab's own reveal and fade.
        binding.Require<CanvasGroup>(string.Empty);
        binding.Require<Image>("TopBand");
        binding.Require<Image>("BottomBand");
        _animator = binding.Instance.GetComponent<Animator>();
        // The band strings: children of the top band, data-filled.
        _moon = binding.RequireText("TopBand/Moon");
        _weather = binding.RequireText("TopBand/Weather");
        _hint = binding.RequireText("Hint");
        _status = binding.RequireText("Status");
        // Start hidden: the Show cue is the single opener.
        WriteActive(Instance, ref _rootActive, false);
    }

    public void SetStatus(string text) {
        WriteText(_status, ref _statusText, text);
    }

    public void SetHint(string text) {
        WriteText(_hint, ref _hintText, text);
        WriteActive(_hint == null ? null : _hint.gameObject, ref _hintActive, !string.IsNullOrEmpty(text));
    }

    public void SetMoon(string text) {
        WriteText(_moon, ref _moonText, text);
    }

    public void SetWeather(string text) {
        WriteText(_weather, ref _weatherText, text);
        WriteActive(_weather == null ? null : _weather.gameObject, ref _weatherActive, !string.IsNullOrEmpty(text));
    }

    protected override void Drive(HudMotionCue cue) {
        // Only the host's two transitions reach this surface: Show activates
        // the root and opens it, Hide closes it.
        switch (cue) {
            case HudMotionCue.Show:
                WriteActive(Instance, ref _rootActive, true);
                Trigger("Show");
                if (_animator is not null && _animator.isActiveAndEnabled) _animator.Update(0f);
                break;
            case HudMotionCue.Hide:
                Trigger("Hide");
                break;
        }
    }
}
