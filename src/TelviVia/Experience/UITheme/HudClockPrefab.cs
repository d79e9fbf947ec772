/*
 * Drives the themed clock and compass strip: the animator's visible flag for show and hide, the
 * time text, the compass tape's scroll and a ship-leaving badge. Clock and compass fade separately
 * but share one root CanvasGroup. WriteParts therefore splits their requested alphas into a shared
 * root value and per-part ratios. Part groups are gathered once at construction, and any child
 * that lacks a CanvasGroup gets one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// Source and placement for the LC_G clock/compass.
/// </summary>
public sealed class HudClockPrefabRenderer : HudPrefabRenderer
{
    public HudClockPrefabRenderer(IHudPrefabSource source, Func<Transform> parent)
        : base("Clock", source, parent) { }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
    {
        return new HudClockPrefabAttachment(binding);
    }
}

internal sealed class HudClockPrefabAttachment : HudPrefabAttachment, IHudClockView
{
    private readonly CanvasGroup _root;
    private readonly RawImage _tape;
    private readonly TextMeshProUGUI _time;
    private readonly CanvasGroup _shipLeaving;
    private readonly CanvasGroup[] _compassParts;
    /// <summary>
    /// Holds the children of Container other than Compass and ShipLeaving; Compass's own children
    /// go into _compassParts.
    /// </summary>
    private readonly CanvasGroup[] _clockParts;
    private string? _timeText;
    private bool _shipLeavingShown;
    private int _visible = -1;
    private float _heading = float.NaN;
    private float _clockAlpha = 1f;
    private float _compassAlpha = 1f;

    internal HudClockPrefabAttachment(HudPrefabBinding binding)
        : base(binding)
    {
        _root = binding.Require<CanvasGroup>(string.Empty);
        var container = binding.Require<RectTransform>("Container");
        // The returned components are not kept.
        binding.Require<CanvasGroup>("Container");
        var compass = binding.Require<RectTransform>("Container/Compass");
        binding.Require<RectMask2D>("Container/Compass");
        _tape = binding.Require<RawImage>("Container/Compass/Tape");
        _time = binding.RequireText("Container/Time");
        binding.Require<Image>("Container/ShipLeaving");
        _shipLeaving = binding.Require<CanvasGroup>("Container/ShipLeaving");
        _compassParts = PartGroups(compass, null, null);
        _clockParts = PartGroups(container, compass, _shipLeaving is not null ? _shipLeaving.transform : null);
    }

    // Colon, pulse and position remain stock Animator rules. This only bridges
    // the exact visible / not-in-orbit boolean LC_G feeds that graph.
    public void SetVisible(bool animatorVisible)
    {
        var asInt = animatorVisible ? 1 : 0;
        if (asInt == _visible || !Alive) return;
        // The cache moves only when SetBool reports success, so a failed write is retried on the
        // next call.
        if (SetBool("visible", animatorVisible)) _visible = asInt;
    }

    public void SetAlpha(float alpha)
    {
        _clockAlpha = Unit(alpha);
        WriteParts();
    }

    public void SetCompassAlpha(float alpha)
    {
        _compassAlpha = Unit(alpha);
        WriteParts();
    }

    public void SetTime(string text)
    {
        WriteText(_time, ref _timeText, text);
    }

    public void SetShipLeaving(bool shown)
    {
        _shipLeavingShown = shown;
        WriteParts();
    }

    public void SetHeading(float uv)
    {
        // _heading starts as NaN, so the first real value always applies, while NaN input is
        // dropped.
        if (uv == _heading || float.IsNaN(uv) || !Alive) return;
        _heading = uv;
        // Shifts the tape texture sideways by uv while keeping a full-width view, which scrolls
        // the compass.
        _tape.uvRect = new Rect(uv, 0f, 1f, 1f);
    }

    protected override void Drive(HudMotionCue cue)
    {
        switch (cue)
        {
            // Intro shows the clock the same way as Show; other cues are ignored.
            case HudMotionCue.Show: case HudMotionCue.Intro: SetVisible(true); break;
            case HudMotionCue.Hide: SetVisible(false); break;
        }
    }

    private void WriteParts()
    {
        // Example: clock 0.4 and compass 0.2 give root 0.4, clock parts 1 and compass parts 0.5.
        // Nested CanvasGroup alphas multiply, so each ends at the value asked for. When both are
        // 0, everything is set to 0 and no division by zero occurs.
        var max = Math.Max(_clockAlpha, _compassAlpha);
        var clock = max > 0f ? _clockAlpha / max : 0f;
        var compass = max > 0f ? _compassAlpha / max : 0f;
        WriteAlpha(_root, max);
        // The badge follows the clock's ratio only while shown; otherwise its alpha is 0.
        WriteAlpha(_shipLeaving, _shipLeavingShown ? clock : 0f);
        for (var i = 0; i < _clockParts.Length; i++) WriteAlpha(_clockParts[i], clock);
        for (var i = 0; i < _compassParts.Length; i++) WriteAlpha(_compassParts[i], compass);
    }

    private static CanvasGroup[] PartGroups(Transform? parent, Transform? skip, Transform? alsoSkip)
    {
        if (parent is null) return Array.Empty<CanvasGroup>();
        var groups = new List<CanvasGroup>(parent.childCount);
        for (var i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            if (ReferenceEquals(child, skip) || ReferenceEquals(child, alsoSkip)) continue;
            var group = child.GetComponent<CanvasGroup>();
            // A child without a CanvasGroup gets one, so every part can fade on its own.
            if (group is null) group = child.gameObject.AddComponent<CanvasGroup>();
            if (group is not null) groups.Add(group);
        }
        return groups.ToArray();
    }
}
