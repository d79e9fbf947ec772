using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

/// <summary>What owns the decisions for one HUD surface.</summary>
public readonly struct HudSurfaceOwner : IEquatable<HudSurfaceOwner>
{
    /// <summary>The surface is left to the game or another mod.</summary>
    public static HudSurfaceOwner Stock => default;

    /// <summary>ZenririxUI decides for the surface.</summary>
    public static HudSurfaceOwner ZenririxUi => new(HudSurfaceOwnerKind.ZenririxUi, null);

    private HudSurfaceOwner(HudSurfaceOwnerKind kind, string ownerId) { Kind = kind; OwnerId = ownerId; }

    /// <summary>Another companion mod that drives a surface ZenririxUI also drives.</summary>
    public static HudSurfaceOwner ThirdParty(string ownerId) => new(HudSurfaceOwnerKind.ThirdParty, ownerId);

    public HudSurfaceOwnerKind Kind { get; }

    /// <summary>Null unless <see cref="Kind"/> is ThirdParty.</summary>
    public string OwnerId { get; }

    public bool Equals(HudSurfaceOwner other) => Kind == other.Kind && string.Equals(OwnerId, other.OwnerId, StringComparison.Ordinal);

    public override bool Equals(object obj) => obj is HudSurfaceOwner other && Equals(other);

    public override int GetHashCode() => (int)Kind * 397 ^ (OwnerId == null ? 0 : StringComparer.Ordinal.GetHashCode(OwnerId));

    public static bool operator ==(HudSurfaceOwner left, HudSurfaceOwner right) => left.Equals(right);
    public static bool operator !=(HudSurfaceOwner left, HudSurfaceOwner right) => !left.Equals(right);

    public override string ToString() => Kind switch
    {
        HudSurfaceOwnerKind.ZenririxUi => nameof(ZenririxUi),
        HudSurfaceOwnerKind.ThirdParty => "ThirdParty(" + OwnerId + ")",
        _ => nameof(Stock),
    };
}

/// <summary>
/// Which mod owns each HUD surface.
///
/// With the Vanilla theme every surface is Stock. Otherwise a per-surface mode can force a surface to ZenririxUI
/// (On) or to Stock (Off); in Auto the first registered companion whose load check passes owns the surface, and
/// ZenririxUI owns it when none does. Owners are recomputed when the theme changes or a companion registers after
/// the first resolution.
/// </summary>
public static class HudSurfaceOwnership
{
    internal const int SurfaceCount = 26;

    // Registered strategies only, not including the ZenririxUI fallback the resolution always ends at.
    private static readonly List<(HudSurfaceOwner Owner, Func<bool> IsLoaded)>[] KnownOwners =
        new List<(HudSurfaceOwner, Func<bool>)>[SurfaceCount];

    private static readonly HudSurfaceOwner[] Owners = new HudSurfaceOwner[SurfaceCount];
    private static readonly bool[] ModeFailing = new bool[SurfaceCount];
    private static HudTheme _theme = HudTheme.Vanilla;
    private static bool _resolved;

    /// <summary>Fires after ownership changes for at least one surface.</summary>
    public static event Action OwnershipChanged;

    /// <summary>Supplies an override for <see cref="HudSurfaceMode"/>; null means every surface is Auto.</summary>
    public static Func<HudSurface, HudSurfaceMode> ModeProvider { get; set; }

    /// <summary>Used when a strategy omits its own check. Null means the companion counts as not loaded.</summary>
    public static Func<string, bool> PluginLoadedProbe { get; set; }

    /// <summary>Registers a companion's competing claim for one surface.</summary>
    public static bool RegisterKnownOwner(HudSurface surface, string ownerId, Func<bool> isLoaded = null)
    {
        if ((int)surface < 0 || (int)surface >= SurfaceCount || string.IsNullOrWhiteSpace(ownerId)) return false;
        var index = (int)surface;
        var list = KnownOwners[index];
        if (list == null) KnownOwners[index] = list = new List<(HudSurfaceOwner, Func<bool>)>();
        else for (var i = 0; i < list.Count; i++)
            if (string.Equals(list[i].Owner.OwnerId, ownerId, StringComparison.OrdinalIgnoreCase)) return false;

        list.Add((HudSurfaceOwner.ThirdParty(ownerId), isLoaded));
        if (_resolved) Resolve();
        return true;
    }

    /// <summary>Current owner for a surface; a value outside the surface range is owned by Stock.</summary>
    public static HudSurfaceOwner OwnerOf(HudSurface surface)
    {
        if ((int)surface < 0 || (int)surface >= SurfaceCount) return HudSurfaceOwner.Stock;
        if (!_resolved) ResolveOwners(false);
        return Owners[(int)surface];
    }

    public static bool IsOwnedByZenririxUi(HudSurface surface) => OwnerOf(surface).Kind == HudSurfaceOwnerKind.ZenririxUi;

    /// <summary>Recomputes every surface from ModeProvider, load probes and the active theme.</summary>
    public static void Resolve() => ResolveOwners(true);

    internal static void OnThemeChanged(HudTheme theme)
    {
        _theme = theme;
        if (_resolved) Resolve();
    }

    private static void ResolveOwners(bool notify)
    {
        var changed = false;
        for (var i = 0; i < Owners.Length; i++)
        {
            var surface = (HudSurface)i;
            var next = ResolveOwner(surface);
            if (Owners[i] == next) continue;
            Owners[i] = next;
            changed = true;
        }

        _resolved = true;
        var changedEvent = OwnershipChanged;
        if (!notify || !changed || changedEvent == null) return;
        foreach (Action handler in changedEvent.GetInvocationList())
        {
            try { handler(); }
            catch (Exception exception) { Debug.LogWarning($"[TelleTec] HUD surface ownership handler failed: {exception.Message}"); }
        }
    }

