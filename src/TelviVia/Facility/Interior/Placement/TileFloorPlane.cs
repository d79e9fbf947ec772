using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    // Per-tile dominant floor plane.
    //
    // A room's bounding-box center is not its walkable floor: DunGen tiles can stack levels
    // vertically (stairwells, ramps), so a free-fall probe from a high point may land on a
    // balcony or platform collider. The floor plane is the tile's walkable truth.
    //
    // The plane is resolved from downward-raycast hit heights over a 5x5 horizontal grid across the
    // tile's AABB. The most-voted plane wins, and it must be attained by MinimumVotes samples; when
    // no plane reaches the threshold the tile resolves to "unknown" and callers keep their existing
    // paths. Both hits and definitive misses are cached for the current Dungeon instance.
    internal static class TileFloorPlane
    {
        #region Variables

        private const int SamplesPerAxis = 5;
        private const float BoundsInsetFraction = 0.12f;
        private const float ProbeRiseMeters = 5f;
        private const float ProbeReachMeters = 12f;

        private static readonly Dictionary<Tile, float> CachedFloorY = new Dictionary<Tile, float>();
        private static readonly HashSet<Tile> CachedMisses = new HashSet<Tile>();
        private static readonly List<float> ScratchHits = new List<float>(SamplesPerAxis * SamplesPerAxis);

        private static Dungeon _cachedDungeon;

        #endregion

        #region Resolve

        internal static bool TryResolve(Tile tile, out float floorY)
        {
            floorY = 0f;
            if (tile == null)
            {
                return false;
            }

            // Cache lifetime = one Dungeon; a new Dungeon must not be served the previous interior's plane.
            SyncCacheGeneration(tile);

            if (CachedFloorY.TryGetValue(tile, out floorY))
            {
                return true;
            }

            if (CachedMisses.Contains(tile))
            {
                return false;
            }

            if (!Sample(tile, out floorY))
            {
                CachedMisses.Add(tile);
                return false;
            }

            CachedFloorY[tile] = floorY;
            return true;
        }

        // Floor-plane resolution for a candidate POINT inside the tile: like ResolveFloorPosition,
        // but once the tile's dominant floor plane is known, a result lying more than the tolerance
        // above that plane is rejected in favour of the tile plane. Points at or below the plane
        // resolve exactly as ResolveFloorPosition does.
        internal static Vector3 ResolveFloorPoint(Tile tile, Vector3 point)
        {
            Vector3 resolved = InteriorAnchorService.ResolveFloorPosition(point);
            if (!TryResolve(tile, out float floorY))
            {
                return resolved;
            }

            if (TileFloorPlaneMath.IsAboveFloorPlane(resolved.y, floorY, TileFloorPlaneMath.AboveFloorToleranceMeters))
            {
                resolved.y = floorY;
            }

            return resolved;
        }

        internal static void Clear()
        {
            CachedFloorY.Clear();
            CachedMisses.Clear();
            _cachedDungeon = null;
        }

        private static void SyncCacheGeneration(Tile tile)
        {
            Dungeon dungeon = tile.Dungeon;
            if (ReferenceEquals(dungeon, _cachedDungeon))
            {
                return;
            }

            CachedFloorY.Clear();
            CachedMisses.Clear();
            _cachedDungeon = dungeon;
        }

        private static bool Sample(Tile tile, out float floorY)
        {
            floorY = 0f;
            StartOfRound roundManager = StartOfRound.Instance;
            if (roundManager == null)
            {
                return false;
            }

            Bounds bounds = tile.Bounds;
            int mask = roundManager.collidersAndRoomMaskAndDefault;
            float insetX = bounds.extents.x * BoundsInsetFraction;
            float insetZ = bounds.extents.z * BoundsInsetFraction;
            float minX = bounds.min.x + insetX;
            float maxX = bounds.max.x - insetX;
            float minZ = bounds.min.z + insetZ;
            float maxZ = bounds.max.z - insetZ;
            float rayOriginY = bounds.center.y + ProbeRiseMeters;

            ScratchHits.Clear();
            for (int row = 0; row < SamplesPerAxis; row++)
            {
                float zT = row / (float)(SamplesPerAxis - 1);
                float sampleZ = Mathf.Lerp(minZ, maxZ, zT);
                for (int column = 0; column < SamplesPerAxis; column++)
                {
                    float xT = column / (float)(SamplesPerAxis - 1);
                    float sampleX = Mathf.Lerp(minX, maxX, xT);
                    InteriorAnchorService.RecordPhysicsQuery(1);
                    if (Physics.Raycast(new Vector3(sampleX, rayOriginY, sampleZ), Vector3.down, out RaycastHit hit, ProbeReachMeters, mask, QueryTriggerInteraction.Ignore))
                    {
                        ScratchHits.Add(hit.point.y);
                    }
                }
            }

            return TileFloorPlaneMath.TryResolveDominantFloorY(
                ScratchHits, TileFloorPlaneMath.PlaneToleranceMeters, TileFloorPlaneMath.MinimumVotes, out floorY);
        }

        #endregion
    }

    // Pure plane-vote policy for TileFloorPlane, with no Unity API dependencies. Raycast hits supply
    // the evidence; the quantized plane vote supplies the decision.
    internal static class TileFloorPlaneMath
    {
        #region Variables

        // Plane vote quantisation: hits within this span share a vote bucket.
        internal const float PlaneToleranceMeters = 0.25f;
        internal const float AboveFloorToleranceMeters = 0.35f;
        // Minimum vote count for a plane to be trusted.
        internal const int MinimumVotes = 3;

        #endregion

        #region Vote

        // Buckets finite hit heights by tolerance, picks the most-voted bucket (the lowest on a tie),
        // and averages the hits within tolerance of that plane.
        internal static bool TryResolveDominantFloorY(IReadOnlyList<float> hitHeights, float tolerance, int minimumVotes, out float dominantFloorY)
        {
            dominantFloorY = 0f;
            int requiredVotes = Math.Max(1, minimumVotes);
            if (hitHeights == null || hitHeights.Count < requiredVotes || tolerance <= 0f)
            {
                return false;
            }

            Dictionary<int, int> votes = new Dictionary<int, int>();
            for (int i = 0; i < hitHeights.Count; i++)
            {
                float height = hitHeights[i];
                if (float.IsNaN(height) || float.IsInfinity(height))
                {
                    continue;
                }

                int bucket = (int)Math.Round(height / tolerance, MidpointRounding.AwayFromZero);
                votes.TryGetValue(bucket, out int vote);
                votes[bucket] = vote + 1;
            }

            if (votes.Count == 0)
            {
                return false;
            }

            int dominant = 0;
            int best = -1;
            foreach (KeyValuePair<int, int> entry in votes)
            {
                if (entry.Value > best || (entry.Value == best && entry.Key < dominant))
                {
                    best = entry.Value;
                    dominant = entry.Key;
                }
            }

            if (best < requiredVotes)
            {
                return false;
            }

            float plane = dominant * tolerance;
            double sum = 0d;
            int count = 0;
            for (int i = 0; i < hitHeights.Count; i++)
            {
                float height = hitHeights[i];
                if (float.IsNaN(height) || float.IsInfinity(height) || Math.Abs(height - plane) > tolerance)
                {
                    continue;
                }

                sum += height;
                count++;
            }

            dominantFloorY = count > 0 ? (float)(sum / count) : plane;
            return true;
        }

        internal static bool IsAboveFloorPlane(float hitY, float dominantFloorY, float tolerance)
        {
            return hitY - dominantFloorY > tolerance;
        }

        #endregion
    }
}
