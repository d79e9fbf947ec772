/*
 * Marks a GameObject's renderer for outlining. Awake caches the renderer components once. OnEnable
 * and OnDisable add and remove the component with OutlineEffect, so only enabled outlines are
 * registered. SharedMaterials reads the renderer's materials on first access and reuses them
 * afterwards.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines;

/// <summary>
/// Marks a renderer for outlining; registers with <see cref="OutlineEffect"/> while enabled.
/// </summary>
[RequireComponent(typeof(Renderer))]
public sealed class Outline : MonoBehaviour
{
    private Material[]? _sharedMaterials;

    public Renderer Renderer { get; private set; } = null!;
    public SpriteRenderer? SpriteRenderer { get; private set; }
    public SkinnedMeshRenderer? SkinnedMeshRenderer { get; private set; }
    public MeshFilter? MeshFilter { get; private set; }
    public int color;
    public float opacity = 1f;
    internal bool Highlighted;

    public Material[] SharedMaterials
    {
        get
        {
            // Material changes made on the renderer after the first read are not picked up.
            if (_sharedMaterials == null && Renderer != null)
            {
                _sharedMaterials = Renderer.sharedMaterials;
            }

            // With no renderer this returns an empty array, never null.
            return _sharedMaterials ?? System.Array.Empty<Material>();
        }
    }

    private void Awake()
    {
        Renderer = GetComponent<Renderer>();
        // Each of these optional lookups is null when the component is absent.
        SkinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
        SpriteRenderer = GetComponent<SpriteRenderer>();
        MeshFilter = GetComponent<MeshFilter>();
    }

    private void OnEnable() => OutlineEffect.RegisterOutline(this);

    private void OnDisable() => OutlineEffect.UnregisterOutline(this);
}
