/*
 * Picks which renderers under a bound root should be outlined for one camera. Collect rebinds the
 * root's player, enemy or item component and rebuilds the set of LOD-managed renderers along with
 * each group's active level. It then keeps every child renderer that passes IsCandidate. A
 * candidate must sit on a layer the local gameplay camera draws and must not be a particle, trail,
 * line or shadow-only renderer. It must belong to the bound target rather than to a nested player,
 * enemy or item, and must not be a helper such as a scan node or map marker. Lists and sets are
 * reused across calls, and the static buffers are shared by all instances.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelviVia.ShipSystems.Rendering.Outlines;

internal sealed class OutlineRendererSelector
{
    /// <summary>
    /// Needles are matched as lowercase substrings; the path and material lists also hold spaced
    /// variants, the mesh list does not.
    /// </summary>
    private static readonly string[] HelperPathNeedles =
    {
        "scannode", "scan node", "mapdot", "map dot", "radar", "minimap", "shadow"
    };
    private static readonly string[] HelperMeshNeedles =
    {
        "scannode", "mapdot", "radar", "minimap"
    };
    private static readonly string[] HelperMaterialNeedles =
    {
        "scannode", "scan node", "mapdot", "map dot", "radar", "minimap", "shadow"
    };

    /// <summary>
    /// Used only when no gameplay culling mask is available, to exclude these two layers.
    /// </summary>
    private const int MapRadarLayer = 14;
    private const int MapOnlyLayer = 22;
    /// <summary>
    /// Culling mask cached per frame; the -1 frame forces a lookup on first use.
    /// </summary>
    private static int _cullingMask;
    private static int _cullingMaskFrame = -1;
    private static readonly List<Component> ComponentBuffer = new();
    private static readonly List<Material> MaterialBuffer = new();
    /// <summary>
    /// Every renderer listed in any level of an enabled LOD group under the root, rebuilt by
    /// RefreshLods.
    /// </summary>
    private readonly HashSet<Renderer> _lodManagedRenderers = new();
    /// <summary>
    /// Renderers in each group's chosen level only; a LOD-managed renderer passes
    /// IsActiveLodRenderer only when it is in this set.
    /// </summary>
    private readonly HashSet<Renderer> _activeLodRenderers = new();
    private readonly List<LODGroup> _lodGroupBuffer = new();
    private readonly List<Renderer> _rendererBuffer = new();
    private GameObject _root;
    private Transform _rootTransform;
    private PlayerControllerB _targetPlayer;
    private EnemyAI _targetEnemy;
    private GrabbableObject _targetItem;

    internal void Bind(GameObject root)
    {
        _root = root;
        _rootTransform = root != null ? root.transform : null;
        BindTargetComponents();
    }

    /// <summary>
    /// Target components and LODs are refreshed before filtering because BelongsToTarget reads
    /// both. Inactive GameObjects are always skipped, and includeDisabled only admits renderers
    /// whose enabled flag is off. A null root leaves into empty.
    /// </summary>
    internal void Collect(Camera camera, bool includeDisabled, List<Renderer> into)
    {
        if (into == null) return;
        into.Clear();
        BindTargetComponents();
        RefreshLods(camera);
        if (_root == null) return;
        _root.GetComponentsInChildren(false, _rendererBuffer);
        for (int i = 0; i < _rendererBuffer.Count; i++)
        {
            Renderer renderer = _rendererBuffer[i];
            if (IsCandidate(renderer, includeDisabled)) into.Add(renderer);
        }
        _rendererBuffer.Clear();
    }

    private void BindTargetComponents()
    {
        if (_root == null)
        {
            _targetPlayer = null;
            _targetEnemy = null;
            _targetItem = null;
            return;
        }

        _targetPlayer = _root.GetComponent<PlayerControllerB>();
        _targetEnemy = _root.GetComponent<EnemyAI>();
        _targetItem = _root.GetComponent<GrabbableObject>();
    }

    /// <summary>
    /// With no camera each group falls back to its first level that has a non-null renderer.
    /// </summary>
    internal void RefreshLods(Camera camera)
    {
        _lodManagedRenderers.Clear();
        _activeLodRenderers.Clear();
        if (_root == null) return;
        _root.GetComponentsInChildren(false, _lodGroupBuffer);

        for (int groupIndex = 0; groupIndex < _lodGroupBuffer.Count; groupIndex++)
        {
            LODGroup group = _lodGroupBuffer[groupIndex];
            if (group == null || !group.enabled) continue;
            LOD[] lods = group.GetLODs();
            int fallbackLod = -1;
            for (int lodIndex = 0; lodIndex < lods.Length; lodIndex++)
            {
                Renderer[] renderers = lods[lodIndex].renderers;
                if (renderers == null) continue;
                bool hasRenderer = false;
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null) continue;
                    _lodManagedRenderers.Add(renderer);
                    hasRenderer = true;
                }
                // Remembers the first level that actually has a renderer, so a leading empty level
                // is never the camera-less choice.
                if (fallbackLod < 0 && hasRenderer) fallbackLod = lodIndex;
            }

            int activeLod = ResolveActiveLodIndex(group, lods, camera, fallbackLod);
            if (activeLod < 0 || activeLod >= lods.Length) continue;
            Renderer[] activeRenderers = lods[activeLod].renderers;
            if (activeRenderers == null) continue;
            for (int i = 0; i < activeRenderers.Length; i++)
            {
                Renderer renderer = activeRenderers[i];
                if (renderer != null) _activeLodRenderers.Add(renderer);
            }
        }
        _lodGroupBuffer.Clear();
    }

    /// <summary>
    /// Picks the first level whose transition height the relative height reaches. With transitions
    /// 0.6, 0.3 and 0.1, a height of 0.4 picks level 1, and a height of 0.05 matches none and falls
    /// to the last level.
    /// </summary>
    private static int ResolveActiveLodIndex(LODGroup group, LOD[] lods, Camera camera, int fallbackLod)
    {
        if (group == null || lods == null || lods.Length == 0) return -1;
        if (camera == null) return fallbackLod;
        float relativeScreenHeight = CalculateRelativeScreenHeight(group, camera);
        int selected = lods.Length - 1;
        for (int i = 0; i < lods.Length; i++)
        {
            if (relativeScreenHeight < lods[i].screenRelativeTransitionHeight) continue;
            selected = i;
            break;
        }
        return selected;
    }

    /// <summary>
    /// The group size, scaled by the largest absolute lossy-scale axis, is taken over the view
    /// height at that distance and multiplied by the quality LOD bias. A size of 2 at 10 metres
    /// with a 60-degree field of view gives 2 / (2 × 10 × tan 30°), about 0.17 at bias 1. A camera
    /// within 0.01 metres returns 1, the most detailed end.
    /// </summary>
    private static float CalculateRelativeScreenHeight(LODGroup group, Camera camera)
    {
        if (group == null || camera == null) return 1f;
        Transform groupTransform = group.transform;
        Vector3 center = groupTransform.TransformPoint(group.localReferencePoint);
        float distance = Vector3.Distance(camera.transform.position, center);
        if (distance <= 0.01f) return 1f;
        float worldRadius = Mathf.Max(0.01f, group.size * MaxAbsScale(groupTransform.lossyScale));
        if (camera.orthographic)
            return worldRadius / Mathf.Max(0.01f, camera.orthographicSize * 2f);

        float verticalFov = camera.fieldOfView * Mathf.Deg2Rad;
        return (worldRadius / (2f * distance * Mathf.Tan(verticalFov * 0.5f)))
            * Mathf.Max(0.01f, QualitySettings.lodBias);
    }

    private static float MaxAbsScale(Vector3 scale) =>
        Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));

    /// <summary>
    /// A nonzero mask decides membership directly; a zero mask, as when no local player camera is
    /// found, falls back to excluding the two map layers.
    /// </summary>
    private static bool IsGameplayVisibleLayer(int layer)
    {
        if (layer < 0 || layer > 31) return false;
        int mask = ResolveGameplayCullingMask();
        if (mask != 0) return (mask & (1 << layer)) != 0;
        return layer != MapRadarLayer && layer != MapOnlyLayer;
    }

    private static int ResolveGameplayCullingMask()
    {
        // The local player comes from StartOfRound first and GameNetworkManager second; the mask,
        // even zero, is reused for the rest of the frame.
        if (_cullingMaskFrame == Time.frameCount) return _cullingMask;
        _cullingMaskFrame = Time.frameCount;
        _cullingMask = 0;
        PlayerControllerB player = StartOfRound.Instance != null
            ? StartOfRound.Instance.localPlayerController
            : null;
        if (player == null && GameNetworkManager.Instance != null)
            player = GameNetworkManager.Instance.localPlayerController;
        Camera camera = player != null ? player.gameplayCamera : null;
        if (camera != null) _cullingMask = camera.cullingMask;
        return _cullingMask;
    }

    /// <summary>
    /// Checks run cheapest first, with the ownership and name tests last.
    /// </summary>
    internal bool IsCandidate(Renderer renderer, bool includeDisabled)
    {
        if (renderer == null || (!renderer.enabled && !includeDisabled)) return false;
        if (renderer is ParticleSystemRenderer or LineRenderer or TrailRenderer) return false;
        if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) return false;
        if (!IsGameplayVisibleLayer(renderer.gameObject.layer)) return false;
        return BelongsToTarget(renderer);
    }

    /// <summary>
    /// Ownership follows the nearest parent component of each kind, so a player's renderer under an
    /// enemy or held item is rejected, and likewise for enemies. Helper name checks apply only to
    /// players and enemies. With none of the three components, any renderer under the root
    /// transform qualifies.
    /// </summary>
    internal bool BelongsToTarget(Renderer renderer)
    {
        if (renderer == null) return false;
        if (_targetPlayer != null)
        {
            if (renderer.GetComponentInParent<PlayerControllerB>() != _targetPlayer) return false;
            if (renderer.GetComponentInParent<EnemyAI>() != null) return false;
            if (!IsActiveLodRenderer(renderer)) return false;
            if (IsHelperRenderer(renderer)) return false;
            return renderer.GetComponentInParent<GrabbableObject>() == null;
        }

        if (_targetEnemy != null)
        {
            if (renderer.GetComponentInParent<EnemyAI>() != _targetEnemy) return false;
            if (renderer.GetComponentInParent<PlayerControllerB>() != null) return false;
            if (!IsActiveLodRenderer(renderer)) return false;
            if (IsHelperRenderer(renderer)) return false;
            return renderer.GetComponentInParent<GrabbableObject>() == null;
        }

        if (_targetItem != null)
            return renderer.GetComponentInParent<GrabbableObject>() == _targetItem
                && IsActiveLodRenderer(renderer);

        return _rootTransform != null
            && renderer.transform.IsChildOf(_rootTransform)
            && IsActiveLodRenderer(renderer);
    }

    private bool IsActiveLodRenderer(Renderer renderer)
    {
        if (renderer == null) return false;
        // With no LOD groups found every renderer passes, and renderers outside all groups always
        // pass.
        if (_lodManagedRenderers.Count <= 0) return true;
        return !_lodManagedRenderers.Contains(renderer) || _activeLodRenderers.Contains(renderer);
    }

    private static bool IsHelperRenderer(Renderer renderer)
    {
        if (renderer == null) return true;
        // Matches against the lowercase slash-joined path of the renderer and up to 48 ancestors.
        if (ContainsAny(BuildTransformPath(renderer.transform).ToLowerInvariant(), HelperPathNeedles))
            return true;

        // Compared by the type's short name, so any type called ScanNodeProperties in any
        // namespace matches.
        if (HasParentComponentNamed(renderer.transform, "ScanNodeProperties")) return true;
        if (ContainsAny(GetMeshName(renderer).ToLowerInvariant(), HelperMeshNeedles)) return true;
        return ContainsAny(GetMaterialNames(renderer).ToLowerInvariant(), HelperMaterialNeedles);
    }

    private static string BuildTransformPath(Transform current)
    {
        if (current == null) return string.Empty;
        string path = current.name;
        Transform parent = current.parent;
        int guard = 0;
        // The guard caps the walk at 48 ancestors, so deeper parents are left out of the path.
        while (parent != null && guard++ < 48)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }
        return path;
    }

    private static bool HasParentComponentNamed(Transform transform, string componentTypeName)
    {
        Transform current = transform;
        int guard = 0;
        // Looks at the transform itself and at most 47 ancestors, clearing the shared buffer
        // before either return.
        while (current != null && guard++ < 48)
        {
            current.GetComponents(ComponentBuffer);
            for (int i = 0; i < ComponentBuffer.Count; i++)
            {
                Component component = ComponentBuffer[i];
                if (component != null && component.GetType().Name == componentTypeName)
                {
                    ComponentBuffer.Clear();
                    return true;
                }
            }
            current = current.parent;
        }

        ComponentBuffer.Clear();
        return false;
    }

    private static string GetMeshName(Renderer renderer)
    {
        if (renderer == null) return string.Empty;
        // Skinned renderers carry their mesh themselves; others read it from a MeshFilter on the
        // same object, giving an empty name when there is none.
        if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
            return skinned.sharedMesh.name;

        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        return filter != null && filter.sharedMesh != null ? filter.sharedMesh.name : string.Empty;
    }

    private static string GetMaterialNames(Renderer renderer)
    {
        if (renderer == null) return string.Empty;
        renderer.GetSharedMaterials(MaterialBuffer);
        if (MaterialBuffer.Count == 0) return string.Empty;

        // Names are joined with single spaces and null slots are skipped, so a spaced needle can
        // also match across two adjacent material names.
        string names = string.Empty;
        for (int i = 0; i < MaterialBuffer.Count; i++)
        {
            Material material = MaterialBuffer[i];
            if (material == null) continue;
            if (names.Length > 0) names += " ";
            names += material.name;
        }

        MaterialBuffer.Clear();
        return names;
    }

    private static bool ContainsAny(string value, string[] needles)
    {
        // An empty value never matches, so a renderer with no mesh or materials is not a helper by
        // that test.
        if (string.IsNullOrEmpty(value)) return false;
        for (int i = 0; i < needles.Length; i++)
        {
            string needle = needles[i];
            if (!string.IsNullOrEmpty(needle) && value.Contains(needle)) return true;
        }
        return false;
    }
}
