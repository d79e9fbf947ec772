/*
 * Drives the clock, the compass tape and the ship-leaving warning, each fading on its own. The
 * clock and compass alphas are combined: the root group gets the larger of the two, and each part
 * group gets its own alpha divided by that. Because Unity multiplies CanvasGroup alpha down the
 * hierarchy, each part ends up at exactly the alpha requested for it. Visibility goes through an
 * animator bool, and the heading scrolls the tape's UV rect.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.Experience.UITheme;

internal sealed class HudClockPrefabAttachment : HudPrefabAttachment, IHudClockView
{
    private readonly CanvasGroup _root;
    private readonly RawImage _tape;
    private readonly TextMeshProUGUI _time;
    private readonly CanvasGroup? _shipLeaving;
    /// <summary>
    /// Compass parts are the children of Compass; clock parts are the children of Container other
    /// than Compass and ShipLeaving, which get their own alphas.
    /// </summary>
    private readonly CanvasGroup[] _compassParts;
    private readonly CanvasGroup[] _clockParts;
    private string? _timeText;
    private bool _shipLeavingShown;
    /// <summary>
    /// -1 means not yet sent, so the first SetVisible call always reaches the animator.
    /// </summary>
    private int _visible = -1;
    private float _heading = float.NaN;
    private float _clockAlpha = 1f;
    private float _compassAlpha = 1f;

    internal HudClockPrefabAttachment(HudPrefabBinding binding) : base(binding)
    {
        _root = binding.Require<CanvasGroup>(string.Empty);
        RectTransform container = binding.Require<RectTransform>("Container");
        binding.Require<CanvasGroup>("Container");
        RectTransform compass = binding.Require<RectTransform>("Container/Compass");
        binding.Require<RectMask2D>("Container/Compass");
        _tape = binding.Require<RawImage>("Container/Compass/Tape");
        _time = binding.RequireText("Container/Time");
        binding.Require<Image>("Container/ShipLeaving");
        _shipLeaving = binding.Require<CanvasGroup>("Container/ShipLeaving");
        _compassParts = PartGroups(compass, null, null);
        _clockParts = PartGroups(container, compass, _shipLeaving != null ? _shipLeaving.transform : null);
    }

    public void SetVisible(bool animatorVisible)
    {
        int value = animatorVisible ? 1 : 0;
        if (value == _visible || !Alive)
        {
            return;
        }
        // The cache updates only when SetBool succeeds, so a failed write is retried on the next
        // call.
        if (SetBool("visible", animatorVisible))
        {
            _visible = value;
        }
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
        // NaN and repeat values are dropped, and a NaN heading is never cached.
        if (uv == _heading || float.IsNaN(uv) || !Alive)
        {
            return;
        }
        _heading = uv;
        // The x offset scrolls the tape, and a width of 1 shows one full span of the texture.
        _tape.uvRect = new Rect(uv, 0f, 1f, 1f);
    }

    protected override void Drive(HudMotionCue cue)
    {
        switch (cue)
        {
            case HudMotionCue.Show:
            // Intro shows the clock just as Show does.
            case HudMotionCue.Intro:
                SetVisible(true);
                break;
            case HudMotionCue.Hide:
                SetVisible(false);
                break;
        }
    }

    private void WriteParts()
    {
        // Example: clock 0.2 and compass 0.4 give root 0.4, clock share 0.5 and compass share 1,
        // so on screen the clock is 0.2 and the compass 0.4. Both at 0 give 0 everywhere.
        float root = Math.Max(_clockAlpha, _compassAlpha);
        float clock = root > 0f ? _clockAlpha / root : 0f;
        float compass = root > 0f ? _compassAlpha / root : 0f;
        WriteAlpha(_root, root);
        // The warning follows the clock's share and is forced to 0 while it is not shown.
        WriteAlpha(_shipLeaving, _shipLeavingShown ? clock : 0f);
        for (int i = 0; i < _clockParts.Length; i++)
        {
            WriteAlpha(_clockParts[i], clock);
        }
        for (int i = 0; i < _compassParts.Length; i++)
        {
            WriteAlpha(_compassParts[i], compass);
        }
    }

    private static CanvasGroup[] PartGroups(Transform? parent, Transform? skip, Transform? alsoSkip)
    {
        if (parent == null)
        {
            return Array.Empty<CanvasGroup>();
        }
        List<CanvasGroup> groups = new(parent.childCount);
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child == skip || child == alsoSkip)
            {
                continue;
            }
            CanvasGroup? group = child.GetComponent<CanvasGroup>();
            if (group == null)
            {
                // Children without a CanvasGroup get one added, so building the attachment changes
                // the prefab instance.
                group = child.gameObject.AddComponent<CanvasGroup>();
            }
            if (group != null)
            {
                groups.Add(group);
            }
        }
        return groups.ToArray();
    }
}
