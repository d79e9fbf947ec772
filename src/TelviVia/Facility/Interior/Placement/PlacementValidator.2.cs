/*
 * Decides whether a proposed fixture pose inside a generated room tile is acceptable, and returns
 * a pass or fail flag with a result recording which checks were evaluated, failed or skipped.
 * ValidateCheap runs the physics and geometry tests that need no path engine and stops at the
 * first failure. ValidateExpensive then runs the NavMesh-dependent tests (measured entrance
 * distance, reachability, doorway approach, player route) and assumes the cheap stage already
 * passed for the same pose. ValidateAuthoredRelaxed serves fixed authored points: it runs all of
 * its checks without stopping early, snaps the height to the floor, and proves a player route only
 * when nothing else failed. Each call builds its own Checklist, reads the shared reservation
 * registry, takes its physics mask from StartOfRound when one exists, and reports every raycast
 * and path query to InteriorAnchorService.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Holds no state of its own. Between calls, only the reservation registry and the diagnostics
    /// flag it reads can change what a call returns.
    /// </summary>
    internal static class PlacementValidator
    {
        /// <summary>
        /// Builds up three bit sets of PlacementCheck flags and an optional list of reason strings.
        /// It is a mutable struct, so it must be passed by ref, as Reject does. A copy would take
        /// in Pass, Fail and Skip calls that the caller's value never sees.
        /// </summary>
        private struct Checklist
        {
            private PlacementCheck _evaluated;
            private PlacementCheck _failed;
            private PlacementCheck _skipped;
            /// <summary>
            /// Null when detailed logging is off, and then every reason string is dropped. Callers
            /// test WantsDetail before building formatted reasons, so the string work is only done
            /// when the text will be kept.
            /// </summary>
            private readonly List<string> _detail;
            internal Checklist(List<string> detail)
            {
                _evaluated = PlacementCheck.None;
                _failed = PlacementCheck.None;
                _skipped = PlacementCheck.None;
                _detail = detail;
            }
            internal bool WantsDetail { get { return _detail != null; } }
            internal bool HasFailure { get { return _failed != PlacementCheck.None; } }
            /// <summary>
            /// A passed check is marked evaluated but not failed. A null reason is ignored even
            /// when detail is being collected.
            /// </summary>
            internal void Pass(PlacementCheck check, string reason)
            {
                _evaluated |= check;
                if (_detail != null && reason != null) _detail.Add(reason);
            }
            /// <summary>
            /// A failure marks the check both evaluated and failed, so a failed flag is always also
            /// an evaluated flag.
            /// </summary>
            internal void Fail(PlacementCheck check, string reason)
            {
                _evaluated |= check;
                _failed |= check;
                if (_detail != null && reason != null) _detail.Add(reason);
            }
            /// <summary>
            /// A skip marks only the skipped set. A skipped check therefore never counts as
            /// evaluated, which separates "not applicable" from "passed".
            /// </summary>
            internal void Skip(PlacementCheck check, string reason)
            {
                _skipped |= check;
                if (_detail != null && reason != null) _detail.Add(reason);
            }
            /// <summary>
            /// Packs the three flag sets and the detail list, if any, into the result. It may be
            /// called more than once, and each call reflects the checks recorded so far.
            /// </summary>
            internal PlacementValidationResult Build()
            {
                return new PlacementValidationResult(_evaluated, _failed, _skipped, _detail);
            }
        }

        /// <summary>
        /// Largest vertical move allowed when snapping an authored point onto the floor.
        /// HasLineOfSight also uses this value to raise the line-of-sight target 0.85 m above the
        /// target point.
        /// </summary>
        private const float AuthoredFloorSnapToleranceM = 0.85f;
        /// <summary>
        /// Height above a point from which downward grounding rays start. Wall-normal tests also
        /// compare against this value as a squared length, so any normal shorter than 0.5 counts as
        /// absent.
        /// </summary>
        private const float AuthoredFloorProbeHeightM = 0.25f;
        // The approach path is sampled one metre inward from each doorway; the sample radius is
        // slightly larger so placement can snap onto a reachable nearby NavMesh edge but still
        // rejects a sample that belongs to an unrelated region.
        internal const float DoorwayApproachInwardMeters = 1f;
        internal const float DoorwayApproachSampleRadiusMeters = 1.5f;
        // A declared hand-off point is accepted if the body can stop anywhere within one player
        // radius of it rather than only at the authored vertex.
        internal const float FrontSpotToleranceMeters = 0.5f;
        /// <summary>
        /// Largest height difference allowed between a corner floor hit and the centre floor hit
        /// before the footprint counts as hanging over an edge.
        /// </summary>
        private const float FloorSupportEdgeToleranceM = 0.3f;
        /// <summary>
        /// Corner probes sit 42% of the footprint size out from the centre on each axis, clamped
        /// later to between 0.22 m and 0.80 m.
        /// </summary>
        private const float FloorSupportCornerScale = 0.42f;
        /// <summary>
        /// Smallest half-width and half-height of the wall patch that is always sampled. These base
        /// corners are added to the grid whenever they do not already fall on it.
        /// </summary>
        private const float StructuralPatchBaseHalfWidth = 0.21f;
        private const float StructuralPatchBaseHalfHeight = 0.15f;
        /// <summary>
        /// Largest gap between wall-patch samples. It is also the distance in front of the wall
        /// from which each sample ray starts.
        /// </summary>
        private const float StructuralPatchMaximumSpacing = 0.3f;
        /// <summary>
        /// The sample ray reaches this far past the original wall hit plane, so a surface slightly
        /// behind the plane can still be hit.
        /// </summary>
        private const float StructuralPatchSurfaceTolerance = 0.1f;
        /// <summary>
        /// Largest distance along the wall normal a sample hit may lie from the original hit plane
        /// before the wall counts as stepped or uneven.
        /// </summary>
        private const float StructuralPatchPlaneTolerance = 0.08f;

        /// <summary>
        /// Read on every validation call, so a change to the diagnostics flag applies from the next
        /// call on.
        /// </summary>
        private static bool DetailedLogging { get { return TelleTec.CoreDiagnostics.DetailedPlacementRejectLogging; } }
        /// <summary>
        /// Adds " measure=&lt;value&gt;" to reject and pass reasons only when an entrance measure
        /// label exists; otherwise it adds nothing.
        /// </summary>
        private static string EntranceMeasureText(string entranceMeasure) { return entranceMeasure == null ? string.Empty : " measure=" + entranceMeasure; }

        // ---------------------------------------------------------------------
        // Stage 1: the exact pre-NavMesh geometry proof.
        // Everything here is a rejection that cannot depend on the NavMesh path
        // engine.
        // ---------------------------------------------------------------------
        internal static bool ValidateCheap(
            InteriorPlacementRequest request,
            DunGen.Tile tile,
            Vector3 position,
            Quaternion rotation,
            Vector3 wallNormal,
            Vector3 interactionPoint,
            IReadOnlyList<Vector3> entrances,
            float provisionalEntranceDistance,
            string entranceMeasure,
            out PlacementValidationResult result,
            out Collider wallCollider)
        {
            // Stays null unless both the wall-contact check runs and it passes.
            wallCollider = null;
            // The reason list is only allocated when detailed logging is on; otherwise the
            // checklist keeps flags alone.
            Checklist list = new Checklist(DetailedLogging ? new List<string>(14) : null);
            if (request == null) return Reject(ref list, PlacementCheck.Request, "request=null", out result);
            if (tile == null) return Reject(ref list, PlacementCheck.Tile, "tile=null", out result);

            Bounds roomBounds = tile.Bounds;
            // The preferred-tile exemption applies only when the request forces its preferred tile
            // and this is that exact tile. It waives the entrance-room and provisional
            // entrance-distance rejections further down.
            bool preferred = request.ForcePreferredTile && request.PreferredTile != null && tile == request.PreferredTile;
            bool freeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;

            // Rejects when the request names a tile that must be avoided and this is that tile.
            if (request.MustDifferFromTile != null && tile == request.MustDifferFromTile)
                return Reject(ref list, PlacementCheck.DifferentRoom, "different-room-fail", out result);
            list.Pass(PlacementCheck.DifferentRoom, "different-room-ok");

            // With a positive inset of 0.18, the position must lie at least 0.18 m inside the tile
            // bounds on X and Z, and height is ignored. For bounds spanning x 0 to 10, only x from
            // 0.18 to 9.82 passes.
            if (!ContainsXZ(roomBounds, position, 0.18f))
                return Reject(ref list, PlacementCheck.RoomBounds, "room-bounds-fail", out result);
            list.Pass(PlacementCheck.RoomBounds, "room-bounds-ok");

            Vector3 fixtureForward = GetFixtureForward(request, rotation);
            if (fixtureForward.sqrMagnitude < 1e-06f)
                return Reject(ref list, PlacementCheck.Facing, "facing-fail zero-forward", out result);

            // Free-standing props have no front, so the facing rule does not apply to them.
            if (freeStanding)
            {
                list.Skip(PlacementCheck.Facing, "facing-skipped free-standing");
            }
            else
            {
                // Measures the flattened direction from the fixture to the room centre. A position
                // at the centre gives a zero vector, and the dot is then taken as 0, which passes.
                Vector3 roomCentreDir = roomBounds.center - position;
                roomCentreDir.y = 0f;
                float dot = roomCentreDir.sqrMagnitude > 1e-06f ? Vector3.Dot(fixtureForward, roomCentreDir.normalized) : 0f;
                // A dot below -0.35 means the fixture faces more than about 110 degrees away from
                // the room centre. Facing straight away gives -1 and fails; facing sideways gives
                // 0 and passes.
                if (dot < -0.35f) return Reject(ref list, PlacementCheck.Facing, list.WantsDetail ? string.Format("facing-fail away-from-room dot={0:0.00}", dot) : null, out result);
                list.Pass(PlacementCheck.Facing, list.WantsDetail ? string.Format("facing-ok dot={0:0.00}", dot) : null);
            }

            // Any used doorway within 1.85 m horizontally of the position rejects the pose,
            // whatever the role.
            if (BlocksDoorway(tile, position))
                return Reject(ref list, PlacementCheck.DoorwayBlocking, "doorway-blocking-fail", out result);
            list.Pass(PlacementCheck.DoorwayBlocking, "doorway-blocking-ok");

            // The entrance-room ban is active only when FreeStandingTileRules says every entrance
            // rule applies for this request's floor mode and its AllowEntranceRoom setting. The
            // name and distance tests in IsEntranceTile then decide whether this tile counts as an
            // entrance room.
            if (!preferred && FreeStandingTileRules.AppliesEveryEntranceRule(InteriorPlacementService.JudgesByFloor(request), request.AllowEntranceRoom) && IsEntranceTile(tile, entrances))
                return Reject(ref list, PlacementCheck.EntranceRoom, "entrance-room-fail", out result);
            list.Pass(PlacementCheck.EntranceRoom, "entrance-room-ok");

            // Uses the caller's provisional distance. ValidateExpensive later measures the real
            // distance and applies the same minimum again.
            if (!preferred && provisionalEntranceDistance < request.MinEntranceDistance)
                return Reject(ref list, PlacementCheck.EntranceDistance, list.WantsDetail ? string.Format("entrance-distance-provisional-fail {0:0.0}<{1:0.0}{2}", provisionalEntranceDistance, request.MinEntranceDistance, EntranceMeasureText(entranceMeasure)) : null, out result);
            list.Pass(PlacementCheck.EntranceDistance, list.WantsDetail ? string.Format("entrance-distance-provisional-ok {0:0.0}{1}", provisionalEntranceDistance, EntranceMeasureText(entranceMeasure)) : null);

            FixtureReservationConflict conflict;
            // Rejects when the footprint at this pose overlaps an existing reservation.
            // ValidateExpensive repeats the test against the registry as it stands at that later
            // point.
            if (FixtureReservationRegistry.TryGetConflict(request.Footprint, position, rotation, out conflict))
                return Reject(ref list, PlacementCheck.ReservationConflict, list.WantsDetail ? FormatReservationConflict(conflict) : null, out result);
            list.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            // Decided once here and reused for both the floor-contact check and the later five-ray
            // floor-support check.
            bool requiresFloorSupport = RequiresFloorSupport(request);
            if (requiresFloorSupport)
            {
                // Resolves the floor from 0.75 m above the position. For example, a position at y
                // 2.0 whose floor resolves to y 1.5 gives a gap of 0.5, which is over 0.35 and
                // fails.
                Vector3 probe = InteriorAnchorService.ResolveFloorPosition(position + Vector3.up * 0.75f);
                float floorGap = Mathf.Abs(probe.y - position.y);
                if (floorGap > 0.35f)
                    return Reject(ref list, PlacementCheck.FloorContact, list.WantsDetail ? string.Format("floor-contact-fail delta={0:0.00}", floorGap) : null, out result);
                float tileFloorY;
                // Runs only when the tile's floor plane can be resolved. If the found floor is
                // above that plane by TileFloorPlaneMath's test with a 0.35 tolerance, the pose
                // fails, and the reported delta is the height above the plane.
                if (TileFloorPlane.TryResolve(tile, out tileFloorY) && TileFloorPlaneMath.IsAboveFloorPlane(probe.y, tileFloorY, 0.35f))
                {
                    float overPlaneDelta = probe.y - tileFloorY;
                    return Reject(ref list, PlacementCheck.FloorContact, list.WantsDetail ? string.Format("floor-contact-fail above-tile-floor plane={0:0.00} delta={1:0.00}", tileFloorY, overPlaneDelta) : null, out result);
                }
                list.Pass(PlacementCheck.FloorContact, list.WantsDetail ? string.Format("floor-contact-ok delta={0:0.00}", floorGap) : null);
            }
            else
            {
                list.Skip(PlacementCheck.FloorContact, "floor-contact-skipped");
            }

            string interactionReason;
            // Checks the interaction point's room containment, its height above the position and
            // its distance to the floor. Its reason text is carried into both the pass and the
            // fail record.
            if (!HasInteractionPointSanity(roomBounds, position, interactionPoint, list.WantsDetail, out interactionReason))
                return Reject(ref list, PlacementCheck.InteractionBounds, list.WantsDetail ? "interaction-bounds-fail " + interactionReason : null, out result);
            list.Pass(PlacementCheck.InteractionBounds, list.WantsDetail ? "interaction-bounds-ok " + interactionReason : null);

            // Structural patch checking needs the wall hit, so requesting a patch also forces the
            // wall-contact check.
            if (request.RequireWallContact || request.RequireStructuralWallPatch)
            {
                // A normal shorter than 0.5 counts as no wall normal.
                if (wallNormal.sqrMagnitude < AuthoredFloorProbeHeightM)
                    return Reject(ref list, PlacementCheck.WallContact, "wall-contact-fail no-normal", out result);
                string wallReason;
                RaycastHit wallHit;
                if (!HasBackWallContact(request, position, rotation, wallNormal, list.WantsDetail, out wallReason, out wallHit))
                    return Reject(ref list, PlacementCheck.WallContact, list.WantsDetail ? "wall-contact-fail " + wallReason : null, out result);
                list.Pass(PlacementCheck.WallContact, list.WantsDetail ? "wall-contact-ok " + wallReason : null);
                // The collider behind the fixture goes back to the caller only after contact is
                // proven.
                wallCollider = wallHit.collider;

                if (request.RequireStructuralWallPatch)
                {
                    // The patch is half the footprint width plus 0.10 m to each side and 0.5 m up
                    // and down. For a footprint 1.2 m wide, the half-extents are (0.7, 0.5).
                    Vector2 patch = new Vector2(request.Footprint.Size.x * 0.5f + 0.10f, 0.5f);
                    string structReason;
                    // ResolveStaticMask falls back to every layer when no StartOfRound instance
                    // exists.
                    if (!IsStructuralPatch(in wallHit, patch, ResolveStaticMask(), out structReason))
                        return Reject(ref list, PlacementCheck.StructuralWallPatch, list.WantsDetail ? "structural-wall-patch-fail " + structReason : null, out result);
                    list.Pass(PlacementCheck.StructuralWallPatch, "structural-wall-patch-ok");
                }
            }

            // A free-standing prop is checked with a clearance ring around its whole footprint
            // instead of a front box, so front clearance is recorded as skipped.
            if (freeStanding)
            {
                if (!HasFreeStandingClearance(request, position, rotation))
                    return Reject(ref list, PlacementCheck.FreeStandingClearance, list.WantsDetail ? string.Format("free-standing-clearance-fail ring={0:0.00}", request.FreeStandingClearanceRadiusMeters) : null, out result);
                list.Pass(PlacementCheck.FreeStandingClearance, list.WantsDetail ? string.Format("free-standing-clearance-ok ring={0:0.00}", request.FreeStandingClearanceRadiusMeters) : null);
                list.Skip(PlacementCheck.FrontClearance, "front-clearance-skipped");
            }
            else
            {
                if (!HasFrontClearance(request, position, rotation, fixtureForward))
                    return Reject(ref list, PlacementCheck.FrontClearance, "front-clearance-fail", out result);
                list.Pass(PlacementCheck.FrontClearance, "front-clearance-ok");
            }

            // The body box is checked only on request; otherwise the check is recorded as skipped
            // so the result shows it was not evaluated.
            if (request.RequireBodyClearance)
            {
                string bodyReason;
                if (!HasBodyClearance(request, roomBounds, position, rotation, fixtureForward, list.WantsDetail, out bodyReason))
                    return Reject(ref list, PlacementCheck.BodyClearance, list.WantsDetail ? "body-clearance-fail " + bodyReason : null, out result);
                list.Pass(PlacementCheck.BodyClearance, list.WantsDetail ? "body-clearance-ok " + bodyReason : null);
            }
            else
            {
                list.Skip(PlacementCheck.BodyClearance, "body-clearance-skipped");
            }

            // Needs both the flag and a target. With the flag set and no target, nothing is
            // recorded for this check.
            if (request.RequireCctvLineOfSight && request.PreferredTarget.HasValue)
            {
                if (!HasLineOfSight(position, request.PreferredTarget.Value))
                    return Reject(ref list, PlacementCheck.CctvLineOfSight, "cctv-los-fail", out result);
                list.Pass(PlacementCheck.CctvLineOfSight, "cctv-los-ok");
            }

            // Floor support fires five downward rays, one at the centre and one at each corner,
            // and reruns the centre gap and floor-plane tests at a tighter 0.38 m.
            if (requiresFloorSupport)
            {
                float supportDelta;
                string supportReason;
                if (!HasStableFloorSupport(request, tile, position, rotation, list.WantsDetail, out supportDelta, out supportReason))
                    return Reject(ref list, PlacementCheck.FloorSupport, list.WantsDetail ? string.Format("floor-support-fail {0} delta={1:0.00}", supportReason, supportDelta) : null, out result);
                list.Pass(PlacementCheck.FloorSupport, list.WantsDetail ? string.Format("floor-support-ok {0} delta={1:0.00}", supportReason, supportDelta) : null);
            }
            else
            {
                list.Skip(PlacementCheck.FloorSupport, "floor-support-skipped");
            }

            // When reachability is required, it is left unrecorded here so that ValidateExpensive
            // can evaluate it.
            if (!request.RequireReachableInteractionPoint)
                list.Skip(PlacementCheck.Reachability, "reachability-skipped");

            // A successful result holds only passes and skips, because every failure above returns
            // at once.
            result = list.Build();
            return true;
        }

        /// <summary>
        /// The designated proof layer. Assumes <see cref="ValidateCheap"/> already passed.
        /// </summary>
        internal static bool ValidateExpensive(
            InteriorPlacementRequest request,
            DunGen.Tile tile,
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
            // ValidateExpensive stops at its first failure, like the cheap stage. It re-reads the
            // registry and measures distances on the NavMesh.
            Checklist list = new Checklist(DetailedLogging ? new List<string>(4) : null);
            entranceDistance = 0f;
            // Defaults the outputs so every early reject hands back an invalid approach with no
            // doorway and an empty route.
            approach = new DoorwayApproachResult(null, NavMeshPathStatus.PathInvalid, 0f);
            route = default(PlayerRouteResult);

            // The request and tile null checks repeat the cheap stage's, so this method can be
            // called on its own without dereferencing null.
            if (request == null) return Reject(ref list, PlacementCheck.Request, "request=null", out result);
            if (tile == null) return Reject(ref list, PlacementCheck.Tile, "tile=null", out result);

            FixtureReservationConflict conflict;
            if (FixtureReservationRegistry.TryGetConflict(request.Footprint, position, rotation, out conflict))
                return Reject(ref list, PlacementCheck.ReservationConflict, list.WantsDetail ? FormatReservationConflict(conflict) : null, out result);
            list.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            bool preferredTile = request.ForcePreferredTile && request.PreferredTile != null && tile == request.PreferredTile;
            string entranceMeasure = null;
            // Either estimates the nearest path distance to any listed entrance, or measures from
            // the request's main entrance anchor. Only the second kind gets a measure label, which
            // tells whether a NavMesh distance was used.
            if (FreeStandingTileRules.UsesSharedEntranceDistance(InteriorPlacementService.JudgesByFloor(request)))
            {
                entranceDistance = InteriorAnchorService.EstimateNearestPathDistance(entrances, position);
            }
            else
            {
                bool fromNavMesh;
                entranceDistance = InteriorAnchorService.MainEntranceDistance(request.MainEntranceAnchor, position, out fromNavMesh);
                entranceMeasure = FreeStandingTileRules.EntranceMeasure(fromNavMesh);
            }
            // The same preferred-tile exemption as in the cheap stage, now applied to the measured
            // distance.
            if (!preferredTile && entranceDistance < request.MinEntranceDistance)
                return Reject(ref list, PlacementCheck.EntranceDistance, list.WantsDetail ? string.Format("entrance-distance-fail {0:0.0}<{1:0.0}{2}", entranceDistance, request.MinEntranceDistance, EntranceMeasureText(entranceMeasure)) : null, out result);
            list.Pass(PlacementCheck.EntranceDistance, list.WantsDetail ? string.Format("entrance-distance-ok {0:0.0}{1}", entranceDistance, EntranceMeasureText(entranceMeasure)) : null);

            // Chooses the proof for this pose from the player-route flag and whether the position
            // needs an entrance-route proof. A PlayerRoute proof defers reachability to the end;
            // an EntranceRoute proof forces the reachability block below even when the request
            // does not ask for it.
            InteriorEntranceAnchorPolicy.RouteProof proof = InteriorEntranceAnchorPolicy.DecideRouteProof(
                request.RequirePlayerRoute,
                !InteriorAnchorService.NeedsEntranceRouteProof(position, entrances));
            bool entranceRouteProof = proof == InteriorEntranceAnchorPolicy.RouteProof.EntranceRoute;

            if (proof == InteriorEntranceAnchorPolicy.RouteProof.PlayerRoute)
            {
                // The route itself is proved after every other check has passed.
                list.Skip(PlacementCheck.Reachability, "reachability-skipped player-route");
            }
            else if (request.RequireReachableInteractionPoint || entranceRouteProof)
            {
                // Proves the interaction point connects to the fixture position first. Only then
                // does it prove, for an entrance-route proof, that the interaction point is
                // reachable from an entrance.
                if (!Reachable(position, interactionPoint))
                    return Reject(ref list, PlacementCheck.Reachability, "reachability-fail", out result);
                float routeEntranceDistance;
                // The off-entrance-band reason logs the position's height and the nearest route
                // distance that HasEntranceRoute found.
                if (entranceRouteProof && !HasEntranceRoute(request, interactionPoint, entrances, out routeEntranceDistance))
                    return Reject(ref list, PlacementCheck.Reachability, list.WantsDetail ? string.Format("reachability-fail off-entrance-band floor={0:0.00} nearest={1:0.0}", position.y, routeEntranceDistance) : null, out result);
                list.Pass(PlacementCheck.Reachability, entranceRouteProof ? "reachability-ok entrance-route" : "reachability-ok");
            }
            else
            {
                list.Skip(PlacementCheck.Reachability, "reachability-skipped");
            }

            // The caller's scratch buffers are used here, so a scratch instance must be supplied
            // whenever this flag is set.
            if (request.RequireDoorwayApproachPath)
            {
                string approachReason;
                if (!HasDoorwayApproachPath(request, tile, position, rotation, scratch, out approach, out approachReason))
                    return Reject(ref list, PlacementCheck.DoorwayApproachPath, list.WantsDetail ? "doorway-approach-path-fail " + approachReason : null, out result);
                list.Pass(PlacementCheck.DoorwayApproachPath, "doorway-approach-path-ok");
            }

            if (request.RequirePlayerRoute)
            {
                // One proof for the chosen pose, after every other check has passed, so a failing
                // pose never pays for it.
                if (!InteriorAnchorService.TryProvePlayerRoute(
                        FrontSpot(request, position, GetFixtureForward(request, rotation)),
                        out route))
                {
                    // The route description is put into the reject reason only when detail is
                    // wanted.
                    return Reject(ref list, PlacementCheck.PlayerRoute,
                        list.WantsDetail ? "no-player-route " + route.Describe() : null, out result);
                }
                list.Pass(PlacementCheck.PlayerRoute, list.WantsDetail ? "player-route-ok " + route.Describe() : null);
            }

            result = list.Build();
            return true;
        }

        private static bool HasEntranceRoute(InteriorPlacementRequest request, Vector3 interactionPoint, IReadOnlyList<Vector3> entrances, out float routeDistance)
        {
            // When the request allows origins other than the entrances themselves, it accepts a
            // route from an entrance or a lift; otherwise only a measured path from the listed
            // entrances counts. Either way, routeDistance receives the distance found.
            if (InteriorEntranceAnchorPolicy.OriginsFor(request.EntranceReachabilityOnly) != InteriorEntranceRouteOrigins.EntranceOnly)
                return InteriorAnchorService.HasEntranceOrLiftRoute(interactionPoint, entrances, out routeDistance);
            return InteriorAnchorService.TryGetEntrancePathDistance(interactionPoint, out routeDistance, entrances);
        }

        /// <summary>
        /// The relaxed checklist used for authored (map-fixed) candidates: an authored point keeps its
        /// committed position, so only structural safety and collision are enforced.
        /// </summary>
        internal static bool ValidateAuthoredRelaxed(
            InteriorPlacementRequest request,
            DunGen.Tile tile,
            Vector3 position,
            Quaternion rotation,
            out Vector3 snappedPosition,
            out PlacementValidationResult result,
            out PlayerRouteResult route)
        {
            // Only the height of the snapped position can change; X and Z always stay as authored.
            snappedPosition = position;
            route = default(PlayerRouteResult);
            // Always allocates the reason list, so authored candidates record every reason
            // whatever the logging setting, and each check records a result instead of stopping at
            // the first failure.
            Checklist list = new Checklist(new List<string>(6));
            if (request == null) return Reject(ref list, PlacementCheck.Request, "request=null", out result);
            if (tile == null) return Reject(ref list, PlacementCheck.Tile, "tile=null", out result);

            Vector3 authoredFloorPosition;
            float authoredFloorDelta;
            string authoredFloorReason;
            // If the snap fails, snappedPosition keeps its authored height, and every later check
            // runs on the unsnapped pose.
            if (TrySnapAuthoredPoseToFloor(position, out authoredFloorPosition, out authoredFloorDelta, out authoredFloorReason))
            {
                snappedPosition.y = authoredFloorPosition.y;
                list.Pass(PlacementCheck.AuthoredFloorSnap, string.Format("authored-floor-snap-ok delta={0:0.00} adjustment={1:0.00} {2}",
                    authoredFloorDelta, snappedPosition.y - position.y, authoredFloorReason));
            }
            else
            {
                list.Fail(PlacementCheck.AuthoredFloorSnap, string.Format("authored-floor-snap-fail delta={0:0.00} {1}", authoredFloorDelta, authoredFloorReason));
            }

            // A negative inset widens the bounds, so an authored point may lie up to 0.35 m
            // outside the tile. For bounds spanning x 0 to 10, x from -0.35 to 10.35 passes.
            if (!ContainsXZ(tile.Bounds, snappedPosition, -0.35f))
                list.Fail(PlacementCheck.AuthoredRoomBounds, "authored-room-bounds-fail");
            else
                list.Pass(PlacementCheck.AuthoredRoomBounds, "authored-room-bounds-ok");

            Vector3 authoredForward = GetFixtureForward(request, rotation);
            string clearanceReason;
            // Uses the smaller authored body box, which has no room-bounds test. It returns a
            // "skipped" reason, recorded as a pass, when the request does not ask for body
            // clearance.
            if (!HasAuthoredBodyClearance(request, snappedPosition, rotation, authoredForward, out clearanceReason))
            {
                list.Fail(PlacementCheck.AuthoredBodyClearance, "authored-body-clearance-fail " + clearanceReason);
            }
            else
            {
                list.Pass(PlacementCheck.AuthoredBodyClearance, "authored-body-clearance-ok " + clearanceReason);
            }

            if (BlocksDoorway(tile, snappedPosition))
                list.Fail(PlacementCheck.DoorwayBlocking, "doorway-blocking-fail");
            else
                list.Pass(PlacementCheck.DoorwayBlocking, "doorway-blocking-ok");
            if (request.MustDifferFromTile != null && tile == request.MustDifferFromTile)
                list.Fail(PlacementCheck.DifferentRoom, "different-room-fail");
            else
                list.Pass(PlacementCheck.DifferentRoom, "different-room-ok");

            FixtureReservationConflict authoredConflict;
            if (FixtureReservationRegistry.TryGetConflict(request.Footprint, snappedPosition, rotation, out authoredConflict))
                list.Fail(PlacementCheck.ReservationConflict, FormatReservationConflict(authoredConflict));
            else
                list.Pass(PlacementCheck.ReservationConflict, "reservation-conflict-ok");

            // The route query runs only when every earlier authored check passed; otherwise it is
            // marked skipped, so a rejected pose costs no route proof.
            if (request.RequirePlayerRoute)
            {
                if (list.HasFailure)
                    list.Skip(PlacementCheck.PlayerRoute, "player-route-skipped");
                else if (!InteriorAnchorService.TryProvePlayerRoute(FrontSpot(request, snappedPosition, authoredForward), out route))
                    list.Fail(PlacementCheck.PlayerRoute, "no-player-route " + route.Describe());
                else
                    list.Pass(PlacementCheck.PlayerRoute, "player-route-ok " + route.Describe());
            }

            result = list.Build();
            return result.Passed;
        }

        /// <summary>
        /// Records the failure and builds the result in one step. It always returns false so
        /// callers can return its value directly.
        /// </summary>
        private static bool Reject(ref Checklist list, PlacementCheck check, string reason, out PlacementValidationResult result)
        {
            list.Fail(check, reason);
            result = list.Build();
            return false;
        }

        /// <summary>
        /// Floor support applies when the request asks for floor contact, or when the role is one
        /// of the floor-standing roles listed, whatever the flag says.
        /// </summary>
        private static bool RequiresFloorSupport(InteriorPlacementRequest request)
        {
            return request.RequireFloorContact ||
                   request.Role == InteriorPlacementRole.Corpse ||
                   request.Role == InteriorPlacementRole.VaultWallOrFloorSafe ||
                   request.Role == InteriorPlacementRole.BreachRoomProp ||
                   request.Role == InteriorPlacementRole.LargeFloorFixtureBackToWall ||
                   request.Role == InteriorPlacementRole.FreeStandingFloorProp;
        }


        /// <summary>
        /// Names the existing reservation's label and source in quotes so a log line shows which
        /// fixture holds the space.
        /// </summary>
        private static string FormatReservationConflict(FixtureReservationConflict conflict)
        {
            return "reservation-conflict-fail existing-label='" + conflict.ExistingLabel + "' existing-source='" + conflict.ExistingSource + "'";
        }
        /// <summary>
        /// A tile counts as an entrance tile when its name contains StartRoom, Entrance or
        /// EntryRoom in any letter case. It also counts when any entrance lies at least 0.5 m
        /// inside its bounds on X and Z, or lies within 4 m horizontally of the tile centre. A null
        /// tile is never an entrance tile.
        /// </summary>
        internal static bool IsEntranceTile(DunGen.Tile tile, IReadOnlyList<Vector3> entrances)
        {
            if (tile == null) return false;
            string tileName = tile.name ?? string.Empty;
            if (Contains(tileName, "StartRoom") || Contains(tileName, "Entrance") || Contains(tileName, "EntryRoom"))
                return true;

            if (entrances == null) return false;
            for (int i = 0; i < entrances.Count; i++)
            {
                if (ContainsXZ(tile.Bounds, entrances[i], 0.50f))
                    return true;
                if (InteriorAnchorService.HorizontalDistance(tile.Bounds.center, entrances[i]) < 4.0f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a flat unit direction. It uses the footprint's rotated local front first, then
        /// the rotation's own forward, and then world forward. A local front pointing straight up
        /// flattens to zero, so the rotation's forward is used instead.
        /// </summary>
        private static Vector3 GetFixtureForward(InteriorPlacementRequest request, Quaternion rotation)
        {
            Vector3 fallback = rotation * Vector3.forward;
            Vector3 front = rotation * request.Footprint.LocalFront;
            front.y = 0f;
            if (front.sqrMagnitude >= 1e-06f) return front.normalized;
            fallback.y = 0f;
            if (fallback.sqrMagnitude >= 1e-06f) return fallback.normalized;
            return Vector3.forward;
        }

        /// <summary>
        /// The spot lies 55% of the footprint's front clearance ahead of the position. A front
        /// clearance of 1.0 puts it 0.55 m ahead, which is also the centre of the box
        /// HasFrontClearance tests, less that box's height.
        /// </summary>
        private static Vector3 FrontSpot(InteriorPlacementRequest request, Vector3 position, Vector3 front)
        {
            return position + front * (request.Footprint.FrontClearance * 0.55f);
        }

        /// <summary>
        /// The interaction point must be on the NavMesh within 2 m. The path runs from that sampled
        /// point to the NavMesh point nearest the fixture position.
        /// </summary>
        private static bool Reachable(Vector3 position, Vector3 interactionPoint)
        {
            NavMeshHit interactHit;
            if (!NavMesh.SamplePosition(interactionPoint, out interactHit, 2.0f, NavMesh.AllAreas))
                return false;

            NavMeshHit originHit;
            // When no NavMesh lies within 2.5 m of the fixture position, the check passes on the
            // interaction sample alone.
            if (!NavMesh.SamplePosition(position, out originHit, 2.5f, NavMesh.AllAreas))
                return true;

            NavMeshPath path = new NavMeshPath();
            InteriorAnchorService.RecordNavMeshPathCalculation();
            // Passes only when a complete path exists; a partial path counts as unreachable.
            return NavMesh.CalculatePath(interactHit.position, originHit.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// Three checks in order. The point must lie within the room bounds widened by 0.35 m, sit
        /// between 0.05 m and 2.85 m above the position, and lie at most 3.1 m from the floor
        /// resolved from 0.35 m above it.
        /// </summary>
        private static bool HasInteractionPointSanity(Bounds roomBounds, Vector3 position, Vector3 interactionPoint, bool wantDetail, out string reason)
        {
            if (!ContainsXZ(roomBounds, interactionPoint, -0.35f))
            {
                reason = wantDetail ? string.Format("xz-outside point=({0:0.00},{1:0.00})", interactionPoint.x, interactionPoint.z) : null;
                return false;
            }
            float heightFromPosition = interactionPoint.y - position.y;
            if (heightFromPosition < 0.05f || heightFromPosition > 2.85f)
            {
                reason = wantDetail ? string.Format("height-from-position={0:0.00}", heightFromPosition) : null;
                return false;
            }
            Vector3 probe = InteriorAnchorService.ResolveFloorPosition(interactionPoint + Vector3.up * 0.35f);
            float floorGap = Mathf.Abs(interactionPoint.y - probe.y);
            if (floorGap > 3.1f)
            {
                reason = wantDetail ? string.Format("floor-gap={0:0.00}", floorGap) : null;
                return false;
            }
            reason = wantDetail ? string.Format("height={0:0.00} floor-gap={1:0.00}", heightFromPosition, floorGap) : null;
            return true;
        }

        /// <summary>
        /// Fires a centre ray from 0.65 m above the position, 2.25 m down, and then one ray at each
        /// footprint corner. Every hit must be non-prop geometry, and the corners must stay within
        /// 0.3 m of the centre hit height. The delta output is the centre gap, or the height above
        /// the tile plane when that test fails.
        /// </summary>
        private static bool HasStableFloorSupport(InteriorPlacementRequest request, DunGen.Tile tile, Vector3 position, Quaternion rotation, bool wantDetail, out float delta, out string detail)
        {
            delta = 0f;
            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 centerStart = position + Vector3.up * 0.65f;
            InteriorAnchorService.RecordPhysicsQuery(1);
            RaycastHit centerHit;
            // The reported delta is 99 when no floor was hit at all.
            if (!Physics.Raycast(centerStart, Vector3.down, out centerHit, 2.25f, mask, QueryTriggerInteraction.Ignore))
            {
                delta = 99f;
                detail = "no-hit";
                return false;
            }
            delta = Mathf.Abs(centerHit.point.y - position.y);
            // The centre hit may be at most 0.38 m above or below the position.
            if (delta > 0.38f)
            {
                detail = "center-gap";
                return false;
            }
            // A floor normal whose dot with up is at or below 0.45 is tilted more than about 63
            // degrees and counts as a slope.
            if (Vector3.Dot(centerHit.normal, Vector3.up) <= 0.45f)
            {
                detail = "sloped";
                return false;
            }
            float tileFloorY;
            if (TileFloorPlane.TryResolve(tile, out tileFloorY) && TileFloorPlaneMath.IsAboveFloorPlane(centerHit.point.y, tileFloorY, 0.35f))
            {
                delta = centerHit.point.y - tileFloorY;
                detail = wantDetail ? string.Format("above-tile-floor plane={0:0.00} hit={1}", tileFloorY, centerHit.collider != null ? centerHit.collider.name : "<null>") : "above-tile-floor";
                return false;
            }
            // Standing on a rigidbody, grabbable item, trigger, lock or terminal object does not
            // count as floor.
            if (IsPropSupportSurface(centerHit.collider))
            {
                detail = wantDetail ? "prop-surface hit=" + (centerHit.collider != null ? centerHit.collider.name : "<null>") : "prop-surface";
                return false;
            }

            Vector3 footprint = request.Footprint.Size;
            // For a footprint 1.0 m wide, the offset is 0.42 m. A 3.0 m footprint gives 1.26 m,
            // clamped to 0.80; a 0.4 m footprint gives 0.168 m, raised to 0.22.
            float cornerOffsetX = Mathf.Clamp(footprint.x * FloorSupportCornerScale, 0.22f, 0.80f);
            float cornerOffsetZ = Mathf.Clamp(footprint.z * FloorSupportCornerScale, 0.22f, 0.80f);
            Vector3 right = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;
            right.y = 0f;
            forward.y = 0f;
            // Flattened axes fall back to world axes when the rotation points straight up or down.
            if (right.sqrMagnitude < 1e-06f) right = Vector3.right; else right.Normalize();
            if (forward.sqrMagnitude < 1e-06f) forward = Vector3.forward; else forward.Normalize();
            // The loop visits the four corners, with the signs sx and sz each taking -1 and +1.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    Vector3 cornerStart = centerStart + right * (cornerOffsetX * sx) + forward * (cornerOffsetZ * sz);
                    InteriorAnchorService.RecordPhysicsQuery(1);
                    RaycastHit cornerHit;
                    if (!Physics.Raycast(cornerStart, Vector3.down, out cornerHit, 2.25f, mask, QueryTriggerInteraction.Ignore))
                    {
                        detail = wantDetail ? string.Format("corner-no-hit sx={0} sz={1}", sx, sz) : "corner-no-hit";
                        return false;
                    }
                    // Corners are compared with the centre hit, not with the position, so a
                    // uniformly sloped offset passes while a drop under one corner fails.
                    if (Mathf.Abs(cornerHit.point.y - centerHit.point.y) > FloorSupportEdgeToleranceM)
                    {
                        detail = wantDetail ? string.Format("corner-edge sx={0} sz={1} gap={2:0.00}", sx, sz, Mathf.Abs(cornerHit.point.y - centerHit.point.y)) : "corner-edge";
                        return false;
                    }
                    if (IsPropSupportSurface(cornerHit.collider))
                    {
                        detail = wantDetail ? "corner-prop hit=" + (cornerHit.collider != null ? cornerHit.collider.name : "<null>") : "corner-prop";
                        return false;
                    }
                }
            }
            detail = "floor";
            return true;
        }

        /// <summary>
        /// Casts from 0.25 m above the point, 1.25 m down, so floors down to 1.0 m below the point
        /// can be found. A found floor must still be within 0.85 m, flat enough, and not a prop.
        /// The delta stays 99 when nothing is hit.
        /// </summary>
        private static bool TrySnapAuthoredPoseToFloor(Vector3 position, out Vector3 floorPosition, out float delta, out string detail)
        {
            floorPosition = position;
            delta = 99f;
            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 start = position + Vector3.up * AuthoredFloorProbeHeightM;
            InteriorAnchorService.RecordPhysicsQuery(1);
            RaycastHit hit;
            if (!Physics.Raycast(start, Vector3.down, out hit, 1.25f, mask, QueryTriggerInteraction.Ignore))
            {
                detail = "center-no-hit";
                return false;
            }

            // The floor position is written before the tolerance and surface tests, so it can hold
            // a hit even when false is returned. The caller only uses it on success.
            floorPosition = hit.point;
            delta = Mathf.Abs(hit.point.y - position.y);
            if (delta > AuthoredFloorSnapToleranceM)
            {
                detail = string.Format("outside-tolerance max={0:0.00}", AuthoredFloorSnapToleranceM);
                return false;
            }
            if (Vector3.Dot(hit.normal, Vector3.up) <= 0.45f)
            {
                detail = "center-sloped";
                return false;
            }
            if (IsPropSupportSurface(hit.collider))
            {
                detail = "center-prop-surface hit=" + (hit.collider != null ? hit.collider.name : "<null>");
                return false;
            }
            detail = "center-floor hit=" + (hit.collider != null ? hit.collider.name : "<null>");
            return true;
        }

        /// <summary>
        /// A slimmer core box than HasBodyClearance uses (30%, 36% and 20% of the footprint against
        /// 46%, 46% and 34%), with no room-bounds test. It only checks that the authored body is
        /// not buried in geometry.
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
            if (forward.sqrMagnitude < 1e-06f)
            {
                reason = "zero-forward";
                return false;
            }

            Vector3 footprint = request.Footprint.Size;
            float halfX = Mathf.Clamp(footprint.x * 0.30f, 0.22f, 0.90f);
            float halfY = Mathf.Clamp(footprint.y * 0.36f, 0.35f, 1.20f);
            float halfZ = Mathf.Clamp(footprint.z * 0.20f, 0.12f, 0.45f);
            // Pushes the box forward by its half-depth, less the back-plane offset (capped at 75%
            // of that half-depth), and never by less than 0.08 m. For halfZ 0.3 and
            // BackPlaneOffset 0.1 this gives 0.2. An offset of 1.0 gives 0.3 minus 0.225, which is
            // 0.075 and is raised to 0.08.
            float backClearance = Mathf.Max(0.08f, halfZ - Mathf.Min(request.Footprint.BackPlaneOffset, halfZ * 0.75f));
            // The box centre sits at least 0.10 m plus its half-height above the position, or
            // higher when the footprint's bottom offset lifts it.
            Vector3 bodyCenter = position + forward.normalized * backClearance + Vector3.up * Mathf.Max(halfY + 0.10f, request.Footprint.BottomOffset + halfY);

            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Quaternion bodyRotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            Vector3 bodyHalfExtents = new Vector3(halfX, halfY, halfZ);
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (Physics.CheckBox(bodyCenter, bodyHalfExtents, bodyRotation, mask, QueryTriggerInteraction.Ignore))
            {
                reason = string.Format("core-embedded center=({0:0.00},{1:0.00},{2:0.00})", bodyCenter.x, bodyCenter.y, bodyCenter.z);
                return false;
            }

            reason = string.Format("core-clear center=({0:0.00},{1:0.00},{2:0.00})", bodyCenter.x, bodyCenter.y, bodyCenter.z);
            return true;
        }

        /// <summary>
        /// A missing collider counts as a prop surface, so a hit without a collider never gives
        /// support.
        /// </summary>
        private static bool IsPropSupportSurface(Collider collider)
        {
            if (collider == null) return true;
            if (collider.attachedRigidbody != null) return true;
            if (collider.GetComponentInParent<GrabbableObject>() != null) return true;
            if (collider.GetComponentInParent<InteractTrigger>() != null) return true;
            if (collider.GetComponentInParent<DoorLock>() != null) return true;
            if (collider.GetComponentInParent<TerminalAccessibleObject>() != null) return true;
            return false;
        }

        /// <summary>
        /// Accepts a wall hit only if a grid of rays around it finds one continuous, flat, upright
        /// surface. The grid spans the given half-extents along the wall's horizontal tangent and
        /// its vertical. Reason names the first failing test.
        /// </summary>
        internal static bool IsStructuralPatch(in RaycastHit hit, Vector2 halfExtents, int mask, out string reason)
        {
            Collider collider = hit.collider;
            if (collider == null) { reason = "no-collider"; return false; }

            Vector3 normal = hit.normal.normalized;
            // A normal with a vertical part of 0.5 or more means the surface leans over 30 degrees
            // from upright and counts as floor or ceiling.
            if (Mathf.Abs(normal.y) >= 0.5f) { reason = "not-wall"; return false; }

            // Tangent runs horizontally along the wall and vertical runs up its face, and both are
            // perpendicular to the normal. They fix the u and v offsets that each sample uses.
            Vector3 tangent = Vector3.Cross(Vector3.up, normal).normalized;
            Vector3 vertical = Vector3.Cross(normal, tangent);
            Vector3 size = collider.bounds.size;
            // Projects the collider's world bounding box onto the two wall axes. A collider under
            // 1 m on both is too small to be a wall.
            float tangentExtent = Mathf.Abs(tangent.x) * size.x + Mathf.Abs(tangent.y) * size.y + Mathf.Abs(tangent.z) * size.z;
            float verticalExtent = Mathf.Abs(vertical.x) * size.x + Mathf.Abs(vertical.y) * size.y + Mathf.Abs(vertical.z) * size.z;
            if (tangentExtent < 1.0f && verticalExtent < 1.0f) { reason = "narrow-collider"; return false; }

            // For half-extents (0.7, 0.5), this gives 7 columns spaced about 0.233 m apart and 5
            // rows at -0.5, -0.25, 0, 0.25 and 0.5.
            int horizontalCount = StructuralPatchAxisCount(halfExtents.x);
            int verticalCount = StructuralPatchAxisCount(halfExtents.y);
            // The base corners at 0.21 and 0.15 are probed as well whenever the patch covers them
            // and either value is missing from the grid. In the example, 0.15 is not a row value,
            // so the four corners are added.
            bool includeHalfSizeCorners = halfExtents.x >= StructuralPatchBaseHalfWidth && halfExtents.y >= StructuralPatchBaseHalfHeight &&
                (!IsStructuralPatchGridValue(StructuralPatchBaseHalfWidth, horizontalCount, halfExtents.x) ||
                 !IsStructuralPatchGridValue(StructuralPatchBaseHalfHeight, verticalCount, halfExtents.y));

            // Ring 0 covers the grid corners, ring 1 the other edge samples, ring 2 the interior,
            // and ring 3 the centre plus any base corners. The patch border is therefore probed
            // before its inside.
            for (int ring = 0; ring < 4; ring++)
            {
                if (ring == 3 && includeHalfSizeCorners)
                {
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float u = (corner & 1) == 0 ? -StructuralPatchBaseHalfWidth : StructuralPatchBaseHalfWidth;
                        float v = (corner & 2) == 0 ? -StructuralPatchBaseHalfHeight : StructuralPatchBaseHalfHeight;
                        if (!ProbeStructuralPatch(in hit, normal, tangent, vertical, u, v, mask, out reason)) return false;
                    }
                }

                for (int vRow = 0; vRow < verticalCount; vRow++)
                {
                    for (int uColumn = 0; uColumn < horizontalCount; uColumn++)
                    {
                        bool edgeColumn = uColumn == 0 || uColumn == horizontalCount - 1;
                        bool edgeRow = vRow == 0 || vRow == verticalCount - 1;
                        // The centre sample is ring 3 even on a one-by-one grid, so every grid
                        // point is probed in exactly one ring.
                        int sampleRing = uColumn == horizontalCount / 2 && vRow == verticalCount / 2 ? 3 :
                            edgeColumn && edgeRow ? 0 : edgeColumn || edgeRow ? 1 : 2;
                        if (sampleRing != ring) continue;
                        float u = StructuralPatchAxisValue(uColumn, horizontalCount, halfExtents.x);
                        float v = StructuralPatchAxisValue(vRow, verticalCount, halfExtents.y);
                        if (!ProbeStructuralPatch(in hit, normal, tangent, vertical, u, v, mask, out reason)) return false;
                    }
                }
            }

            reason = "pass";
            return true;
        }

        /// <summary>
        /// Always odd, so 0 is a grid value and the spacing never exceeds 0.3 m. The 0.0001 keeps
        /// an exact multiple from rounding up: half 0.6 gives 5 samples, not 7, even when 0.6
        /// divided by 0.3 comes out slightly above 2 in float.
        /// </summary>
        private static int StructuralPatchAxisCount(float half)
        {
            // Zero, negative or NaN half-extents give one sample at the centre.
            if (!(half > 0f)) return 1;
            return 2 * (int)Math.Ceiling(half / StructuralPatchMaximumSpacing - 0.0001f) + 1;
        }

        /// <summary>
        /// Spreads count samples evenly from -half to +half. Index 0 of 5 over half 0.5 gives -0.5,
        /// and index 4 gives 0.5.
        /// </summary>
        private static float StructuralPatchAxisValue(int index, int count, float half)
        {
            return count > 1 ? -half + (index * ((2f * half) / (count - 1))) : 0f;
        }

        /// <summary>
        /// Matches within 0.0001 to absorb float error in the spacing.
        /// </summary>
        private static bool IsStructuralPatchGridValue(float value, int count, float half)
        {
            for (int index = 0; index < count; index++)
                if (Mathf.Abs(StructuralPatchAxisValue(index, count, half) - value) < 0.0001f) return true;
            return false;
        }

        /// <summary>
        /// Starts 0.3 m in front of the wall at offset (u, v) and casts back 0.4 m, reaching 0.1 m
        /// past the hit plane. The sample must hit, land within 0.08 m of that plane, and have a
        /// normal within about 18 degrees of the original.
        /// </summary>
        private static bool ProbeStructuralPatch(in RaycastHit hit, Vector3 normal, Vector3 tangent, Vector3 vertical,
            float u, float v, int mask, out string reason)
        {
            Vector3 sampleStart = hit.point + (tangent * u) + (vertical * v) + (normal * StructuralPatchMaximumSpacing);
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (!Physics.Raycast(sampleStart, -normal, out RaycastHit sampleHit,
                    StructuralPatchMaximumSpacing + StructuralPatchSurfaceTolerance, mask, QueryTriggerInteraction.Ignore))
            {
                reason = "sample-miss"; return false;
            }
            if (Mathf.Abs(Vector3.Dot(sampleHit.point - hit.point, normal)) > StructuralPatchPlaneTolerance)
            {
                reason = "off-plane"; return false;
            }
            if (Vector3.Dot(sampleHit.normal, normal) < 0.95f)
            {
                reason = "normal-tilt"; return false;
            }
            reason = "pass";
            return true;
        }
        /// <summary>
        /// On success, describes the shortest accepted doorway walk. On failure, it holds the
        /// doorway, status and length of the last doorway tried before any success, with no NavMesh
        /// endpoints.
        /// </summary>
        internal readonly struct DoorwayApproachResult
        {
            internal readonly DunGen.Doorway Doorway;
            internal readonly NavMeshPathStatus Status;
            internal readonly float Length;

            // The pair whose proof produced this result: the doorway-side point and the
            // fixture-side point, both snapped onto the NavMesh.
            internal readonly Vector3 StartOnNavMesh;
            internal readonly Vector3 TargetOnNavMesh;

            /// <summary>
            /// Number of path corners read from the engine, including the path's own start and end
            /// points.
            /// </summary>
            internal readonly int CornerCount;

            /// <summary>
            /// Straight-line distance between the same two ground-snapped endpoints whose path
            /// proof produced <see cref="Length"/>, captured on the accepted candidate only.
            /// </summary>
            internal readonly float StraightLineDistance;

            internal DoorwayApproachResult(DunGen.Doorway doorway, NavMeshPathStatus status, float length,
                Vector3 startOnNavMesh = default(Vector3), Vector3 targetOnNavMesh = default(Vector3),
                int cornerCount = 0, float straightLineDistance = 0f)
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
        /// Reusable buffers for the one unavoidable dynamic path query a proposed pose needs. The
        /// corner buffer is grown when the engine reports it truncated it; never by assumption.
        /// </summary>
        internal sealed class ApproachScratch
        {
            /// <summary>
            /// Reused across calls; corners are cleared before every path calculation.
            /// </summary>
            internal readonly NavMeshPath Path = new NavMeshPath();
            /// <summary>
            /// Replaced, not resized, when it grows, so callers must read it after ReadCorners
            /// returns.
            /// </summary>
            internal Vector3[] Corners = new Vector3[32];

            /// <summary>
            /// A count equal to the buffer length may mean the corners were cut off, so the buffer
            /// is doubled and read again. A path of 40 corners fills 32, grows to 64 and returns
            /// 40; a path of exactly 32 also triggers one growth.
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
        /// Proves that at least one used doorway of the tile has a complete and reasonably direct
        /// NavMesh walk to the fixture's approach point, keeping the shortest such walk.
        /// </summary>
        internal static bool HasDoorwayApproachPath(InteriorPlacementRequest request, DunGen.Tile tile,
            Vector3 position, Quaternion rotation, ApproachScratch scratch,
            out DoorwayApproachResult approach, out string reason)
        {
            // Fails at once when the tile is null or has no used doorways, and then reports
            // no-used-doorway.
            approach = new DoorwayApproachResult(null, NavMeshPathStatus.PathInvalid, 0f);
            reason = "no-used-doorway";
            if (tile == null || tile.UsedDoorways == null || tile.UsedDoorways.Count == 0) return false;

            int mask = ResolveStaticMask();
            Vector3 front = GetFixtureForward(request, rotation);
            bool freeStanding = request.Role == InteriorPlacementRole.FreeStandingFloorProp;
            // A free-standing prop is approached at its centre, with a sample radius of at least
            // 0.5 m or its clearance ring. Other fixtures are approached at their front spot with
            // a 0.5 m radius.
            Vector3 approachStart = freeStanding ? position : FrontSpot(request, position, front);
            float radius = freeStanding ? Mathf.Max(0.5f, request.FreeStandingClearanceRadiusMeters) : 0.5f;
            // The approach point must be grounded and on the NavMesh. From here on approachStart
            // is the grounded point, and startHit is its NavMesh projection.
            if (!TryGroundApproachPoint(approachStart, mask, out approachStart) ||
                !NavMesh.SamplePosition(approachStart, out NavMeshHit startHit, radius, NavMesh.AllAreas)) { reason = freeStanding ? "centre-off-navmesh" : "front-off-navmesh"; return false; }

            float bestLength = float.PositiveInfinity;
            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                DunGen.Doorway doorway = tile.UsedDoorways[i];
                if (doorway == null) continue;

                // The doorway normal, flattened onto the floor plane.
                Vector3 normal = -doorway.transform.forward;
                normal.y = 0f;
                // A doorway facing straight up or down has no usable floor direction and is
                // skipped.
                if (normal.sqrMagnitude < 0.001f) continue;
                normal.Normalize();

                // Sample one metre inward of the aperture.
                Vector3 target = doorway.transform.position + (normal * DoorwayApproachInwardMeters);
                NavMeshPathStatus doorwayStatus = NavMeshPathStatus.PathInvalid;
                string failureReason = "doorway-off-navmesh";
				float routeLength = 0f;
                Vector3 targetGround;
                if (TryGroundApproachPoint(target, mask, out targetGround) &&
                    NavMesh.SamplePosition(targetGround, out NavMeshHit doorwayHit, DoorwayApproachSampleRadiusMeters, NavMesh.AllAreas))
                {
                    // Clears corners left over from the previous doorway, since the path object is
                    // shared.
                    scratch.Path.ClearCorners();
                    InteriorAnchorService.RecordNavMeshPathCalculation();
                    bool calculated = NavMesh.CalculatePath(doorwayHit.position, startHit.position, NavMesh.AllAreas, scratch.Path);
                    // The status is read even when CalculatePath returned false, so the failure
                    // record shows what the engine reported.
                    doorwayStatus = scratch.Path.status;
                    failureReason = "path-incomplete";
                    if (calculated && doorwayStatus == NavMeshPathStatus.PathComplete)
                    {
                        // Measure the walk from the grounded doorway point through every corner
                        // to the grounded approach point.
                        int cornerCount = scratch.ReadCorners();
                        failureReason = "endpoint-blocked";
                        // The walk is measured from the grounded doorway point to the grounded
                        // approach point through every engine corner, not between the
                        // NavMesh-snapped ends.
                        Vector3 previousCorner = targetGround;
                        for (int c = 0; c <= cornerCount; c++)
                        {
                            Vector3 corner = c < cornerCount ? scratch.Corners[c] : approachStart;
                            routeLength += Vector3.Distance(previousCorner, corner);
                            previousCorner = corner;
                        }
                        // A route may exceed its own straight line, but this bound rejects a walk
                        // through the far side of the tile while leaving an ordinary detour accepted.
                        float pathStraight = Vector3.Distance(doorwayHit.position, startHit.position);
                        // The walk may be at most three times the straight distance plus 6 m. A 4
                        // m straight line allows up to 18 m.
                        bool routeWithinBound = routeLength <= 3f * pathStraight + 6f;
                        if (!routeWithinBound) failureReason = "path-too-indirect";
                        // The grounded approach point must also have room for a standing body.
                        if (routeWithinBound && cornerCount > 0 && IsApproachEndpointClear(approachStart, -front, mask))
                        {
                            // A route no shorter than the best one so far is dropped without
                            // touching the failure record.
                            if (routeLength >= bestLength) continue;
                            bestLength = routeLength;
                            approach = new DoorwayApproachResult(doorway, doorwayStatus, routeLength,
                                doorwayHit.position, startHit.position, cornerCount, pathStraight);
                            continue;
                        }
                    }
                }

                // Failure details are kept only while no doorway has succeeded, so a later failure
                // never overwrites a found route or its pass reason.
                if (float.IsPositiveInfinity(bestLength))
                {
                    approach = new DoorwayApproachResult(doorway, doorwayStatus, routeLength);
                    reason = failureReason;
                }
                // Only failing doorways reach this point, because accepted and dropped routes
                // continue the loop before it.
                if (DetailedLogging)
                {
                    TelleTec.CoreDiagnostics.Log?.LogDebug(string.Format(
                        "[ZENRIRIX.InteriorPlacement] APPROACH_REJECT tile='{0}' doorway='{1}' status={2} length={3:0.00} reason={4}",
                        tile.name, doorway.name, doorwayStatus, routeLength, failureReason));
                }
            }

            // Succeeds when at least one doorway produced an accepted route.
            if (float.IsPositiveInfinity(bestLength)) return false;
            reason = "pass";
            return true;
        }

        /// <summary>
        /// Casts from 0.25 m above the point, 2.5 m down, so ground up to 2.25 m below the point
        /// can be found. Surfaces tilted more than 60 degrees are refused. On success only the
        /// height changes; on failure the point comes back unchanged.
        /// </summary>
        private static bool TryGroundApproachPoint(Vector3 point, int mask, out Vector3 ground)
        {
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (Physics.Raycast(point + Vector3.up * AuthoredFloorProbeHeightM, Vector3.down, out RaycastHit hit,
                    2.5f, mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.5f)
            {
                ground = new Vector3(point.x, hit.point.y, point.z);
                return true;
            }
            ground = point;
            return false;
        }

        /// <summary>
        /// Checks that a body-sized box standing on the grounded point is clear of static geometry.
        /// </summary>
        private static bool IsApproachEndpointClear(Vector3 point, Vector3 direction, int mask)
        {
            // A 1 by 2 by 1 m box centred 1.02 m above the ground. Its bottom sits 0.02 m above
            // the floor, so the floor itself does not count as an obstruction.
            if (!TryGroundApproachPoint(point, mask, out point)) return false;
            Vector3 center = point + Vector3.up * 1.02f;
            Vector3 half = new Vector3(0.5f, 1.0f, 0.5f);
            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.CheckBox(center, half,
                Quaternion.LookRotation(direction, Vector3.up), mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns -1, meaning every layer, when no StartOfRound instance exists.
        /// </summary>
        private static int ResolveStaticMask()
        {
            StartOfRound round = StartOfRound.Instance;
            return round != null ? round.collidersAndRoomMaskAndDefault : -1;
        }

        /// <summary>
        /// The fixture must face within about 63 degrees of the flattened wall normal. A ray cast
        /// backward from 0.18 m in front, at the clamped interaction height, must then hit a
        /// surface whose flattened normal is within about 70 degrees of that normal.
        /// </summary>
        private static bool HasBackWallContact(InteriorPlacementRequest request, Vector3 position, Quaternion rotation, Vector3 wallNormal, bool wantDetail, out string reason, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Vector3 front = GetFixtureForward(request, rotation);
            Vector3 normal = wallNormal;
            normal.y = 0f;
            if (normal.sqrMagnitude < AuthoredFloorProbeHeightM)
            {
                reason = "no-normal";
                return false;
            }
            normal.Normalize();
            float facingDot = front.sqrMagnitude >= 1e-06f ? Vector3.Dot(front, normal) : 0f;
            if (facingDot < 0.45f)
            {
                reason = wantDetail ? string.Format("normal-mismatch dot={0:0.00}", facingDot) : "normal-mismatch";
                return false;
            }

            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            // For a back-plane offset of 0.3, the ray reaches 0.85 m. Since it starts 0.18 m in
            // front, the wall must lie within 0.67 m behind the position.
            float maxDistance = Mathf.Clamp(request.Footprint.BackPlaneOffset + 0.55f, 0.45f, 1.40f);
            Vector3 origin = position + front * 0.18f + Vector3.up * Mathf.Clamp(request.Footprint.InteractionHeight, 0.55f, 1.45f);
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (!Physics.Raycast(origin, -front, out hit, maxDistance, mask, QueryTriggerInteraction.Ignore))
            {
                reason = "no-surface";
                return false;
            }

            Vector3 hitNormal = hit.normal;
            hitNormal.y = 0f;
            float hitDot = hitNormal.sqrMagnitude >= 1e-06f ? Vector3.Dot(hitNormal.normalized, normal) : 0f;
            if (hitDot < 0.35f)
            {
                reason = wantDetail ? string.Format("surface-normal-mismatch dot={0:0.00}", hitDot) : "surface-normal-mismatch";
                return false;
            }
            reason = wantDetail ? string.Format("surface distance={0:0.00}", hit.distance) : "surface";
            return true;
        }

        /// <summary>
        /// The box centre sits at the front spot at interaction height. For Size.x 2.0 and
        /// FrontClearance 1.0, the half-extents are (0.72, 0.62, 0.45), so the box spans 0.10 m to
        /// 1.00 m in front of the fixture.
        /// </summary>
        private static bool HasFrontClearance(InteriorPlacementRequest request, Vector3 position, Quaternion rotation, Vector3 forward)
        {
            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 center = position + forward * (request.Footprint.FrontClearance * 0.55f) + Vector3.up * request.Footprint.InteractionHeight;
            Vector3 half = new Vector3(Mathf.Max(0.35f, request.Footprint.Size.x * 0.36f), 0.62f, Mathf.Max(0.35f, request.Footprint.FrontClearance * 0.45f));
            // Falls back to the fixture rotation when forward is zero.
            Quaternion boxRotation = forward.sqrMagnitude >= 1e-06f ? Quaternion.LookRotation(forward, Vector3.up) : rotation;
            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.CheckBox(center, half, boxRotation, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tests a box the size of the footprint, widened by the clearance radius on each
        /// horizontal side and lifted 0.05 m off the floor. Size (1, 1, 1) with radius 0.5 gives
        /// half-extents (1.0, 0.5, 1.0).
        /// </summary>
        private static bool HasFreeStandingClearance(InteriorPlacementRequest request, Vector3 position, Quaternion rotation)
        {
            int mask = ResolveStaticMask();

            float floorY = position.y;
            InteriorAnchorService.RecordPhysicsQuery(1);
            // A floor hit within 0.3 m above or below the position can only raise floorY, never
            // lower it below the position.
            if (Physics.Raycast(position + Vector3.up * 0.30f, Vector3.down, out var floorHit, 0.6f,
                                mask, QueryTriggerInteraction.Ignore))
            {
                floorY = Mathf.Max(floorY, floorHit.point.y);
            }

            Vector3 size = request.Footprint.Size;
            float radius = Mathf.Max(0f, request.FreeStandingClearanceRadiusMeters);
            Vector3 center = new Vector3(position.x,
                                         floorY + (size.y * 0.5f) + 0.05f,
                                         position.z);
            Vector3 half = new Vector3((size.x * 0.5f) + radius,
                                       size.y * 0.5f,
                                       (size.z * 0.5f) + radius);

            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.CheckBox(center, half, rotation, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The body box is larger than the authored one, and its centre must stay at least 0.05 m
        /// inside the room on X and Z before any physics query runs.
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
            if (forward.sqrMagnitude < 1e-06f)
            {
                reason = "zero-forward";
                return false;
            }

            Vector3 footprint = request.Footprint.Size;
            float halfX = Mathf.Clamp(footprint.x * 0.46f, 0.28f, 1.40f);
            float halfY = Mathf.Clamp(footprint.y * 0.46f, 0.45f, 1.80f);
            float halfZ = Mathf.Clamp(footprint.z * 0.34f, 0.18f, 0.75f);
            // The same forward offset rule as the authored body box, with a smaller 0.05 m lift
            // below.
            float backClearance = Mathf.Max(0.08f, halfZ - Mathf.Min(request.Footprint.BackPlaneOffset, halfZ * 0.75f));
            Vector3 bodyCenter = position + forward.normalized * backClearance + Vector3.up * Mathf.Max(halfY + 0.05f, request.Footprint.BottomOffset + halfY);

            if (!ContainsXZ(roomBounds, bodyCenter, 0.05f))
            {
                reason = "outside-room";
                return false;
            }

            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Quaternion bodyRotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            Vector3 bodyHalfExtents = new Vector3(halfX, halfY, halfZ);
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (Physics.CheckBox(bodyCenter, bodyHalfExtents, bodyRotation, mask, QueryTriggerInteraction.Ignore))
            {
                reason = wantDetail ? string.Format("blocked center=({0:0.00},{1:0.00},{2:0.00})", bodyCenter.x, bodyCenter.y, bodyCenter.z) : "blocked";
                return false;
            }
            reason = wantDetail ? string.Format("clear center=({0:0.00},{1:0.00},{2:0.00})", bodyCenter.x, bodyCenter.y, bodyCenter.z) : "clear";
            return true;
        }

        /// <summary>
        /// Tests horizontal distance only: each doorway's height is set to the position's height
        /// before measuring. A tile with no used doorways never blocks.
        /// </summary>
        private static bool BlocksDoorway(DunGen.Tile tile, Vector3 position)
        {
            if (tile?.UsedDoorways == null) return false;
            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                DunGen.Doorway doorway = tile.UsedDoorways[i];
                if (doorway == null) continue;
                Vector3 doorPoint = doorway.transform.position;
                doorPoint.y = position.y;
                if (Vector3.Distance(doorPoint, position) < 1.85f) return true;
            }
            return false;
        }

        /// <summary>
        /// Sights from 0.15 m above the position to 0.85 m above the target. Any non-trigger
        /// collider on the mask in between fails the check.
        /// </summary>
        private static bool HasLineOfSight(Vector3 from, Vector3 to)
        {
            StartOfRound round = StartOfRound.Instance;
            int mask = round != null ? round.collidersAndRoomMaskAndDefault : Physics.AllLayers;
            Vector3 a = from + Vector3.up * 0.15f;
            Vector3 b = to + Vector3.up * AuthoredFloorSnapToleranceM;
            InteriorAnchorService.RecordPhysicsQuery(1);
            return !Physics.Linecast(a, b, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// A positive inset shrinks the bounds on every side and a negative one enlarges them.
        /// Height is never tested.
        /// </summary>
        private static bool ContainsXZ(Bounds bounds, Vector3 point, float inset)
        {
            return point.x >= bounds.min.x + inset && point.x <= bounds.max.x - inset &&
                   point.z >= bounds.min.z + inset && point.z <= bounds.max.z - inset;
        }

        /// <summary>
        /// Case-insensitive substring test. The value must not be null, which is why IsEntranceTile
        /// replaces a null name with an empty string.
        /// </summary>
        private static bool Contains(string value, string token) { return value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0; }
    }
}
