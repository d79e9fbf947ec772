/*
 * Records the outcome of validating one candidate pose as three PlacementCheck bit sets and turns
 * them into log text. Passed looks only at the failed set, so a result with nothing evaluated
 * still passes. Names come from four parallel arrays read at the same index as the check order. A
 * new check therefore needs an entry in all four at the same position, or names shift or a shorter
 * array is read past its end.
 */
using System.Collections.Generic;

namespace TelviVia.Facility.Interior.Placement;

/// <summary>
/// Per-check accounting for one candidate pose: the evaluated, failed, and
/// skipped <c>PlacementCheck</c> bits, plus optional detail reasons for logging.
/// </summary>
internal readonly struct PlacementValidationResult
{
    internal readonly PlacementCheck Evaluated;
    internal readonly PlacementCheck Failed;
    internal readonly PlacementCheck Skipped;

    // Null when no detail reasons were supplied; Reasons then builds the
    // compact per-check list.
    private readonly List<string> _detailReasons;

    internal PlacementValidationResult(
        PlacementCheck evaluated,
        PlacementCheck failed,
        PlacementCheck skipped,
        List<string> detailReasons)
    {
        Evaluated = evaluated;
        Failed = failed;
        Skipped = skipped;
        // The list is stored as passed and not copied, so later changes by the caller show up in
        // Reasons.
        _detailReasons = detailReasons;
    }

    internal bool Passed => Failed == PlacementCheck.None;

    /// <summary>
    /// Detail reasons when supplied, otherwise the compact per-check names.
    /// </summary>
    internal IReadOnlyList<string> Reasons => _detailReasons ?? BuildCompactReasons();

    /// <summary>
    /// First check that failed, or <c>"none"</c> on a pass.
    /// </summary>
    internal string PrimaryFailureName()
    {
        if (Failed == PlacementCheck.None)
            return "none";

        // Walks checks in reporting order, so with Facing and BodyClearance both failed the
        // primary failure is facing-fail.
        for (int i = 0; i < Order.Length; i++)
        {
            if ((Failed & Order[i]) != 0)
                return FailNames[i];
        }
        // Reached only when every failed bit lies outside the order table.
        return "unknown";
    }

    /// <summary>
    /// One short name per check that failed, was evaluated, or was skipped,
    /// in <see cref="Order"/> (<c>tile-ok</c>, <c>tile=null</c>, <c>tile-skipped</c>, …).
    /// </summary>
    private IReadOnlyList<string> BuildCompactReasons()
    {
        // The capacity is only a starting size; with all 24 checks present the list grows past it.
        List<string> reasons = new List<string>(12);
        for (int i = 0; i < Order.Length; i++)
        {
            PlacementCheck bit = Order[i];
            // Each check adds at most one name, with failed taking precedence over evaluated and
            // evaluated over skipped; a check in no set adds nothing. With Tile evaluated and
            // Request failed the list is tile-ok, request=null.
            if ((Failed & bit) != 0)
            {
                reasons.Add(FailNames[i]);
            }
            else if ((Evaluated & bit) != 0)
            {
                reasons.Add(OkNames[i]);
            }
            else if ((Skipped & bit) != 0)
            {
                reasons.Add(SkippedNames[i]);
            }
        }
        // Returns a fresh list on every call, because Reasons rebuilds it each time no detail list
        // was given.
        return reasons;
    }

    // Reporting order; the first failing entry is the primary failure.
    private static readonly PlacementCheck[] Order =
    {
        PlacementCheck.Tile,
        PlacementCheck.Request,
        PlacementCheck.DifferentRoom,
        PlacementCheck.RoomBounds,
        PlacementCheck.Facing,
        PlacementCheck.DoorwayBlocking,
        PlacementCheck.EntranceRoom,
        PlacementCheck.EntranceDistance,
        PlacementCheck.ReservationConflict,
        PlacementCheck.FloorContact,
        PlacementCheck.InteractionBounds,
        PlacementCheck.WallContact,
        PlacementCheck.StructuralWallPatch,
        PlacementCheck.FrontClearance,
        PlacementCheck.BodyClearance,
        PlacementCheck.FreeStandingClearance,
        PlacementCheck.CctvLineOfSight,
        PlacementCheck.FloorSupport,
        PlacementCheck.Reachability,
        PlacementCheck.DoorwayApproachPath,
        PlacementCheck.AuthoredFloorSnap,
        PlacementCheck.AuthoredRoomBounds,
        PlacementCheck.AuthoredBodyClearance,
        PlacementCheck.PlayerRoute,
    };

    /// <summary>
    /// Failure names mostly end in -fail, but the first two name the null input and the last reads
    /// no-player-route.
    /// </summary>
    private static readonly string[] FailNames =
    {
        "tile=null",
        "request=null",
        "different-room-fail",
        "room-bounds-fail",
        "facing-fail",
        "doorway-blocking-fail",
        "entrance-room-fail",
        "entrance-distance-provisional-fail",
        "reservation-conflict-fail",
        "floor-contact-fail",
        "interaction-bounds-fail",
        "wall-contact-fail",
        "structural-wall-patch-fail",
        "front-clearance-fail",
        "body-clearance-fail",
        "free-standing-clearance-fail",
        "cctv-los-fail",
        "floor-support-fail",
        "reachability-fail",
        "doorway-approach-path-fail",
        "authored-floor-snap-fail",
        "authored-room-bounds-fail",
        "authored-body-clearance-fail",
        "no-player-route",
    };

    private static readonly string[] OkNames =
    {
        "tile-ok",
        "request-ok",
        "different-room-ok",
        "room-bounds-ok",
        "facing-ok",
        "doorway-blocking-ok",
        "entrance-room-ok",
        "entrance-distance-provisional-ok",
        "reservation-conflict-ok",
        "floor-contact-ok",
        "interaction-bounds-ok",
        "wall-contact-ok",
        "structural-wall-patch-ok",
        "front-clearance-ok",
        "body-clearance-ok",
        "free-standing-clearance-ok",
        "cctv-los-ok",
        "floor-support-ok",
        "reachability-ok",
        "doorway-approach-path-ok",
        "authored-floor-snap-ok",
        "authored-room-bounds-ok",
        "authored-body-clearance-ok",
        "player-route-ok",
    };

    private static readonly string[] SkippedNames =
    {
        "tile-skipped",
        "request-skipped",
        "different-room-skipped",
        "room-bounds-skipped",
        "facing-skipped",
        "doorway-blocking-skipped",
        "entrance-room-skipped",
        "entrance-distance-provisional-skipped",
        "reservation-conflict-skipped",
        "floor-contact-skipped",
        "interaction-bounds-skipped",
        "wall-contact-skipped",
        "structural-wall-patch-skipped",
        "front-clearance-skipped",
        "body-clearance-skipped",
        "free-standing-clearance-skipped",
        "cctv-los-skipped",
        "floor-support-skipped",
        "reachability-skipped",
        "doorway-approach-path-skipped",
        "authored-floor-snap-skipped",
        "authored-room-bounds-skipped",
        "authored-body-clearance-skipped",
        "player-route-skipped",
    };
}
