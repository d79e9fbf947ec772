/*
 * Collects and caches survey data for one generated dungeon: wall raycast samples per tile and
 * probe height, entrance hop counts from a breadth-first walk over connected doorways, the
 * renderers held by culling components, and clearance grids shared between callers. Every public
 * entry first calls `EnsureFresh`. It clears all caches when the dungeon reference or its tile
 * count changes, so results from one layout never leak into the next. Wall samples come from
 * horizontal raycasts at a fixed height above several floor points. Hits are kept only when they
 * are near-vertical, face back toward the probe, lie inside the tile's bounds and are not
 * duplicates. Each sample records whether its collider has visible or culled geometry.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement;

/// <summary>
/// One wall hit. `Point` and `Normal` come from the raycast, with the normal flattened to
/// horizontal and normalised. `FloorY` is the floor height under the probe that found the hit.
/// </summary>
internal readonly struct CachedWallSample
{
    internal readonly Vector3 Point;
    internal readonly Vector3 Normal;
    internal readonly float FloorY;
    internal readonly Collider Collider;
    internal readonly bool IsRendered;

    internal CachedWallSample(Vector3 point, Vector3 normal, float floorY, Collider collider, bool isRendered)
    {
        Point = point;
        Normal = normal;
        FloorY = floorY;
        Collider = collider;
        IsRendered = isRendered;
    }
}

internal static class InteriorSurvey
{
    /// <summary>
    /// Hits whose normal has a vertical part above 0.15 are floors, ceilings or steep slopes and
    /// are dropped.
    /// </summary>
    private const float WallMaxNormalY = 0.15f;
    private const float WallProbeMaxDistance = 16f;
    /// <summary>
    /// Squared horizontal distance. Two hits with similar normals closer than about 0.65 units
    /// count as one wall spot.
    /// </summary>
    private const float WallDedupDistanceSqr = 0.42249995f;
    /// <summary>
    /// The normals must agree to a dot product of at least 0.92, about 23 degrees, before the
    /// distance test applies.
    /// </summary>
    private const float WallDedupNormalDot = 0.92f;
    private const float FloorProbeOffsetFraction = 0.25f;
    private const float DefaultWallProbeHeight = 1.35f;
    /// <summary>
    /// The four axis directions come first and the diagonals after them. Offset floor samples use
    /// only the first four, and the centre sample uses all eight.
    /// </summary>
    private static readonly Vector3[] HorizontalDirections =
    {
        Vector3.forward,
        Vector3.back,
        Vector3.right,
        Vector3.left,
        new Vector3(0.7071068f, 0f, 0.7071068f),
        new Vector3(-0.7071068f, 0f, 0.7071068f),
        new Vector3(0.7071068f, 0f, -0.7071068f),
        new Vector3(-0.7071068f, 0f, -0.7071068f)
    };

    /// <summary>
    /// Hop count from the nearest entrance tile for every tile the walk reached; tiles that were
    /// not reached are missing.
    /// </summary>
    private static readonly Dictionary<Tile, int> EntranceHops = new Dictionary<Tile, int>();
    private static readonly HashSet<Tile> EntranceTiles = new HashSet<Tile>();
    private static readonly HashSet<Renderer> CulledRenderers = new HashSet<Renderer>();

    /// <summary>
    /// Keyed by tile instance ID mixed with the probe height in tenths, so one tile can hold
    /// several height surveys.
    /// </summary>
    private static readonly Dictionary<int, List<CachedWallSample>> WallCache = new Dictionary<int, List<CachedWallSample>>();

    private static readonly Dictionary<Tile, TileClearanceGrid> SharedClearanceGrids = new Dictionary<Tile, TileClearanceGrid>();

    /// <summary>
    /// Identity of the dungeon the caches belong to; `EnsureFresh` compares it by reference,
    /// together with `_tileCount`.
    /// </summary>
    private static Dungeon _dungeon;
    private static int _tileCount;
    private static bool _hasAnyRoomCached;
    private static bool _hasAnyRoomValue;
    private static bool _hopsBuilt;
    private static AdjacentRoomCullingModified[] _cullers;
    /// <summary>
    /// True only when at least one culling component was found without error.
    /// `IsRenderedWallCollider` relies on it for its bare-room rule.
    /// </summary>
    private static bool _cullersResolved;
    private static bool _culledRendererSetBuilt;

    internal static void Reset()
    {
        _dungeon = null;
        _tileCount = 0;
        _hasAnyRoomCached = false;
        _hasAnyRoomValue = false;
        EntranceHops.Clear();
        EntranceTiles.Clear();
        _hopsBuilt = false;
        _cullers = null;
        _cullersResolved = false;
        CulledRenderers.Clear();
        _culledRendererSetBuilt = false;
        WallCache.Clear();
        SharedClearanceGrids.Clear();
    }

    /// <summary>
    /// The same dungeon object with a different tile count also resets, which covers a generator
    /// that reuses one `Dungeon` instance.
    /// </summary>
    internal static void EnsureFresh(Dungeon dungeon)
    {
        int tileCount = dungeon?.AllTiles != null ? dungeon.AllTiles.Count : 0;
        if (ReferenceEquals(_dungeon, dungeon) && _tileCount == tileCount)
        {
            return;
        }

        Reset();
        _dungeon = dungeon;
        _tileCount = tileCount;
    }

    internal static bool HasAnyRoom(Dungeon dungeon)
    {
        // A null or empty dungeon returns false without touching or filling the cache.
        if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
        {
            return false;
        }

        EnsureFresh(dungeon);
        if (_hasAnyRoomCached)
        {
            return _hasAnyRoomValue;
        }

        bool sawRoom = false;
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            // Tiles excluded from placement are ignored, so a dungeon whose only rooms are
            // excluded reports no rooms.
            if (tile == null || InteriorAnchorService.IsTileExcludedFromPlacement(tile))
            {
                continue;
            }

            if (TileRoomClassifierRuntime.IsRoom(tile, true))
            {
                sawRoom = true;
                break;
            }
        }

        _hasAnyRoomValue = sawRoom;
        _hasAnyRoomCached = true;
        return sawRoom;
    }

    /// <summary>
    /// A dead end here means a classified room with exactly one used doorway that is not an
    /// entrance tile. `entrances` only matters on the first graph build after a reset, because the
    /// graph is cached afterwards.
    /// </summary>
    internal static bool IsDeadEndRoom(Dungeon dungeon, Tile tile, IReadOnlyList<Vector3> entrances = null)
    {
        if (tile == null)
        {
            return false;
        }

        if (tile.UsedDoorways == null || tile.UsedDoorways.Count != 1)
        {
            return false;
        }

        if (!TileRoomClassifierRuntime.IsRoom(tile, true))
        {
            return false;
        }

        EnsureEntranceGraph(dungeon, entrances);
        return !EntranceTiles.Contains(tile);
    }

    /// <summary>
    /// Returns -1 for null arguments and for tiles the walk from the entrances never reached.
    /// </summary>
    internal static int GetEntranceHops(Dungeon dungeon, Tile tile, IReadOnlyList<Vector3> entrances = null)
    {
        if (dungeon == null || tile == null)
        {
            return -1;
        }

        EnsureEntranceGraph(dungeon, entrances);
        return EntranceHops.TryGetValue(tile, out int hops) ? hops : -1;
    }

    internal static bool TryGetSharedClearanceGrid(Dungeon dungeon, Tile tile, out TileClearanceGrid grid)
    {
        grid = null;
        if (dungeon == null || tile == null)
        {
            return false;
        }

        EnsureFresh(dungeon);
        // Only grids with a resolved floor plane are stored or returned, so a true result always
        // has a usable plane.
        return SharedClearanceGrids.TryGetValue(tile, out grid) && grid != null && grid.HasFloorPlane;
    }

    internal static void RegisterSharedClearanceGrid(Dungeon dungeon, Tile tile, TileClearanceGrid grid)
    {
        if (dungeon == null || tile == null || grid == null || !grid.HasFloorPlane)
        {
            return;
        }

        EnsureFresh(dungeon);
        SharedClearanceGrids[tile] = grid;
    }

    internal static IReadOnlyList<CachedWallSample> GetWallSamples(Dungeon dungeon, Tile tile, int collisionMask, float probeHeight = DefaultWallProbeHeight)
    {
        if (dungeon == null || tile == null)
        {
            return System.Array.Empty<CachedWallSample>();
        }

        EnsureFresh(dungeon);
        // Multiplication binds before XOR, so the ID is XORed with round(height*10)*397. For
        // example, a height of 2.0 gives 20*397 = 7940. Heights that round to the same tenth share
        // one entry.
        int key = tile.GetInstanceID() ^ Mathf.RoundToInt(probeHeight * 10f) * 397;
        if (WallCache.TryGetValue(key, out List<CachedWallSample> cached))
        {
            // Callers receive the cached list instance itself rather than a copy.
            return cached;
        }

        List<CachedWallSample> samples = new List<CachedWallSample>(16);
        Bounds bounds = tile.Bounds;
        Vector3 center = bounds.center;
        // Offset samples sit at a quarter of the extents from the centre. Extents of 8 x 6 give
        // offsets of 2 and 1.5 on the diagonals.
        float probeOffsetX = bounds.extents.x * FloorProbeOffsetFraction;
        float probeOffsetZ = bounds.extents.z * FloorProbeOffsetFraction;
        Vector3[] floorSamples =
        {
            center,
            new Vector3(center.x + probeOffsetX, center.y, center.z + probeOffsetZ),
            new Vector3(center.x - probeOffsetX, center.y, center.z + probeOffsetZ),
            new Vector3(center.x + probeOffsetX, center.y, center.z - probeOffsetZ),
            new Vector3(center.x - probeOffsetX, center.y, center.z - probeOffsetZ)
        };

        // The directions are rotated into the tile's own horizontal frame, so the probes follow
        // the walls of rotated tiles.
        Quaternion basis = TileClearanceGrid.ResolveHorizontalBasis(tile.transform.rotation, out _, out _, out float _);
        float baseFloorY = TileFloorPlane.ResolveFloorPoint(tile, center).y;
        for (int i = 0; i < floorSamples.Length; i++)
        {
            Vector3 floorPoint = TileFloorPlane.ResolveFloorPoint(tile, floorSamples[i]);
            // An offset sample whose floor is more than 0.75 above or below the centre floor is
            // skipped, which keeps probes on one floor level.
            if (i > 0 && Mathf.Abs(floorPoint.y - baseFloorY) > 0.75f)
            {
                continue;
            }

            Vector3 origin = new Vector3(floorSamples[i].x, floorPoint.y + probeHeight, floorSamples[i].z);
            int directionCount = i == 0 ? HorizontalDirections.Length : 4;
            for (int dirIndex = 0; dirIndex < directionCount; dirIndex++)
            {
                Vector3 worldDirection = basis * HorizontalDirections[dirIndex];
                worldDirection.y = 0f;
                if (worldDirection.sqrMagnitude < 0.001f)
                {
                    continue;
                }

                worldDirection.Normalize();
                // Each raycast is counted before it runs, so the recorded total includes misses.
                InteriorAnchorService.RecordPhysicsQuery(1);
                if (!Physics.Raycast(origin, worldDirection, out RaycastHit hit, WallProbeMaxDistance, collisionMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // Very close hits (under 0.35) are dropped, and so are surfaces that are not
                // near-vertical.
                if (hit.distance < 0.35f || Mathf.Abs(hit.normal.y) > WallMaxNormalY)
                {
                    continue;
                }

                Vector3 normal = new Vector3(hit.normal.x, 0f, hit.normal.z);
                if (normal.sqrMagnitude < 0.05f)
                {
                    continue;
                }

                normal.Normalize();

                // Only surfaces facing back toward the probe are kept. A normal must point at
                // least partly against the ray, with a dot product of -0.25 or less.
                if (Vector3.Dot(normal, worldDirection) > -0.25f)
                {
                    continue;
                }

                // Hits more than 0.35 outside the tile's horizontal bounds belong to other
                // geometry and are dropped.
                if (hit.point.x < bounds.min.x - 0.35f || hit.point.x > bounds.max.x + 0.35f
                    || hit.point.z < bounds.min.z - 0.35f || hit.point.z > bounds.max.z + 0.35f)
                {
                    continue;
                }

                if (IsDuplicateWallHit(samples, hit.point, normal))
                {
                    continue;
                }

                // The visibility flag is worked out once here and stored, so later readers need no
                // further renderer lookups.
                bool rendered = IsRenderedWallCollider(hit.collider);
                samples.Add(new CachedWallSample(hit.point, normal, floorPoint.y, hit.collider, rendered));
            }
        }

        WallCache[key] = samples;
        return samples;
    }

    internal static bool IsRenderedWallCollider(Collider collider)
    {
        return IsRenderedWallCollider(collider, true);
    }

    /// <summary>
    /// Checks the collider's own renderer, then its parent's, then each direct child's. If none
    /// counts, a collider on layer 8 is accepted only when `allowBareRoom` is set and no culling
    /// components were found.
    /// </summary>
    internal static bool IsRenderedWallCollider(Collider collider, bool allowBareRoom)
    {
        if (collider == null)
        {
            return false;
        }

        if (IsRoomRenderer(collider.GetComponent<Renderer>()))
        {
            return true;
        }

        Transform parent = collider.transform.parent;
        if (parent != null && IsRoomRenderer(parent.GetComponent<Renderer>()))
        {
            return true;
        }

        for (int i = 0; i < collider.transform.childCount; i++)
        {
            if (IsRoomRenderer(collider.transform.GetChild(i).GetComponent<Renderer>()))
            {
                return true;
            }
        }

        if (!allowBareRoom || collider.gameObject.layer != 8)
        {
            return false;
        }

        EnsureCulledRendererSet();
        return !_cullersResolved;
    }

    internal static bool IsRoomRenderer(Renderer renderer)
    {
        if (renderer == null)
        {
            return false;
        }

        // An enabled renderer always counts. A disabled one counts only if a culling component
        // tracks it, which means it is hidden by culling rather than switched off.
        if (renderer.enabled)
        {
            return true;
        }

        EnsureCulledRendererSet();
        return CulledRenderers.Contains(renderer);
    }

    private static bool IsDuplicateWallHit(List<CachedWallSample> existing, Vector3 point, Vector3 normal)
    {
        for (int i = 0; i < existing.Count; i++)
        {
            CachedWallSample prior = existing[i];
            if (Vector3.Dot(prior.Normal, normal) < WallDedupNormalDot)
            {
                continue;
            }

            Vector3 delta = prior.Point - point;
            delta.y = 0f;
            if (delta.sqrMagnitude <= WallDedupDistanceSqr)
            {
                return true;
            }
        }

        return false;
    }

    private static void EnsureCulledRendererSet()
    {
        if (_culledRendererSetBuilt)
        {
            return;
        }

        // The flag is set before the search, so a failed search is not retried until `Reset`.
        _culledRendererSetBuilt = true;
        CulledRenderers.Clear();
        try
        {
            _cullers = UnityEngine.Object.FindObjectsByType<AdjacentRoomCullingModified>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            _cullersResolved = _cullers != null && _cullers.Length > 0;
            if (!_cullersResolved)
            {
                return;
            }

            for (int i = 0; i < _cullers.Length; i++)
            {
                AdjacentRoomCullingModified culler = _cullers[i];
                if (culler?.tileRenderers == null)
                {
                    continue;
                }

                foreach (List<Renderer> list in culler.tileRenderers.Values)
                {
                    if (list == null)
                    {
                        continue;
                    }

                    for (int j = 0; j < list.Count; j++)
                    {
                        if (list[j] != null)
                        {
                            CulledRenderers.Add(list[j]);
                        }
                    }
                }
            }
        }
        catch
        {
            // Any exception leaves the culled set partly filled and marks the cullers as
            // unresolved.
            _cullersResolved = false;
        }
    }

    /// <summary>
    /// A breadth-first walk seeded with every entrance tile at 0 hops, so each reached tile gets
    /// its fewest hops. For example, entrance A connected to B connected to C gives A=0, B=1, C=2.
    /// Built once per reset; later `entrances` arguments are ignored.
    /// </summary>
    private static void EnsureEntranceGraph(Dungeon dungeon, IReadOnlyList<Vector3> entrances)
    {
        EnsureFresh(dungeon);
        if (_hopsBuilt || dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
        {
            return;
        }

        _hopsBuilt = true;
        EntranceHops.Clear();
        EntranceTiles.Clear();
        Queue<Tile> queue = new Queue<Tile>();
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            if (tile == null)
            {
                continue;
            }

            // `&&` binds before `||`, so a tile counts as an entrance either by matching an
            // entrance position or by being classified as an entrance, even when `entrances` is
            // null.
            bool entrance = entrances != null && PlacementValidator.IsEntranceTile(tile, entrances)
                || TileRoomClassifierRuntime.Classify(tile, true).Kind == TileRoomKind.Entrance;
            if (!entrance)
            {
                continue;
            }

            EntranceTiles.Add(tile);
            if (!EntranceHops.ContainsKey(tile))
            {
                EntranceHops[tile] = 0;
                queue.Enqueue(tile);
            }
        }

        // With no entrance found, the first tile becomes the only seed, so hop counts still exist.
        if (queue.Count == 0 && dungeon.AllTiles[0] != null)
        {
            Tile first = dungeon.AllTiles[0];
            EntranceTiles.Add(first);
            EntranceHops[first] = 0;
            queue.Enqueue(first);
        }

        while (queue.Count > 0)
        {
            Tile tile = queue.Dequeue();
            int baseHops = EntranceHops[tile];
            if (tile.UsedDoorways == null)
            {
                continue;
            }

            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = tile.UsedDoorways[i];
                Tile peer = doorway?.ConnectedDoorway?.Tile;
                // A tile that already has a count was reached by an equal or shorter path, so it
                // is never overwritten.
                if (peer == null || EntranceHops.ContainsKey(peer))
                {
                    continue;
                }

                EntranceHops[peer] = baseHops + 1;
                queue.Enqueue(peer);
            }
        }
    }
}
