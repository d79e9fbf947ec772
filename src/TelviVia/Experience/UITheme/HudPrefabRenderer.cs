/*
 * Turns a rented prefab into a live HUD surface. Attach rents a lease, instantiates the prefab and
 * lets the subclass build an attachment through a HudPrefabBinding. It then either hands the lease
 * to that attachment or destroys the instance and returns the lease. One missing required
 * component marks the renderer incomplete for good, so every later Attach returns null. An
 * attachment stays listed until its Dispose calls Forget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

/// <summary>
/// A HUD surface drawn by a pack prefab. Attach instantiates the prefab under <c>parent()</c> (under <c>root</c> when no
/// parent is given), binds it through the adapter, and declines, destroying that instance, when the binding reports a
/// required component missing.
/// </summary>
public abstract class HudPrefabRenderer : HudSurfaceRenderer
{
    private readonly IHudPrefabSource _source;
    private readonly Func<Transform>? _parent;
    private readonly List<HudPrefabAttachment> _attachments = new();
    /// <summary>
    /// Makes the note about missing optional parts appear once per renderer, not once per attach.
    /// </summary>
    private bool _absentLogged;

    /// <summary>False once an Attach found the prefab incomplete; every later Attach declines.</summary>
    public bool IsComplete { get; private set; } = true;

    protected HudPrefabRenderer(string key, IHudPrefabSource source, Func<Transform> parent) : this(key, source)
    {
        _ = parent ?? throw new ArgumentNullException(nameof(parent));
        _parent = parent;
    }

    protected HudPrefabRenderer(string key, IHudPrefabSource source)
    {
        // Key holds the normalized form, not the caller's spelling.
        if (!HudPrefabContract.TryNormalizeKey(key, out var normalized))
            throw new ArgumentException($"No HUD prefab contract for '{key}'.", nameof(key));
        Key = normalized;
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public string Key { get; }

    public bool HasLiveAttachment
    {
        get
        {
            for (var i = 0; i < _attachments.Count; i++)
                if (_attachments[i].Alive)
                    return true;
            return false;
        }
    }

    public sealed override HudSurfaceAttachment? Attach(Transform root)
    {
        if (!IsComplete || root == null)
            return null;
        // Without a parent function, the instance goes under the surface root itself.
        var parent = _parent != null ? _parent() : root;
        if (parent == null)
            return null;
        var lease = _source.Rent();
        if (lease == null)
            return null;
        GameObject? instance = null;
        HudPrefabAttachment? attachment = null;
        try
        {
            var prefab = lease.Prefab;
            if (prefab == null)
                return null;
            instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            var binding = new HudPrefabBinding(instance);
            // The attachment is built before the failure check; a rejected one is dropped without
            // Adopt, so it never claims stock nodes.
            var created = CreateAttachment(binding);
            if (binding.Failures != null)
            {
                RejectIncomplete(binding.Failures);
                return null;
            }
            // From here the attachment owns the lease and disposes it in its Dispose.
            created.Adopt(root, lease, this);
            _attachments.Add(created);
            attachment = created;
            if (binding.Absent != null && !_absentLogged)
            {
                _absentLogged = true;
                Debug.Log($"[TelleTec] HUD prefab {Key}: optional {string.Join(", ", binding.Absent)} absent; their setters do nothing.");
            }
        }
        finally
        {
            // attachment is still null on every early return and on an exception, so the instance
            // is destroyed and the lease returned.
            if (attachment == null)
            {
                if (instance != null)
                    UnityEngine.Object.DestroyImmediate(instance);
                lease.Dispose();
            }
        }
        // Reached only on success; carried attachments check their carriers again now that a new
        // attachment exists.
        HudPrefabAttachment.FollowCarriers();
        return attachment;
    }

    internal void Forget(HudPrefabAttachment attachment) => _attachments.Remove(attachment);

    internal abstract HudPrefabAttachment CreateAttachment(HudPrefabBinding binding);

    private void RejectIncomplete(List<string> failures)
    {
        IsComplete = false;
        for (var i = 0; i < failures.Count; i++)
            Debug.LogWarning($"[TelleTec] HUD prefab {Key}: {failures[i]}; keeping vanilla.");
    }
}