    // Vanilla leaves every surface stock and an explicit mode wins; otherwise the first loaded registered
    // strategy wins, and with none loaded ZenririxUI owns it.
    private static HudSurfaceOwner ResolveOwner(HudSurface surface)
    {
        if (_theme == HudTheme.Vanilla) return HudSurfaceOwner.Stock;
        var mode = ModeOf(surface);
        if (mode == HudSurfaceMode.Off) return HudSurfaceOwner.Stock;
        if (mode == HudSurfaceMode.On) return HudSurfaceOwner.ZenririxUi;

        var list = KnownOwners[(int)surface];
        if (list != null)
            for (var i = 0; i < list.Count; i++)
            {
                var strategy = list[i];
                bool loaded;
                try { loaded = strategy.IsLoaded != null ? strategy.IsLoaded() : PluginLoadedProbe != null && PluginLoadedProbe(strategy.Owner.OwnerId); }
                catch (Exception) { loaded = false; }
                if (loaded) return strategy.Owner;
            }
        return HudSurfaceOwner.ZenririxUi;
    }

    private static HudSurfaceMode ModeOf(HudSurface surface)
    {
        var provider = ModeProvider;
        if (provider == null) return HudSurfaceMode.Auto;
        var index = (int)surface;
        try { var mode = provider(surface); ModeFailing[index] = false; return mode; }
        catch (Exception exception)
        {
            if (!ModeFailing[index])
            {
                ModeFailing[index] = true;
                Debug.LogWarning($"[TelleTec] HUD surface mode for {surface} failed; treating it as Auto: {exception.Message}");
            }
            return HudSurfaceMode.Auto;
        }
    }

    public static void ResetForTests()
    {
        Array.Clear(KnownOwners, 0, KnownOwners.Length);
        Array.Clear(Owners, 0, Owners.Length);
        Array.Clear(ModeFailing, 0, ModeFailing.Length);
        ModeProvider = null;
        PluginLoadedProbe = null;
        OwnershipChanged = null;
        _theme = HudTheme.Vanilla;
        _resolved = false;
    }
}

/// <summary>Stable handle for one HUD surface while its transient Unity object changes.</summary>
public sealed class HudSurfaceSlot
{
    private int _version;

    public HudSurfaceSlot(HudSurface surface)
    {
        if ((int)surface < 0 || (int)surface >= HudSurfaceOwnership.SurfaceCount)
            throw new ArgumentOutOfRangeException(nameof(surface), surface, "Not a defined HUD surface.");
        Surface = surface;
        _version = HudThemePackages.Version - 1;
    }

    public HudSurface Surface { get; }
    public Transform Root { get; private set; }
    public HudSurfaceRenderer Renderer { get; private set; }
    public HudSurfaceAttachment Attachment { get; private set; }
    public bool IsThemed => Attachment != null;

    /// <summary>Semantic source bound to the current attachment and reapplied after theme or component rebinding.</summary>
    public IHudSurfaceSource Source { get; private set; }

    public void SetSource(IHudSurfaceSource source)
    {
        Source = source;
        var attachment = Attachment;
        if (attachment != null) BindSource(attachment, source);
    }

    public void Bind(Transform root)
    {
        if (ReferenceEquals(root, null)) { Unbind(); return; }
        if (ReferenceEquals(root, Root)) return;

        Detach();
        Root = root;
        _version = HudThemePackages.Version;
        Renderer = HudThemePackages.RendererFor(Surface);
        AttachRenderer();
    }

    public bool Sync()
    {
        _version = HudThemePackages.Version;
        var previous = Attachment;
        if (ReleaseDestroyedRoot()) return previous != null;
        var renderer = HudThemePackages.RendererFor(Surface);
        if (ReferenceEquals(renderer, Renderer)) return false;

        Detach();
        Renderer = renderer;
        if (Root != null) AttachRenderer();
        return !ReferenceEquals(previous, Attachment);
    }

    public bool SyncIfChanged()
    {
        return (HudThemePackages.Version != _version || RootDestroyed) && Sync();
    }

    public void Refresh()
    {
        var attachment = Attachment;
        if (ReleaseDestroyedRoot() || attachment == null) return;
        try { attachment.Refresh(); }
        catch (Exception exception) { Debug.LogWarning($"[TelleTec] HUD theme attachment for {Surface} failed to refresh: {exception.Message}"); }
    }

    public void Unbind()
    {
        Detach();
        Renderer = null;
        Root = null;
    }

    private bool RootDestroyed => !ReferenceEquals(Root, null) && Root == null;

    private bool ReleaseDestroyedRoot()
    {
        if (!RootDestroyed) return false;
        Unbind();
        return true;
    }

    private void AttachRenderer()
    {
        if (Renderer == null) return;
        try { Attachment = Renderer.Attach(Root); }
        catch (Exception exception)
        {
            Attachment = null;
            Debug.LogWarning($"[TelleTec] HUD theme renderer for {Surface} failed to attach; keeping vanilla: {exception.Message}");
        }

        var attachment = Attachment;
        var source = Source;
        if (attachment != null && source != null) BindSource(attachment, source);
    }

    private void BindSource(HudSurfaceAttachment attachment, IHudSurfaceSource source)
    {
        try { attachment.BindSource(source); }
        catch (Exception exception) { Debug.LogWarning($"[TelleTec] HUD theme attachment for {Surface} failed to bind its source: {exception.Message}"); }
    }

    private void Detach()
    {
        var attachment = Attachment;
        if (attachment == null) return;
        Attachment = null;
        try { attachment.Dispose(); }
        catch (Exception exception) { Debug.LogWarning($"[TelleTec] HUD theme attachment for {Surface} failed to dispose: {exception.Message}"); }
    }
}
