using System;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// A replaceable visual layer for one non-Vanilla HUD theme. Packages answer static renderer queries only. Animated
/// work belongs to the live attachment returned by a renderer.
/// </summary>
public abstract class HudThemePackage
{
    protected HudThemePackage(HudTheme theme, string displayName)
    {
        if (theme == HudTheme.Vanilla || !HudThemes.IsDefined(theme))
            throw new ArgumentException($"A HUD theme package needs a defined non-Vanilla theme, not {theme}.", nameof(theme));
        if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("A HUD theme package needs a display name.", nameof(displayName));
        Theme = theme;
        DisplayName = displayName;
    }

    public HudTheme Theme { get; }
    public string DisplayName { get; }
    public abstract bool IsAvailable { get; }

    public virtual HudSurfaceRenderer GetRenderer(HudSurface surface) { return null; }
}

public abstract class HudSurfaceRenderer
{
    protected HudSurfaceRenderer() { }
    public abstract HudSurfaceAttachment Attach(Transform root);
}

/// <summary>Owns per-root renderer work and must return background state to inactive/reusable before Dispose returns.</summary>
public abstract class HudSurfaceAttachment : IDisposable
{
    protected HudSurfaceAttachment() { }

    /// <summary>Plays the given cue if this surface's layout has a cue of that kind; returns the animation's duration in seconds, or 0 if it has none or nothing was played.</summary>
    public virtual float Play(HudMotionCue cue) { return 0f; }
    public virtual void Refresh() { }
    /// <summary>Rebinds to a new semantic source when the game replaces the component behind the same HUD root.</summary>
    public virtual void BindSource(IHudSurfaceSource source) { }
    public abstract void Dispose();
}
