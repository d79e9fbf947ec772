/*
 * Binds a texture onto monitor surfaces by writing a MaterialPropertyBlock per renderer and
 * material slot. A lease asks GeneralImprovementsMonitors for the current target list of its
 * surface set, rebuilds its bindings whenever that list changes, and reapplies the texture on
 * every Maintain that passes the refresh throttle. Each binding captures the block that was on its
 * slot when created and stamps its lease's owner token into the block it writes. Release puts the
 * captured block back only if that token is still there, so a lease that bound the same slot later
 * keeps its block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Core.Compat;

/// <summary>
/// Monitor lease over one surface set or the full wall. Targets are bound through
/// per-renderer property blocks, so shared materials are never mutated.
/// </summary>
internal sealed class GeneralImprovementsMonitorLease
{
    /// <summary>
    /// Any value other than WholeWall and AnnouncementMirrored, AnnouncementPrimary included,
    /// resolves to the non-mirrored announcement surfaces.
    /// </summary>
    public enum SurfaceSet
    {
        WholeWall,
        AnnouncementPrimary,
        AnnouncementMirrored
    }

    /// <summary>
    /// Minimum interval, in unscaled seconds, between target re-resolutions in Maintain unless it
    /// is forced.
    /// </summary>
    private const float RefreshSeconds = 0.1f;

    private readonly SurfaceSet _surfaceSet;
    /// <summary>
    /// One token per lease, shared by all of its bindings. This lets a binding tell its own lease's
    /// block apart from another lease's block on the same slot.
    /// </summary>
    private readonly int _ownerToken = GeneralImprovementsMonitorPropertyBlock.NextOwnerToken();
    private readonly List<GeneralImprovementsMonitorPropertyBlock> _bindings = new List<GeneralImprovementsMonitorPropertyBlock>();
    private Texture _texture;
    private IReadOnlyList<Texture> _perSurfaceTextures;
    private float _nextRefreshAt;
    private bool _active;

    internal GeneralImprovementsMonitorLease(SurfaceSet surfaceSet)
    {
        _surfaceSet = surfaceSet;
    }

    internal bool IsActive => _active;

    internal int BoundCount => _bindings.Count;

    internal bool Acquire(Texture texture, out string detail)
        => Acquire(texture, null, out detail);

    internal bool Acquire(Texture texture, IReadOnlyList<Texture> perSurfaceTextures, out string detail)
    {
        // Preset so a null texture returns false with this message and leaves the lease inactive.
        detail = "GI monitor lease has no texture";
        if (texture == null) return false;
        _texture = texture;
        _perSurfaceTextures = perSurfaceTextures;
        _active = true;
        // Zeroing the refresh time and forcing Maintain resolves and binds targets immediately
        // rather than on the next tick.
        _nextRefreshAt = 0f;
        Maintain(force: true);
        int displaced = DisplacedBindingCount();
        detail = _bindings.Count > 0
            ? $"GI property-block lease bound {_bindings.Count} visible surface(s)"
                + (displaced > 0 ? $", {displaced} taken from another live lease" : string.Empty)
            : "GI monitor surfaces are currently rebuilding or unavailable";
        // When no surfaces are found this returns false, but the lease stays active, so a later
        // Maintain can bind once surfaces appear.
        return _bindings.Count > 0;
    }

    internal void UpdateTexture(Texture texture)
    {
        if (!_active || texture == null) return;
        _texture = texture;
        // Drops any per-surface list so every binding shows this one texture.
        _perSurfaceTextures = null;
        // Reapplies to the bindings from the last Maintain without re-resolving targets.
        ApplyAll();
    }

    internal void UpdateTextures(Texture texture, IReadOnlyList<Texture> perSurfaceTextures)
    {
        if (!_active || texture == null) return;
        _texture = texture;
        _perSurfaceTextures = perSurfaceTextures;
        ApplyAll();
    }

    internal void Maintain(bool force = false)
    {
        if (!_active || _texture == null) return;
        float now = Time.unscaledTime;
        if (!force && now < _nextRefreshAt) return;
        _nextRefreshAt = now + RefreshSeconds;

        var targets = ResolveTargets();
        // Targets are rebuilt only when the count, or the renderer and slot at some index, differ.
        // ApplyAll still runs on every pass that gets past the throttle.
        if (!Matches(targets)) Rebind(targets);
        ApplyAll();
    }

    internal void Release()
    {
        // Each binding restores its captured block only if it still owns its slot.
        for (int bindingIndex = 0; bindingIndex < _bindings.Count; bindingIndex++)
        {
            _bindings[bindingIndex].Release();
        }
        _bindings.Clear();
        _texture = null;
        _perSurfaceTextures = null;
        _active = false;
        _nextRefreshAt = 0f;
    }

    /// <summary>
    /// Counts bindings whose captured block carried a nonzero token from a different lease.
    /// </summary>
    private int DisplacedBindingCount()
    {
        int displaced = 0;
        for (int bindingIndex = 0; bindingIndex < _bindings.Count; bindingIndex++)
        {
            if (_bindings[bindingIndex].DisplacedAnotherLease) displaced++;
        }
        return displaced;
    }

    private List<(MeshRenderer renderer, int materialIndex)> ResolveTargets()
    {
        switch (_surfaceSet)
        {
            case SurfaceSet.WholeWall:
                return GeneralImprovementsMonitors.EnumerateAllSurfaces();
            case SurfaceSet.AnnouncementMirrored:
                return GeneralImprovementsMonitors.EnumerateAnnouncementSurfaces(mirror: true);
            default:
                return GeneralImprovementsMonitors.EnumerateAnnouncementSurfaces(mirror: false);
        }
    }

    private bool Matches(List<(MeshRenderer renderer, int materialIndex)> targets)
    {
        if (targets.Count != _bindings.Count) return false;
        for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
        {
            if (_bindings[targetIndex].Renderer != targets[targetIndex].renderer
                || _bindings[targetIndex].MaterialIndex != targets[targetIndex].materialIndex)
            {
                return false;
            }
        }
        return true;
    }

    private void Rebind(List<(MeshRenderer renderer, int materialIndex)> targets)
    {
        // Old bindings are released before new ones are built. Otherwise a new binding would
        // capture a block stamped with this lease's own token and keep it as its restore baseline.
        for (int bindingIndex = 0; bindingIndex < _bindings.Count; bindingIndex++)
        {
            _bindings[bindingIndex].Release();
        }
        _bindings.Clear();
        for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
        {
            var target = targets[targetIndex];
            _bindings.Add(new GeneralImprovementsMonitorPropertyBlock(target.renderer, target.materialIndex, _ownerToken));
        }
    }

    private void ApplyAll()
    {
        // Per-surface textures line up with binding index, which is target order. A short list or
        // null entries fall back to _texture: with 3 bindings and a 2-entry list, binding 2 gets
        // _texture.
        var perSurfaceTextures = _perSurfaceTextures;
        for (int bindingIndex = 0; bindingIndex < _bindings.Count; bindingIndex++)
        {
            var texture = perSurfaceTextures != null
                && bindingIndex < perSurfaceTextures.Count
                && perSurfaceTextures[bindingIndex] != null
                ? perSurfaceTextures[bindingIndex]
                : _texture;
            // Unit scale and zero offset show the whole texture without tiling or shift.
            _bindings[bindingIndex].Apply(texture, Vector2.one, Vector2.zero);
        }
    }
}

internal sealed class GeneralImprovementsMonitorPropertyBlock
{
    /// <summary>
    /// Float stamped into each written block to mark the lease that wrote it. The code treats 0 as
    /// unowned.
    /// </summary>
    private static readonly int OwnerProperty = Shader.PropertyToID("_ZENRIRIXTransientMonitorOwner");
    /// <summary>
    /// Candidate texture slots. Apply sets only those the shared material actually has, along with
    /// their _ST tiling vectors.
    /// </summary>
    private static readonly string[] TextureProperties =
    {
        "_MainTex",
        "_BaseColorMap",
        "_BaseMap",
        "_UnlitColorMap",
        "_EmissiveColorMap",
        "_EmissionMap"
    };

    /// <summary>
    /// Tokens run up to 15,999,999 and then wrap to 1024, which keeps every token below 2^24, where
    /// a float holds whole numbers exactly.
    /// </summary>
    private static int _nextOwnerToken = 1024;

    private readonly MeshRenderer _renderer;
    private readonly int _materialIndex;
    private readonly float _ownerToken;
    private readonly bool _savedWasEmpty;
    private readonly MaterialPropertyBlock _saved = new MaterialPropertyBlock();
    private readonly MaterialPropertyBlock _working = new MaterialPropertyBlock();
    private readonly MaterialPropertyBlock _probe = new MaterialPropertyBlock();
    private readonly float _displacedOwnerToken;
    private bool _released;

    internal GeneralImprovementsMonitorPropertyBlock(MeshRenderer renderer, int materialIndex, int ownerToken)
    {
        _renderer = renderer;
        // A negative slot index is clamped to 0.
        _materialIndex = Math.Max(0, materialIndex);
        _ownerToken = ownerToken;
        if (_renderer != null)
        {
            // Tries the per-slot overload first and falls back to the renderer-wide block if that
            // call throws.
            try { _renderer.GetPropertyBlock(_saved, _materialIndex); }
            catch { _renderer.GetPropertyBlock(_saved); }
        }
        _displacedOwnerToken = _saved.GetFloat(OwnerProperty);
        bool foreignLease = !Mathf.Approximately(_displacedOwnerToken, 0f)
            && !Mathf.Approximately(_displacedOwnerToken, _ownerToken);
        // When this is true, Release sets a null block, removing all overrides, instead of
        // restoring _saved.
        _savedWasEmpty = _saved.isEmpty | foreignLease;
        // A block captured from another live lease is no restore baseline; release
        // restores the material defaults instead.
        if (foreignLease) _saved.Clear();
    }

    internal bool DisplacedAnotherLease =>
        !Mathf.Approximately(_displacedOwnerToken, 0f)
        && !Mathf.Approximately(_displacedOwnerToken, _ownerToken);

    internal MeshRenderer Renderer => _renderer;
    internal int MaterialIndex => _materialIndex;
    internal bool IsAlive => !_released && _renderer != null;

    internal static int NextOwnerToken()
    {
        _nextOwnerToken++;
        if (_nextOwnerToken >= 16_000_000) _nextOwnerToken = 1024;
        return _nextOwnerToken;
    }

    internal void Apply(Texture texture, Vector2 scale, Vector2 offset)
    {
        if (_released || _renderer == null || texture == null) return;
        var material = ResolveMaterial();
        if (material == null) return;

        // The current block is re-read on each Apply so overrides that others set on other
        // properties survive. Only the monitor properties are overwritten.
        _working.Clear();
        try { _renderer.GetPropertyBlock(_working, _materialIndex); }
        catch { _renderer.GetPropertyBlock(_working); }
        _working.SetFloat(OwnerProperty, _ownerToken);
        for (int propertyIndex = 0; propertyIndex < TextureProperties.Length; propertyIndex++)
        {
            var propertyName = TextureProperties[propertyIndex];
            if (!material.HasProperty(propertyName)) continue;
            _working.SetTexture(Shader.PropertyToID(propertyName), texture);
            _working.SetVector(Shader.PropertyToID(propertyName + "_ST"), new Vector4(scale.x, scale.y, offset.x, offset.y));
        }

        // White tints keep the shader from recoloring the bound texture.
        SetColorIfPresent(material, "_BaseColor", Color.white);
        SetColorIfPresent(material, "_Color", Color.white);
        SetColorIfPresent(material, "_UnlitColor", Color.white);
        // Materials with an emissive map get an emissive color of 1.5 per channel. The others get
        // black emissive so no flat emissive color covers the texture.
        if (material.IsKeywordEnabled("_EMISSIVE_COLOR_MAP"))
        {
            SetColorIfPresent(material, "_EmissiveColor", Color.white * 1.5f);
            SetColorIfPresent(material, "_EmissiveColorLDR", Color.white);
        }
        else
        {
            SetColorIfPresent(material, "_EmissiveColor", Color.black);
            SetColorIfPresent(material, "_EmissiveColorLDR", Color.black);
        }
        try { _renderer.SetPropertyBlock(_working, _materialIndex); }
        catch { _renderer.SetPropertyBlock(_working); }
    }

    /// <summary>
    /// False once another lease has stamped its own token into this slot's block.
    /// </summary>
    internal bool StillOwnsRenderer()
    {
        if (_released || _renderer == null) return false;
        _probe.Clear();
        try { _renderer.GetPropertyBlock(_probe, _materialIndex); }
        catch { _renderer.GetPropertyBlock(_probe); }
        return Mathf.Approximately(_probe.GetFloat(OwnerProperty), _ownerToken);
    }

    internal void Release()
    {
        if (_released) return;
        _released = true;
        // The flag is set before the ownership check, so a repeat Release is a no-op even when the
        // restore was skipped. A slot now owned by another lease keeps that lease's block.
        if (_renderer == null || !StillOwnsAfterReleaseFlag()) return;
        try { _renderer.SetPropertyBlock(_savedWasEmpty ? null : _saved, _materialIndex); }
        catch { _renderer.SetPropertyBlock(_savedWasEmpty ? null : _saved); }
    }

    /// <summary>
    /// The same probe as StillOwnsRenderer without the _released guard, because Release calls it
    /// after setting the flag.
    /// </summary>
    private bool StillOwnsAfterReleaseFlag()
    {
        if (_renderer == null) return false;
        _probe.Clear();
        try { _renderer.GetPropertyBlock(_probe, _materialIndex); }
        catch { _renderer.GetPropertyBlock(_probe); }
        return Mathf.Approximately(_probe.GetFloat(OwnerProperty), _ownerToken);
    }

    private Material ResolveMaterial()
    {
        try
        {
            var materials = _renderer.sharedMaterials;
            // A slot index past the material array yields null, so Apply skips that binding.
            return materials != null && _materialIndex < materials.Length ? materials[_materialIndex] : null;
        }
        catch
        {
            return null;
        }
    }

    private void SetColorIfPresent(Material material, string property, Color color)
    {
        if (material.HasProperty(property))
            _working.SetColor(Shader.PropertyToID(property), color);
    }
}
