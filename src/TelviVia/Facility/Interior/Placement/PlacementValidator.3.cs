/*
 * Decides whether a candidate pose for an interior fixture is acceptable inside a DunGen tile.
 * Each check is recorded as passed, failed or skipped in a Checklist, which becomes a
 * PlacementValidationResult. ValidateCheap runs the geometry and physics tests and returns at the
 * first failure. ValidateExpensive then runs the navmesh tests (entrance path distance,
 * reachability of the interaction point, a doorway approach route) and reuses an ApproachScratch
 * passed in by the caller. ValidateAuthoredRelaxed handles hand-authored poses: it snaps height to
 * the floor and runs its remaining checks without stopping, so its result lists every failure;
 * physics and navmesh queries throughout are counted through InteriorAnchorService.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement
{
    internal static class PlacementValidator
    {
        /// <summary>
        /// Read on each access, so a change to the diagnostics flag applies to the next validation.
        /// When it is off, the checklists get no detail list and interpolated reason strings are
        /// not formatted.
        /// </summary>
        private static bool DetailedLogging => CoreDiagnostics.DetailedPlacementRejectLogging;
        /// <summary>
        /// Largest vertical gap, in metres, between an authored pose and the floor hit below it
        /// that TrySnapAuthoredPoseToFloor still accepts as a snap.
        /// </summary>
        private const float AuthoredFloorSnapToleranceM = 0.85f;
        /// <summary>
        /// Height above a point at which downward floor rays start, so a point lying on or just
        /// below the floor surface is still hit from above.
        /// </summary>
        private const float AuthoredFloorProbeHeightM = 0.25f;
        /// <summary>
        /// How far inside the room (along the doorway's outward direction) a doorway must be
        /// reachable from a candidate spot. Measured into the room rather than away from it so the
        /// sample lands on navmesh inside the room.
        /// </summary>
        internal const float DoorwayApproachInwardMeters = 1f;
        /// <summary>
        /// Lateral sample radius for <see cref="NavMesh.SamplePosition(Vector3, out NavMeshHit, float, int)"/>
        /// when snapping both endpoints onto the navmesh.
        /// </summary>
        internal const float DoorwayApproachSampleRadiusMeters = 1.5f;
        /// <summary>
        /// Largest height difference allowed between a corner ray hit and the centre ray hit in
        /// HasStableFloorSupport before the spot counts as straddling a step or edge.
        /// </summary>
        private const float FloorSupportEdgeToleranceM = 0.3f;
        /// <summary>
        /// Fraction of the footprint width and depth at which the four corner rays are cast, before
        /// clamping to the 0.22–0.8 m range.
        /// </summary>
        private const float FloorSupportCornerScale = 0.42f;

        /// <summary>
        /// Runs the inexpensive checks in a fixed order and returns false at the first failure,
        /// with result listing what was evaluated up to that point. wallCollider is set only when a
        /// wall contact check ran and passed; otherwise it stays null. provisionalEntranceDistance
        /// is supplied by the caller, and ValidateExpensive later computes its own figure for the
        /// same test.
        /// </summary>
        internal static bool ValidateCheap(
            InteriorPlacementRequest request,
            Tile tile,
            Vector3 position,
            Quaternion rotation,
            Vector3 wallNormal,
            Vector3 interactionPoint,
            IReadOnlyList<Vector3> entrances,
            float provisionalEntranceDistance,
            out PlacementValidationResult result,
            out Collider wallCollider)
        {
            wallCollider = null;
            // Reasons are collected only with detailed logging on; otherwise the list is null and
            // each pass or fail costs only a flag update.
            Checklist c = new Checklist(DetailedLogging ? new List<string>(14) : null);

            if (request == null)
                return Reject(ref c, PlacementCheck.Request, "request=null", out result);
            if (tile == null)
                return Reject(ref c, PlacementCheck.Tile, "tile=null", out result);

            Bounds roomBounds = tile.Bounds;
            // The tile-preference override applies only when the candidate tile is the very same
            // object as the preferred tile. It waives the entrance-room and entrance-distance
            // checks below.
            bool forcedPreferred = request.ForcePreferredTile
                && request.PreferredTile != null
                && ReferenceEquals(tile, request.PreferredTile);
            bool freeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;

            if (request.MustDifferFromTile != null && ReferenceEquals(tile, request.MustDifferFromTile))
                return Reject(ref c, PlacementCheck.DifferentRoom, "different-room-fail", out result);
            c.Pass(PlacementCheck.DifferentRoom, "different-room-ok");

            // The position must lie at least 0.18 m inside the tile bounds on X and Z; height is
            // ignored. For bounds spanning x 0–10, x must fall within 0.18–9.82.
            if (!ContainsXZ(roomBounds, position, 0.18f))
                return Reject(ref c, PlacementCheck.RoomBounds, "room-bounds-fail", out result);
            c.Pass(PlacementCheck.RoomBounds, "room-bounds-ok");

            Vector3 fixtureForward = GetFixtureForward(request, rotation);
            if (fixtureForward.sqrMagnitude < 0.000001f)
                return Reject(ref c, PlacementCheck.Facing, "facing-fail zero-forward", out result);

            if (freeStanding)
            {
                // A free-standing centrepiece has no wall to interact across; "faces the room" is not
                // a meaningful constraint and would only reject sound centre/corner anchors.
                c.Skip(PlacementCheck.Facing, "facing-skipped free-standing");
            }
            else
            {
                // Direction from the spot to the room centre, flattened so a height difference
                // between the spot and the bounds centre cannot tilt the comparison.
                Vector3 towardRoom = roomBounds.center - position;
                towardRoom.y = 0f;
                float facingDot = towardRoom.sqrMagnitude > 0.000001f
                    ? Vector3.Dot(fixtureForward, towardRoom.normalized)
                    : 0f;
                // A dot below -0.35 means the fixture points more than about 110 degrees away from
                // the room centre. Anything from side-on to facing the centre passes.
                if (facingDot < -0.35f)
                    return Reject(ref c, PlacementCheck.Facing, c.WantsDetail ? $"facing-fail away-from-room dot={facingDot:0.00}" : null, out result);
                c.Pass(PlacementCheck.Facing, c.WantsDetail ? $"facing-ok dot={facingDot:0.00}" : null);
            }

            // Any used doorway within 1.85 m horizontally fails the spot, and the tile-preference
            // override does not waive this.
            if (BlocksDoorway(tile, position))
                return Reject(ref c, PlacementCheck.DoorwayBlocking, "doorway-blocking-fail", out result);
            c.Pass(PlacementCheck.DoorwayBlocking, "doorway-blocking-ok");

            // Entrance rooms are recognised by tile name or by an entrance point near the tile;
            // see IsEntranceTile.
            if (!forcedPreferred && !request.AllowEntranceRoom && IsEntranceTile(tile, entrances))
                return Reject(ref c, PlacementCheck.EntranceRoom, "entrance-room-fail", out result);
            c.Pass(PlacementCheck.EntranceRoom, "entrance-room-ok");

            // Uses the caller's estimate, so spots that are too close can be dropped without a
            // navmesh query. ValidateExpensive repeats the test with a distance it computes
            // itself.
            if (!forcedPreferred && provisionalEntranceDistance < request.MinEntranceDistance)
                return Reject(ref c, PlacementCheck.EntranceDistance,
                    c.WantsDetail ? $"entrance-distance-provisional-fail {provisionalEntranceDistance:0.0}<{request.MinEntranceDistance:0.0}" : null, out result);
            c.Pass(PlacementCheck.EntranceDistance,
                c.WantsDetail ? $"entrance-distance-provisional-ok {provisionalEntranceDistance:0.0}" : null);

            // Compares the footprint at this pose against existing reservations. The conflicting
            // fixture's label and source go into the reason only when detail is wanted.
            if (FixtureReservationRegistry.TryGetConflict(request.Footprint, position, rotation, out FixtureReservationConflict conflict))
                return Reject(ref c, PlacementCheck.ReservationConflict, c.WantsDetail ? FormatReservationConflict(conflict) : null, out result);
            c.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            // Computed once because it gates both the floor-contact test here and the
            // floor-support test near the end.
            bool isFloorSupport = RequiresFloorSupport(request);
            if (isFloorSupport)
            {
                // The floor is resolved from 0.75 m above the spot. A spot at y 1.0 over a floor
                // resolved at y 0.5 is 0.5 m off, which exceeds the 0.35 m limit, so it is
                // rejected.
                Vector3 floorPos = InteriorAnchorService.ResolveFloorPosition(position + Vector3.up * 0.75f);
                float floorDelta = Mathf.Abs(floorPos.y - position.y);
                if (floorDelta > 0.35f)
                    return Reject(ref c, PlacementCheck.FloorContact,
                        c.WantsDetail ? $"floor-contact-fail delta={floorDelta:0.00}" : null, out result);
                // Even when the floor matches, a resolved floor that IsAboveFloorPlane places more
                // than the 0.35 m margin above the tile's own floor plane rejects the spot.
                if (TileFloorPlane.TryResolve(tile, out float planeY) && TileFloorPlaneMath.IsAboveFloorPlane(floorPos.y, planeY, 0.35f))
                {
                    float above = floorPos.y - planeY;
                    return Reject(ref c, PlacementCheck.FloorContact,
                        c.WantsDetail ? $"floor-contact-fail above-tile-floor plane={planeY:0.00} delta={above:0.00}" : null, out result);
                }
                c.Pass(PlacementCheck.FloorContact,
                    c.WantsDetail ? $"floor-contact-ok delta={floorDelta:0.00}" : null);
            }
            else
            {
                c.Skip(PlacementCheck.FloorContact, "floor-contact-skipped");
            }

            // Keeps the interaction point inside the room footprint and at a plausible height
            // relative to the spot and to the floor; HasInteractionPointSanity holds the ranges.
            if (!HasInteractionPointSanity(roomBounds, position, interactionPoint, c.WantsDetail, out string interactionDetail))
                return Reject(ref c, PlacementCheck.InteractionBounds,
                    c.WantsDetail ? "interaction-bounds-fail " + interactionDetail : null, out result);
            c.Pass(PlacementCheck.InteractionBounds,
                c.WantsDetail ? "interaction-bounds-ok " + interactionDetail : null);

            // Wall contact runs when either flag is set, because the structural patch check needs
            // the wall hit that the contact test produces.
            if (request.RequireWallContact || request.RequireStructuralWallPatch)
            {
                if (wallNormal.sqrMagnitude < AuthoredFloorProbeHeightM)
                    return Reject(ref c, PlacementCheck.WallContact, "wall-contact-fail no-normal", out result);

                string wallDetail;
                if (!HasBackWallContact(request, position, rotation, wallNormal, c.WantsDetail, out wallDetail, out RaycastHit wallHit))
                    return Reject(ref c, PlacementCheck.WallContact,
                        c.WantsDetail ? "wall-contact-fail " + wallDetail : null, out result);
                c.Pass(PlacementCheck.WallContact,
                    c.WantsDetail ? "wall-contact-ok " + wallDetail : null);
                // Only this branch assigns wallCollider, so callers see null whenever wall contact
                // was not required.
                wallCollider = wallHit.collider;

                if (request.RequireStructuralWallPatch)
                {
                    // The probe patch spans the footprint's half width plus 0.1 m sideways and 0.5
                    // m up and down around the wall hit. A 1.0 m wide footprint gives half extents
                    // (0.6, 0.5).
                    Vector2 half = new Vector2(request.Footprint.Size.x * 0.5f + 0.1f, 0.5f);
                    if (!IsStructuralPatch(wallHit, half, ResolveStaticMask(), out string structuralReason))
                        return Reject(ref c, PlacementCheck.StructuralWallPatch,
                            c.WantsDetail ? "structural-wall-patch-fail " + structuralReason : null, out result);
                    c.Pass(PlacementCheck.StructuralWallPatch, "structural-wall-patch-ok");
                }
            }

            // Free-standing props test a box of clearance around the whole body and mark front
            // clearance as skipped. All other roles test only the box in front of the fixture.
            if (freeStanding)
            {
                if (!HasFreeStandingClearance(request, position, rotation))
                    return Reject(ref c, PlacementCheck.FreeStandingClearance,
                        c.WantsDetail ? $"free-standing-clearance-fail ring={request.FreeStandingClearanceRadiusMeters:0.00}" : null, out result);
                c.Pass(PlacementCheck.FreeStandingClearance,
                    c.WantsDetail ? $"free-standing-clearance-ok ring={request.FreeStandingClearanceRadiusMeters:0.00}" : null);
                c.Skip(PlacementCheck.FrontClearance, "front-clearance-skipped");
            }
            else
            {
                if (!HasFrontClearance(request, position, rotation, fixtureForward))
                    return Reject(ref c, PlacementCheck.FrontClearance, "front-clearance-fail", out result);
                c.Pass(PlacementCheck.FrontClearance, "front-clearance-ok");
            }

            if (request.RequireBodyClearance)
            {
                if (HasBodyClearance(request, roomBounds, position, rotation, fixtureForward,
                    c.WantsDetail, out string bodyReason))
                {
                    c.Pass(PlacementCheck.BodyClearance, c.WantsDetail ? "body-clearance-ok " + bodyReason : null);
                }
                else
                    return Reject(ref c, PlacementCheck.BodyClearance,
                        c.WantsDetail ? "body-clearance-fail " + bodyReason : null, out result);
            }
            else
            {
                c.Skip(PlacementCheck.BodyClearance, "body-clearance-skipped");
            }

            if (request.RequireCctvLineOfSight)
            {
                // The line-of-sight check runs only when a target is set. With no target it is
                // neither passed nor skipped.
                if (request.PreferredTarget.HasValue)
                {
                    if (!HasLineOfSight(position, request.PreferredTarget.Value))
                        return Reject(ref c, PlacementCheck.CctvLineOfSight, "cctv-los-fail", out result);
                    c.Pass(PlacementCheck.CctvLineOfSight, "cctv-los-ok");
                }
            }

            // The five downward rays make floor support the costliest test in this pass, and
            // placing it last means it runs only for spots that cleared everything else.
            if (isFloorSupport)
            {
                if (!HasStableFloorSupport(request, tile, position, rotation,
                    c.WantsDetail, out float supportDelta, out string supportReason))
                {
                    return Reject(ref c, PlacementCheck.FloorSupport,
                        c.WantsDetail ? $"floor-support-fail {supportReason} delta={supportDelta:0.00}" : null, out result);
                }
                c.Pass(PlacementCheck.FloorSupport,
                    c.WantsDetail ? $"floor-support-ok {supportReason} delta={supportDelta:0.00}" : null);
            }
            else
            {
                c.Skip(PlacementCheck.FloorSupport, "floor-support-skipped");
            }

            // Reachability is a navmesh test that ValidateExpensive runs. This pass only marks it
            // skipped when the request does not require it.
            if (!request.RequireReachableInteractionPoint)
                c.Skip(PlacementCheck.Reachability, "reachability-skipped");

            // Reaching this point means no check failed; the built result carries the evaluated
            // and skipped flags.
            result = c.Build();
            return true;
        }

        /// <summary>
        /// Second stage for spots that passed ValidateCheap: repeats the reservation test and then
        /// runs the navmesh proofs. entranceDistance stays 0 if rejection happens before it is
        /// computed, and approach holds an invalid placeholder until HasDoorwayApproachPath fills
        /// it. scratch is used only when a doorway approach path is required.
        /// </summary>
        internal static bool ValidateExpensive(
            InteriorPlacementRequest request,
            Tile tile,
            Vector3 position,
            Quaternion rotation,
            Vector3 interactionPoint,
            IReadOnlyList<Vector3> entrances,
            out float entranceDistance,
            out PlacementValidationResult result,
            ApproachScratch scratch,
            out DoorwayApproachResult approach)
        {
            Checklist c = new Checklist(DetailedLogging ? new List<string>(4) : null);
            entranceDistance = 0f;
            // Placeholder with no doorway and a PathInvalid status, so an early return hands back
            // a clearly failed approach.
            approach = new DoorwayApproachResult(null, NavMeshPathStatus.PathInvalid, 0f);

            if (request == null)
                return Reject(ref c, PlacementCheck.Request, "request=null", out result);
            if (tile == null)
                return Reject(ref c, PlacementCheck.Tile, "tile=null", out result);

            if (FixtureReservationRegistry.TryGetConflict(request.Footprint, position, rotation, out FixtureReservationConflict conflict))
                return Reject(ref c, PlacementCheck.ReservationConflict, c.WantsDetail ? FormatReservationConflict(conflict) : null, out result);
            c.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            bool forcedPreferred = request.ForcePreferredTile
                && request.PreferredTile != null
                && ReferenceEquals(tile, request.PreferredTile);
            // A path-based estimate of the nearest entrance replaces the caller's provisional
            // figure. The preferred-tile override still waives the minimum.
            entranceDistance = InteriorAnchorService.EstimateNearestPathDistance(entrances, position);
            if (!forcedPreferred && entranceDistance < request.MinEntranceDistance)
                return Reject(ref c, PlacementCheck.EntranceDistance,
                    c.WantsDetail ? $"entrance-distance-fail {entranceDistance:0.0}<{request.MinEntranceDistance:0.0}" : null, out result);
            c.Pass(PlacementCheck.EntranceDistance,
                c.WantsDetail ? $"entrance-distance-ok {entranceDistance:0.0}" : null);

            // Some spots need proof of a route to an entrance even when the request does not ask
            // for reachability. Either reason triggers the block below.
            bool needsRouteProof = InteriorAnchorService.NeedsEntranceRouteProof(position, entrances);
            if (request.RequireReachableInteractionPoint || needsRouteProof)
            {
                if (!Reachable(position, interactionPoint))
                    return Reject(ref c, PlacementCheck.Reachability, "reachability-fail", out result);
                // When a route proof is required, the interaction point must also yield an
                // entrance path distance. nearestEntrance is read only for the reject message.
                if (needsRouteProof && !InteriorAnchorService.TryGetEntrancePathDistance(interactionPoint, out float nearestEntrance, entrances))
                    return Reject(ref c, PlacementCheck.Reachability,
                        c.WantsDetail ? $"reachability-fail off-entrance-band floor={position.y:0.00} nearest={nearestEntrance:0.0}" : null, out result);
                c.Pass(PlacementCheck.Reachability, needsRouteProof ? "reachability-ok entrance-route" : "reachability-ok");
            }
            else
            {
                c.Skip(PlacementCheck.Reachability, "reachability-skipped");
            }

            if (request.RequireDoorwayApproachPath)
            {
                if (!HasDoorwayApproachPath(request, tile, position, rotation, scratch, out approach, out string approachReason))
                    return Reject(ref c, PlacementCheck.DoorwayApproachPath,
                        c.WantsDetail ? "doorway-approach-path-fail " + approachReason : null, out result);
                c.Pass(PlacementCheck.DoorwayApproachPath, "doorway-approach-path-ok");
            }

            result = c.Build();
            return true;
        }

        /// <summary>
        /// Validates a hand-authored pose without stopping at failures, so the result lists every
        /// failing check. snappedPosition keeps the authored X and Z and takes the floor height
        /// only when the snap succeeds; otherwise it stays at the authored position. The detail
        /// list is allocated whatever the logging setting, so reasons are always recorded here.
        /// </summary>
        internal static bool ValidateAuthoredRelaxed(
            InteriorPlacementRequest request,
            Tile tile,
            Vector3 position,
            Quaternion rotation,
            out Vector3 snappedPosition,
            out PlacementValidationResult result)
        {
            snappedPosition = position;
            Checklist checklist = new Checklist(new List<string>(6));

            if (request == null)
                return Reject(ref checklist, PlacementCheck.Request, "request=null", out result);
            if (tile == null)
                return Reject(ref checklist, PlacementCheck.Tile, "tile=null", out result);

            if (TrySnapAuthoredPoseToFloor(position, out Vector3 floorPosition, out float floorDelta, out string snapReason))
            {
                // Never trust authored height. Authored XZ/yaw remain the room's deliberate composition;
                // live floor geometry decides where the objects meet it.
                snappedPosition.y = floorPosition.y;
                checklist.Pass(PlacementCheck.AuthoredFloorSnap,
                    $"authored-floor-snap-ok delta={floorDelta:0.00} adjustment={snappedPosition.y - position.y:0.00} {snapReason}");
            }
            else
            {
                // A failed snap is recorded, but validation continues with the unsnapped position.
                checklist.Fail(PlacementCheck.AuthoredFloorSnap,
                    $"authored-floor-snap-fail delta={floorDelta:0.00} {snapReason}");
            }

            // A negative inset widens the bounds, so the authored point may sit up to 0.35 m
            // beyond the tile's X/Z extent. A tile spanning x 0–10 accepts x from -0.35 to 10.35.
            if (!ContainsXZ(tile.Bounds, snappedPosition, -0.35f))
                checklist.Fail(PlacementCheck.AuthoredRoomBounds, "authored-room-bounds-fail");
            else
                checklist.Pass(PlacementCheck.AuthoredRoomBounds, "authored-room-bounds-ok");

            Vector3 fixtureForward = GetFixtureForward(request, rotation);
            if (!HasAuthoredBodyClearance(request, snappedPosition, rotation, fixtureForward,
                    out string clearanceReason))
                checklist.Fail(PlacementCheck.AuthoredBodyClearance,
                    "authored-body-clearance-fail " + clearanceReason);
            else
                checklist.Pass(PlacementCheck.AuthoredBodyClearance,
                    "authored-body-clearance-ok " + clearanceReason);

            if (BlocksDoorway(tile, snappedPosition))
                checklist.Fail(PlacementCheck.DoorwayBlocking, "doorway-blocking-fail");
            else
                checklist.Pass(PlacementCheck.DoorwayBlocking, "doorway-blocking-ok");

            if (request.MustDifferFromTile != null && ReferenceEquals(tile, request.MustDifferFromTile))
                checklist.Fail(PlacementCheck.DifferentRoom, "different-room-fail");
            else
                checklist.Pass(PlacementCheck.DifferentRoom, "different-room-ok");

            // An authored pose that lands on a fixture already held by an existing reservation
            // must not be placed on top of it.
            if (FixtureReservationRegistry.TryGetConflict(
                    request.Footprint, snappedPosition, rotation, out FixtureReservationConflict reservationConflict))
                checklist.Fail(PlacementCheck.ReservationConflict, FormatReservationConflict(reservationConflict));
            else
                checklist.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            // The Fail calls above never return early, so the outcome is read from the built
            // result's Passed value rather than tracked separately.
            result = checklist.Build();
            return result.Passed;
        }

        /// <summary>
        /// Records the failure and builds the result in one step, so each early return is a single
        /// statement. The checklist is passed by ref so the failure flags land on the caller's
        /// struct rather than on a copy.
        /// </summary>
        private static bool Reject(ref Checklist list, PlacementCheck check, string reason, out PlacementValidationResult result)
        {
            list.Fail(check, reason);
            result = list.Build();
            return false;
        }

        private static bool RequiresFloorSupport(InteriorPlacementRequest request)
        {
            // Free-standing centrepieces are not the role-derived default, so they must opt in here;
            // otherwise a desk would float at its authored Y when its recipe sets no FloorContact flag.
            return request.RequireFloorContact ||
                   request.Role == InteriorPlacementRole.BackWallLeanProp ||
                   request.Role == InteriorPlacementRole.VaultWallOrFloorSafe ||
                   request.Role == InteriorPlacementRole.BreachRoomProp ||
                   request.Role == InteriorPlacementRole.LargeFloorFixtureBackToWall ||
                   request.Role == InteriorPlacementRole.FreeStandingFloorProp;
        }

        /// <summary>
        /// Quotes the existing reservation's label and source so the log shows which fixture holds
        /// the space.
        /// </summary>
        private static string FormatReservationConflict(FixtureReservationConflict conflict)
        {
            return "reservation-conflict-fail existing-label='" + conflict.ExistingLabel +
                   "' existing-source='" + conflict.ExistingSource + "'";
        }

        /// <summary>
        /// A tile qualifies in three ways. Its name may contain StartRoom, Entrance or EntryRoom in
        /// any letter case. An entrance point may lie at least 0.5 m inside its X/Z bounds, or lie
        /// within 4 m horizontally of its bounds centre. A null tile never qualifies, and with null
        /// entrances only the name test applies.
        /// </summary>
        internal static bool IsEntranceTile(Tile tile, IReadOnlyList<Vector3> entrances)
        {
            if (tile == null)
                return false;
            // A null name becomes empty, so the IndexOf search in Contains is never called on
            // null.
            string tileName = tile.name ?? string.Empty;
            if (Contains(tileName, "StartRoom") || Contains(tileName, "Entrance") || Contains(tileName, "EntryRoom"))
                return true;
            if (entrances == null)
                return false;

            for (int i = 0; i < entrances.Count; i++)
            {
                if (ContainsXZ(tile.Bounds, entrances[i], 0.5f))
                    return true;
                if (InteriorAnchorService.HorizontalDistance(tile.Bounds.center, entrances[i]) < 4f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers the footprint's declared front, rotated into world space and flattened. If that
        /// is degenerate it falls back to the rotation's flattened forward axis, then to world
        /// forward. The returned vector is unit length in every branch.
        /// </summary>
        private static Vector3 GetFixtureForward(InteriorPlacementRequest request, Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            Vector3 footprintFront = rotation * request.Footprint.LocalFront;
            footprintFront.y = 0f;
            if (footprintFront.sqrMagnitude >= 0.000001f)
                return footprintFront.normalized;

            forward.y = 0f;
            if (forward.sqrMagnitude < 0.000001f)
                forward = Vector3.forward;
            return forward.normalized;
        }

        /// <summary>
        /// Fails only when the interaction point has no navmesh within 2 m, or when no complete
        /// path joins the two snapped points. The path runs from the interaction point to the spot,
        /// and a spot with no navmesh within 2.5 m counts as reachable.
        /// </summary>
        private static bool Reachable(Vector3 position, Vector3 interactionPoint)
        {
            if (!NavMesh.SamplePosition(interactionPoint, out NavMeshHit interactionHit, 2f, NavMesh.AllAreas))
                return false;

            if (!NavMesh.SamplePosition(position, out NavMeshHit fromHit, 2.5f, NavMesh.AllAreas))
                return true; // Clutter can be a flat floor object; the interaction point is the hard check.

            // Allocates a fresh NavMeshPath on every call, unlike the doorway proof, which reuses
            // ApproachScratch.
            NavMeshPath path = new NavMeshPath();
            InteriorAnchorService.RecordNavMeshPathCalculation();
            return NavMesh.CalculatePath(interactionHit.position, fromHit.position, NavMesh.AllAreas, path) &&
                   path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Applies three tests in order. The interaction point must lie within the room's X/Z
        /// bounds widened by 0.35 m and sit 0.05–2.85 m above the spot. The floor resolved from
        /// 0.35 m above it must also be no more than 3.1 m away vertically. With the spot at y 0,
        /// an interaction point at y 1.2 passes the height test and one at y 3.0 fails it.
        /// </summary>
        private static bool HasInteractionPointSanity(
            Bounds roomBounds,
            Vector3 position,
            Vector3 interactionPoint,
            bool wantDetail,
            out string reason)
        {
            if (!ContainsXZ(roomBounds, interactionPoint, -0.35f))
            {
                reason = wantDetail ? $"xz-outside point=({interactionPoint.x:0.00},{interactionPoint.z:0.00})" : null;
                return false;
            }

            float height = interactionPoint.y - position.y;
            if (height < 0.05f || height > 2.85f)
            {
                reason = wantDetail ? $"height-from-position={height:0.00}" : null;
                return false;
            }

            Vector3 interactionFloor = InteriorAnchorService.ResolveFloorPosition(interactionPoint + Vector3.up * 0.35f);
            float floorGap = Mathf.Abs(interactionPoint.y - interactionFloor.y);
            if (floorGap > 3.1f)
            {
                reason = wantDetail ? $"floor-gap={floorGap:0.00}" : null;
                return false;
            }

            reason = wantDetail ? $"height={height:0.00} floor-gap={floorGap:0.00}" : null;
            return true;
        }

        /// <summary>
        /// Casts one ray down from 0.65 m above the spot, reaching 1.6 m below it, then four more
        /// from corner offsets at the same height. The centre hit must be within 0.38 m of the spot
        /// height and sloped less than about 63 degrees. It must not sit above the tile floor plane
        /// or be a prop. Each corner must hit within 0.3 m of the centre hit's height and must not
        /// hit a prop. delta reports the centre gap, 99 on a miss, or the height over the tile
        /// plane.
        /// </summary>
        private static bool HasStableFloorSupport(
            InteriorPlacementRequest request,
            Tile tile,
            Vector3 position,
            Quaternion rotation,
            bool wantDetail,
            out float delta,
            out string detail)
        {
            delta = 0f;
            StartOfRound round = StartOfRound.Instance;
            // Without a StartOfRound instance the rays test every layer.
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 centerOrigin = position + Vector3.up * 0.65f;
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (!Physics.Raycast(centerOrigin, Vector3.down, out RaycastHit center, 2.25f, mask, QueryTriggerInteraction.Ignore))
            {
                delta = 99f;
                detail = "no-hit";
                return false;
            }

            delta = Mathf.Abs(center.point.y - position.y);
            if (delta > 0.38f)
            {
                detail = "center-gap";
                return false;
            }

            if (Vector3.Dot(center.normal, Vector3.up) <= 0.45f)
            {
                detail = "sloped";
                return false;
            }

            if (TileFloorPlane.TryResolve(tile, out float tileFloorPlaneY) &&
                TileFloorPlaneMath.IsAboveFloorPlane(center.point.y, tileFloorPlaneY, 0.35f))
            {
                delta = center.point.y - tileFloorPlaneY;
                detail = wantDetail
                    ? $"above-tile-floor plane={tileFloorPlaneY:0.00} hit={center.collider?.name ?? "<null>"}"
                    : "above-tile-floor";
                return false;
            }

            if (IsPropSupportSurface(center.collider))
            {
                detail = wantDetail ? $"prop-surface hit={center.collider?.name ?? "<null>"}" : "prop-surface";
                return false;
            }

            // For a footprint 1.2 m wide and 0.4 m deep, the corner offsets are 0.504 m and 0.22 m
            // (0.168 clamped up), measured along the rotation's flattened right and forward axes.
            Vector3 size = request.Footprint.Size;
            float cornerX = Mathf.Clamp(size.x * FloorSupportCornerScale, 0.22f, 0.8f);
            float cornerZ = Mathf.Clamp(size.z * FloorSupportCornerScale, 0.22f, 0.8f);
            Vector3 horizontal = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;
            horizontal.y = 0f;
            forward.y = 0f;
            // Degenerate axes fall back to world axes so the corner rays still spread around the
            // centre.
            if (horizontal.sqrMagnitude < 0.000001f)
                horizontal = Vector3.right;
            else
                horizontal.Normalize();
            if (forward.sqrMagnitude < 0.000001f)
                forward = Vector3.forward;
            else
                forward.Normalize();

            // The nested loops visit the corners (-,-), (-,+), (+,-) and (+,+); the first failing
            // corner ends the check.
            int[] signs = { -1, 1 };
            for (int sx = 0; sx < signs.Length; sx++)
            {
                for (int sz = 0; sz < signs.Length; sz++)
                {
                    Vector3 cornerOrigin = centerOrigin
                        + horizontal * (cornerX * signs[sx])
                        + forward * (cornerZ * signs[sz]);
                    InteriorAnchorService.RecordPhysicsQuery(1);
                    if (!Physics.Raycast(cornerOrigin, Vector3.down, out RaycastHit corner, 2.25f, mask, QueryTriggerInteraction.Ignore))
                    {
                        detail = wantDetail ? $"corner-no-hit sx={signs[sx]} sz={signs[sz]}" : "corner-no-hit";
                        return false;
                    }
                    // Corners are compared with the centre hit rather than the spot, so a
                    // uniformly raised floor passes here and is caught by the centre tests above.
                    if (Mathf.Abs(corner.point.y - center.point.y) > FloorSupportEdgeToleranceM)
                    {
                        detail = wantDetail
                            ? $"corner-edge sx={signs[sx]} sz={signs[sz]} gap={Mathf.Abs(corner.point.y - center.point.y):0.00}"
                            : "corner-edge";
                        return false;
                    }
                    if (IsPropSupportSurface(corner.collider))
                    {
                        detail = wantDetail ? $"corner-prop hit={corner.collider?.name ?? "<null>"}" : "corner-prop";
                        return false;
                    }
                }
            }

            detail = "floor";
            return true;
        }

        /// <summary>
        /// Casts from 0.25 m above the authored point down 1.25 m, so floors up to 1.0 m below it
        /// can be found, although the 0.85 m tolerance then limits which snaps are accepted. Once a
        /// hit occurs, floorPosition is the hit point even if a later test rejects it; delta stays
        /// 99 only on a miss.
        /// </summary>
        private static bool TrySnapAuthoredPoseToFloor(
            Vector3 requestedPosition,
            out Vector3 floorPosition,
            out float delta,
            out string detail)
        {
            floorPosition = requestedPosition;
            delta = 99f;

            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 origin = requestedPosition + Vector3.up * AuthoredFloorProbeHeightM;
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 1.25f, mask, QueryTriggerInteraction.Ignore))
            {
                detail = "center-no-hit";
                return false;
            }

            floorPosition = hit.point;
            delta = Mathf.Abs(hit.point.y - requestedPosition.y);
            if (delta > AuthoredFloorSnapToleranceM)
            {
                detail = $"outside-tolerance max={AuthoredFloorSnapToleranceM:0.00}";
                return false;
            }
            if (Vector3.Dot(hit.normal, Vector3.up) <= 0.45f)
            {
                detail = "center-sloped";
                return false;
            }
            if (IsPropSupportSurface(hit.collider))
            {
                detail = "center-prop-surface hit=" + (hit.collider?.name ?? "<null>");
                return false;
            }

            detail = "center-floor hit=" + (hit.collider?.name ?? "<null>");
            return true;
        }

        /// <summary>
        /// A lighter core-body test for authored poses: the box is smaller than in
        /// HasBodyClearance, and room bounds are not checked. A depth of 1.0 m gives halfZ 0.2;
        /// with a back-plane offset of 0.1, the front allowance is min(0.1, 0.15) = 0.1, so the box
        /// centre sits 0.1 m ahead of the origin.
        /// </summary>
        private static bool HasAuthoredBodyClearance(
            InteriorPlacementRequest request,
            Vector3 position,
            Quaternion rotation,
            Vector3 forward,
            out string reason)
        {
            if (!request.RequireBodyClearance)
            {
                reason = "skipped";
                return true;
            }
            if (forward.sqrMagnitude < 0.000001f)
            {
                reason = "zero-forward";
                return false;
            }

            Vector3 size = request.Footprint.Size;
            float halfX = Mathf.Clamp(size.x * FloorSupportEdgeToleranceM, 0.22f, 0.9f);
            float halfY = Mathf.Clamp(size.y * 0.36f, 0.35f, 1.2f);
            float halfZ = Mathf.Clamp(size.z * 0.2f, 0.12f, 0.45f);
            float frontAllowance = Mathf.Min(request.Footprint.BackPlaneOffset, halfZ * 0.75f);
            float centerZ = Mathf.Max(0.08f, halfZ - frontAllowance);

            // The lift keeps the box bottom at least 0.1 m above the origin, or at the footprint's
            // bottom offset when that is higher.
            Vector3 center = position
                + forward.normalized * centerZ
                + Vector3.up * Mathf.Max(halfY + 0.1f, request.Footprint.BottomOffset + halfY);

            StartOfRound startOfRound = StartOfRound.Instance;
            int mask = startOfRound != null ? startOfRound.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Quaternion boxRotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            Vector3 halfExtents = new Vector3(halfX, halfY, halfZ);
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (Physics.CheckBox(center, halfExtents, boxRotation, mask, QueryTriggerInteraction.Ignore))
            {
                reason = $"core-embedded center=({center.x:0.00},{center.y:0.00},{center.z:0.00})";
                return false;
            }

            reason = $"core-clear center=({center.x:0.00},{center.y:0.00},{center.z:0.00})";
            return true;
        }

        /// <summary>
        /// Treats a missing collider, a collider with an attached rigidbody, or one under a
        /// grabbable, interact trigger, door lock or terminal-accessible component as a prop.
        /// Counting null as a prop makes a hit without a collider fail every floor test that uses
        /// this.
        /// </summary>
        private static bool IsPropSupportSurface(Collider collider)
        {
            if (collider == null)
                return true;
            if (collider.attachedRigidbody != null)
                return true;
            if (collider.GetComponentInParent<GrabbableObject>() != null)
                return true;
            if (collider.GetComponentInParent<InteractTrigger>() != null)
                return true;
            if (collider.GetComponentInParent<DoorLock>() != null)
                return true;
            if (collider.GetComponentInParent<TerminalAccessibleObject>() != null)
                return true;
            return false;
        }

        /// <summary>
        /// Confirms that the wall behind a fixture is a broad flat surface. It first rejects a
        /// missing collider, a normal with |y| of 0.5 or more, and a collider under 1 m in both
        /// projected width and height. Probes are then cast over a grid on the patch in four
        /// passes: corners, then the other edge points, then interior points, and the centre last.
        /// The first failing probe ends the check with its reason.
        /// </summary>
        internal static bool IsStructuralPatch(in RaycastHit hit, Vector2 halfExtents, int mask, out string reason)
        {
            Collider wall = hit.collider;
            if (wall == null)
            {
                reason = "no-collider";
                return false;
            }
            Vector3 n = hit.normal.normalized;
            if (Mathf.Abs(n.y) >= 0.5f)
            {
                reason = "not-wall";
                return false;
            }
            // Tangent runs horizontally along the wall and vertical runs up it, both perpendicular
            // to the normal, forming the patch's u and v axes.
            Vector3 tangent = Vector3.Cross(Vector3.up, n).normalized;
            Vector3 vertical = Vector3.Cross(n, tangent);
            Vector3 size = wall.bounds.size;
            // Projects the collider's world-axis bounding box onto each axis to estimate its
            // extent there. The collider is rejected only when both estimates are under 1 m.
            float width = Mathf.Abs(tangent.x) * size.x + Mathf.Abs(tangent.y) * size.y + Mathf.Abs(tangent.z) * size.z;
            float height = Mathf.Abs(vertical.x) * size.x + Mathf.Abs(vertical.y) * size.y + Mathf.Abs(vertical.z) * size.z;
            if (width < 1f && height < 1f)
            {
                reason = "narrow-collider";
                return false;
            }

            int horizontalCount = StructuralPatchAxisCount(halfExtents.x);
            int verticalCount = StructuralPatchAxisCount(halfExtents.y);
            // When the half extents are at least 0.21 by 0.15, and the grid lacks the 0.21 column
            // or the 0.15 row, four extra probes at (±0.21, ±0.15) run at the start of the last
            // pass. Half extents (0.6, 0.5) give rows at -0.5, -0.25, 0, 0.25 and 0.5, which miss
            // 0.15, so the extra probes run.
            bool coverageMatchesProbeGrid = halfExtents.x >= 0.21f
                && halfExtents.y >= 0.15f
                && (!IsStructuralPatchGridValue(0.21f, horizontalCount, halfExtents.x)
                    || !IsStructuralPatchGridValue(0.15f, verticalCount, halfExtents.y));
            for (int phase = 0; phase < 4; phase++)
            {
                if (phase == 3 && coverageMatchesProbeGrid)
                {
                    for (int index = 0; index < 4; index++)
                    {
                        float u = (index & 1) == 0 ? -0.21f : 0.21f;
                        float v = (index & 2) == 0 ? -0.15f : 0.15f;
                        if (!ProbeStructuralPatch(hit, n, tangent, vertical, u, v, mask, out reason))
                            return false;
                    }
                }

                for (int row = 0; row < verticalCount; row++)
                {
                    for (int column = 0; column < horizontalCount; column++)
                    {
                        bool exterior = column == 0 || column == horizontalCount - 1;
                        bool edge = row == 0 || row == verticalCount - 1;
                        bool centre = column == horizontalCount / 2 && row == verticalCount / 2;
                        // Classifies each grid point as 3 for the centre, 0 for corners, 1 for
                        // other edge points and 2 for interior points; each pass probes only its
                        // own class. With a single column or row, every point counts as exterior
                        // or edge unless it is the centre.
                        int grid = centre ? 3 : exterior && edge ? 0 : exterior || edge ? 1 : 2;
                        if (grid != phase)
                            continue;

                        float u = StructuralPatchAxisValue(column, horizontalCount, halfExtents.x);
                        float v = StructuralPatchAxisValue(row, verticalCount, halfExtents.y);
                        if (!ProbeStructuralPatch(hit, n, tangent, vertical, u, v, mask, out reason))
                            return false;
                    }
                }
            }
            reason = "pass";
            return true;
        }

        /// <summary>
        /// Returns an odd sample count with spacing of at most 0.3 m. Half 0.6 gives ceil(2 -
        /// 0.0001) = 2, so 5 samples 0.3 m apart; half 0.5 gives ceil(1.67) = 2, so 5 samples 0.25
        /// m apart. The small subtraction stops exact multiples of 0.3 rounding up, and a zero,
        /// negative or NaN half gives one sample.
        /// </summary>
        private static int StructuralPatchAxisCount(float half)
        {
            if (!(half > 0f))
                return 1;
            return (2 * (int)Math.Ceiling((double)(half / 0.3f - 0.0001f))) + 1;
        }

        /// <summary>
        /// Spreads count points evenly from -half to +half: index 0 is -half and index count-1 is
        /// +half. A single sample sits at 0.
        /// </summary>
        private static float StructuralPatchAxisValue(int index, int count, float half)
        {
            if (count <= 1)
                return 0f;
            return -half + index * ((2f * half) / (count - 1));
        }

        /// <summary>
        /// True when any grid position lies within 0.0001 of value, which absorbs float rounding in
        /// the spacing.
        /// </summary>
        private static bool IsStructuralPatchGridValue(float value, int count, float half)
        {
            for (int index = 0; index < count; index++)
            {
                if (Mathf.Abs(StructuralPatchAxisValue(index, count, half) - value) < 0.0001f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Starts 0.3 m in front of the wall at offset (u, v) and casts back 0.4 m, so the surface
        /// may lie up to 0.1 m behind the original hit plane before the probe misses. A hit must
        /// also stay within 0.08 m of that plane, with a normal within about 18 degrees of the
        /// original.
        /// </summary>
        private static bool ProbeStructuralPatch(
            in RaycastHit hit,
            Vector3 normal,
            Vector3 tangent,
            Vector3 vertical,
            float u,
            float v,
            int mask,
            out string reason)
        {
            Vector3 origin = hit.point + tangent * u + vertical * v + normal * 0.3f;
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (!Physics.Raycast(origin, -normal, out RaycastHit probe, 0.4f, mask, QueryTriggerInteraction.Ignore))
            {
                reason = "sample-miss";
                return false;
            }
            if (Mathf.Abs(Vector3.Dot(probe.point - hit.point, normal)) > 0.08f)
            {
                reason = "off-plane";
                return false;
            }
            if (Vector3.Dot(probe.normal, normal) < 0.95f)
            {
                reason = "normal-tilt";
                return false;
            }

            reason = "pass";
            return true;
        }

        /// <summary>
        /// Outcome of the doorway approach search. Failure records are built from doorway, status
        /// and length only, leaving the positions at zero, CornerCount at 0 and
        /// StraightLineDistance at 0.
        /// </summary>
        internal readonly struct DoorwayApproachResult
        {
            internal readonly Doorway Doorway;
            internal readonly NavMeshPathStatus Status;
            internal readonly float Length;

            /// <summary>
            /// Straight-line distance from <see cref="StartOnNavMesh"/> to
            /// <see cref="TargetOnNavMesh"/>, preserved alongside <see cref="Length"/> so a caller can
            /// judge how indirect a route was instead of seeing only its total.
            /// </summary>
            internal readonly float StraightLineDistance;

            internal readonly Vector3 StartOnNavMesh;
            internal readonly Vector3 TargetOnNavMesh;
            internal readonly int CornerCount;

            internal DoorwayApproachResult(
                Doorway doorway,
                NavMeshPathStatus status,
                float length,
                Vector3 startOnNavMesh = default,
                Vector3 targetOnNavMesh = default,
                int cornerCount = 0,
                float straightLineDistance = 0f)
            {
                Doorway = doorway;
                Status = status;
                Length = length;
                StraightLineDistance = straightLineDistance;
                StartOnNavMesh = startOnNavMesh;
                TargetOnNavMesh = targetOnNavMesh;
                CornerCount = cornerCount;
            }
        }

        /// <summary>
        /// Proves a navmesh route from a point just inside one of the tile's used doorways to the
        /// fixture's approach point. For free-standing props that point is the origin; otherwise it
        /// sits 0.55 of the front clearance ahead, grounded by a ray and snapped to the navmesh.
        /// The shortest walked route that is complete, not overly indirect, has corners and ends at
        /// a clear point becomes approach. On total failure, reason comes from the last doorway
        /// evaluated, or stays no-used-doorway if none was.
        /// </summary>
        internal static bool HasDoorwayApproachPath(
            InteriorPlacementRequest request,
            Tile tile,
            Vector3 position,
            Quaternion rotation,
            ApproachScratch scratch,
            out DoorwayApproachResult approach,
            out string reason)
        {
            approach = new DoorwayApproachResult(null, NavMeshPathStatus.PathInvalid, 0f);
            reason = "no-used-doorway";
            if (tile == null || tile.UsedDoorways == null || tile.UsedDoorways.Count == 0)
                return false;

            // Falls back to -1, which sets every layer bit, when no StartOfRound instance exists.
            int mask = ResolveStaticMask();
            Vector3 forward = GetFixtureForward(request, rotation);
            // A free-standing centrepiece has no frontage to keep clear, so its origin IS what anchors
            // it; the sample point and the navmesh snap radius must both come off that. Otherwise a
            // centre anchor is rejected outright for not lying on the navmesh at all, which empties a
            // whole spot category and makes the generator fall back to a worse room.
            bool freeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;
            Vector3 candidate = freeStanding
                ? position
                : position + forward * (request.Footprint.FrontClearance * 0.55f);
            // Free-standing props widen the snap radius to their clearance radius, with 0.5 m as
            // the floor. A 1.2 m radius lets the centre snap to navmesh up to 1.2 m away.
            float candidateRadius = freeStanding
                ? Mathf.Max(0.5f, request.FreeStandingClearanceRadiusMeters)
                : 0.5f;
            if (!TryGroundApproachPoint(candidate, mask, out candidate) ||
                !NavMesh.SamplePosition(candidate, out NavMeshHit start, candidateRadius, NavMesh.AllAreas))
            {
                reason = freeStanding ? "centre-off-navmesh" : "front-off-navmesh";
                return false;
            }

            // Score the whole feasibility of each doorway before committing to it. Rejecting on any
            // failed sub-proof alone would let one imperfect route discard an otherwise legitimate
            // answer, so the shortest fully-valid route wins instead.
            float bestScore = float.PositiveInfinity;

            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = tile.UsedDoorways[i];
                if (doorway == null)
                    continue;

                // The doorway's backward axis, flattened. A doorway whose axis has almost no
                // horizontal component is skipped.
                Vector3 outward = -doorway.transform.forward;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.001f)
                    continue;
                outward.Normalize();

                // Measure from a point just inside the room, not from the doorway mouth.
                Vector3 approachPoint = doorway.transform.position + outward * DoorwayApproachInwardMeters;

                // Per-doorway defaults describe a doorway whose approach point could not be
                // grounded or placed on the navmesh.
                NavMeshPathStatus doorwayStatus = NavMeshPathStatus.PathInvalid;
                string doorwayReason = "doorway-off-navmesh";
                float pathLength = 0f;
                Vector3 doorwayStart = default;
                Vector3 doorwayTarget = default;
                int corners = 0;
                float straightLine = 0f;

                if (TryGroundApproachPoint(approachPoint, mask, out Vector3 groundedApproach) &&
                    NavMesh.SamplePosition(groundedApproach, out NavMeshHit doorwayHit, DoorwayApproachSampleRadiusMeters, NavMesh.AllAreas))
                {
                    // The scratch path is shared across doorways and calls, so its corners are
                    // cleared before each query.
                    scratch.Path.ClearCorners();
                    InteriorAnchorService.RecordNavMeshPathCalculation();
                    // The path runs from the doorway's navmesh point to the candidate's navmesh
                    // point.
                    bool pathResult = NavMesh.CalculatePath(doorwayHit.position, start.position, NavMesh.AllAreas, scratch.Path);
                    doorwayStatus = scratch.Path.status;
                    doorwayReason = "path-incomplete";

                    if (pathResult && doorwayStatus == NavMeshPathStatus.PathComplete)
                    {
                        corners = scratch.ReadCorners();
                        doorwayReason = "endpoint-blocked";

                        // Length is walked from the grounded approach point through every corner
                        // to the unsnapped candidate, not between the navmesh-snapped ends, so it
                        // includes the snap offsets.
                        Vector3 fromPoint = groundedApproach;
                        for (int corner = 0; corner <= corners; corner++)
                        {
                            Vector3 toPoint = corner < corners ? scratch.Corners[corner] : candidate;
                            pathLength += Vector3.Distance(fromPoint, toPoint);
                            fromPoint = toPoint;
                        }

                        straightLine = Vector3.Distance(doorwayHit.position, start.position);

                        // A route may be at most three times the straight distance plus 6 m. With
                        // endpoints 4 m apart, routes up to 18 m pass.
                        bool fineRoute = pathLength <= 3f * straightLine + 6f;
                        if (!fineRoute)
                            doorwayReason = "path-too-indirect";

                        // Endpoint clearance is tested with a box at the candidate point facing
                        // back along -forward. A route that fails here keeps the endpoint-blocked
                        // reason.
                        if (fineRoute && corners > 0 && IsApproachEndpointClear(candidate, -forward, mask))
                        {
                            // A valid route that is not shorter than the current best is dropped
                            // without being logged.
                            if (!(pathLength < bestScore))
                                continue;

                            bestScore = pathLength;
                            doorwayStart = doorwayHit.position;
                            doorwayTarget = start.position;
                            approach = new DoorwayApproachResult(doorway, doorwayStatus, pathLength,
                                doorwayStart, doorwayTarget, corners, straightLine);
                            continue;
                        }
                    }
                }

                // Only the doorway that wins the search is committed; diagnostics keep the rest.
                if (float.IsPositiveInfinity(bestScore))
                {
                    approach = new DoorwayApproachResult(doorway, doorwayStatus, pathLength);
                    reason = doorwayReason;
                }

                // Logs each doorway that reaches this point, including failures after a winner has
                // been found; only doorways that produced a valid route skip the log.
                if (DetailedLogging)
                {
                    CoreDiagnostics.Log?.LogDebug(
                        $"[ZENRIRIX.InteriorPlacement] APPROACH_REJECT tile='{tile.name}' doorway='{doorway.name}' " +
                        $"status={doorwayStatus} length={pathLength:0.00} reason={doorwayReason}");
                }
            }

            if (float.IsPositiveInfinity(bestScore))
                return false;

            reason = "pass";
            return true;
        }

        /// <summary>
        /// Rests a candidate approach point on the floor that is actually standing there. The floor is
        /// taken from collision rather than the navmesh;
        /// <see cref="NavMesh.SamplePosition(Vector3,out NavMeshHit,float,int)"/> still decides
        /// whether that ground is walkable. Returns the raw point if no floor is found, so an
        /// unsupported candidate simply fails the endpoint proof rather than throwing.
        /// </summary>
        private static bool TryGroundApproachPoint(Vector3 point, int mask, out Vector3 ground)
        {
            InteriorAnchorService.RecordPhysicsQuery(1);
            // The ray starts 0.25 m above the point and reaches 2.25 m below it. Surfaces steeper
            // than 60 degrees (normal y under 0.5) do not count as ground.
            if (Physics.Raycast(point + Vector3.up * AuthoredFloorProbeHeightM,
                Vector3.down, out RaycastHit hit, 2.5f, mask, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.5f)
            {
                // Only the height changes; X and Z stay at the requested point.
                ground = new Vector3(point.x, hit.point.y, point.z);
                return true;
            }
            ground = point;
            return false;
        }

        /// <summary>
        /// Grounds the point, then tests a 1 m by 2 m by 1 m box standing 0.02 m above the ground
        /// for any collider. A point that cannot be grounded counts as blocked.
        /// </summary>
        private static bool IsApproachEndpointClear(Vector3 point, Vector3 direction, int mask)
        {
            if (!TryGroundApproachPoint(point, mask, out point))
                return false;
            float halfY = 1f;
            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.CheckBox(point + Vector3.up * (halfY + 0.02f),
                new Vector3(0.5f, halfY, 0.5f),
                Quaternion.LookRotation(direction, Vector3.up),
                mask,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// -1 sets every layer bit, the same as the Physics.AllLayers fallback used by the other
        /// queries here.
        /// </summary>
        private static int ResolveStaticMask()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null ? round.collidersAndRoomMaskAndDefault : -1;
        }

        /// <summary>
        /// Wall contact needs three things. The flattened wall normal must agree with the fixture's
        /// forward (dot at least 0.45). A ray cast backward from just in front of the fixture at
        /// interaction height must then hit something within reach. That surface's flattened normal
        /// must also agree with the wall normal (dot at least 0.35). hit holds the ray result
        /// whenever the ray hits, even if the final normal test then fails.
        /// </summary>
        private static bool HasBackWallContact(
            InteriorPlacementRequest request,
            Vector3 position,
            Quaternion rotation,
            Vector3 wallNormal,
            bool wantDetail,
            out string reason,
            out RaycastHit hit)
        {
            hit = default;
            Vector3 forward = GetFixtureForward(request, rotation);

            Vector3 flatWallNormal = wallNormal;
            flatWallNormal.y = 0f;
            if (flatWallNormal.sqrMagnitude < AuthoredFloorProbeHeightM)
            {
                reason = "no-normal";
                return false;
            }
            flatWallNormal.Normalize();

            float normalDot = forward.sqrMagnitude >= 0.000001f ? Vector3.Dot(forward, flatWallNormal) : 0f;
            if (normalDot < 0.45f)
            {
                reason = wantDetail ? $"normal-mismatch dot={normalDot:0.00}" : "normal-mismatch";
                return false;
            }

            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            // A back-plane offset of 0.3 gives a reach of 0.85 m. Small offsets bottom out at 0.45
            // m and large ones cap at 1.4 m.
            float maxDistance = Mathf.Clamp(request.Footprint.BackPlaneOffset + 0.55f, 0.45f, 1.4f);
            Vector3 height = Vector3.up * Mathf.Clamp(
                request.Footprint.InteractionHeight,
                0.55f,
                1.45f);
            // Starting 0.18 m in front of the origin lets the backward ray begin clear of a wall
            // that the origin already touches.
            Vector3 origin = position + forward * 0.18f + height;

            InteriorAnchorService.RecordPhysicsQuery(1);
            if (!Physics.Raycast(origin, -forward, out hit, maxDistance, mask, QueryTriggerInteraction.Ignore))
            {
                reason = "no-surface";
                return false;
            }

            Vector3 surfaceNormal = hit.normal;
            surfaceNormal.y = 0f;
            float surfaceDot = surfaceNormal.sqrMagnitude >= 0.000001f
                ? Vector3.Dot(surfaceNormal.normalized, flatWallNormal)
                : 0f;
            if (surfaceDot < 0.35f)
            {
                reason = wantDetail ? $"surface-normal-mismatch dot={surfaceDot:0.00}" : "surface-normal-mismatch";
                return false;
            }

            reason = wantDetail ? $"surface distance={hit.distance:0.00}" : "surface";
            return true;
        }

        /// <summary>
        /// Checks a box in front of the fixture at interaction height. A front clearance of 1.0 m
        /// and a width of 1.0 m give a box centred 0.55 m ahead, with half extents (0.36, 0.62,
        /// 0.45), covering 0.10–1.00 m ahead. Width and depth half extents never drop below 0.35 m.
        /// </summary>
        private static bool HasFrontClearance(InteriorPlacementRequest request, Vector3 position, Quaternion rotation, Vector3 forward)
        {
            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 center = position
                   + forward * (request.Footprint.FrontClearance * 0.55f)
                   + Vector3.up * request.Footprint.InteractionHeight;
            Vector3 halfExtents = new Vector3(
                Mathf.Max(0.35f, request.Footprint.Size.x * 0.36f),
                0.62f,
                Mathf.Max(0.35f, request.Footprint.FrontClearance * 0.45f));
            Quaternion boxRotation = forward.sqrMagnitude >= 0.000001f
                ? Quaternion.LookRotation(forward, Vector3.up)
                : rotation;
            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.CheckBox(center, halfExtents, boxRotation, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tests one box around the whole footprint, grown on X and Z by the clearance radius and
        /// oriented by the pose rotation. Size (1, 0.8, 1) with a 0.5 m radius gives half extents
        /// (1.0, 0.4, 1.0), centred 0.45 m above the resolved base.
        /// </summary>
        private static bool HasFreeStandingClearance(InteriorPlacementRequest request, Vector3 position, Quaternion rotation)
        {
            int mask = ResolveStaticMask();
            // The ring sits above the floor, not at the origin height the authored Y carries.
            float baseY = position.y;
            InteriorAnchorService.RecordPhysicsQuery(1);
            // Looks for a floor within 0.3 m above or below the origin. A floor found above the
            // origin raises the base; a lower one leaves it at the origin.
            if (Physics.Raycast(position + Vector3.up * 0.3f, Vector3.down, out RaycastHit floor, 0.6f, mask, QueryTriggerInteraction.Ignore))
                baseY = Mathf.Max(baseY, floor.point.y);

            Vector3 size = request.Footprint.Size;
            float clearance = Mathf.Max(0f, request.FreeStandingClearanceRadiusMeters);
            Vector3 center = new Vector3(position.x, baseY + size.y * 0.5f + 0.05f, position.z);
            Vector3 halfExtents = new Vector3(size.x * 0.5f + clearance, size.y * 0.5f, size.z * 0.5f + clearance);
            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.CheckBox(center, halfExtents, rotation, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Requires a box roughly the fixture's size, pushed forward from the origin and lifted off
        /// the floor, to lie inside the room's X/Z bounds shrunk by 0.05 m and to touch no
        /// collider. Size (1.0, 2.0, 0.8) with a back-plane offset of 0.05 gives half extents
        /// (0.46, 0.92, 0.272) and a centre 0.222 m ahead.
        /// </summary>
        private static bool HasBodyClearance(
            InteriorPlacementRequest request,
            Bounds roomBounds,
            Vector3 position,
            Quaternion rotation,
            Vector3 forward,
            bool wantDetail,
            out string reason)
        {
            if (forward.sqrMagnitude < 0.000001f)
            {
                reason = "zero-forward";
                return false;
            }

            Vector3 size = request.Footprint.Size;
            float halfX = Mathf.Clamp(size.x * 0.46f, 0.28f, 1.4f);
            float halfY = Mathf.Clamp(size.y * 0.46f, 0.45f, 1.8f);
            float halfZ = Mathf.Clamp(size.z * 0.34f, 0.18f, 0.75f);
            // Subtracting the back-plane allowance pulls the box back toward the wall, but never
            // closer than 0.08 m to the origin.
            float frontAllowance = Mathf.Min(request.Footprint.BackPlaneOffset, halfZ * 0.75f);
            float centerZ = Mathf.Max(0.08f, halfZ - frontAllowance);

            Vector3 center = position
                             + forward.normalized * centerZ
                             + Vector3.up * Mathf.Max(halfY + 0.05f, request.Footprint.BottomOffset + halfY);
            if (!ContainsXZ(roomBounds, center, 0.05f))
            {
                reason = "outside-room";
                return false;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            int mask = startOfRound != null ? startOfRound.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Quaternion boxRotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            Vector3 halfExtents = new Vector3(halfX, halfY, halfZ);
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (Physics.CheckBox(center, halfExtents, boxRotation, mask, QueryTriggerInteraction.Ignore))
            {
                reason = wantDetail ? $"blocked center=({center.x:0.00},{center.y:0.00},{center.z:0.00})" : "blocked";
                return false;
            }

            reason = wantDetail ? $"clear center=({center.x:0.00},{center.y:0.00},{center.z:0.00})" : "clear";
            return true;
        }

        /// <summary>
        /// Height is copied from the spot before measuring, so the 1.85 m limit is horizontal. A
        /// null tile or a null doorway list blocks nothing.
        /// </summary>
        private static bool BlocksDoorway(Tile tile, Vector3 position)
        {
            if (tile?.UsedDoorways == null)
                return false;

            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = tile.UsedDoorways[i];
                if (doorway == null)
                    continue;

                Vector3 doorPoint = doorway.transform.position;
                doorPoint.y = position.y;
                if (Vector3.Distance(doorPoint, position) < 1.85f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The segment starts 0.15 m above the fixture and ends 0.85 m above the target. Any
        /// non-trigger collider on the mask between them blocks sight.
        /// </summary>
        private static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 start = from + Vector3.up * 0.15f;
            Vector3 end = to + Vector3.up * 0.85f;
            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.Linecast(start, end, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Inclusive test on X and Z only: a positive inset shrinks the bounds and a negative inset
        /// grows them.
        /// </summary>
        private static bool ContainsXZ(Bounds bounds, Vector3 point, float inset)
        {
            return point.x >= bounds.min.x + inset &&
                   point.x <= bounds.max.x - inset &&
                   point.z >= bounds.min.z + inset &&
                   point.z <= bounds.max.z - inset;
        }

        /// <summary>
        /// Ordinal, case-insensitive substring search, so Entrance also matches a name containing
        /// entrance.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accumulates checks as bit flags. Evaluated collects both passes and failures, failed
        /// collects only failures and skipped only skips, so a skipped check is never marked
        /// evaluated. Because it is a struct, helpers that add to it must take it by ref.
        /// </summary>
        private struct Checklist
        {
            private PlacementCheck _evaluated;
            private PlacementCheck _failed;
            private PlacementCheck _skipped;
            private readonly List<string> _detail;

            internal Checklist(List<string> detail)
            {
                _evaluated = PlacementCheck.None;
                _failed = PlacementCheck.None;
                _skipped = PlacementCheck.None;
                _detail = detail;
            }

            internal bool WantsDetail => _detail != null;

            internal void Pass(PlacementCheck check, string reason)
            {
                _evaluated |= check;
                if (_detail != null && reason != null)
                    _detail.Add(reason);
            }

            internal void Fail(PlacementCheck check, string reason)
            {
                _evaluated |= check;
                _failed |= check;
                if (_detail != null && reason != null)
                    _detail.Add(reason);
            }

            internal void Skip(PlacementCheck check, string reason)
            {
                _skipped |= check;
                if (_detail != null && reason != null)
                    _detail.Add(reason);
            }

            internal PlacementValidationResult Build()
                => new PlacementValidationResult(_evaluated, _failed, _skipped, _detail);
        }

        /// <summary>
        /// Reusable scratch for the doorway path proof: one <see cref="NavMeshPath"/> plus a growable
        /// corner buffer, so the spot loop makes no managed allocation within a pass.
        /// </summary>
        internal sealed class ApproachScratch
        {
            internal readonly NavMeshPath Path = new NavMeshPath();
            /// <summary>
            /// Starts with 32 entries and only grows; the larger buffer is kept for later paths.
            /// </summary>
            internal Vector3[] Corners = new Vector3[32];

            /// <summary>
            /// Reads the path corners, growing the buffer when the path turns out to be longer than
            /// it. <see cref="NavMeshPath.GetCornersNonAlloc"/> reports a count rather than failing,
            /// but a count equal to the buffer length means the answer was cut off, so retry against a
            /// doubled buffer until it fits.
            /// </summary>
            internal int ReadCorners()
            {
                int count = Path.GetCornersNonAlloc(Corners);
                while (count == Corners.Length)
                {
                    Corners = new Vector3[Corners.Length * 2];
                    count = Path.GetCornersNonAlloc(Corners);
                }
                return count;
            }
        }
    }
}
