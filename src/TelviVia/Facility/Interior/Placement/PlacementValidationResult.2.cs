/*
 * Holds one pose's validation verdict as three PlacementCheck bit masks plus an optional detail
 * list, and turns them into readable reason names. Order and the three name arrays are parallel:
 * entry i of FailNames, OkNames and SkippedNames names the check at Order[i]. That position also
 * sets the sequence of compact reasons and decides which failure counts as primary. Passed depends
 * only on the failed mask.
 */
using System.Collections.Generic;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// The check-level verdict for one placement pose: which checks were evaluated, which failed
    /// and which were skipped, with readable reason names.
    /// </summary>
    internal readonly struct PlacementValidationResult
    {
        /// <summary>
        /// These are bit masks, and a check may appear in more than one. BuildCompactReasons
        /// resolves overlap by taking failed first, then evaluated, then skipped.
        /// </summary>
        internal readonly PlacementCheck Evaluated;
        internal readonly PlacementCheck Failed;
        internal readonly PlacementCheck Skipped;
        /// <summary>
        /// When present, this list replaces the compact reasons entirely; the result only stores
        /// the list as passed in.
        /// </summary>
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
            _detailReasons = detailReasons;
        }

        internal bool Passed
        {
            // Only failed bits matter, so a result with nothing evaluated still passes.
            get { return Failed == PlacementCheck.None; }
        }

        internal IReadOnlyList<string> Reasons
        {
            // Without a detail list, a new compact list is built on every read, so callers reading
            // it repeatedly pay for each rebuild.
            get { return _detailReasons ?? BuildCompactReasons(); }
        }

        internal string PrimaryFailureName()
        {
            if (Failed == PlacementCheck.None)
            {
                return "none";
            }

            // The first failing check in Order wins: if Facing and FloorContact both failed, this
            // returns "facing-fail".
            for (int i = 0; i < Order.Length; i++)
            {
                if ((Failed & Order[i]) != 0)
                {
                    return FailNames[i];
                }
            }

            // Reached only when Failed has bits that no Order entry covers.
            return "unknown";
        }

        private IReadOnlyList<string> BuildCompactReasons()
        {
            // Capacity 12 is only an initial size; the list grows past it when more checks apply.
            List<string> reasons = new List<string>(12);
            for (int i = 0; i < Order.Length; i++)
            {
                PlacementCheck check = Order[i];
                // A check that is in none of the masks adds no entry, so the list can be shorter
                // than Order, or empty for a default result.
                if ((Failed & check) != 0)
                {
                    reasons.Add(FailNames[i]);
                }
                else if ((Evaluated & check) != 0)
                {
                    reasons.Add(OkNames[i]);
                }
                else if ((Skipped & check) != 0)
                {
                    reasons.Add(SkippedNames[i]);
                }
            }

            return reasons;
        }

        /// <summary>
        /// Inserting or reordering a check here needs the same change at the same index in all
        /// three name arrays, or names will pair with the wrong check.
        /// </summary>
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
        };

        /// <summary>
        /// Failure names; the tile and request entries use an "=null" form, unlike the "-fail"
        /// suffix of the rest.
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
        };
    }
}
