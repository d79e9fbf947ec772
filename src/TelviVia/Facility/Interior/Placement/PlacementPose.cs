/*
 * Holds one candidate placement: where and how the prop sits, the wall it backs onto, where it is
 * used from, which tile it belongs to and how it scored. Forward is derived at construction and is
 * always a horizontal unit vector. TileName and Source get fallback text, so both are filled even
 * with no tile or source.
 */
using UnityEngine;
using DunGenTile = DunGen.Tile;

namespace TelviVia.Facility.Interior.Placement;

public readonly struct PlacementPose
{
    public readonly Vector3 Position;
    public readonly Quaternion Rotation;
    public readonly Vector3 Forward;
    public readonly Vector3 WallNormal;
    public readonly Vector3 InteractionPoint;
    public readonly DunGenTile Tile;
    public readonly string TileName;
    public readonly string Source;
    public readonly float Score;
    public readonly float EntrancePathDistance;

    /// <summary>
    /// An eight-argument call binds here rather than to the overload with the optional parameter,
    /// and it passes no logical forward, so Forward then comes from the rotation.
    /// </summary>
    public PlacementPose(
        Vector3 position,
        Quaternion rotation,
        Vector3 wallNormal,
        Vector3 interactionPoint,
        DunGenTile tile,
        string source,
        float score,
        float entrancePathDistance)
        : this(position, rotation, wallNormal, interactionPoint, tile, source, score, entrancePathDistance, logicalForward: null)
    {
    }

    /// <param name="logicalForward">
    /// The prop's logical forward axis, independent of the mount rotation.
    /// When null, the rotation's forward is used. Either way it is flattened
    /// onto the horizontal plane and normalized.
    /// </param>
    public PlacementPose(
        Vector3 position,
        Quaternion rotation,
        Vector3 wallNormal,
        Vector3 interactionPoint,
        DunGenTile tile,
        string source,
        float score,
        float entrancePathDistance,
        Vector3? logicalForward = null)
    {
        Position = position;
        Rotation = rotation;
        // A rotation turned 90 degrees about Y gives Forward (1, 0, 0). A logical forward pointing
        // straight up flattens to zero, so the rotation's forward is used instead.
        Forward = SafeForward(logicalForward ?? rotation * Vector3.forward, rotation);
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
        // A squared length of 0.000001 is a horizontal length of 0.001; anything shorter counts as
        // degenerate.
        if (forward.sqrMagnitude >= 0.000001f)
            return forward.normalized;

        Vector3 fallback = rotation * Vector3.forward;
        fallback.y = 0f;
        if (fallback.sqrMagnitude >= 0.000001f)
            return fallback.normalized;

        // Reached when both vectors are vertical, such as a rotation pitched to face straight up
        // or down.
        return Vector3.forward;
    }
}
