/*
 * Decides whether a candidate fixture pose inside a DunGen tile is acceptable, through three entry
 * points: a cheap pass of bounds, facing, doorway, reservation, floor, wall and clearance tests,
 * an expensive pass of entrance-distance, navigation-mesh, doorway-approach and player-route
 * tests, and a relaxed path for authored poses that snaps the pose to the floor and then runs the
 * cheap pass and, only if it passes, the expensive one. Every test records a pass, fail or skip in
 * a Checklist, and the first failure returns at once with a PlacementValidationResult built from
 * what was recorded so far. Reason strings are formatted only when detailed placement logging is
 * on. The remaining helpers probe alcoves, trim seats, wall backings and sightlines with physics
 * and NavMesh queries, each of them counted through InteriorAnchorService.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Facility.Interior.Placement.Authored;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Stateless: every check reads its inputs, the physics scene and the NavMesh afresh, so
    /// results depend on the scene at the moment of the call. Only ApproachScratch instances carry
    /// reusable buffers between calls.
    /// </summary>
    internal static class PlacementValidator
    {
        /// <summary>
        /// Largest vertical gap, in metres, between an authored origin and the floor hit below it
        /// that TrySnapAuthoredPoseToFloor still snaps across; a gap beyond it rejects the pose.
        /// </summary>
        private const float AuthoredFloorSnapToleranceM = 0.85f;
        /// <summary>
        /// Height above a point from which the downward floor rays start. The same 0.25 value is
        /// also used as a squared-length floor for wall normals (length under 0.5 rejects) and as
        /// an upper bound in CoversDecoration and IsPartition.
        /// </summary>
        private const float AuthoredFloorProbeHeightM = 0.25f;

        /// <summary>
        /// Distance from a doorway's transform, against its forward axis, to the point that stands
        /// in for the doorway when pathing or sampling openings.
        /// </summary>
        internal const float DoorwayApproachInwardMeters = 1f;
        /// <summary>
        /// Search radius for snapping the doorway point to the NavMesh; AlcoveRejection also adds
        /// it to the fixture's clearance radius in its doorway-threshold test.
        /// </summary>
        internal const float DoorwayApproachSampleRadiusMeters = 1.5f;
        internal const float FrontSpotToleranceMeters = 0.5f;
        /// <summary>
        /// 0.3 m serves two roles: the largest height difference allowed between a corner floor hit
        /// and the centre hit, and the standoff from which wall rays start in front of a surface
        /// before casting back into it.
        /// </summary>
        private const float FloorSupportEdgeToleranceM = 0.3f;
        /// <summary>
        /// Corner floor probes sit at this fraction of the footprint size from the centre, clamped
        /// afterwards; for example a 1 m wide footprint gives 0.42 m.
        /// </summary>
        private const float FloorSupportCornerScale = 0.42f;
        /// <summary>
        /// Deepest skirting or trim, in metres, that a trim seat may stand in front of the wall.
        /// </summary>
        private const float MaxTrimDepth = 0.2f;
        /// <summary>
        /// Height of the top trim sample row, and the height where wall sampling starts for trim
        /// seats.
        /// </summary>
        private const float TrimTop = 0.52f;
        /// <summary>
        /// Plane tolerance for wall contact: gaps and depth changes up to 1.5 cm count as touching
        /// or level.
        /// </summary>
        private const float WallTolerance = 0.015f;
        /// <summary>
        /// Four physics layer bits that are OR'd into the static mask wherever loose clutter must
        /// also block a box or ray.
        /// </summary>
        private const int ClutterLayers = (1 << 6) | (1 << 9) | (1 << 12) | (1 << 28);
        /// <summary>
        /// NavMesh area mask with three area bits cleared; the alcove landing checks only accept
        /// these areas.
        /// </summary>
        private const int StandableAreas = ~((1 << 2) | (1 << 13) | (1 << 25));

        /// <summary>
        /// When false, checklists carry no detail list, so WantsDetail is false and interpolated
        /// reasons are never built.
        /// </summary>
        private static bool DetailedLogging => TelleTec.CoreDiagnostics.DetailedPlacementRejectLogging;

        /// <summary>
        /// Returns an empty string for null, otherwise " measure=" plus the text, so reason strings
        /// only carry the measure when one was chosen.
        /// </summary>
        private static string EntranceMeasureText(string entranceMeasure) =>
            entranceMeasure == null ? string.Empty : " measure=" + entranceMeasure;

        /// <summary>
        /// Runs the physics-only checks in a fixed order and stops at the first failure.
        /// wallCollider is set only when wall contact passes, and trimSeat is forwarded to
        /// HasArchitecturalBacking to allow the trim gap. The entrance distance used here is the
        /// caller's provisional figure; ValidateExpensive measures the real one.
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
            string entranceMeasure,
            out PlacementValidationResult result,
            out Collider wallCollider,
            bool trimSeat = false)
        {
            // Assigned first so every early return leaves the out parameter defined and null.
            wallCollider = null;
            // Up to 14 reasons fit without growing the list; a null list makes Pass, Fail and Skip
            // record flags only.
            Checklist check = new Checklist(DetailedLogging ? new List<string>(14) : null);
            if (request == null)
                return Reject(ref check, PlacementCheck.Request, "request=null", out result);
            if (tile == null)
                return Reject(ref check, PlacementCheck.Tile, "tile=null", out result);

            Bounds roomBounds = tile.Bounds;
            // The hint holds only when ForcePreferredTile is set and this is the same Tile object;
            // it later bypasses the entrance-room and entrance-distance rejections.
            bool preferredTileHint = request.ForcePreferredTile && request.PreferredTile != null && ReferenceEquals(tile, request.PreferredTile);
            bool freeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;
            // Compared by reference, so a different tile with the same name still passes.
            if (request.MustDifferFromTile != null && ReferenceEquals(tile, request.MustDifferFromTile))
                return Reject(ref check, PlacementCheck.DifferentRoom, "different-room-fail", out result);
            check.Pass(PlacementCheck.DifferentRoom, "different-room-ok");
            // Keeps the origin at least 0.18 m inside the tile bounds on X and Z; bounds running
            // from x=0 to x=10 accept x from 0.18 to 9.82.
            if (!ContainsXZ(roomBounds, position, 0.18f))
                return Reject(ref check, PlacementCheck.RoomBounds, "room-bounds-fail", out result);
            check.Pass(PlacementCheck.RoomBounds, "room-bounds-ok");

            // Flattened front direction taken from the footprint's LocalFront, falling back to the
            // rotation's forward and then to world forward.
            Vector3 forward = GetFixtureForward(request, rotation);
            if (forward.sqrMagnitude < 1e-6f)
                return Reject(ref check, PlacementCheck.Facing, "facing-fail zero-forward", out result);
            if (freeStanding)
            {
                check.Skip(PlacementCheck.Facing, "facing-skipped free-standing");
            }
            else
            {
                // Facing compares the front with the horizontal direction to the tile centre. A
                // dot below -0.35 (more than about 110 degrees away) rejects, and a pose exactly
                // at the centre gets dot 0 and passes.
                Vector3 fixtureToRoom = roomBounds.center - position;
                fixtureToRoom.y = 0f;
                float dot = fixtureToRoom.sqrMagnitude > 1e-6f ? Vector3.Dot(forward, fixtureToRoom.normalized) : 0f;
                if (dot < -0.35f)
                    return Reject(ref check, PlacementCheck.Facing, check.WantsDetail ? $"facing-fail away-from-room dot={dot:0.00}" : null, out result);
                check.Pass(PlacementCheck.Facing, check.WantsDetail ? $"facing-ok dot={dot:0.00}" : null);
            }

            // Any used doorway within 1.85 m horizontally of the origin rejects the pose.
            if (BlocksDoorway(tile, position))
                return Reject(ref check, PlacementCheck.DoorwayBlocking, "doorway-blocking-fail", out result);
            check.Pass(PlacementCheck.DoorwayBlocking, "doorway-blocking-ok");

            // Whether entrance rooms are ruled out depends on whether this request is judged by
            // floor and on AllowEntranceRoom; IsEntranceTile then matches by tile name or by
            // entrance positions.
            if (!preferredTileHint && FreeStandingTileRules.AppliesEveryEntranceRule(InteriorPlacementService.JudgesByFloor(request), request.AllowEntranceRoom)
                && IsEntranceTile(tile, entrances))
                return Reject(ref check, PlacementCheck.EntranceRoom, "entrance-room-fail", out result);
            check.Pass(PlacementCheck.EntranceRoom, "entrance-room-ok");

            // Compares the caller's provisional distance only; for example 7.5 against a minimum
            // of 10 rejects unless the preferred-tile hint applies.
            if (!preferredTileHint && provisionalEntranceDistance < request.MinEntranceDistance)
                return Reject(ref check, PlacementCheck.EntranceDistance,
                    check.WantsDetail ? $"entrance-distance-provisional-fail {provisionalEntranceDistance:0.0}<{request.MinEntranceDistance:0.0}{EntranceMeasureText(entranceMeasure)}" : null, out result);
            check.Pass(PlacementCheck.EntranceDistance,
                check.WantsDetail ? $"entrance-distance-provisional-ok {provisionalEntranceDistance:0.0}{EntranceMeasureText(entranceMeasure)}" : null);

            // Tests the footprint at this pose against fixtures already reserved in the registry.
            if (FixtureReservationRegistry.TryGetConflict(request.Footprint, position, rotation, out FixtureReservationConflict conflict))
                return Reject(ref check, PlacementCheck.ReservationConflict,
                    check.WantsDetail ? FormatReservationConflict(conflict) : null, out result);
            check.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            // True for the listed floor roles or when the request asks for floor contact; the same
            // flag gates the later corner-probe support test.
            bool requiresFloorSupport = RequiresFloorSupport(request);
            if (requiresFloorSupport)
            {
                // Resolves the floor from 0.75 m above the origin. If it lies more than 0.35 m
                // above or below the origin the fixture would float or sink, so the pose is
                // rejected.
                Vector3 floorCheck = InteriorAnchorService.ResolveFloorPosition(position + Vector3.up * 0.75f);
                float floorCheckDelta = Mathf.Abs(floorCheck.y - position.y);
                if (floorCheckDelta > 0.35f)
                    return Reject(ref check, PlacementCheck.FloorContact,
                        check.WantsDetail ? $"floor-contact-fail delta={floorCheckDelta:0.00}" : null, out result);
                // Generic different-floor-type rejection: never resolve a fixture onto a raised plane
                // (catwalk/loading deck/landing). Source-agnostic — reads the tile's own geometry.
                if (TileFloorPlane.TryResolve(tile, out float referencePlaneY)
                    && TileFloorPlaneMath.IsAboveFloorPlane(floorCheck.y, referencePlaneY, 0.35f))
                {
                    // Positive delta: how far the resolved floor sits above the tile's reference
                    // plane.
                    float raisedDelta = floorCheck.y - referencePlaneY;
                    return Reject(ref check, PlacementCheck.FloorContact,
                        check.WantsDetail ? $"floor-contact-fail above-tile-floor plane={referencePlaneY:0.00} delta={raisedDelta:0.00}" : null, out result);
                }
                // Passing here means the floor is both near the origin and on the tile's own
                // plane.
                check.Pass(PlacementCheck.FloorContact, check.WantsDetail ? $"floor-contact-ok delta={floorCheckDelta:0.00}" : null);
            }
            else
            {
                check.Skip(PlacementCheck.FloorContact, "floor-contact-skipped");
            }

            // The interaction point must lie inside the room, at a sensible height above the
            // origin, and above some floor.
            if (!HasInteractionPointSanity(roomBounds, position, interactionPoint, check.WantsDetail, out string interactionDetail))
                return Reject(ref check, PlacementCheck.InteractionBounds,
                    check.WantsDetail ? "interaction-bounds-fail " + interactionDetail : null, out result);
            check.Pass(PlacementCheck.InteractionBounds, check.WantsDetail ? "interaction-bounds-ok " + interactionDetail : null);

            // Wall contact runs when either flag is set, because the structural patch test needs
            // the wall hit it produces.
            if (request.RequireWallContact || request.RequireStructuralWallPatch)
            {
                // A wall normal whose squared length is below 0.25 (length under 0.5) counts as
                // absent.
                if (wallNormal.sqrMagnitude < AuthoredFloorProbeHeightM)
                    return Reject(ref check, PlacementCheck.WallContact, "wall-contact-fail no-normal", out result);
                // Casts back from just in front of the fixture to find the wall the fixture leans
                // on; the hit feeds the structural tests below.
                if (!HasBackWallContact(request, position, rotation, wallNormal, check.WantsDetail, out string wallDetail, out RaycastHit wallHit))
                    return Reject(ref check, PlacementCheck.WallContact,
                        check.WantsDetail ? "wall-contact-fail " + wallDetail : null, out result);
                check.Pass(PlacementCheck.WallContact, check.WantsDetail ? "wall-contact-ok " + wallDetail : null);
                // Exposed to the caller only after wall contact has passed.
                wallCollider = wallHit.collider;
                if (request.RequireStructuralWallPatch)
                {
                    // Patch half extents cover the footprint width plus 0.1 m margin each side and
                    // 0.5 m up and down; a 1.2 m wide fixture gives (0.7, 0.5).
                    Vector2 halfExtents = new Vector2(request.Footprint.Size.x * 0.5f + 0.1f, 0.50f);
                    string patchReason;
                    // Architectural backing samples the full back plane and handles trim seats;
                    // otherwise a plane grid around the wall hit is probed.
                    bool patch = request.RequireArchitecturalBacking
                        ? HasArchitecturalBacking(request.Footprint, position, rotation, forward, wallHit, trimSeat, out patchReason)
                        : IsStructuralPatch(in wallHit, halfExtents, ResolveStaticMask(), out patchReason);
                    if (!patch)
                        return Reject(ref check, PlacementCheck.StructuralWallPatch, check.WantsDetail ? "structural-wall-patch-fail " + patchReason : null, out result);
                    check.Pass(PlacementCheck.StructuralWallPatch, "structural-wall-patch-ok");
                }
            }

            // Free-standing props need a clearance ring around the whole body, while other roles
            // only need the space in front clear.
            if (freeStanding)
            {
                if (!HasFreeStandingClearance(request, position, rotation))
                    return Reject(ref check, PlacementCheck.FreeStandingClearance,
                        check.WantsDetail ? $"free-standing-clearance-fail ring={request.FreeStandingClearanceRadiusMeters:0.00}" : null, out result);
                check.Pass(PlacementCheck.FreeStandingClearance,
                    check.WantsDetail ? $"free-standing-clearance-ok ring={request.FreeStandingClearanceRadiusMeters:0.00}" : null);
                check.Skip(PlacementCheck.FrontClearance, "front-clearance-skipped");
            }
            else
            {
                if (!HasFrontClearance(request, position, rotation, forward))
                    return Reject(ref check, PlacementCheck.FrontClearance, "front-clearance-fail", out result);
                check.Pass(PlacementCheck.FrontClearance, "front-clearance-ok");
            }

            // With architectural backing the body is recorded as passed without its own probe:
            // that branch of HasFrontClearance already tested a box from just in front of the back
            // plane to the front clearance, over the footprint's full width and height.
            if (request.RequireArchitecturalBacking)
            {
                check.Pass(PlacementCheck.BodyClearance, "body-clearance-ok");
            }
            else if (request.RequireBodyClearance)
            {
                if (!HasBodyClearance(request, roomBounds, position, rotation, forward, check.WantsDetail, out string bodyDetail))
                    return Reject(ref check, PlacementCheck.BodyClearance,
                        check.WantsDetail ? "body-clearance-fail " + bodyDetail : null, out result);
                check.Pass(PlacementCheck.BodyClearance, check.WantsDetail ? "body-clearance-ok " + bodyDetail : null);
            }
            else
            {
                check.Skip(PlacementCheck.BodyClearance, "body-clearance-skipped");
            }

            // Runs only when a target is set; without one the CCTV slot is neither passed nor
            // skipped.
            if (request.RequireCctvLineOfSight && request.PreferredTarget.HasValue)
            {
                if (!HasLineOfSight(position, request.PreferredTarget.Value))
                    return Reject(ref check, PlacementCheck.CctvLineOfSight, "cctv-los-fail", out result);
                check.Pass(PlacementCheck.CctvLineOfSight, "cctv-los-ok");
            }

            // Corner-by-corner support test, after the clearance tests, for the same roles that
            // needed floor contact.
            if (requiresFloorSupport)
            {
                if (!HasStableFloorSupport(request, tile, position, rotation, check.WantsDetail, out float floorDelta, out string floorDetail))
                    return Reject(ref check, PlacementCheck.FloorSupport,
                        check.WantsDetail ? $"floor-support-fail {floorDetail} delta={floorDelta:0.00}" : null, out result);
                check.Pass(PlacementCheck.FloorSupport, check.WantsDetail ? $"floor-support-ok {floorDetail} delta={floorDelta:0.00}" : null);
            }
            else
            {
                check.Skip(PlacementCheck.FloorSupport, "floor-support-skipped");
            }

            // Reachability needs the NavMesh and is decided in ValidateExpensive; when it is
            // required the slot stays unrecorded here.
            if (!request.RequireReachableInteractionPoint)
            {
                check.Skip(PlacementCheck.Reachability, "reachability-skipped");
            }

            // All checks passed; the result carries every passed and skipped flag.
            result = check.Build();
            return true;
        }

        /// <summary>
        /// Second pass, run on poses that cleared the cheap pass. It measures the real entrance
        /// distance, proves reachability or a route, finds a doorway approach path and, for player
        /// routes, checks that the controls can be seen. scratch supplies the reusable path buffer
        /// for the doorway approach; the visibility test falls back to a fresh instance when it is
        /// null.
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
            out DoorwayApproachResult approach,
            out PlayerRouteResult route)
        {
            // Room for four reasons, since at most a handful of checks run here.
            Checklist check = new Checklist(DetailedLogging ? new List<string>(4) : null);
            entranceDistance = 0f;
            // Defaults give the out values an invalid path and zero distance on every early
            // return.
            approach = new DoorwayApproachResult(null, NavMeshPathStatus.PathInvalid, 0f);
            route = default;
            if (request == null)
                return Reject(ref check, PlacementCheck.Request, "request=null", out result);
            if (tile == null)
                return Reject(ref check, PlacementCheck.Tile, "tile=null", out result);
            // Repeats the cheap pass's reservation test against the registry's contents at this
            // moment.
            if (FixtureReservationRegistry.TryGetConflict(request.Footprint, position, rotation, out FixtureReservationConflict reservationConflict))
                return Reject(ref check, PlacementCheck.ReservationConflict,
                    check.WantsDetail ? FormatReservationConflict(reservationConflict) : null, out result);
            check.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            bool preferredTileHint = request.ForcePreferredTile && request.PreferredTile != null && ReferenceEquals(tile, request.PreferredTile);
            string entranceMeasure = null;
            // True selects the estimated nearest-path distance over all entrances; false measures
            // to the main entrance anchor and records which measure was used for the reason text.
            bool judgesByFloor = FreeStandingTileRules.UsesSharedEntranceDistance(InteriorPlacementService.JudgesByFloor(request));
            if (judgesByFloor)
            {
                entranceDistance = InteriorAnchorService.EstimateNearestPathDistance(entrances, position);
            }
            else
            {
                entranceDistance = InteriorAnchorService.MainEntranceDistance(
                    request.MainEntranceAnchor, position, out bool usedMainEntranceAnchor);
                entranceMeasure = FreeStandingTileRules.EntranceMeasure(usedMainEntranceAnchor);
            }
            // The real distance is held to the same minimum as the provisional one, with the same
            // preferred-tile exemption.
            if (!preferredTileHint && entranceDistance < request.MinEntranceDistance)
                return Reject(ref check, PlacementCheck.EntranceDistance,
                    check.WantsDetail ? $"entrance-distance-fail {entranceDistance:0.0}<{request.MinEntranceDistance:0.0}{EntranceMeasureText(entranceMeasure)}" : null, out result);
            check.Pass(PlacementCheck.EntranceDistance, check.WantsDetail ? $"entrance-distance-ok {entranceDistance:0.0}{EntranceMeasureText(entranceMeasure)}" : null);

            // The policy decides from RequirePlayerRoute and from whether the position needs an
            // entrance route proof whether a player route, an entrance route or neither must be
            // shown.
            InteriorEntranceAnchorPolicy.RouteProof routeProof =
                InteriorEntranceAnchorPolicy.DecideRouteProof(
                    request.RequirePlayerRoute, !InteriorAnchorService.NeedsEntranceRouteProof(position, entrances));
            bool entranceRoute = routeProof == InteriorEntranceAnchorPolicy.RouteProof.EntranceRoute;
            // PlayerRoute skips point reachability; EntranceRoute forces it even if the request
            // did not ask for it.
            if (routeProof == InteriorEntranceAnchorPolicy.RouteProof.PlayerRoute)
            {
                // The player-route check below supersedes the point reachability test,
                // so leave the checklist slot clean.
                check.Skip(PlacementCheck.Reachability, "reachability-skipped player-route");
            }
            else if (request.RequireReachableInteractionPoint || entranceRoute)
            {
                // The interaction point must be on the NavMesh and, when the origin is, connected
                // to it by a complete path.
                if (!Reachable(position, interactionPoint))
                    return Reject(ref check, PlacementCheck.Reachability, "reachability-fail", out result);
                // For entrance routes the interaction point must also connect to an entrance; on
                // failure the reason logs the floor height and nearest route distance.
                if (entranceRoute && !HasEntranceRoute(request, interactionPoint, entrances, out float routeDistance))
                    return Reject(ref check, PlacementCheck.Reachability,
                        check.WantsDetail ? $"reachability-fail off-entrance-band floor={position.y:0.00} nearest={routeDistance:0.0}" : null, out result);
                check.Pass(PlacementCheck.Reachability, entranceRoute ? "reachability-ok entrance-route" : "reachability-ok");
            }
            else
            {
                check.Skip(PlacementCheck.Reachability, "reachability-skipped");
            }

            // A complete, reasonably direct NavMesh path from some used doorway of the tile to the
            // front of the fixture must exist.
            if (request.RequireDoorwayApproachPath)
            {
                if (!HasDoorwayApproachPath(request, tile, position, rotation, scratch, out approach, out string approachReason))
                    return Reject(ref check, PlacementCheck.DoorwayApproachPath,
                        check.WantsDetail ? "doorway-approach-path-fail " + approachReason : null, out result);
                check.Pass(PlacementCheck.DoorwayApproachPath, "doorway-approach-path-ok");
            }

            // Player routes start from the front spot; architecturally backed fixtures must also
            // show their controls from head height.
            if (request.RequirePlayerRoute)
            {
                Vector3 front = GetFixtureForward(request, rotation);
                Vector3 frontSpot = FrontSpot(request, position, front);
                if (request.RequireArchitecturalBacking)
                {
                    // Vault safes look from their full front clearance, other roles from the front
                    // spot; in both cases the eye is 1.7 m up.
                    Vector3 approachProbe = (request.Role == InteriorPlacementRole.VaultWallOrFloorSafe
                        ? position + front * request.Footprint.FrontClearance
                        : frontSpot) + Vector3.up * 1.7f;
                    // The controls sit at the footprint's interaction height above the origin.
                    Vector3 controlsProbe = position + Vector3.up * request.Footprint.InteractionHeight;
                    ApproachScratch visibility = scratch ?? new ApproachScratch();
                    if (visibility.ControlsHidden(tile, approachProbe, controlsProbe))
                        return Reject(ref check, PlacementCheck.ControlVisibility, "controls-hidden", out result);
                    check.Pass(PlacementCheck.ControlVisibility, "controls-visible");
                }
                // On failure the route's own description is logged so the missing leg can be
                // traced.
                if (!InteriorAnchorService.TryProvePlayerRoute(frontSpot, out route))
                    return Reject(ref check, PlacementCheck.PlayerRoute,
                        check.WantsDetail ? "no-player-route " + route.Describe() : null, out result);
                check.Pass(PlacementCheck.PlayerRoute, check.WantsDetail ? "player-route-ok " + route.Describe() : null);
            }

            result = check.Build();
            return true;
        }

        /// <summary>
        /// Chooses the proof by origin policy: the main-entrance path distance when only the main
        /// entrance counts, otherwise a route to any entrance or lift. routeDistance is set either
        /// way for the reason text.
        /// </summary>
        private static bool HasEntranceRoute(InteriorPlacementRequest request, Vector3 interactionPoint,
            IReadOnlyList<Vector3> entrances, out float routeDistance)
        {
            // Policy derived from EntranceReachabilityOnly.
            var origins = InteriorEntranceAnchorPolicy.OriginsFor(request.EntranceReachabilityOnly);
            return origins != InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesOnly
                ? InteriorAnchorService.HasEntranceOrLiftRoute(interactionPoint, entrances, out routeDistance)
                : InteriorAnchorService.TryGetEntrancePathDistance(interactionPoint, out routeDistance, entrances);
        }

        /// <summary>
        /// Validates an authored pose: snaps its height to the floor below, builds the interaction
        /// spot in front of it, then runs ValidateCheap and, only if that passes,
        /// ValidateExpensive. snappedPosition keeps the authored X and Z. When both run, the
        /// expensive result replaces the cheap one.
        /// </summary>
        internal static bool ValidateAuthoredRelaxed(
            InteriorPlacementRequest request,
            Tile tile,
            Vector3 position,
            Quaternion rotation,
            out Vector3 snappedPosition,
            out PlacementValidationResult result,
            out PlayerRouteResult route)
        {
            snappedPosition = position;
            route = default;
            // A detail list is always allocated here, so the snap failure reason is recorded even
            // with detailed logging off; the cheap and expensive passes build their own lists.
            Checklist check = new Checklist(new List<string>(1));
            if (request == null)
                return Reject(ref check, PlacementCheck.Request, "request=null", out result);
            if (tile == null)
                return Reject(ref check, PlacementCheck.Tile, "tile=null", out result);

            // Authored poses carry exact saved origins; the floor may differ by at most 0.85m
            // before the pose is snapped onto it.
            if (!TrySnapAuthoredPoseToFloor(position, out Vector3 authoredFloor,
                    out float authoredDelta, out string floorDetail))
                return Reject(ref check, PlacementCheck.AuthoredFloorSnap,
                    $"authored-floor-snap-fail delta={authoredDelta:0.00} {floorDetail}", out result);
            // Only Y changes; X and Z stay exactly as saved.
            snappedPosition.y = authoredFloor.y;

            Vector3 forward = GetFixtureForward(request, rotation);
            // Interaction spot at least 0.65 m ahead, or 55% of the front clearance when larger,
            // at interaction height; a front clearance of 2 m gives 1.1 m ahead.
            Vector3 frontSpot = snappedPosition
                + forward * Mathf.Max(0.65f, request.Footprint.FrontClearance * 0.55f)
                + Vector3.up * request.Footprint.InteractionHeight;
            List<Vector3> entrances = InteriorAnchorService.GetInteriorEntrancePositions();
            // Forward is passed as the wall normal, so the normal comparison in HasBackWallContact
            // gets a dot of 1. With a provisional distance of 0 the cheap entrance-distance test
            // passes only when MinEntranceDistance is at most 0 or the preferred-tile hint
            // applies.
            bool cheap = ValidateCheap(
                request,
                tile,
                snappedPosition,
                rotation,
                forward,
                frontSpot,
                entrances,
                provisionalEntranceDistance: 0f,
                entranceMeasure: null,
                out result,
                out Collider _);
            // Short-circuits: the expensive pass and its NavMesh queries run only after a cheap
            // pass.
            bool expensive = cheap && ValidateExpensive(
                request,
                tile,
                snappedPosition,
                rotation,
                frontSpot,
                entrances,
                out _,
                out result,
                new ApproachScratch(),
                out _,
                out route);
            return expensive;
        }

        /// <summary>
        /// Marks the check failed, builds the result from every flag recorded so far, and returns
        /// false so callers can return it directly.
        /// </summary>
        private static bool Reject(ref Checklist list, PlacementCheck check, string reason, out PlacementValidationResult result)
        {
            list.Fail(check, reason);
            result = list.Build();
            return false;
        }

        /// <summary>
        /// Roles that always need floor support even when RequireFloorContact is off.
        /// </summary>
        private static bool RequiresFloorSupport(InteriorPlacementRequest request) =>
            request.RequireFloorContact
            || request.Role == InteriorPlacementRole.RoomCenterProp
            || request.Role == InteriorPlacementRole.VaultWallOrFloorSafe
            || request.Role == InteriorPlacementRole.BreachRoomProp
            || request.Role == InteriorPlacementRole.LargeFloorFixtureBackToWall
            || request.Role == InteriorPlacementRole.FreeStandingFloorProp;

        /// <summary>
        /// Names the existing reservation's label and source so the blocking fixture can be found
        /// in logs.
        /// </summary>
        private static string FormatReservationConflict(FixtureReservationConflict conflict)
        {
            return "reservation-conflict-fail existing-label='"
                + conflict.ExistingLabel + "' existing-source='"
                + conflict.ExistingSource + "'";
        }

        /// <summary>
        /// A tile counts as an entrance by name token (case-insensitive), or by any entrance lying
        /// inside its bounds shrunk by 0.5 m, or within 4 m horizontally of its centre. A null tile
        /// is never an entrance, and a null list leaves only the name test.
        /// </summary>
        internal static bool IsEntranceTile(Tile tile, IReadOnlyList<Vector3> entrances)
        {
            if (tile == null)
                return false;
            // A null name becomes empty so the token search never sees null.
            string name = tile.name ?? string.Empty;
            if (Contains(name, "StartRoom") || Contains(name, "Entrance") || Contains(name, "EntryRoom"))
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
        /// Prefers the footprint's declared front, rotated into world space and flattened; if that
        /// is vertical or zero it uses the rotation's flattened forward, and finally world forward,
        /// so the result is always a unit horizontal vector.
        /// </summary>
        private static Vector3 GetFixtureForward(InteriorPlacementRequest request, Quaternion rotation)
        {
            Vector3 modelForward = rotation * Vector3.forward;
            Vector3 declaredFront = rotation * request.Footprint.LocalFront;
            declaredFront.y = 0f;
            if (declaredFront.sqrMagnitude >= 1e-6f)
                return declaredFront.normalized;
            modelForward.y = 0f;
            return modelForward.sqrMagnitude >= 1e-6f ? modelForward.normalized : Vector3.forward;
        }

        /// <summary>
        /// Point 55% of the front clearance ahead of the origin, at origin height; 1.5 m clearance
        /// gives 0.825 m.
        /// </summary>
        private static Vector3 FrontSpot(InteriorPlacementRequest request, Vector3 position, Vector3 front)
        {
            return position + front * (request.Footprint.FrontClearance * 0.55f);
        }

        /// <summary>
        /// Samples the interaction point within 2 m (failure returns false) and the origin within
        /// 2.5 m. If the origin has no NavMesh nearby it returns true without pathing; otherwise it
        /// needs a complete path from the interaction point to the origin.
        /// </summary>
        private static bool Reachable(Vector3 position, Vector3 interactionPoint)
        {
            if (!NavMesh.SamplePosition(interactionPoint, out NavMeshHit destination, 2f, NavMesh.AllAreas))
                return false;
            if (!NavMesh.SamplePosition(position, out NavMeshHit origin, 2.5f, NavMesh.AllAreas))
                return true;
            // A new path is allocated per call, unlike the doorway search, which reuses
            // ApproachScratch.Path.
            NavMeshPath path = new NavMeshPath();
            InteriorAnchorService.RecordNavMeshPathCalculation();
            return NavMesh.CalculatePath(destination.position, origin.position, NavMesh.AllAreas, path)
                && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Three tests: the interaction point lies inside the room footprint widened by 0.35 m,
        /// rises between 0.05 m and 2.85 m above the origin, and has a floor no more than 3.1 m
        /// below or above it. The detail string is built only when wantDetail is true.
        /// </summary>
        private static bool HasInteractionPointSanity(Bounds roomBounds, Vector3 position, Vector3 interactionPoint, bool wantDetail, out string reason)
        {
            // A negative inset grows the box, so the point may stick 0.35 m past the room bounds.
            if (!ContainsXZ(roomBounds, interactionPoint, -0.35f))
            {
                reason = wantDetail ? $"xz-outside point=({interactionPoint.x:0.00},{interactionPoint.z:0.00})" : null;
                return false;
            }

            // Example: origin at y=0 and interaction point at 1.1 gives rise 1.1, accepted; a
            // point at 3 is rejected.
            float rise = interactionPoint.y - position.y;
            if (rise < 0.05f || rise > 2.85f)
            {
                reason = wantDetail ? $"height-from-position={rise:0.00}" : null;
                return false;
            }

            // Floor resolved from 0.35 m above the interaction point, so a point resting on a
            // surface still finds it.
            Vector3 interactionFloor = InteriorAnchorService.ResolveFloorPosition(interactionPoint + Vector3.up * 0.35f);
            float floorGap = Mathf.Abs(interactionPoint.y - interactionFloor.y);
            if (floorGap > 3.1f)
            {
                reason = wantDetail ? $"floor-gap={floorGap:0.00}" : null;
                return false;
            }

            reason = wantDetail ? $"height={rise:0.00} floor-gap={floorGap:0.00}" : null;
            return true;
        }

        /// <summary>
        /// Casts down from 0.65 m above the origin, then at four corner offsets. The centre hit
        /// must be within 0.38 m of the origin (0.06 m with architectural backing), facing upward,
        /// on the tile's reference plane and not a prop. Each corner hit must land within 0.3 m of
        /// the centre hit (0.08 m with backing) and not on a prop. delta reports the centre gap or,
        /// for the plane test, the height above the plane.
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
            // Without StartOfRound every layer is tested.
            StartOfRound instance = StartOfRound.Instance;
            int mask = instance != null ? instance.collidersAndRoomMaskAndDefault : ~0;
            Vector3 center = position + Vector3.up * 0.65f;
            InteriorAnchorService.RecordPhysicsQuery();
            if (!Physics.Raycast(center, Vector3.down, out RaycastHit centerHit, 2.25f, mask, QueryTriggerInteraction.Ignore))
            {
                // 99 marks a miss in the logged delta.
                delta = 99f;
                detail = "no-hit";
                return false;
            }

            // Example: origin at y=1.00 and hit at 0.70 gives delta 0.30, accepted without backing
            // and rejected with it.
            delta = Mathf.Abs(centerHit.point.y - position.y);
            // Normals with a dot of 0.45 or less against up (about 63 degrees of slope or more)
            // count as sloped.
            bool foundUnevenFloor = delta > (request.RequireArchitecturalBacking ? 0.06f : 0.38f);
            if (foundUnevenFloor || Vector3.Dot(centerHit.normal, Vector3.up) <= 0.45f)
            {
                detail = foundUnevenFloor ? "center-gap" : "sloped";
                return false;
            }
            // Floor contact says the pose sits near the ground; the plane test says the ground itself
            // is the tile's actual reference floor (a wrong-reference tile can supply a floor hit while
            // every fixture it held floats, so floor-contact alone cannot see this failure mode).
            if (TileFloorPlane.TryResolve(tile, out float referencePlaneY)
                && TileFloorPlaneMath.IsAboveFloorPlane(centerHit.point.y, referencePlaneY, 0.35f))
            {
                delta = centerHit.point.y - referencePlaneY;
                detail = wantDetail ? $"above-tile-floor plane={referencePlaneY:0.00} hit={centerHit.collider?.name ?? "<null>"}" : "above-tile-floor";
                return false;
            }
            // Rigidbodies, grabbable, interactive, lock and terminal colliders never count as
            // floor.
            if (IsPropSupportSurface(centerHit.collider))
            {
                detail = wantDetail ? $"prop-surface hit={centerHit.collider?.name ?? "<null>"}" : "prop-surface";
                return false;
            }

            Vector3 footprint = request.Footprint.Size;
            // Offsets scale with footprint size and are clamped to 0.22 to 0.8 m: width 1.0 gives
            // 0.42, width 3 clamps to 0.8, width 0.3 rises to 0.22.
            float xOffset = Mathf.Clamp(footprint.x * FloorSupportCornerScale, 0.22f, 0.8f);
            float zOffset = Mathf.Clamp(footprint.z * FloorSupportCornerScale, 0.22f, 0.8f);
            Vector3 right = rotation * Vector3.right;
            Vector3 lengthAxis = rotation * Vector3.forward;
            right.y = 0f;
            lengthAxis.y = 0f;
            if (right.sqrMagnitude < 1e-6f)
                right = Vector3.right;
            else
                right.Normalize();
            if (lengthAxis.sqrMagnitude < 1e-6f)
                lengthAxis = Vector3.forward;
            else
                lengthAxis.Normalize();

            // Four corner rays at every sign combination of the two flattened axes.
            for (int xSign = -1; xSign <= 1; xSign += 2)
            {
                for (int zSign = -1; zSign <= 1; zSign += 2)
                {
                    Vector3 sample = center + right * (xOffset * xSign) + lengthAxis * (zOffset * zSign);
                    InteriorAnchorService.RecordPhysicsQuery();
                    if (!Physics.Raycast(sample, Vector3.down, out RaycastHit sampleHit, 2.25f, mask, QueryTriggerInteraction.Ignore))
                    {
                        detail = wantDetail ? $"corner-no-hit sx={xSign} sz={zSign}" : "corner-no-hit";
                        return false;
                    }
                    // Corner heights are compared with the centre hit, not the origin, so a step
                    // under one corner fails even if the centre is level.
                    float edgeTolerance = request.RequireArchitecturalBacking ? 0.08f : FloorSupportEdgeToleranceM;
                    if (Mathf.Abs(sampleHit.point.y - centerHit.point.y) > edgeTolerance)
                    {
                        detail = wantDetail ? $"corner-edge sx={xSign} sz={zSign} gap={Mathf.Abs(sampleHit.point.y - centerHit.point.y):0.00}" : "corner-edge";
                        return false;
                    }
                    if (IsPropSupportSurface(sampleHit.collider))
                    {
                        detail = wantDetail ? $"corner-prop hit={sampleHit.collider?.name ?? "<null>"}" : "corner-prop";
                        return false;
                    }
                }
            }

            detail = "floor";
            return true;
        }

        /// <summary>
        /// Casts down 1.25 m from 0.25 m above the authored origin, so floors from 0.25 m above to
        /// 1.0 m below can be hit; the 0.85 m tolerance then limits the accepted range.
        /// floorPosition holds the hit point once there is a hit, even when a later test rejects
        /// it.
        /// </summary>
        private static bool TrySnapAuthoredPoseToFloor(Vector3 position, out Vector3 floorPosition, out float delta, out string detail)
        {
            floorPosition = position;
            delta = 99f;
            StartOfRound instance = StartOfRound.Instance;
            int mask = instance != null ? instance.collidersAndRoomMaskAndDefault : ~0;
            Vector3 center = position + Vector3.up * AuthoredFloorProbeHeightM;
            InteriorAnchorService.RecordPhysicsQuery();
            if (!Physics.Raycast(center, Vector3.down, out RaycastHit centerHit, 1.25f, mask, QueryTriggerInteraction.Ignore))
            {
                detail = "center-no-hit";
                return false;
            }
            floorPosition = centerHit.point;
            delta = Mathf.Abs(centerHit.point.y - position.y);
            // Example: origin at 2.0 and floor at 1.3 give delta 0.7, which snaps; a floor at 1.0
            // is rejected.
            if (delta > AuthoredFloorSnapToleranceM)
            {
                detail = $"outside-tolerance max={AuthoredFloorSnapToleranceM:0.00}";
                return false;
            }
            if (Vector3.Dot(centerHit.normal, Vector3.up) <= 0.45f)
            {
                detail = "center-sloped";
                return false;
            }
            if (IsPropSupportSurface(centerHit.collider))
            {
                detail = "center-prop-surface hit=" + (centerHit.collider?.name ?? "<null>");
                return false;
            }
            detail = "center-floor hit=" + (centerHit.collider?.name ?? "<null>");
            return true;
        }

        /// <summary>
        /// True for anything that must not count as floor or wall support. A null collider counts
        /// as a prop, so a missing collider never supports a fixture.
        /// </summary>
        private static bool IsPropSupportSurface(Collider collider)
        {
            if (collider == null)
                return true;
            if (collider.attachedRigidbody != null)
                return true;
            GameObject owner = collider.gameObject;
            if (owner.GetComponentInParent<GrabbableObject>() != null)
                return true;
            if (owner.GetComponentInParent<InteractTrigger>() != null)
                return true;
            if (owner.GetComponentInParent<DoorLock>() != null)
                return true;
            // CCTV/terminal access props can sit on desks; never treat their interaction collider as a floor.
            if (owner.GetComponentInParent<TerminalAccessibleObject>() != null)
                return true;
            return false;
        }

        /// <summary>
        /// A surface counts as architecture only when it is not a prop and the survey treats its
        /// collider as a rendered wall.
        /// </summary>
        private static bool IsArchitecturalSurface(Collider collider) =>
            !IsPropSupportSurface(collider) && InteriorSurvey.IsRenderedWallCollider(collider, false);

        /// <summary>
        /// Looks for skirting on a rendered mesh-collider wall: a ray 6 cm above the floor starts
        /// 0.3 m in front of the wall sample, offset sideways, and casts back 0.3 m. It must hit
        /// the same collider with a parallel normal. The trim face's depth in front of the sample
        /// (0.3 minus hit distance) must be over 1.5 cm and at most 0.2 m; the seat is then the
        /// trim point pushed out by backOffset, at floor height.
        /// </summary>
        internal static bool TryTrimSeat(
            CachedWallSample wall,
            Vector3 lateral,
            float backOffset,
            out Vector3 seat)
        {
            seat = default;
            // Only rendered mesh-collider walls can carry trim seats.
            if (wall.Collider is not MeshCollider || !wall.IsRendered)
                return false;
            Vector3 probe = wall.Point + lateral;
            probe.y = wall.FloorY + 0.06f;
            InteriorAnchorService.RecordPhysicsQuery();
            if (!Physics.Raycast(
                    probe + wall.Normal * FloorSupportEdgeToleranceM,
                    -wall.Normal,
                    out RaycastHit trim,
                    FloorSupportEdgeToleranceM,
                    ResolveStaticMask() | ClutterLayers,
                    QueryTriggerInteraction.Ignore)
                || trim.collider != wall.Collider
                || Vector3.Dot(trim.normal, wall.Normal) < 0.995f)
                return false;
            // Example: a hit at distance 0.22 gives a depth of 0.08, which is accepted.
            float depth = FloorSupportEdgeToleranceM - trim.distance;
            if (depth <= WallTolerance || depth > MaxTrimDepth)
                return false;
            seat = trim.point + wall.Normal * backOffset;
            seat.y = wall.FloorY;
            return true;
        }

        /// <summary>
        /// Samples seven rows from 0.06 m to 0.52 m (about 0.077 m apart) across columns of the
        /// back plane, casting from 0.3 m in front back toward the wall. Every ray must hit the
        /// given wall. The two lowest rows must face straight out and sit on the back plane; higher
        /// rows may slope and step back but never come forward again. Each row must be level across
        /// its columns within 1.5 cm.
        /// </summary>
        private static bool HasUniformTrim(
            Vector3 back, Vector3 front, Vector3 right, float halfWidth, int columns,
            Collider wall, float depth, int mask)
        {
            float previousDepth = 0f;
            // previousDepth carries the first column's depth of the row below.
            for (int row = 0; row <= 6; row++)
            {
                // Row 0 is at 0.06 m and row 6 at TrimTop.
                float baseMetres = Mathf.Lerp(0.06f, TrimTop, row / 6f);
                float currentDepth = 0f;
                for (int column = 0; column < columns; column++)
                {
                    Vector3 sample = back + right * StructuralPatchAxisValue(column, columns, halfWidth)
                        + Vector3.up * baseMetres;
                    InteriorAnchorService.RecordPhysicsQuery();
                    if (!Physics.Raycast(
                            sample + front * FloorSupportEdgeToleranceM,
                            -front,
                            out RaycastHit hit,
                            FloorSupportEdgeToleranceM + depth + WallTolerance,
                            mask,
                            QueryTriggerInteraction.Ignore)
                        || hit.collider != wall
                        || Vector3.Dot(hit.normal, front) < (row < 2 ? 0.995f : 0.5f))
                        return false;
                    // end is the hit's depth behind the back plane; negative means something
                    // stands in front of it.
                    float end = hit.distance - FloorSupportEdgeToleranceM;
                    if (column == 0)
                        currentDepth = end;
                    // Rejects anything in front of the plane, a step forward from the row below,
                    // uneven columns, or a bottom row that is not flush with the plane.
                    if (end < -0.001f || end < previousDepth - WallTolerance
                        || Mathf.Abs(end - currentDepth) > WallTolerance
                        || (row < 2 && end > WallTolerance))
                        return false;
                }
                previousDepth = currentDepth;
            }
            return true;
        }

        /// <summary>
        /// Proves a continuous, upright, architectural wall behind the full back plane. The fixture
        /// must be untilted and its back plane flush with the wall hit (or, for trim seats,
        /// standing off by the trim depth). There must be no second wall face close behind, the
        /// wall must extend past both sides (non-trim only), and a grid of rays over the back plane
        /// must hit flat wall on rendered, non-prop colliders. reason names the first failing test.
        /// </summary>
        private static bool HasArchitecturalBacking(
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            Vector3 front,
            RaycastHit hit,
            bool trimSeat,
            out string reason)
        {
            // Back plane of the footprint, BackPlaneOffset behind the origin along the front.
            Vector3 back = position - front * footprint.BackPlaneOffset;
            // Signed distance along the front from the wall hit to the back plane; positive means
            // the back plane stands in front of the wall.
            float gap = Vector3.Dot(back - hit.point, front);
            // Trim seats may sit up to MaxTrimDepth off the wall and are snapped back onto it once
            // the trim is proven; every other pose must touch the wall within WallTolerance.
            if (Vector3.Dot(rotation * Vector3.up, Vector3.up) < 0.9999f
                || (trimSeat ? gap <= WallTolerance || gap > MaxTrimDepth : Mathf.Abs(gap) > WallTolerance))
            {
                reason = "back-gap-or-tilt";
                return false;
            }

            int mask = ResolveStaticMask();
            Vector3 right = Vector3.Cross(Vector3.up, front);
            float half = footprint.Size.x * 0.5f + 0.1f;
            float height = footprint.Size.y + 0.35f;
            Collider previousCollider = hit.collider;
            if (!IsArchitecturalSurface(previousCollider))
            {
                reason = "prop-or-invisible";
                return false;
            }
            // Point 1.2 m behind the hit; for a box collider, ClosestPoint returns that same point
            // only when it lies inside the box, so boxWall marks a wall at least 1.2 m thick
            // there.
            Vector3 plate = hit.point - front * 1.2f;
            bool boxWall = previousCollider is BoxCollider && (previousCollider.ClosestPoint(plate) - plate).sqrMagnitude < 1e-6f;
            InteriorAnchorService.RecordPhysicsQuery();
            // A face turned toward the fixture found just behind the hit, within 1.2 m (3 m for
            // trim seats or thick box walls), means the contacted surface is a layer in front of
            // another wall, and the pose is rejected.
            if (Physics.Raycast(hit.point - front * 0.01f, -front, out RaycastHit secondSurface,
                    trimSeat || boxWall ? 3f : 1.2f, mask, QueryTriggerInteraction.Ignore)
                && Vector3.Dot(secondSurface.normal, front) > 0.95f)
            {
                reason = "second-wall";
                return false;
            }
            float baseMetres = 0.06f;
            // Trim seats also test clutter layers, widen the sampled strip by 0.45 m each side,
            // and start wall sampling at the trim top.
            if (trimSeat)
            {
                mask |= ClutterLayers;
                half += 0.45f;
                baseMetres = TrimTop;
                if (previousCollider is not MeshCollider
                    || !HasUniformTrim(back, front, right, half, StructuralPatchAxisCount(half), previousCollider, gap, mask))
                {
                    reason = "uneven-trim";
                    return false;
                }
                InteriorAnchorService.RecordPhysicsQuery();
                // The slab from 1 mm to 0.3 m in front of the back plane, over the full widened
                // width and height, must be empty.
                if (Physics.CheckBox(back + front * 0.151f + Vector3.up * (height * 0.5f + 0.005f),
                        new Vector3(half, height * 0.5f, 0.15f), rotation, mask, QueryTriggerInteraction.Ignore))
                {
                    reason = "projecting-trim";
                    return false;
                }
                InteriorAnchorService.RecordPhysicsQuery();
                // The gap between the back plane and the wall, from the trim top up to the full
                // height, must be empty, with 1.5 cm left before the wall.
                if (Physics.CheckBox(back - front * ((gap - WallTolerance) * 0.5f) + Vector3.up * ((height + baseMetres) * 0.5f),
                        new Vector3(half, (height - baseMetres) * 0.5f, (gap - WallTolerance) * 0.5f), rotation, mask, QueryTriggerInteraction.Ignore))
                {
                    reason = "blocked-trim";
                    return false;
                }
                // Moves the back plane onto the wall so the grid below samples the wall above the
                // trim.
                back -= front * gap;
            }

            // Runs only without a trim seat: rays 0.45 m beyond each side of the strip must find
            // the same wall plane within 1.5 cm, facing the same way, on the same or another
            // architectural collider.
            for (int side = -1; !trimSeat && side <= 1; side += 2)
            {
                Vector3 edge = hit.point + right * (side * (half + 0.45f));
                InteriorAnchorService.RecordPhysicsQuery();
                if (!Physics.Raycast(edge + front * FloorSupportEdgeToleranceM, -front, out RaycastHit shortCheck,
                        FloorSupportEdgeToleranceM + WallTolerance, mask,
                        QueryTriggerInteraction.Ignore) || shortCheck.distance < FloorSupportEdgeToleranceM - WallTolerance
                    || Vector3.Dot(shortCheck.normal, front) < 0.995f
                    || (shortCheck.collider != previousCollider && !IsArchitecturalSurface(shortCheck.collider)))
                {
                    reason = "short-wall";
                    return false;
                }
            }

            // Columns are visited from the outside inward, alternating sides; five columns run in
            // the order 0, 4, 1, 3, 2.
            int horizontalCount = StructuralPatchAxisCount(half);
            int verticalCount = StructuralPatchAxisCount(height * 0.5f);
            for (int columnOrder = 0; columnOrder < horizontalCount; columnOrder++)
            {
                int column = columnOrder % 2 == 0 ? columnOrder / 2 : horizontalCount - 1 - columnOrder / 2;
                Vector3 horizontal = back + right * StructuralPatchAxisValue(column, horizontalCount, half);
                for (int row = 0; row < verticalCount; row++)
                {
                    // Rows run evenly from baseMetres up to height; for a positive height the
                    // count is at least 3, so the divisor is never zero.
                    Vector3 sample = horizontal + Vector3.up * Mathf.Lerp(baseMetres, height, (float)row / (verticalCount - 1));
                    InteriorAnchorService.RecordPhysicsQuery();
                    if (!Physics.Raycast(sample + front * FloorSupportEdgeToleranceM, -front,
                            out RaycastHit check, FloorSupportEdgeToleranceM + WallTolerance, mask,
                            QueryTriggerInteraction.Ignore) || check.distance < FloorSupportEdgeToleranceM - WallTolerance
                        || Vector3.Dot(check.normal, front) < 0.995f)
                    {
                        reason = "discontinuous-wall";
                        return false;
                    }

                    // A trim seat must stay on its single collider; otherwise each new collider
                    // must be architectural.
                    if (check.collider != previousCollider)
                    {
                        previousCollider = check.collider;
                        if (trimSeat || !IsArchitecturalSurface(previousCollider))
                        {
                            reason = "prop-or-invisible";
                            return false;
                        }
                    }
                }
            }

            reason = "pass";
            return true;
        }

        /// <summary>
        /// Odd sample count whose spacing across 2*half never exceeds 0.3 m: half 0.7 gives 7
        /// samples about 0.233 m apart. The 1e-4 keeps exact multiples from rounding up, so half
        /// 0.6 gives 5. Zero or negative half gives one sample.
        /// </summary>
        private static int StructuralPatchAxisCount(float half) =>
            half <= 0f ? 1 : 2 * (int)System.Math.Ceiling(half / FloorSupportEdgeToleranceM - 1e-4f) + 1;

        /// <summary>
        /// Evenly spaced from -half to +half; a single sample sits at 0.
        /// </summary>
        private static float StructuralPatchAxisValue(int index, int count, float half) =>
            count > 1 ? -half + index * (2f * half / (count - 1)) : 0f;

        /// <summary>
        /// True when value matches one of the grid's sample offsets within 1e-4.
        /// </summary>
        private static bool IsStructuralPatchGridValue(float value, int count, float half)
        {
            for (int i = 0; i < count; i++)
                if (Mathf.Abs(StructuralPatchAxisValue(i, count, half) - value) < 1e-4f)
                    return true;
            return false;
        }

        /// <summary>
        /// Checks that the wall hit lies on a broad plane: the collider must exist, the normal must
        /// be mostly horizontal, and the collider's bounds must reach at least 1 m along the wall
        /// or up it. Then rays over a grid of halfExtents around the hit must each land on the same
        /// plane with the same normal. Samples are probed corners first, then edges, then inner
        /// points, then the centre.
        /// </summary>
        internal static bool IsStructuralPatch(in RaycastHit hit, Vector2 halfExtents, int mask, out string reason)
        {
            Collider collider = hit.collider;
            if (collider == null)
            {
                reason = "no-collider";
                return false;
            }
            // A normal with |y| of 0.5 or more (within 60 degrees of vertical) is a floor or
            // ceiling, not a wall.
            Vector3 normal = hit.normal.normalized;
            if (Mathf.Abs(normal.y) >= 0.5f)
            {
                reason = "not-wall";
                return false;
            }

            // The vector named vertical runs horizontally along the wall; the one named horizontal
            // points up the wall.
            Vector3 vertical = Vector3.Cross(Vector3.up, normal).normalized;
            Vector3 horizontal = Vector3.Cross(normal, vertical);
            // Projects the world-space bounds onto each wall direction; a 4×3×0.2 box facing +Z
            // gives 4 along the wall and 3 up it.
            Vector3 size = collider.bounds.size;
            float verticalExtent = Mathf.Abs(vertical.x) * size.x
                + Mathf.Abs(vertical.y) * size.y
                + Mathf.Abs(vertical.z) * size.z;
            float horizontalExtent = Mathf.Abs(horizontal.x) * size.x
                + Mathf.Abs(horizontal.y) * size.y
                + Mathf.Abs(horizontal.z) * size.z;
            // Rejected only when both spans are under 1 m.
            if (verticalExtent < 1f && horizontalExtent < 1f)
            {
                reason = "narrow-collider";
                return false;
            }

            int horizontalCount = StructuralPatchAxisCount(halfExtents.x);
            int verticalCount = StructuralPatchAxisCount(halfExtents.y);
            // When the patch is at least 0.21 by 0.15 and its grid does not already sample those
            // offsets, four extra probes at (±0.21, ±0.15) run before the centre; a half height of
            // 0.5 gives samples at 0, ±0.25, ±0.5, which misses 0.15.
            bool engineCutout = halfExtents.x >= 0.21f
                && halfExtents.y >= 0.15f
                && (!IsStructuralPatchGridValue(0.21f, horizontalCount, halfExtents.x)
                    || !IsStructuralPatchGridValue(0.15f, verticalCount, halfExtents.y));
            // Each pass walks the whole grid but probes only samples of its tier, and the first
            // failed probe ends the test.
            for (int pass = 0; pass < 4; pass++)
            {
                // Corners, then edges, then inner samples, then the centre.
                if (pass == 3 && engineCutout)
                {
                    // Extra corner probes, in the wall plane, at the fixed offsets.
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float u = (corner & 1) == 0 ? -0.21f : 0.21f;
                        float v = (corner & 2) == 0 ? -0.15f : 0.15f;
                        if (!ProbeStructuralPatch(in hit, normal, vertical, horizontal, u, v, mask, out reason))
                            return false;
                    }
                }

                for (int v = 0; v < verticalCount; v++)
                {
                    for (int u = 0; u < horizontalCount; u++)
                    {
                        bool firstHorizontal = u == 0;
                        bool lastHorizontal = u == horizontalCount - 1;
                        bool firstVertical = v == 0;
                        bool lastVertical = v == verticalCount - 1;
                        // The centre takes priority; a one-sample grid is probed only as the
                        // centre in pass 3.
                        int tier = u == horizontalCount / 2 && v == verticalCount / 2 ? 3
                            : firstHorizontal && firstVertical || firstHorizontal && lastVertical
                                || lastHorizontal && firstVertical || lastHorizontal && lastVertical ? 0
                            : firstHorizontal || firstVertical || lastHorizontal || lastVertical ? 1 : 2;
                        if (tier != pass)
                            continue;
                        float axisU = StructuralPatchAxisValue(u, horizontalCount, halfExtents.x);
                        float axisV = StructuralPatchAxisValue(v, verticalCount, halfExtents.y);
                        if (!ProbeStructuralPatch(in hit, normal, vertical, horizontal, axisU, axisV, mask, out reason))
                            return false;
                    }
                }
            }
            reason = "pass";
            return true;
        }

        /// <summary>
        /// Starts 0.3 m in front of the sample point on the wall plane and casts 0.4 m back, so a
        /// hit up to 0.1 m behind the plane can be found; the plane and normal tests then judge it.
        /// </summary>
        private static bool ProbeStructuralPatch(in RaycastHit hit, Vector3 normal, Vector3 tangent,
            Vector3 vertical, float u, float v, int mask, out string reason)
        {
            // tangent runs along the wall and vertical up it.
            Vector3 sample = hit.point + tangent * u + vertical * v + normal * FloorSupportEdgeToleranceM;
            InteriorAnchorService.RecordPhysicsQuery();
            if (!Physics.Raycast(sample, -normal, out RaycastHit patchHit,
                    0.4f, mask, QueryTriggerInteraction.Ignore))
            {
                reason = "sample-miss";
                return false;
            }

            // The backing must remain on the same plane as the accepted wall hit; any off-plane gap
            // or normal tilt is rejected.
            if (Mathf.Abs(Vector3.Dot(patchHit.point - hit.point, normal)) > 0.08f)
            {
                reason = "off-plane";
                return false;
            }
            // A normal dot below 0.95 (about 18 degrees) counts as tilted.
            if (Vector3.Dot(patchHit.normal, normal) < 0.95f)
            {
                reason = "normal-tilt";
                return false;
            }
            reason = "pass";
            return true;
        }

        /// <summary>
        /// Reusable buffers for one validation run: the current tile's mesh renderers, mesh vertex
        /// and index lists, a NavMeshPath and a corner array that grows as needed.
        /// </summary>
        internal sealed class ApproachScratch
        {
            // The tile's mesh renderers are listed once and reused while probes stay on the same tile.
            private Tile _tile;
            /// <summary>
            /// Filled by GetComponentsInChildren for the cached tile; inactive children are left
            /// out when the list is built.
            /// </summary>
            private List<MeshRenderer> _renderers;
            private List<Vector3> _vertices;
            private List<int> _indices;

            /// <summary>
            /// Lists the renderers again only when asked about a different Tile object; the same
            /// tile reuses the earlier list.
            /// </summary>
            private List<MeshRenderer> TileRenderers(Tile tile)
            {
                if (_tile != tile)
                {
                    _tile = tile;
                    tile.GetComponentsInChildren(false, _renderers ??= new List<MeshRenderer>());
                }
                return _renderers;
            }

            /// <summary>
            /// Shadows-only renderers are skipped, and the survey must count the renderer as part
            /// of the room.
            /// </summary>
            private static bool VisiblePanel(MeshRenderer renderer) =>
                renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                && InteriorSurvey.IsRoomRenderer(renderer);

            /// <summary>
            /// True when a thin upright panel on the tile sits against the body's back plane and
            /// overlaps its width, so the mount would cover it. Panels within 0.25 m in front of
            /// the back plane, or up to 0.2 m behind it for trims, and within the body's height are
            /// considered. They must be at most 6 m across and 0.2 m thick, with their thin axis
            /// along the fixture's front.
            /// </summary>
            internal bool CoversDecoration(PlacementPose pose, FixtureFootprint body, Collider wall, bool trim)
            {
                Vector3 back = pose.Position - pose.Forward * body.BackPlaneOffset;
                Vector3 lateral = Vector3.Cross(Vector3.up, pose.Forward);
                foreach (MeshRenderer renderer in TileRenderers(pose.Tile))
                {
                    if (renderer == null || !renderer.gameObject.activeInHierarchy)
                        continue;
                    // World bounds give a quick depth and height filter before the transform is
                    // inspected.
                    Bounds world = renderer.bounds;
                    Vector3 toOccupant = world.center - back;
                    float alongBack = Vector3.Dot(toOccupant, pose.Forward);
                    // Keeps renderers whose centre lies from just behind the back plane
                    // (MaxTrimDepth more when trim is set) to 0.25 m in front, and whose height
                    // overlaps the body.
                    if (alongBack < -(trim ? MaxTrimDepth : 0f) - WallTolerance
                        || alongBack > AuthoredFloorProbeHeightM || world.min.y >= back.y + body.Size.y
                        || world.max.y <= back.y || !VisiblePanel(renderer))
                        continue;

                    // Local bounds and transform give the panel's own axes for the partition and
                    // alignment tests.
                    Transform t = renderer.transform;
                    Bounds local = renderer.localBounds;
                    // Same-object fixture: its own visual never rejects its own mount.
                    if (wall != null && t == wall.transform
                        || !IsPartition(local, t, out int thin, 6f, MaxTrimDepth)
                        || Mathf.Abs(t.InverseTransformDirection(pose.Forward)[thin]) < 0.98f)
                        continue;
                    // Multiplying by the transpose projects the lateral direction onto each scaled
                    // local axis; weighting by the extents and summing gives the panel's half span
                    // along the lateral direction.
                    Vector3 lateralExtent = Vector3.Scale(
                        t.localToWorldMatrix.transpose.MultiplyVector(lateral), local.extents);
                    float span = Mathf.Abs(lateralExtent.x) + Mathf.Abs(lateralExtent.y)
                        + Mathf.Abs(lateralExtent.z);
                    // Overlap when the lateral offset between centres is less than the panel's
                    // half span plus half the body width.
                    if (Mathf.Abs(Vector3.Dot(toOccupant, lateral)) < span + body.Size.x * 0.5f)
                        return true;
                }
                return false;
            }

            // Trigger volumes carry no geometry the eye can be blocked by; an opaque partition
            // mesh crossing the sight line does. One pass over the tile's mesh renderers per candidate.
            internal bool ControlsHidden(Tile tile, Vector3 eye, Vector3 controls)
            {
                // Box enclosing the eye-to-controls segment; only renderers whose bounds touch it
                // are examined.
                Bounds controlBounds = new Bounds(eye, Vector3.zero);
                controlBounds.Encapsulate(controls);
                foreach (MeshRenderer renderer in TileRenderers(tile))
                {
                    if (renderer == null || !renderer.gameObject.activeInHierarchy)
                        continue;
                    Bounds world = renderer.bounds;
                    if (!world.Intersects(controlBounds) || !VisiblePanel(renderer))
                        continue;
                    // Trigger colliders are skipped, as are renderers without a mesh filter.
                    if (renderer.TryGetComponent(out Collider collider) && collider.isTrigger)
                        continue;
                    if (!renderer.TryGetComponent(out MeshFilter filter))
                        continue;
                    Mesh mesh = filter.sharedMesh;
                    // Only upright thin partitions with one triangle submesh of at most 4096
                    // vertices and 4096 triangles are tested.
                    if (mesh == null || mesh.vertexCount > 4096 || mesh.subMeshCount != 1
                        || mesh.GetTopology(0) != MeshTopology.Triangles
                        || mesh.GetIndexCount(0) > 4096 * 3
                        || !IsPartition(mesh.bounds, renderer.transform, out int thin))
                        continue;
                    // Only opaque materials block: the render queue must be from 2000 up to but
                    // not including 2450 (Unity's alpha-test queue), with no transparent tag,
                    // alpha-test or transparent surface keyword, nonzero _SurfaceType, or decal
                    // shader.
                    Material material = renderer.sharedMaterial;
                    if (material == null || material.shader == null
                        || material.renderQueue < 2000 || material.renderQueue >= 2450
                        || material.GetTag("RenderType", false).StartsWith("Transparent", System.StringComparison.Ordinal)
                        || material.IsKeywordEnabled("_ALPHATEST_ON")
                        || material.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")
                        || material.HasProperty("_SurfaceType") && material.GetFloat("_SurfaceType") != 0f
                        || material.shader.name.IndexOf("Decal", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    // Both endpoints move into the renderer's local space, where the mesh data
                    // lives; delta is the segment from eye to controls.
                    Matrix4x4 world2LocalMatrix = renderer.worldToLocalMatrix;
                    Vector3 local0 = world2LocalMatrix.MultiplyPoint3x4(eye);
                    Vector3 delta = world2LocalMatrix.MultiplyPoint3x4(controls) - local0;
                    // Without readable vertices the panel is treated as a slab at its bounds'
                    // centre on the thin axis: start is where the segment crosses that plane and
                    // half is the slab's half thickness, both as fractions of the segment.
                    if (!mesh.isReadable)
                    {
                        Bounds b = mesh.bounds;
                        Vector3 worldSize = Vector3.Scale(b.size, renderer.transform.lossyScale);
                        // Panels whose scaled bounds diagonal exceeds 6 m, or segments parallel to
                        // the slab, are not judged this way.
                        if (worldSize.sqrMagnitude > 36f || Mathf.Abs(delta[thin]) < 1e-6f)
                            continue;
                        float thinValue = b.center[thin];
                        // Example: eye at thin -1, controls at +1, slab at 0 with 0.05 extent give
                        // start 0.5 and half 0.025, a crossing well inside the segment.
                        float start = (thinValue - local0[thin]) / delta[thin];
                        float half = b.extents[thin] / Mathf.Abs(delta[thin]);
                        Vector3 hit = local0 + delta * start;
                        hit[thin] = b.center[thin];
                        // The crossing point must fall inside the central 80% of the bounds and
                        // both endpoints must lie outside the slab.
                        b.size *= 0.8f;
                        if (start > half && start + half < 1f && b.Contains(hit))
                            return true;
                        continue;
                    }
                    // Readable meshes are tested triangle by triangle; the shared lists are
                    // refilled on each call.
                    mesh.GetVertices(_vertices ??= new List<Vector3>());
                    mesh.GetTriangles(_indices ??= new List<int>(), 0);
                    for (int i = 0; i < _indices.Count; i += 3)
                    {
                        if (Crosses(local0, delta, _vertices[_indices[i]], _vertices[_indices[i + 1]], _vertices[_indices[i + 2]]))
                            return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Finds the smallest scaled axis and accepts the bounds as a partition when that axis
            /// is at most maxThickness, the other two are at least 0.8 m and at most maxSpan, and
            /// world up is nearly perpendicular to the thin axis (component under 0.25), meaning
            /// the panel stands upright. Scaled size (0.1, 3, 4) gives thin axis 0 and passes.
            /// </summary>
            private static bool IsPartition(Bounds bounds, Transform transform, out int thin, float maxSpan = 12f, float maxThickness = 0.35f)
            {
                Vector3 scaled = Vector3.Scale(bounds.size, transform.lossyScale);
                // Ties between X and Y pick Y; Z replaces the choice only when strictly smaller.
                thin = Mathf.Abs(scaled.x) < Mathf.Abs(scaled.y) ? 0 : 1;
                if (Mathf.Abs(scaled.z) < Mathf.Abs(scaled[thin]))
                    thin = 2;
                float one = Mathf.Abs(scaled[(thin + 1) % 3]);
                float two = Mathf.Abs(scaled[(thin + 2) % 3]);
                // One and two are the panel's in-plane sizes; the smaller must be at least 0.8 m.
                return Mathf.Abs(scaled[thin]) <= maxThickness && Mathf.Min(one, two) >= 0.8f
                    && Mathf.Max(one, two) <= maxSpan && Mathf.Abs(transform.InverseTransformDirection(Vector3.up)[thin]) < AuthoredFloorProbeHeightM;
            }

            /// <summary>
            /// Segment-triangle test: it solves origin + delta·t = a + s·edge1 + w·edge2. start is
            /// s, startValue is w, and secondValue is t, the fraction along the segment.
            /// </summary>
            private static bool Crosses(Vector3 origin, Vector3 delta, Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 edge1 = b - a;
                Vector3 edge2 = c - a;
                // A near-zero determinant means the segment runs parallel to the triangle's plane,
                // which counts as no crossing.
                Vector3 cross = Vector3.Cross(delta, edge2);
                float determinant = Vector3.Dot(edge1, cross);
                if (Mathf.Abs(determinant) < 1e-8f)
                    return false;
                Vector3 local = origin - a;
                // start must lie in [0, 1] along edge1.
                float start = Vector3.Dot(local, cross) / determinant;
                if (start < 0f || start > 1f)
                    return false;
                Vector3 q = Vector3.Cross(local, edge1);
                float startValue = Vector3.Dot(delta, q) / determinant;
                float secondValue = Vector3.Dot(edge2, q) / determinant;
                // The hit must lie inside the triangle (w ≥ 0, s + w ≤ 1) and strictly between the
                // endpoints, so touching at the eye or the controls does not count.
                return startValue >= 0f && start + startValue <= 1f && secondValue > 0f && secondValue < 1f;
            }

            /// <summary>
            /// Reused by HasDoorwayApproachPath for every doorway; corners are read into Corners.
            /// </summary>
            internal readonly NavMeshPath Path = new NavMeshPath();
            internal Vector3[] Corners = new Vector3[32];

            /// <summary>
            /// GetCornersNonAlloc writes at most the array length, so a full array may hide
            /// corners; the buffer doubles and is read again until count is below capacity. A
            /// 40-corner path fills 32, then reads 40 into 64.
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

        /// <summary>
        /// Outcome of the doorway approach search: the chosen doorway, path status, walked length,
        /// straight distance between the NavMesh endpoints, both endpoints and the corner count. On
        /// failure it holds the last failing doorway's status and length.
        /// </summary>
        internal readonly struct DoorwayApproachResult
        {
            internal readonly Doorway Doorway;
            internal readonly NavMeshPathStatus Status;
            internal readonly float Length;
            internal readonly float StraightLineDistance;
            internal readonly Vector3 StartOnNavMesh;
            internal readonly Vector3 TargetOnNavMesh;
            internal readonly int CornerCount;

            internal DoorwayApproachResult(Doorway doorway, NavMeshPathStatus status, float length,
                Vector3 startOnNavMesh = default, Vector3 targetOnNavMesh = default, int cornerCount = 0,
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
        /// Grounds and NavMesh-samples the fixture's start point (its centre when free-standing,
        /// otherwise its front spot). For each used doorway it paths from a point 1 m in from the
        /// doorway to that start. A path counts when it is complete, has at least one corner, is at
        /// most three times the straight distance plus 6 m, and ends in a clear standing box. The
        /// shortest such path wins.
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
            // Defaults for the empty-doorway case: invalid path and reason "no-used-doorway".
            approach = new DoorwayApproachResult(null, NavMeshPathStatus.PathInvalid, 0f);
            reason = "no-used-doorway";
            if (tile == null || tile.UsedDoorways == null || tile.UsedDoorways.Count == 0)
                return false;

            int mask = ResolveStaticMask();
            Vector3 forward = GetFixtureForward(request, rotation);
            bool freeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;
            // Free-standing props are approached at their centre, wall fixtures at their front
            // spot.
            Vector3 startRaw = freeStanding ? position : FrontSpot(request, position, forward);
            // Free-standing props may snap as far as their clearance ring (at least 0.5 m); others
            // snap within 0.5 m.
            float startRadius = freeStanding ? Mathf.Max(0.5f, request.FreeStandingClearanceRadiusMeters) : 0.5f;
            // With architectural backing the ground in front must also be within 8 cm of the
            // origin height.
            if (!TryGroundApproachPoint(startRaw, mask, out startRaw)
                || (request.RequireArchitecturalBacking && Mathf.Abs(startRaw.y - position.y) > 0.08f)
                || !NavMesh.SamplePosition(startRaw, out NavMeshHit startPatch, startRadius, NavMesh.AllAreas))
            {
                reason = freeStanding ? "centre-off-navmesh" : "front-off-navmesh";
                return false;
            }

            float bestLength = float.PositiveInfinity;
            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = tile.UsedDoorways[i];
                if (doorway == null)
                    continue;
                // The point is taken against the doorway's forward axis, flattened; doorways
                // facing straight up or down are skipped.
                Vector3 outward = -doorway.transform.forward;
                outward.y = 0f;
                if (outward.sqrMagnitude < 1e-3f)
                    continue;
                outward.Normalize();
                Vector3 frontRaw = doorway.transform.position + outward * DoorwayApproachInwardMeters;
                NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
                string miss = "doorway-off-navmesh";
                float length = 0f;
                if (TryGroundApproachPoint(frontRaw, mask, out Vector3 frontGround)
                    && NavMesh.SamplePosition(frontGround, out NavMeshHit frontPatch,
                        DoorwayApproachSampleRadiusMeters, NavMesh.AllAreas))
                {
                    // Cleared before each reuse so a failed calculation leaves no earlier corners.
                    scratch.Path.ClearCorners();
                    InteriorAnchorService.RecordNavMeshPathCalculation();
                    // Paths run from the doorway point to the fixture's start point.
                    bool pathed = NavMesh.CalculatePath(frontPatch.position, startPatch.position, NavMesh.AllAreas, scratch.Path);
                    status = scratch.Path.status;
                    miss = "path-incomplete";
                    if (pathed && status == NavMeshPathStatus.PathComplete)
                    {
                        int count = scratch.ReadCorners();
                        miss = "endpoint-blocked";
                        // Length runs from the grounded doorway point through each corner, and the
                        // last leg ends at the grounded start point.
                        Vector3 point = frontGround;
                        for (int j = 0; j <= count; j++)
                        {
                            Vector3 corner = j < count ? scratch.Corners[j] : startRaw;
                            length += Vector3.Distance(point, corner);
                            point = corner;
                        }
                        // Straight distance between the two NavMesh-snapped endpoints.
                        float straight = Vector3.Distance(frontPatch.position, startPatch.position);
                        // Example: a 4 m straight distance allows a path of up to 18 m.
                        bool direct = length <= straight * 3f + 6f;
                        if (!direct)
                            miss = "path-too-indirect";
                        // The endpoint must fit a 1 m wide, 2 m tall standing box facing the
                        // fixture.
                        if (direct && count > 0 && IsApproachEndpointClear(startRaw, -forward, mask))
                        {
                            if (length < bestLength)
                            {
                                bestLength = length;
                                approach = new DoorwayApproachResult(
                                    doorway,
                                    status,
                                    length,
                                    frontPatch.position,
                                    startPatch.position,
                                    count,
                                    straight);
                            }
                            continue;
                        }
                    }
                }
                // reason and approach describe the latest failing doorway only while no doorway
                // has succeeded; a success is never overwritten by later failures.
                if (float.IsPositiveInfinity(bestLength))
                {
                    approach = new DoorwayApproachResult(doorway, status, length);
                    reason = miss;
                }
                // Logs every doorway that did not produce an accepted path.
                if (DetailedLogging)
                {
                    TelleTec.CoreDiagnostics.Log?.LogDebug(
                        $"[ZENRIRIX.InteriorPlacement] APPROACH_REJECT tile='{tile.name}' doorway='{doorway.name}' status={status} length={length:0.00} reason={miss}");
                }
            }

            if (float.IsPositiveInfinity(bestLength))
                return false;
            reason = "pass";
            return true;
        }

        /// <summary>
        /// Casts 2.5 m down from 0.25 m above; a hit whose normal has y of at least 0.5 (60 degrees
        /// of slope or less) replaces only the point's height. On a miss the point is returned
        /// unchanged with false.
        /// </summary>
        private static bool TryGroundApproachPoint(Vector3 point, int mask, out Vector3 ground)
        {
            InteriorAnchorService.RecordPhysicsQuery();
            if (Physics.Raycast(point + Vector3.up * AuthoredFloorProbeHeightM, Vector3.down,
                    out RaycastHit floor, 2.5f, mask, QueryTriggerInteraction.Ignore)
                && floor.normal.y >= 0.5f)
            {
                ground = new Vector3(point.x, floor.point.y, point.z);
                return true;
            }
            ground = point;
            return false;
        }

        /// <summary>
        /// Grounds the point, then tests a 1 m × 2 m × 1 m box whose bottom is 2 cm above the
        /// floor, so the floor itself is not counted.
        /// </summary>
        private static bool IsApproachEndpointClear(Vector3 point, Vector3 direction, int mask)
        {
            if (!TryGroundApproachPoint(point, mask, out point))
                return false;
            InteriorAnchorService.RecordPhysicsQuery();
            Vector3 center = point + Vector3.up * 1.02f;
            return !Physics.CheckBox(center, new Vector3(0.5f, 1f, 0.5f),
                Quaternion.LookRotation(direction, Vector3.up), mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Scene's collider, room and default mask, or every layer when StartOfRound is absent.
        /// </summary>
        private static int ResolveStaticMask()
        {
            StartOfRound instance = StartOfRound.Instance;
            return instance != null ? instance.collidersAndRoomMaskAndDefault : ~0;
        }

        /// <summary>
        /// The wall normal is flattened and must have length at least 0.5, and the fixture's front
        /// must point within about 63 degrees of it (dot 0.45 or more). Then a ray from 0.18 m in
        /// front of the origin, at interaction height clamped to 0.55–1.45 m, casts backward. It
        /// must hit a surface whose flattened normal has a dot of at least 0.35 with the wall
        /// normal.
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
            Vector3 normal = wallNormal;
            normal.y = 0f;
            // Squared length under 0.25 means the flattened normal is shorter than 0.5.
            if (normal.sqrMagnitude < AuthoredFloorProbeHeightM)
            {
                reason = "no-normal";
                return false;
            }
            normal.Normalize();
            float dot = forward.sqrMagnitude >= 1e-6f ? Vector3.Dot(forward, normal) : 0f;
            if (dot < 0.45f)
            {
                reason = wantDetail ? $"normal-mismatch dot={dot:0.00}" : "normal-mismatch";
                return false;
            }
            StartOfRound instance = StartOfRound.Instance;
            int mask = instance != null ? instance.collidersAndRoomMaskAndDefault : ~0;
            // Reach of the backward ray: BackPlaneOffset plus 0.55 m, clamped to 0.45–1.4 m; an
            // offset of 0.3 gives 0.85 m, reaching 0.67 m behind the origin.
            float probeDistance = Mathf.Clamp(request.Footprint.BackPlaneOffset + 0.55f, 0.45f, 1.4f);
            Vector3 probe = position + forward * 0.18f
                + Vector3.up * Mathf.Clamp(request.Footprint.InteractionHeight, 0.55f, 1.45f);
            InteriorAnchorService.RecordPhysicsQuery();
            if (!Physics.Raycast(probe, -forward, out hit, probeDistance, mask, QueryTriggerInteraction.Ignore))
            {
                reason = "no-surface";
                return false;
            }
            Vector3 hitNormal = hit.normal;
            hitNormal.y = 0f;
            float hitDot = hitNormal.sqrMagnitude >= 1e-6f ? Vector3.Dot(hitNormal.normalized, normal) : 0f;
            if (hitDot < 0.35f)
            {
                reason = wantDetail ? $"surface-normal-mismatch dot={hitDot:0.00}" : "surface-normal-mismatch";
                return false;
            }
            reason = wantDetail ? $"surface distance={hit.distance:0.00}" : "surface";
            return true;
        }

        /// <summary>
        /// Returns the first reason a tile cannot hold an alcove, or null when none applies: large
        /// open rooms, entrances, junctions, vertical transit by kind or name suffix, tiles with no
        /// used doorway, and tiles narrower than 4 m.
        /// </summary>
        internal static string AlcoveTileRejection(Tile tile)
        {
            // Classification result; the second argument is passed as true.
            TileRoomKind kind = TileRoomClassifierRuntime.Classify(tile, true).Kind;
            if (kind == TileRoomKind.LargeOpenRoom)
                return "room-scanned";
            if (kind == TileRoomKind.Entrance)
                return "entrance";
            // More than two used doorways counts as a junction whatever the classifier says.
            if (kind == TileRoomKind.Junction || tile.UsedDoorways.Count > 2)
                return "junction";
            string name = AuthoredInteriorPlacementStore.NormalizeTileNameForMatch(tile.name);
            // Drops a trailing "Tile" of any case before the suffix tests.
            if (name.EndsWith("Tile", System.StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            if (kind == TileRoomKind.Stair || kind == TileRoomKind.Catwalk
                || name.EndsWith("shaft", System.StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("lift", System.StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("liftcar", System.StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("elevatorcar", System.StringComparison.OrdinalIgnoreCase))
                return "vertical-transit";
            if (tile.UsedDoorways.Count == 0)
                return "no-door";
            // Narrow when the smaller horizontal side of the bounds is under 4 m.
            if (Mathf.Min(tile.Bounds.size.x, tile.Bounds.size.z) < 4f)
                return "narrow-tile";
            return null;
        }

        // Rejects lift landings, sloped support, blocked or unwalkable landings, thresholds and
        // through-paths between doorways before an alcove pose is used.
        internal static string AlcoveRejection(InteriorPlacementRequest request, PlacementPose pose)
        {
            // The pose's forward points into the alcove's landing; lateral runs across it.
            Vector3 inward = pose.Forward;
            Vector3 lateral = Vector3.Cross(Vector3.up, inward);
            // The player stands at the front spot, and the landing is centred 1.25 m further in.
            Vector3 stance = FrontSpot(request, pose.Position, inward);
            Vector3 centre = stance + inward * 1.25f;
            int mask = ResolveStaticMask();
            // True when a lift end point is within 5 m horizontally of the landing centre.
            bool NearLift(Transform point) =>
                point != null && InteriorAnchorService.HorizontalDistance(centre, point.position) < 5f;
            // A floor point counts as flat when a hit lies within 6 cm below it, faces straight
            // up, sits within 6 cm of the stance height, is not a prop, and is not part of the
            // mine lift.
            bool FlatFloor(Vector3 point)
            {
                Vector3 testPoint = point + Vector3.up * AuthoredFloorProbeHeightM;
                InteriorAnchorService.RecordPhysicsQuery();
                return Physics.Raycast(testPoint, Vector3.down, out RaycastHit hit, 0.31f, mask,
                           QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.9999f
                       && Mathf.Abs(hit.point.y - stance.y) <= 0.06f
                       && !IsPropSupportSurface(hit.collider)
                       && hit.collider.GetComponentInParent<MineshaftElevatorController>() == null;
            }

            InteriorAnchorService.RecordPhysicsQuery();
            // A 3.5 m wide, 2 m tall, 2.5 m deep box over the landing must be free of static
            // geometry and clutter.
            if (Physics.CheckBox(centre + Vector3.up * 1.05f, new Vector3(1.75f, 1f, 1.25f),
                    pose.Rotation, mask | ClutterLayers, QueryTriggerInteraction.Ignore))
                return "landing-blocked";

            MineshaftElevatorController elevator = RoundManager.Instance.currentMineshaftElevator;
            if (elevator != null && (NearLift(elevator.elevatorTopPoint) || NearLift(elevator.elevatorBottomPoint)))
                return "lift-shaft";

            Vector3 size = request.Footprint.Size;
            // The centre and four corners of the footprint must all be flat floor.
            if (!FlatFloor(pose.Position))
                return "sloped-support";
            for (int lateralSign = -1; lateralSign <= 1; lateralSign += 2)
                for (int longitudinalSign = -1; longitudinalSign <= 1; longitudinalSign += 2)
                {
                    // Corners use 0.42 of the full size on each axis; a 1 m wide footprint puts
                    // them 0.42 m to each side.
                    Vector3 corner = pose.Position
                        + (lateral * (size.x * lateralSign) + inward * (size.z * longitudinalSign)) * 0.42f;
                    if (!FlatFloor(corner))
                        return "sloped-support";
                }
            // The stance must lie within 0.18 m of a standable NavMesh area.
            if (!NavMesh.SamplePosition(stance, out NavMeshHit origin, 0.18f, StandableAreas))
                return "landing-stance";
            // Nine landing points, 1.75 m apart across and 1.25 m apart inward, from the stance up
            // to 2.5 m in. Each must be inside the tile, flat, on standable NavMesh and reachable
            // in a straight NavMesh line from the stance.
            for (int lateralStep = -1; lateralStep <= 1; lateralStep++)
                for (int longitudinalStep = 0; longitudinalStep <= 2; longitudinalStep++)
                {
                    Vector3 landing = stance + lateral * (1.75f * lateralStep)
                        + inward * (1.25f * longitudinalStep);
                    if (!ContainsXZ(pose.Tile.Bounds, landing, 0.1f))
                        return "landing-outside";
                    if (!FlatFloor(landing))
                        return "landing-floor";
                    // NavMesh.Raycast returns true when the straight walk is interrupted.
                    if (!NavMesh.SamplePosition(landing, out NavMeshHit step,
                            0.18f, StandableAreas)
                        || NavMesh.Raycast(origin.position, step.position, out var _, StandableAreas))
                        return "landing-walk";
                }

            Vector3 previousOpening = default;
            // threshold is the back plane's signed offset and pass the front clearance; the
            // fixture's centre lies midway between them.
            float threshold = -request.Footprint.BackPlaneOffset, pass = request.Footprint.FrontClearance;
            Vector3 fixtureCentre = pose.Position + inward * ((pass + threshold) * 0.5f);
            // Clearance radius: BackPlaneOffset 0.3, FrontClearance 1.5 and width 1.2 give a half
            // depth of 0.9 and a radius of about 1.08, so a doorway within about 2.58 m of the
            // centre is a threshold.
            float fixtureClearance = new Vector2(request.Footprint.Size.x * 0.5f, (pass - threshold) * 0.5f).magnitude;
            for (int i = 0; i < pose.Tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = pose.Tile.UsedDoorways[i];
                // A null doorway entry is rejected as a threshold too.
                if (doorway == null || InteriorAnchorService.HorizontalDistance(
                        doorway.transform.position, fixtureCentre) < fixtureClearance + DoorwayApproachSampleRadiusMeters)
                    return "threshold";
                // With a single doorway there is no through-path to test.
                if (pose.Tile.UsedDoorways.Count == 1)
                    break;
                // Each opening is sampled 1 m inside its doorway on standable NavMesh; a miss
                // rejects.
                if (!NavMesh.SamplePosition(doorway.transform.position - doorway.transform.forward * DoorwayApproachInwardMeters,
                        out NavMeshHit opening, 0.5f, StandableAreas))
                    return "through-path";
                // previousOpening is set only for the first doorway, so every later doorway is
                // paired with the first one's opening.
                if (i == 0)
                {
                    previousOpening = opening.position;
                    continue;
                }
                Vector3 through = opening.position - previousOpening;
                through.y = 0f;
                // A pair of openings is rejected when they are under 1 m apart horizontally,
                // differ by over 0.1 m in height, or have no straight NavMesh walk between them.
                if (through.sqrMagnitude < 1f
                    || Mathf.Abs(previousOpening.y - opening.position.y) > 0.1f
                    || NavMesh.Raycast(previousOpening, opening.position, out var _, StandableAreas))
                    return "through-path";
                InteriorAnchorService.RecordPhysicsQuery();
                // A 1.2 m wide, 1.8 m tall corridor between the openings must be free, or the path
                // counts as blocked.
                if (Physics.CheckBox(previousOpening + through * 0.5f + Vector3.up,
                        new Vector3(0.6f, 0.9f, through.magnitude * 0.5f),
                        Quaternion.LookRotation(through), mask | ClutterLayers,
                        QueryTriggerInteraction.Ignore))
                    return "through-blocked";
                // Fraction along the opening-to-opening segment nearest the fixture centre,
                // clamped to the segment; closer than clearance plus 1 m rejects.
                float along = Mathf.Clamp01(Vector3.Dot(fixtureCentre - previousOpening, through) / through.sqrMagnitude);
                if (InteriorAnchorService.HorizontalDistance(previousOpening + through * along, fixtureCentre) < fixtureClearance + 1f)
                    return "through-path";
            }
            return null;
        }

        /// <summary>
        /// Two box tests. With architectural backing the whole body volume must be clear of
        /// geometry and clutter, from 2 cm in front of the back plane to the front clearance.
        /// Otherwise only a standing space in front at interaction height must be clear of static
        /// geometry.
        /// </summary>
        private static bool HasFrontClearance(
            InteriorPlacementRequest request,
            Vector3 position,
            Quaternion rotation,
            Vector3 forward)
        {
            StartOfRound instance = StartOfRound.Instance;
            int mask = instance != null ? instance.collidersAndRoomMaskAndDefault : ~0;
            // Box spans the footprint width plus 8 cm each side and 4 cm above the floor up to the
            // footprint height.
            if (request.RequireArchitecturalBacking)
            {
                FixtureFootprint fp = request.Footprint;
                float backBound = -fp.BackPlaneOffset + 0.02f;
                float frontBound = fp.FrontClearance;
                float halfWidth = fp.Size.x * 0.5f + 0.08f;
                Vector3 center = position + forward * ((backBound + frontBound) * 0.5f)
                    + Vector3.up * ((fp.Size.y + 0.04f) * 0.5f);
                Vector3 extents = new Vector3(halfWidth, (fp.Size.y - 0.04f) * 0.5f,
                    (frontBound - backBound) * 0.5f);
                InteriorAnchorService.RecordPhysicsQuery();
                return !Physics.CheckBox(center, extents, rotation, mask | ClutterLayers, QueryTriggerInteraction.Ignore);
            }
            // Example: FrontClearance 2 puts the centre 1.1 m ahead with a half depth of 0.9 m,
            // covering 0.2 m to 2.0 m ahead.
            Vector3 center0 = position + forward * (request.Footprint.FrontClearance * 0.55f)
                              + Vector3.up * request.Footprint.InteractionHeight;
            Vector3 half = new Vector3(
                Mathf.Max(0.35f, request.Footprint.Size.x * 0.36f),
                0.62f,
                Mathf.Max(0.35f, request.Footprint.FrontClearance * 0.45f));
            Quaternion look = forward.sqrMagnitude >= 1e-6f ? Quaternion.LookRotation(forward, Vector3.up) : rotation;
            InteriorAnchorService.RecordPhysicsQuery();
            return !Physics.CheckBox(center0, half, look, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tests a box of the footprint plus the clearance radius on X and Z, rotated with the
        /// fixture, starting 5 cm above the support height.
        /// </summary>
        private static bool HasFreeStandingClearance(
            InteriorPlacementRequest request,
            Vector3 position,
            Quaternion rotation)
        {
            int mask = ResolveStaticMask();
            // Support height is the higher of the origin and any floor found from 0.3 m above to
            // 0.3 m below it.
            float supportY = position.y;
            InteriorAnchorService.RecordPhysicsQuery();
            if (Physics.Raycast(position + Vector3.up * FloorSupportEdgeToleranceM,
                    Vector3.down, out RaycastHit floor, 0.6f, mask, QueryTriggerInteraction.Ignore))
                supportY = Mathf.Max(supportY, floor.point.y);
            Vector3 size = request.Footprint.Size;
            float radius = Mathf.Max(0f, request.FreeStandingClearanceRadiusMeters);
            Vector3 center = new Vector3(position.x, supportY + size.y * 0.5f + 0.05f, position.z);
            // Radius 0.5 around a 1 × 1 footprint gives a 2 m × 2 m box; a negative radius counts
            // as 0.
            Vector3 half = new Vector3(size.x * 0.5f + radius, size.y * 0.5f, size.z * 0.5f + radius);
            InteriorAnchorService.RecordPhysicsQuery();
            return !Physics.CheckBox(center, half, rotation, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Probes a box of scaled, clamped footprint halves just in front of the back plane. Its
        /// centre must stay inside the room and the box must touch no static geometry. reason
        /// carries the box centre when detail is wanted.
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
            if (forward.sqrMagnitude < 1e-6f)
            {
                reason = "zero-forward";
                return false;
            }

            Vector3 size = request.Footprint.Size;
            // Halves are 46% of width and height and 34% of depth, each clamped, so very small or
            // very large footprints still get a bounded probe.
            float halfWidth = Mathf.Clamp(size.x * 0.46f, 0.28f, 1.40f);
            float halfHeight = Mathf.Clamp(size.y * 0.46f, 0.45f, 1.80f);
            float halfDepth = Mathf.Clamp(size.z * 0.34f, 0.18f, 0.75f);
            // Example: size (1, 2, 0.6) with BackPlaneOffset 0.1 gives halves 0.46, 0.92, 0.204
            // and a centre 0.104 m ahead of the origin.
            float centerDistance = Mathf.Max(
                0.08f,
                halfDepth - Mathf.Min(request.Footprint.BackPlaneOffset, halfDepth * 0.75f));
            // The box bottom sits at least 5 cm above the origin, or at BottomOffset when that is
            // higher.
            Vector3 center = position + forward.normalized * centerDistance
                             + Vector3.up * Mathf.Max(halfHeight + 0.05f, request.Footprint.BottomOffset + halfHeight);
            if (!ContainsXZ(roomBounds, center, 0.05f))
            {
                reason = "outside-room";
                return false;
            }

            StartOfRound instance = StartOfRound.Instance;
            int mask = instance != null ? instance.collidersAndRoomMaskAndDefault : ~0;
            Quaternion look = Quaternion.LookRotation(forward.normalized, Vector3.up);
            Vector3 half = new Vector3(halfWidth, halfHeight, halfDepth);
            InteriorAnchorService.RecordPhysicsQuery();
            if (Physics.CheckBox(center, half, look, mask, QueryTriggerInteraction.Ignore))
            {
                reason = wantDetail ? $"blocked center=({center.x:0.00},{center.y:0.00},{center.z:0.00})" : "blocked";
                return false;
            }

            reason = wantDetail ? $"clear center=({center.x:0.00},{center.y:0.00},{center.z:0.00})" : "clear";
            return true;
        }

        /// <summary>
        /// True when any used doorway, brought to the origin's height, lies within 1.85 m of it;
        /// null tiles, lists and entries never block.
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
                Vector3 doorwayPosition = doorway.transform.position;
                doorwayPosition.y = position.y;
                if (Vector3.Distance(doorwayPosition, position) < 1.85f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Casts from 0.15 m above the fixture to 0.85 m above the target; any non-trigger hit on
        /// the mask breaks the line.
        /// </summary>
        private static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            StartOfRound instance = StartOfRound.Instance;
            int mask = instance != null ? instance.collidersAndRoomMaskAndDefault : ~0;
            Vector3 eye = from + Vector3.up * 0.15f;
            Vector3 target = to + Vector3.up * AuthoredFloorSnapToleranceM;
            InteriorAnchorService.RecordPhysicsQuery();
            return !Physics.Linecast(eye, target, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Ignores Y; a positive inset shrinks the box on each side and a negative one grows it.
        /// </summary>
        private static bool ContainsXZ(Bounds bounds, Vector3 point, float inset)
        {
            return point.x >= bounds.min.x + inset && point.x <= bounds.max.x - inset
                && point.z >= bounds.min.z + inset && point.z <= bounds.max.z - inset;
        }

        /// <summary>
        /// Case-insensitive ordinal substring test.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Accumulates evaluated, failed and skipped check flags plus optional reason strings. It
        /// is a struct passed by ref to Reject, so the failure lands in the same checklist that
        /// then builds the result.
        /// </summary>
        private struct Checklist
        {
            private PlacementCheck _evaluated;
            private PlacementCheck _failed;
            private PlacementCheck _skipped;
            private readonly List<string> _detail;

            /// <summary>
            /// A null detail list turns off reason collection for the whole checklist.
            /// </summary>
            internal Checklist(List<string> detail)
            {
                _evaluated = PlacementCheck.None;
                _failed = PlacementCheck.None;
                _skipped = PlacementCheck.None;
                _detail = detail;
            }

            /// <summary>
            /// Callers test this before formatting reasons, so no strings are built without
            /// logging.
            /// </summary>
            internal bool WantsDetail => _detail != null;

            /// <summary>
            /// Pass sets only the evaluated flag; failed is always a subset of evaluated.
            /// </summary>
            internal void Pass(PlacementCheck check, string reason)
            {
                _evaluated |= check;
                if (_detail != null && reason != null)
                    _detail.Add(reason);
            }

            /// <summary>
            /// Fail marks the check both evaluated and failed.
            /// </summary>
            internal void Fail(PlacementCheck check, string reason)
            {
                _evaluated |= check;
                _failed |= check;
                if (_detail != null && reason != null)
                    _detail.Add(reason);
            }

            /// <summary>
            /// Skip records the check as skipped without marking it evaluated.
            /// </summary>
            internal void Skip(PlacementCheck check, string reason)
            {
                _skipped |= check;
                if (_detail != null && reason != null)
                    _detail.Add(reason);
            }

            /// <summary>
            /// Hands the three flag sets and the reason list to the result.
            /// </summary>
            internal PlacementValidationResult Build()
            {
                return new PlacementValidationResult(_evaluated, _failed, _skipped, _detail);
            }
        }
    }
}
