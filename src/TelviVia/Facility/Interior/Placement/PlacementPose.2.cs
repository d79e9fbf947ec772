using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    // -------------------------------------------------------------------------
    // PlacementPose - the picker's output: a pose on a tile, with its source,
    // score and entrance path distance.
    // -------------------------------------------------------------------------
    public readonly struct PlacementPose
    {
        /// <summary>
        /// World position of the pose.
        /// </summary>
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;
        public readonly Vector3 Forward;
        public readonly Vector3 WallNormal;
        public readonly Vector3 InteractionPoint;
        public readonly Tile Tile;
        public readonly string TileName;
        public readonly string Source;
        public readonly float Score;
        public readonly float EntrancePathDistance;

        public PlacementPose(
            Vector3 position,
            Quaternion rotation,
            Vector3 wallNormal,
            Vector3 interactionPoint,
            Tile tile,
            string source,
            float score,
            float entrancePathDistance)
            : this(position, rotation, wallNormal, interactionPoint, tile, source, score,
                entrancePathDistance, null)
        {
        }

        /// <summary>
        /// logicalForward, when given, overrides the forward direction derived from the rotation.
        /// Forward is flattened onto the horizontal plane; a degenerate forward falls back to the
        /// rotation's own, and then to Vector3.forward.
        /// </summary>
        public PlacementPose(
            Vector3 position,
            Quaternion rotation,
            Vector3 wallNormal,
            Vector3 interactionPoint,
            Tile tile,
            string source,
            float score,
            float entrancePathDistance,
            Vector3? logicalForward = null)
        {
            Position = position;
            Rotation = rotation;
            Forward = SafeForward(logicalForward ?? (rotation * Vector3.forward), rotation);
            WallNormal = wallNormal;
            InteractionPoint = interactionPoint;
            Tile = tile;
            TileName = tile != null ? tile.name : "<null>";
            Source = source ?? "unknown";
            Score = score;
            EntrancePathDistance = entrancePathDistance;
        }

        private static Vector3 SafeForward(Vector3 forward, Quaternion rotation)
        {
            forward.y = 0f;

            if (forward.sqrMagnitude >= 0.000001f)
            {
                return forward.normalized;
            }

            Vector3 fallback = rotation * Vector3.forward;
            fallback.y = 0f;

            return fallback.sqrMagnitude >= 0.000001f
                ? fallback.normalized
                : Vector3.forward;
        }
    }
}
