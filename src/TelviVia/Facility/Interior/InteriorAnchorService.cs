/*
 * Picks a dungeon tile to host a contract objective and answers whether points and tiles can be
 * reached from the facility's interior entrances. Entrance anchors come from live teleports, are
 * dropped onto the floor, and are checked against the dungeon's elevation band and the NavMesh.
 * They are cached only once at least one validates; until then a provisional list is served for a
 * short frame window. Per-tile reachability and path distance are cached per dungeon, with the
 * mineshaft lift's bottom landing as an optional second origin and a fail-open latch that can
 * suspend the reachability veto. Every cache is wiped when the dungeon's tile set changes or on
 * ResetRunState, and tile selection ranks candidates built from these cached verdicts.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using DunGen.Graph;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Experimental.AI;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Facility.Interior.Placement.Authored;
using TelleTec;

namespace TelviVia.Facility.Interior
{
    /// <summary>
    /// All state is static, so every caller shares one set of caches, latches and one NavMeshQuery.
    /// Most entry points call EnsureDungeonCacheFresh before reading, so a verdict taken from an
    /// earlier dungeon is not returned.
    /// </summary>
    internal static class InteriorAnchorService
    {
        /// <summary>
        /// Keyed by profile. Only successful selections are ever written, so a profile that found
        /// no tile runs the full candidate scan again on every TryGetInteriorTile call.
        /// </summary>
        private static readonly Dictionary<InteriorSelectionProfile, CachedSelection> CachedSelections = new Dictionary<InteriorSelectionProfile, CachedSelection>();
        /// <summary>
        /// Nearest estimated path distance per tile from the entrance origins.
        /// EnsureTileEntranceCache and the restore loop in ReplaceProvisionalEntranceAnchors always
        /// write it together with CachedTileEntranceReachable, so callers index both directly once
        /// the tile is ensured.
        /// </summary>
        private static readonly Dictionary<Tile, float> CachedTileEntrancePathDistances = new Dictionary<Tile, float>();
        /// <summary>
        /// A key's presence means the tile was evaluated; its value is whether a complete NavMesh
        /// path reached it. Tiles whose bounds hold an anchor are stored as true without any
        /// pathing.
        /// </summary>
        private static readonly Dictionary<Tile, bool> CachedTileEntranceReachable = new Dictionary<Tile, bool>();
        /// <summary>
        /// Tiles credited as reachable because an anchor lies inside them. Snapshots skip them, and
        /// tallies pass their membership to the policy, because their verdict was never
        /// path-proven.
        /// </summary>
        private static readonly HashSet<Tile> CachedEntranceAnchorTiles = new HashSet<Tile>();

        // The mineshaft lift's bottom landing, measured once this round. Round-scoped like every
        // interior cache and wiped with it; invalidated again whenever the entrance anchors are
        // replaced, and inputs-keyed so a lift instance swap or a freshly resolved terminal point
        // re-decides it.
        private static LiftOriginInputs LiftOriginDecidedInputs;
        /// <summary>
        /// True only when DecideLiftOrigin accepted the lift. When it is false, LiftOriginLanding
        /// and LiftOriginTop hold default.
        /// </summary>
        private static bool LiftOriginUsable;
        private static Vector3 LiftOriginLanding;
        private static Vector3 LiftOriginTop;
        // The measured top endpoint's own player-route relation, decided at most once per lift
        // decision.
        private static bool LiftTopWalkDecided;
        /// <summary>
        /// Cached result of LiftTopHasPlayerRoute. It is meaningful only while LiftTopWalkDecided
        /// is true.
        /// </summary>
        private static bool LiftTopWalked;
        /// <summary>
        /// Per-tile verdicts pathed from one specific landing. They are cleared whenever the lift
        /// is re-decided or forgotten.
        /// </summary>
        private static readonly Dictionary<Tile, bool> CachedTileLiftReachable = new Dictionary<Tile, bool>();

        /// <summary>
        /// Validated anchors. Null means none has validated yet, which AreEntranceAnchorsValidated
        /// reads directly. GetInteriorEntrancePositions hands out copies, so callers cannot alter
        /// this list through its return value.
        /// </summary>
        private static List<Vector3> CachedEntrancePositions;
        /// <summary>
        /// Hash of tile instance IDs from the last EnsureDungeonCacheFresh. Zero also stands for no
        /// dungeon.
        /// </summary>
        private static int CachedDungeonHash;
        // Anchors resolved before any of them validated. Returned for lookups but never cached, so
        // a later lookup re-resolves and validation can engage.
        private static bool LastEntranceResolutionWasProvisional;
        /// <summary>
        /// Fail-open latch: while true, IsTileReachable and TryGetPointRoute report every target
        /// reachable. TryRecoverEntranceReachability sets it; ReevaluateReachabilitySuppression,
        /// the validated recompute, a dungeon change or a run reset clears it.
        /// </summary>
        private static bool ReachabilityVetoSuppressed;
        /// <summary>
        /// Lets the refresh step in TryRecoverEntranceReachability run at most once before
        /// suppression. It is re-armed whenever the veto is restored.
        /// </summary>
        private static bool AnchorRefreshAttempted;
        // Once-per-round latches for the anchor rejection warning and the "reachability recompute
        // also empty" warning.
        private static bool AnchorRejectionWarningLogged;
        private static bool ReachabilityRecomputeEmptyLogged;
        // A resolved-but-rejected provisional anchor list a caller may use for a bounded time.
        // Cleared as soon as validated anchors install, or after the re-resolve window lapses.
        private static List<Vector3> ProvisionalEntrancePositions;
        // Frame the provisional list was resolved on.
        private static int ProvisionalEntranceFrame;
        // Frames a provisional anchor list may be served before the entrance lookup re-resolves.
        private const int ProvisionalEntranceReresolveFrames = 30;
        // Two points within this squared distance (0.01 units) of one another are the same
        // physical anchor point.
        private const float PointSetMatchSqrEpsilon = 0.0001f;

        /// <summary>
        /// NavMesh area indices excluded from player routes. PlayerRouteAreaMask clears their bits
        /// from an all-ones mask. For example, JumpArea clears bit 2 (value 4); every other area
        /// stays allowed.
        /// </summary>
        private const int JumpArea = 2;
        private const int EnemiesOnlyArea = 13;
        private const int NonSmartAgentLinkArea = 25;
        private const int PlayerRouteAreaMask = ~((1 << JumpArea) | (1 << EnemiesOnlyArea) | (1 << NonSmartAgentLinkArea));
        /// <summary>
        /// Agent type passed to MapLocation when mapping player-route points.
        /// </summary>
        private const int HumanoidAgentTypeId = 0;
        /// <summary>
        /// Used both as the node pool size of the NavMeshQuery and as the budget of the single
        /// UpdateFindPath call. A search needing more nodes ends as SearchCap.
        /// </summary>
        private const int PlayerRouteSearchNodes = 65535;
        /// <summary>
        /// Capacity of the corridor buffer. A longer corridor is reported as SearchCap instead of
        /// being read partially.
        /// </summary>
        private const int PlayerRouteMaxPolygons = 4096;

        /// <summary>
        /// Diagnostic counters. Only ResetRunState zeroes them; a dungeon change does not.
        /// </summary>
        internal static int NavMeshPathCalculationCount { get; private set; }
        internal static int PhysicsQueryCount { get; private set; }

        /// <summary>
        /// Pairs a tile with its resolved floor point, measured metrics and gate verdict. The
        /// properties forward to those two structs so sorting and logging read one value.
        /// </summary>
        private readonly struct Candidate
        {
            internal readonly Tile Tile;
            internal readonly Vector3 FloorPosition;
            internal readonly InteriorCandidateMetrics Metrics;
            internal readonly InteriorCandidateVerdict Verdict;

            internal Candidate(Tile tile, Vector3 floorPosition, InteriorCandidateMetrics metrics, InteriorCandidateVerdict verdict)
            {
                Tile = tile;
                FloorPosition = floorPosition;
                Metrics = metrics;
                Verdict = verdict;
            }

            internal float Score => Verdict.Score;
            internal float PathDistance => Metrics.PathDistance;
            internal float HorizontalDistance => Metrics.HorizontalDistance;
            internal float NormalizedDepth => Metrics.NormalizedDepth;
            internal float NormalizedBranchDepth => Metrics.NormalizedBranchDepth;
            internal float Area => Metrics.Area;
            internal int DoorwayCount => Metrics.DoorwayCount;
            internal bool IsOnMainPath => Metrics.IsOnMainPath;
        }

        /// <summary>
        /// HasSelection separates a stored result from a default struct. Only entries with true are
        /// ever written.
        /// </summary>
        private readonly struct CachedSelection
        {
            internal readonly InteriorTileSelection Selection;
            internal readonly bool HasSelection;

            internal CachedSelection(InteriorTileSelection selection, bool hasSelection)
            {
                Selection = selection;
                HasSelection = hasSelection;
            }
        }

        /// <summary>
        /// Clears everything EnsureDungeonCacheFresh clears, plus the diagnostic counters. Zeroing
        /// CachedDungeonHash makes the next freshness check wipe again whenever a dungeon is
        /// present.
        /// </summary>
        internal static void ResetRunState()
        {
            CachedSelections.Clear();
            TileRoomClassifierRuntime.ResetRunState();
            CachedTileEntrancePathDistances.Clear();
            CachedTileEntranceReachable.Clear();
            CachedEntranceAnchorTiles.Clear();
            ForgetLiftOrigin();
            CachedTileExcluded.Clear();
            CachedEntrancePositions = null;
            CachedDungeonHash = 0;
            // A new round re-resolves entrances from scratch; never carry a provisional list over.
            LastEntranceResolutionWasProvisional = false;
            ReachabilityVetoSuppressed = false;
            AnchorRefreshAttempted = false;
            AnchorRejectionWarningLogged = false;
            ReachabilityRecomputeEmptyLogged = false;
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
            NavMeshPathCalculationCount = 0;
            PhysicsQueryCount = 0;
        }

        /// <summary>
        /// Per-tile result of InteriorTileExclusionPolicy under the flow name current at first
        /// lookup. It is cleared with the dungeon because the flow can change along with it.
        /// </summary>
        private static readonly Dictionary<Tile, bool> CachedTileExcluded = new Dictionary<Tile, bool>();

        internal static void RecordNavMeshPathCalculation()
        {
            NavMeshPathCalculationCount++;
        }

        /// <summary>
        /// Zero or negative counts are ignored, so the counter never decreases.
        /// </summary>
        internal static void RecordPhysicsQuery(int count = 1)
        {
            if (count > 0)
            {
                PhysicsQueryCount += count;
            }
        }

        /// <summary>
        /// The freshness check runs first so a selection cached for a previous dungeon is never
        /// returned. A miss, or a profile that failed before, runs TrySelectInteriorTile again.
        /// </summary>
        internal static bool TryGetInteriorTile(InteriorSelectionProfile profile, out InteriorTileSelection selection)
        {
            EnsureDungeonCacheFresh();
            if (CachedSelections.TryGetValue(profile, out CachedSelection cached) && cached.HasSelection)
            {
                selection = cached.Selection;
                return true;
            }

            bool found = TrySelectInteriorTile(profile, out selection);
            if (found)
            {
                CachedSelections[profile] = new CachedSelection(selection, true);
            }

            return found;
        }

        /// <summary>
        /// Three tiers: the validated cache, then a provisional list younger than
        /// ProvisionalEntranceReresolveFrames, then a fresh resolution. For example, a provisional
        /// list resolved on frame 100 is served through frame 129 and re-resolved on frame 130.
        /// Every return is a new list, so callers cannot mutate either cache.
        /// </summary>
        internal static List<Vector3> GetInteriorEntrancePositions()
        {
            EnsureDungeonCacheFresh();
            if (CachedEntrancePositions != null)
            {
                return new List<Vector3>(CachedEntrancePositions);
            }

            if (ProvisionalEntrancePositions != null
                && Time.frameCount - ProvisionalEntranceFrame < ProvisionalEntranceReresolveFrames)
            {
                return new List<Vector3>(ProvisionalEntrancePositions);
            }

            List<Vector3> candidates = new List<Vector3>();
            EntranceTeleport[] teleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            for (int teleportIndex = 0; teleportIndex < teleports.Length; teleportIndex++)
            {
                EntranceTeleport teleport = teleports[teleportIndex];
                // Teleports that lead into the building are skipped; only interior-side teleports
                // become candidate anchors.
                if (teleport == null || teleport.isEntranceToBuilding)
                {
                    continue;
                }

                // Uses entrancePoint when it is assigned, else the teleport's own transform. The
                // point is then dropped onto the floor by raycast, or kept raw if nothing is hit.
                Transform candidate = teleport.entrancePoint != null ? teleport.entrancePoint : teleport.transform;
                candidates.Add(ResolveFloorPosition(candidate.position));
            }

            if (candidates.Count == 0)
            {
                // With no interior teleport found, RoundManager's main entrance position becomes
                // the only candidate. It still has to pass the same validation below.
                candidates.Add(RoundManager.FindMainEntrancePosition(false, false));
            }

            List<Vector3> validated = FilterValidEntrancePositions(candidates);
            if (validated.Count == 0)
            {
                // Nothing validated yet: keep returning what resolution produced, but do not cache
                // it, so the next lookup re-resolves once the real anchors are authoritative.
                LastEntranceResolutionWasProvisional = true;
                ProvisionalEntrancePositions = candidates;
                ProvisionalEntranceFrame = Time.frameCount;
                return new List<Vector3>(candidates);
            }

            // A provisional round may already have pathed tile verdicts from unvalidated anchors.
            // Those verdicts must be dropped or repaired rather than left beside a simple install.
            if (LastEntranceResolutionWasProvisional)
            {
                ReplaceProvisionalEntranceAnchors(validated);
            }
            else
            {
                InstallValidatedEntranceAnchors(validated);
            }
            return new List<Vector3>(CachedEntrancePositions);
        }

        /// <summary>
        /// Does nothing once anchors are validated. Otherwise a provisional list from an earlier
        /// frame is dropped, so the lookup resolves at once instead of waiting out the frame
        /// window. A list from the current frame is still served.
        /// </summary>
        internal static void ReresolveProvisionalEntranceAnchors()
        {
            EnsureDungeonCacheFresh();
            if (CachedEntrancePositions != null)
            {
                return;
            }

            // A provisional list owned by a finished frame is dropped to force a fresh resolution.
            if (ProvisionalEntranceFrame != Time.frameCount)
            {
                ProvisionalEntrancePositions = null;
            }

            GetInteriorEntrancePositions();
        }

        /// <summary>
        /// Clears the provisional bookkeeping and re-arms the rejection warning. It does not touch
        /// the tile caches; callers clear those themselves when needed.
        /// </summary>
        private static void InstallValidatedEntranceAnchors(List<Vector3> validated)
        {
            LastEntranceResolutionWasProvisional = false;
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
            AnchorRejectionWarningLogged = false;
            CachedEntrancePositions = validated;
        }

        // A provisional round that gained validated anchors. Every verdict pathed from the
        // provisional anchors is dropped and the validated set installed. When the provisional
        // state was suppressed or had reachable tiles, the validated set is probed again: if it
        // proves a reachable tile a suppressed veto is restored, otherwise the provisional
        // reachable verdicts are put back.
        private static void ReplaceProvisionalEntranceAnchors(List<Vector3> validated)
        {
            // The suppression flag and the prior tally are read before anything is cleared,
            // because the clears below erase the data both depend on.
            bool wasSuppressed = ReachabilityVetoSuppressed;
            GetEntranceReachabilityTally(out int priorEvaluated, out int priorReachable);
            // Repair matters only if the provisional round failed open or had proven reachable
            // tiles. With neither, a plain clean install is enough.
            bool repairable = wasSuppressed || priorReachable > 0;

            List<Tile> staleTiles = null;
            Dictionary<Tile, float> staleReachability = null;
            if (repairable)
            {
                // The snapshot must be taken before the clears, since it reads the provisional
                // caches.
                SnapshotProvisionalVerdicts(out staleTiles, out staleReachability);
            }

            CachedTileEntrancePathDistances.Clear();
            CachedTileEntranceReachable.Clear();
            CachedEntranceAnchorTiles.Clear();
            ForgetLiftOrigin();
            InstallValidatedEntranceAnchors(validated);

            if (!repairable)
            {
                return;
            }

            ProbeValidatedReachability(validated, staleTiles);
            GetEntranceReachabilityTally(out int recomputeEvaluated, out int recomputeReachable);
            if (InteriorEntranceAnchorPolicy.DecideValidatedRecompute(
                    wasSuppressed,
                    priorReachable,
                    recomputeEvaluated,
                    recomputeReachable,
                    3) == InteriorEntranceAnchorPolicy.ValidatedRecomputeOutcome.AcceptValidated)
            {
                // The policy can choose restore for a round that was never suppressed. Then the
                // fresh validated verdicts simply stand and nothing is logged.
                if (!wasSuppressed)
                {
                    return;
                }

                ReachabilityVetoSuppressed = false;
                AnchorRefreshAttempted = false;
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.InteriorAnchor] REACHABILITY_FAIL_OPEN_END reason=validated-anchors-proved anchors={validated.Count} tilesEvaluated={recomputeEvaluated} tilesReachable={recomputeReachable}. Restoring the entrance-reachability veto; tile verdicts are now pathed from the validated anchors.");
                return;
            }

            // The re-scan proved nothing either. A suppressed round keeps the veto off; otherwise
            // the provisional reachable verdicts go back in place with their distances.
            if (!wasSuppressed && staleReachability != null)
            {
                // Anchor tiles of the validated set keep their fresh verdict. Every other
                // provisional reachable tile gets true and its saved distance written back,
                // overriding any fresh false from the probe.
                foreach (KeyValuePair<Tile, float> entry in staleReachability)
                {
                    if (entry.Key != null
                        && !CachedEntranceAnchorTiles.Contains(entry.Key))
                    {
                        CachedTileEntranceReachable[entry.Key] = true;
                        CachedTileEntrancePathDistances[entry.Key] = entry.Value;
                    }
                }
            }

            // Latched once per round, so repeated provisional-to-validated swaps log this only
            // once.
            if (ReachabilityRecomputeEmptyLogged)
            {
                return;
            }
            ReachabilityRecomputeEmptyLogged = true;
            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.InteriorAnchor] REACHABILITY_RECOMPUTE_EMPTY anchors={validated.Count} [{string.Join("; ", validated.Select((Vector3 anchor) => "(" + FormatVector(anchor) + ")"))}] tilesEvaluated={recomputeEvaluated} tilesReachable={recomputeReachable} provisionalSuppressed={wasSuppressed} provisionalReachable={priorReachable}. The validated entrance anchors reach no tile either; keeping the provisional state ({(wasSuppressed ? "fail-open latch stays on" : "provisional reachable verdicts stay")}) instead of vetoing every tile.");
        }

        /// <summary>
        /// Anchor tiles are left out of both outputs. reachableDistances stays null when no
        /// non-anchor tile was reachable, and a reachable tile without a stored distance gets 0.
        /// </summary>
        private static void SnapshotProvisionalVerdicts(
            out List<Tile> evaluatedTiles,
            out Dictionary<Tile, float> reachableDistances)
        {
            evaluatedTiles = new List<Tile>(CachedTileEntranceReachable.Count);
            reachableDistances = null;
            foreach (KeyValuePair<Tile, bool> entry in CachedTileEntranceReachable)
            {
                if (!CachedEntranceAnchorTiles.Contains(entry.Key))
                {
                    evaluatedTiles.Add(entry.Key);
                    if (entry.Value)
                    {
                        reachableDistances ??= new Dictionary<Tile, float>();
                        reachableDistances[entry.Key] = CachedTileEntrancePathDistances.TryGetValue(entry.Key, out float savedDistance)
                            ? savedDistance
                            : 0f;
                    }
                }
            }
        }

        // Each tile the provisional scan evaluated gets one fresh evaluation against the validated
        // anchors, then further dungeon tiles up to a sample of three, stopping at the first
        // reachable tile.
        private static void ProbeValidatedReachability(IReadOnlyList<Vector3> anchors, List<Tile> provisionalTiles)
        {
            // evaluated counts only non-anchor tiles that received a fresh verdict, because
            // ProbeTileFromAnchors returns without counting in every other case.
            int evaluated = 0;
            bool found = false;
            // Every provisional tile is probed until the first reachable one, however many that
            // takes. The limit of three applies only to the extra sample below.
            for (int i = 0; i < provisionalTiles.Count && !found; i++)
            {
                found = ProbeTileFromAnchors(provisionalTiles[i], anchors, ref evaluated);
            }

            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null)
            {
                return;
            }

            // Extra tiles are taken in dungeon order, skipping excluded and already-cached ones.
            // For example, with two provisional tiles freshly evaluated and none reachable, at
            // most one more fresh tile is probed.
            for (int i = 0; i < dungeon.AllTiles.Count && !found && evaluated < 3; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                if (tile != null && !IsTileExcludedFromPlacement(tile))
                {
                    found = ProbeTileFromAnchors(tile, anchors, ref evaluated);
                }
            }
        }

        /// <summary>
        /// Returns false without counting for a null tile, an already-cached tile, or a tile
        /// holding an anchor. Otherwise it counts one evaluation and returns the tile's fresh
        /// verdict.
        /// </summary>
        private static bool ProbeTileFromAnchors(Tile tile, IReadOnlyList<Vector3> anchors, ref int evaluated)
        {
            if (tile == null || CachedTileEntranceReachable.ContainsKey(tile))
            {
                return false;
            }

            EnsureTileEntranceCache(tile, anchors);
            if (CachedEntranceAnchorTiles.Contains(tile))
            {
                return false;
            }

            evaluated++;
            return CachedTileEntranceReachable[tile];
        }

        internal static bool AreEntranceAnchorsValidated => CachedEntrancePositions != null;

        // Drops the resolved anchor lists so the next lookup re-resolves them.
        private static void InvalidateEntranceCache()
        {
            CachedEntrancePositions = null;
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
        }

        /// <summary>
        /// Keeps input order, and each accepted point may be replaced by its NavMesh snap.
        /// Rejections are only counted for the one-time warning, which is re-armed whenever
        /// validated anchors install.
        /// </summary>
        private static List<Vector3> FilterValidEntrancePositions(List<Vector3> points)
        {
            List<Vector3> valid = new List<Vector3>(points.Count);

            if (!TryGetDungeonElevationBand(out float bandMinY, out float bandMaxY))
            {
                // No dungeon to anchor against yet: fall back to an inverted band.
                bandMinY = 1f;
                bandMaxY = 0f;
            }

            int rejectedOffBand = 0;
            int rejectedOffMesh = 0;
            for (int i = 0; i < points.Count; i++)
            {
                EntranceAnchorVerdict verdict = EvaluateEntranceAnchor(points[i], bandMinY, bandMaxY, out Vector3 anchor);
                if (verdict.Accepted)
                {
                    valid.Add(anchor);
                    continue;
                }

                if (verdict.OffElevationBand)
                {
                    rejectedOffBand++;
                }

                if (verdict.OffNavMesh)
                {
                    rejectedOffMesh++;
                }
            }

            // A shorter valid list means at least one candidate was rejected.
            if (valid.Count < points.Count && !AnchorRejectionWarningLogged)
            {
                AnchorRejectionWarningLogged = true;
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.InteriorAnchor] Rejected {points.Count - valid.Count} of {points.Count} facility entrance anchor(s): offElevationBand={rejectedOffBand}, offNavMesh={rejectedOffMesh}, band={bandMinY:0.0}..{bandMaxY:0.0} (+/-{25f:0.0}). {(valid.Count == 0 ? "No usable anchor this query; not caching, will re-resolve." : "Keeping the validated anchors.")}");
            }

            return valid;
        }

        /// <summary>
        /// Samples the NavMesh within 12 units as proof, then lets the policy judge the height and
        /// the proof with a 25-unit margin. The snap distance is computed only for accepted
        /// candidates because of the short-circuit.
        /// </summary>
        private static EntranceAnchorVerdict EvaluateEntranceAnchor(Vector3 candidate, float bandMinY, float bandMaxY, out Vector3 anchor)
        {
            bool hasNavMeshProof = NavMesh.SamplePosition(candidate, out NavMeshHit navMeshHit, 12f, NavMesh.AllAreas);
            EntranceAnchorVerdict verdict = InteriorEntranceAnchorPolicy.Evaluate(
                candidate.y,
                hasNavMeshProof,
                bandMinY,
                bandMaxY,
                25f);

            // Accepted candidates adopt the NavMesh snap when the policy allows it; everything
            // else keeps the raw entrance point.
            anchor = verdict.Accepted && InteriorEntranceAnchorPolicy.ShouldAdoptNavMeshSnap(Vector3.Distance(candidate, navMeshHit.position))
                ? navMeshHit.position
                : candidate;
            return verdict;
        }

        // The facility's own main entrance from the round's live spawned teleports, accepted with
        // the same banded validation as the other anchors.
        internal static bool TryGetMainInteriorEntrance(out Vector3 anchor)
        {
            // Returns the first accepted main entrance in FindObjectsOfType order. This lookup
            // neither reads nor fills the anchor caches.
            if (!TryGetDungeonElevationBand(out float bandMinY, out float bandMaxY))
            {
                bandMinY = 1f;
                bandMaxY = 0f;
            }

            EntranceTeleport[] teleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            for (int i = 0; i < teleports.Length; i++)
            {
                EntranceTeleport teleport = teleports[i];
                if (teleport == null
                    || !FreeStandingTileRules.IsMainInteriorEntrance(teleport.entranceId, teleport.isEntranceToBuilding))
                {
                    continue;
                }

                Transform candidate = teleport.entrancePoint != null ? teleport.entrancePoint : teleport.transform;
                EntranceAnchorVerdict verdict = EvaluateEntranceAnchor(ResolveFloorPosition(candidate.position), bandMinY, bandMaxY, out Vector3 storeAnchor);
                if (verdict.Accepted)
                {
                    anchor = storeAnchor;
                    return true;
                }
            }

            anchor = default;
            return false;
        }

        // Vertical band from the dungeon's own tile bounds. Returns false until a dungeon is
        // present.
        private static bool TryGetDungeonElevationBand(out float bandMinY, out float bandMaxY)
        {
            // Both outputs are set to the inverted 1..0 band before any return, so a missing
            // dungeon yields the same fallback callers use. Null tiles are skipped; the policy
            // builds the band from the per-tile minimum and maximum heights.
            bandMinY = 1f;
            bandMaxY = 0f;
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            List<float> tileMinY = new List<float>(dungeon.AllTiles.Count);
            List<float> tileMaxY = new List<float>(dungeon.AllTiles.Count);
            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                if (tile == null)
                {
                    continue;
                }

                Bounds tileBounds = tile.Bounds;
                tileMinY.Add(tileBounds.min.y);
                tileMaxY.Add(tileBounds.max.y);
            }

            return InteriorEntranceAnchorPolicy.TryBuildElevationBand(tileMinY, tileMaxY, out bandMinY, out bandMaxY);
        }

        /// <summary>
        /// Falls back to the raw point when there is no StartOfRound or the ray hits nothing.
        /// </summary>
        internal static Vector3 ResolveFloorPosition(Vector3 origin)
        {
            return TryResolveFloorPosition(origin, out Vector3 floor) ? floor : origin;
        }

        /// <summary>
        /// Casts down from 5 units above the origin for 12 units, so floors from 5 above to 7 below
        /// the point are found. Triggers are ignored, and each cast counts toward PhysicsQueryCount
        /// even without a hit.
        /// </summary>
        internal static bool TryResolveFloorPosition(Vector3 origin, out Vector3 floor)
        {
            floor = origin;
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound == null)
            {
                return false;
            }

            const float dropDistance = 12f;
            RecordPhysicsQuery();
            if (!Physics.Raycast(origin + (Vector3.up * 5f), Vector3.down, out RaycastHit hit, dropDistance, startOfRound.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            floor = hit.point;
            return true;
        }

        /// <summary>
        /// Ordered by how far a query got. Callers keep the highest value seen as the most
        /// informative failure, so the numeric order matters.
        /// </summary>
        private enum PathQueryResult
        {
            NoQuery = 0,
            OriginOffNavMesh = 1,
            TargetOffNavMesh = 2,
            PathInvalid = 3,
            PathPartial = 4,
            SingleCorner = 5,
            Complete = 6,
        }

        /// <summary>
        /// Both ends are snapped to the NavMesh within 12 units before pathing. Only a complete
        /// path with at least two corners returns true, with its summed corner-to-corner length.
        /// Every other outcome returns false with the straight-line distance, so distance is always
        /// usable. Example: corners (0,0,0), (3,0,0), (3,0,4) give 3 + 4 = 7.
        /// </summary>
        private static bool TryEstimatePathDistance(Vector3 from, Vector3 to, out float distance, out PathQueryResult result)
        {
            result = PathQueryResult.OriginOffNavMesh;
            if (NavMesh.SamplePosition(from, out NavMeshHit fromHit, 12f, NavMesh.AllAreas))
            {
                result = PathQueryResult.TargetOffNavMesh;
                if (NavMesh.SamplePosition(to, out NavMeshHit toHit, 12f, NavMesh.AllAreas))
                {
                    NavMeshPath navMeshPath = new NavMeshPath();
                    RecordNavMeshPathCalculation();
                    if (NavMesh.CalculatePath(fromHit.position, toHit.position, NavMesh.AllAreas, navMeshPath) && navMeshPath.status != NavMeshPathStatus.PathInvalid)
                    {
                        if (navMeshPath.status == NavMeshPathStatus.PathPartial)
                        {
                            result = PathQueryResult.PathPartial;
                        }
                        else
                        {
                            Vector3[] corners = navMeshPath.corners;
                            // A complete path with a single corner is reported as SingleCorner
                            // and, like a partial path, does not count as proof.
                            result = corners != null && corners.Length > 1 ? PathQueryResult.Complete : PathQueryResult.SingleCorner;
                            if (result == PathQueryResult.Complete)
                            {
                                float pathDistance = 0f;
                                for (int cornerIndex = 1; cornerIndex < corners.Length; cornerIndex++)
                                {
                                    pathDistance += Vector3.Distance(corners[cornerIndex - 1], corners[cornerIndex]);
                                }

                                distance = pathDistance;
                                return true;
                            }
                        }
                    }
                    else
                    {
                        result = PathQueryResult.PathInvalid;
                    }
                }
            }

            distance = Vector3.Distance(from, to);
            return false;
        }

        /// <summary>
        /// pathComplete mirrors whether a complete path was found. The policy chooses between the
        /// path length and the straight-line distance.
        /// </summary>
        internal static float MainEntranceDistance(Vector3 anchor, Vector3 to, out bool pathComplete)
        {
            bool estimated = TryEstimatePathDistance(anchor, to, out float pathDistance, out _);
            pathComplete = estimated;
            return FreeStandingTileRules.EntranceDistance(estimated, pathDistance, Vector3.Distance(anchor, to));
        }

        /// <summary>
        /// Returns the nearest estimate over all origins whether or not any path completed, or 0
        /// when there are no origins.
        /// </summary>
        internal static float EstimateNearestPathDistance(IReadOnlyList<Vector3> fromPoints, Vector3 to)
        {
            TryEstimateNearestPathDistance(fromPoints, to, out float distance, out _, out _);
            return distance;
        }

        // `nearestDistance` is the nearest estimate over every origin, complete or not;
        // `nearestCompleteDistance` only counts complete paths and decides the return value.
        private static bool TryEstimateNearestPathDistance(IReadOnlyList<Vector3> fromPoints, Vector3 to, out float nearestDistance, out float nearestCompleteDistance, out PathQueryResult bestResult)
        {
            nearestDistance = 0f;
            nearestCompleteDistance = 0f;
            bestResult = PathQueryResult.NoQuery;
            if (fromPoints == null || fromPoints.Count == 0)
            {
                return false;
            }

            float nearest = float.MaxValue;
            float bestComplete = float.MaxValue;
            for (int i = 0; i < fromPoints.Count; i++)
            {
                if (!TryEstimatePathDistance(fromPoints[i], to, out float distance, out PathQueryResult result))
                {
                    if (result > bestResult)
                    {
                        bestResult = result;
                    }

                    nearest = Mathf.Min(nearest, distance);
                    continue;
                }

                if (result > bestResult)
                {
                    bestResult = result;
                }

                nearest = Mathf.Min(nearest, distance);
                bestComplete = Mathf.Min(bestComplete, distance);
            }

            nearestDistance = nearest == float.MaxValue ? 0f : nearest;
            if (bestComplete == float.MaxValue)
            {
                return false;
            }

            nearestCompleteDistance = bestComplete;
            return true;
        }

        /// <summary>
        /// Entrances only; a null fromPoints means the current anchors are resolved. With the veto
        /// suppressed it returns true whatever the path says.
        /// </summary>
        internal static bool TryGetEntrancePathDistance(
            Vector3 to,
            out float distance,
            IReadOnlyList<Vector3> fromPoints = null)
        {
            return TryGetPointRoute(to, fromPoints, InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesOnly, out distance);
        }

        // Point reachability from the facility entrances, with the mineshaft lift's bottom landing
        // as a second origin.
        internal static bool HasEntranceOrLiftRoute(Vector3 to, IReadOnlyList<Vector3> fromPoints, out float entranceDistance)
        {
            EnsureDungeonCacheFresh();
            return TryGetPointRoute(to, fromPoints, InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesAndLift, out entranceDistance);
        }

        private static bool TryGetPointRoute(
            Vector3 to,
            IReadOnlyList<Vector3> fromPoints,
            InteriorEntranceAnchorPolicy.ReachabilityOrigins origins,
            out float distance)
        {
            // When any entrance path completes, the complete distance is passed on; otherwise the
            // nearest straight-line fallback is. Suppression overrides the verdict's reachability
            // but not its distance.
            bool entranceHasRoute = TryEstimateNearestPathDistance(
                fromPoints ?? GetInteriorEntrancePositions(),
                to,
                out float entranceDistance,
                out float entranceCompleteDistance,
                out _);

            Vector3 liftLanding = default;
            // The short-circuit means TryGetLiftReachabilityOrigin, which may run the whole lift
            // decision, is reached only for EntrancesAndLift.
            bool liftAvailable = origins == InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesAndLift
                                 && TryGetLiftReachabilityOrigin(out liftLanding);
            bool liftHasRoute = InteriorEntranceAnchorPolicy.ShouldTryLiftOrigin(origins, liftAvailable, entranceHasRoute)
                                && TryEstimatePathDistance(liftLanding, to, out _, out _);
            ReachabilityVerdict verdict = InteriorEntranceAnchorPolicy.DecideReachability(
                origins,
                entranceHasRoute,
                entranceHasRoute ? entranceCompleteDistance : entranceDistance,
                liftHasRoute);
            distance = verdict.Distance;
            return ReachabilityVetoSuppressed || verdict.Reachable;
        }

        /// <summary>
        /// Returns 0 for a null tile and for an anchor-holding tile. Otherwise it returns the
        /// cached estimate, which is a straight-line fallback when no probe path completed.
        /// </summary>
        internal static float EstimateTileEntrancePathDistance(Tile tile, IReadOnlyList<Vector3> fromPoints = null)
        {
            EnsureDungeonCacheFresh();
            if (tile == null)
            {
                return 0f;
            }

            EnsureTileEntranceCache(tile, fromPoints);
            return CachedTileEntrancePathDistances[tile];
        }

        internal static bool IsTileReachableFromEntrance(
            Tile tile,
            IReadOnlyList<Vector3> fromPoints = null)
        {
            return IsTileReachable(tile, fromPoints, InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesAndLift);
        }

        // The entrance-origin-only verdict, without the lift's landing as an origin.
        internal static bool IsTileReachableWithoutLift(Tile tile, IReadOnlyList<Vector3> fromPoints = null)
        {
            return IsTileReachable(tile, fromPoints, InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesOnly);
        }

        private static bool IsTileReachable(
            Tile tile,
            IReadOnlyList<Vector3> fromPoints,
            InteriorEntranceAnchorPolicy.ReachabilityOrigins origins)
        {
            // The entrance verdict is computed and cached even while suppressed. The tally
            // therefore keeps growing, and ReevaluateReachabilitySuppression can later see
            // reachable tiles.
            EnsureDungeonCacheFresh();
            if (tile == null)
            {
                return false;
            }

            EnsureTileEntranceCache(tile, fromPoints);
            if (ReachabilityVetoSuppressed)
            {
                // Fail-open round: the veto that would reject this tile has been suspended.
                return true;
            }

            bool entranceHasRoute = CachedTileEntranceReachable[tile];
            Vector3 liftLanding = default;
            // The lift is consulted only when the entrance verdict is false, so tiles with an
            // entrance route never trigger lift pathing.
            bool liftAvailable = origins == InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesAndLift
                                 && !entranceHasRoute
                                 && TryGetLiftReachabilityOrigin(out liftLanding);
            bool liftHasRoute = InteriorEntranceAnchorPolicy.ShouldTryLiftOrigin(origins, liftAvailable, entranceHasRoute)
                                && IsTileReachedFromLift(tile, liftLanding);
            return InteriorEntranceAnchorPolicy.DecideReachability(
                origins,
                entranceHasRoute,
                CachedTileEntrancePathDistances[tile],
                liftHasRoute).Reachable;
        }

        /// <summary>
        /// Cached per tile. A null tile is never excluded.
        /// </summary>
        internal static bool IsTileExcludedFromPlacement(Tile tile)
        {
            EnsureDungeonCacheFresh();
            if (tile == null)
            {
                return false;
            }

            if (!CachedTileExcluded.TryGetValue(tile, out bool excluded))
            {
                excluded = InteriorTileExclusionPolicy.IsExcluded(ResolveCurrentFlowName(), tile.name);
                CachedTileExcluded[tile] = excluded;
            }

            return excluded;
        }

        // True when the floor position lies outside the validated entrance anchors' own
        // elevation band, so a route from them has to be proven.
        internal static bool NeedsEntranceRouteProof(Vector3 floorPosition, IReadOnlyList<Vector3> fromPoints = null)
        {
            // Returns false, meaning no proof is needed, while anchors are unvalidated or the list
            // is empty. The band spans the lowest and highest anchor heights, and the policy
            // applies its 25-unit margin to it.
            if (!AreEntranceAnchorsValidated)
            {
                return false;
            }

            IReadOnlyList<Vector3> anchors = fromPoints ?? CachedEntrancePositions;
            if (anchors == null || anchors.Count == 0)
            {
                return false;
            }

            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = 0; i < anchors.Count; i++)
            {
                float y = anchors[i].y;
                if (y < minY)
                {
                    minY = y;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }

            return !InteriorEntranceAnchorPolicy.IsWithinElevationBand(floorPosition.y, minY, maxY, 25f);
        }

        /// <summary>
        /// Walks every cached verdict. The policy decides how each one is counted, given whether
        /// its tile holds an anchor.
        /// </summary>
        internal static void GetEntranceReachabilityTally(out int tilesEvaluated, out int tilesReachable)
        {
            tilesEvaluated = 0;
            tilesReachable = 0;
            foreach (KeyValuePair<Tile, bool> entry in CachedTileEntranceReachable)
            {
                InteriorEntranceAnchorPolicy.AddToReachabilityTally(CachedEntranceAnchorTiles.Contains(entry.Key), entry.Value, ref tilesEvaluated, ref tilesReachable);
            }
        }

        /// <summary>
        /// Does nothing unless suppressed. Once the policy judges the tally, which kept growing
        /// during suppression, to show reachable tiles, the veto comes back for the rest of the
        /// round.
        /// </summary>
        internal static void ReevaluateReachabilitySuppression()
        {
            if (!ReachabilityVetoSuppressed)
            {
                return;
            }

            GetEntranceReachabilityTally(out int tilesEvaluated, out int tilesReachable);
            if (!InteriorEntranceAnchorPolicy.ShouldRestoreVeto(tilesEvaluated, tilesReachable))
            {
                return;
            }

            ReachabilityVetoSuppressed = false;
            AnchorRefreshAttempted = false;
            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.InteriorAnchor] REACHABILITY_FAIL_OPEN_END reason=reachable-tiles-observed tilesEvaluated={tilesEvaluated} tilesReachable={tilesReachable}. The entrance-reachability veto is back on for the rest of the round.");
        }

        // When no tile is reachable from the resolved entrances, first re-resolve the anchors once;
        // if that does not help, suspend the reachability veto for the rest of the round.
        internal static InteriorEntranceAnchorPolicy.EntranceRecoveryStep TryRecoverEntranceReachability(string context, out List<Vector3> entrances)
        {
            // Escalates in steps: keep the veto, refresh the anchors once, then suppress.
            // entrances stays null unless a refresh ran.
            entrances = null;
            GetEntranceReachabilityTally(out int tilesEvaluated, out int tilesReachable);
            InteriorEntranceAnchorPolicy.EntranceRecoveryStep step = InteriorEntranceAnchorPolicy.DecideRecoveryStep(
                ReachabilityVetoSuppressed,
                AnchorRefreshAttempted,
                tilesEvaluated,
                tilesReachable,
                3);
            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
            {
                return step;
            }

            if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors)
            {
                AnchorRefreshAttempted = true;
                // The old list is captured before invalidation so the refreshed set can be
                // compared to it. AreSamePointSets ignores order.
                List<Vector3> previous = CachedEntrancePositions;
                InvalidateEntranceCache();
                List<Vector3> refreshed = GetInteriorEntrancePositions();
                step = InteriorEntranceAnchorPolicy.DecideStepAfterRefresh(
                    InteriorEntranceAnchorPolicy.ClassifyRefresh(!LastEntranceResolutionWasProvisional, !AreSamePointSets(previous, refreshed)));
                entrances = refreshed;
                if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.RefreshAnchors)
                {
                    // Only a refresh the policy treats as new drops the tile verdicts, because
                    // they were pathed from the old anchors. AnchorRefreshAttempted stays set, so
                    // the next failure skips straight past refreshing.
                    CachedTileEntrancePathDistances.Clear();
                    CachedTileEntranceReachable.Clear();
                    CachedEntranceAnchorTiles.Clear();
                    ForgetLiftOrigin();
                    CoreDiagnostics.Log?.LogWarning(
                        $"[ZENRIRIX.InteriorAnchor] REACHABILITY_ANCHOR_REFRESH context={context} anchors={refreshed.Count} tilesEvaluated={tilesEvaluated} tilesReachable={tilesReachable}. Re-resolved the facility entrances and dropped every tile verdict pathed from the old set; re-scanning with the reachability veto still on.");
                    return step;
                }

                if (step == InteriorEntranceAnchorPolicy.EntranceRecoveryStep.None)
                {
                    CoreDiagnostics.Log?.LogInfo(
                        $"[ZENRIRIX.InteriorAnchor] REACHABILITY_ANCHOR_REFRESH context={context} outcome=unchanged anchors={refreshed.Count} tilesEvaluated={tilesEvaluated} tilesReachable={tilesReachable}. The validated facility entrances re-resolved to themselves, so the reachability veto stays on for this scan.");
                    return step;
                }
            }

            // Reached when the policy picks suppression, either at once or after a refresh. The
            // logged anchor count prefers the refreshed list.
            ReachabilityVetoSuppressed = true;
            int anchorCount = entrances != null ? entrances.Count : CachedEntrancePositions != null ? CachedEntrancePositions.Count : 0;
            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.InteriorAnchor] REACHABILITY_FAIL_OPEN context={context} tilesEvaluated={tilesEvaluated} tilesReachable={tilesReachable} entranceAnchors={anchorCount} anchorsValidated={AreEntranceAnchorsValidated}. No tile in this dungeon is reachable from the resolved facility entrances and re-resolving them did not help, which is evidence against the anchors rather than the dungeon; running interior placement without the reachability veto until a reachable tile restores it.");
            return InteriorEntranceAnchorPolicy.EntranceRecoveryStep.SuppressVeto;
        }

        /// <summary>
        /// Order-independent match within 0.01 units, with each point of second used at most once.
        /// Two nulls match; one null does not. Example: [(0,0,0), (5,0,0)] matches [(5,0,0.005),
        /// (0,0,0)], since 0.005² = 0.000025 is within the epsilon.
        /// </summary>
        private static bool AreSamePointSets(List<Vector3> first, List<Vector3> second)
        {
            if (first == null || second == null)
            {
                return first == null && second == null;
            }

            if (first.Count != second.Count)
            {
                return false;
            }

            bool[] matched = new bool[second.Count];
            for (int i = 0; i < first.Count; i++)
            {
                bool found = false;
                for (int j = 0; j < second.Count && !found; j++)
                {
                    if (!matched[j] && Vector3.SqrMagnitude(first[i] - second[j]) <= PointSetMatchSqrEpsilon)
                    {
                        matched[j] = true;
                        found = true;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes both tile caches exactly once per tile. A tile whose bounds hold an origin is
        /// reachable at distance 0 without pathing. Otherwise the center probe is tried first, then
        /// two offset probes until one completes.
        /// </summary>
        private static void EnsureTileEntranceCache(Tile tile, IReadOnlyList<Vector3> fromPoints)
        {
            if (CachedTileEntranceReachable.ContainsKey(tile))
            {
                return;
            }

            IReadOnlyList<Vector3> origins = fromPoints ?? GetInteriorEntrancePositions();
            Bounds tileBounds = tile.Bounds;
            if (TileHoldsEntranceAnchor(tileBounds, origins))
            {
                CachedTileEntrancePathDistances[tile] = 0f;
                CachedTileEntranceReachable[tile] = true;
                CachedEntranceAnchorTiles.Add(tile);
                return;
            }
            Vector3 bestProbe = ResolveTileProbe(tileBounds.center, tileBounds);
            bool estimated = TryEstimateNearestPathDistance(origins, bestProbe, out float pathDistance, out float completeDistance, out PathQueryResult bestResult);
            pathDistance = estimated ? completeDistance : pathDistance;
            int probes = 1;
            if (!estimated)
            {
                // The offset is half the extents, a quarter of the size, on X and Z. Example: a 20
                // by 10 tile (extents 10, 5) probes center ± (5, 0, 2.5).
                Vector3 half = new Vector3(tileBounds.extents.x * 0.5f, 0f, tileBounds.extents.z * 0.5f);
                Vector3[] starts = { tileBounds.center + half, tileBounds.center - half };
                for (int i = 0; i < starts.Length && !estimated; i++)
                {
                    Vector3 probe = ResolveTileProbe(starts[i], tileBounds);
                    probes++;
                    // bestProbe holds the last probe tried, for the log, not the nearest one.
                    bestProbe = probe;
                    if (TryEstimateNearestPathDistance(origins, probe, out float probeDistance, out float probeCompleteDistance, out PathQueryResult probeResult))
                    {
                        estimated = true;
                        pathDistance = probeCompleteDistance;
                    }
                    else
                    {
                        // On failure the stored distance is the smallest straight-line fallback
                        // across probes. On success it is only that probe's complete path length.
                        pathDistance = Mathf.Min(pathDistance, probeDistance);
                        if (probeResult > bestResult)
                        {
                            bestResult = probeResult;
                        }
                    }
                }
            }

            CachedTileEntrancePathDistances[tile] = pathDistance;
            CachedTileEntranceReachable[tile] = estimated;
            if (!estimated)
            {
                CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorAnchor] Tile '{tile.name}' is unreachable from the facility entrance: no complete NavMesh path from any of {probes} probe point(s) inside it, last tried {FormatVector(bestProbe)} (nearest estimate {pathDistance:0.0}) pathStatus={DescribePathQuery(bestResult)}. Excluding it from interior placement.");
            }
        }

        /// <summary>
        /// A null origin list holds no anchor; the containment test itself lives in the policy.
        /// </summary>
        private static bool TileHoldsEntranceAnchor(Bounds bounds, IReadOnlyList<Vector3> entrances)
        {
            if (entrances == null)
            {
                return false;
            }

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            for (int index = 0; index < entrances.Count; index++)
            {
                Vector3 anchor = entrances[index];
                if (InteriorEntranceAnchorPolicy.HoldsEntranceAnchor(
                        anchor.x, anchor.y, anchor.z,
                        min.x, min.y, min.z,
                        max.x, max.y, max.z))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Casts down from 5 units above the point to half a unit below the tile's bounds. For
        /// example, a point at height 10 in a tile with floor 8 casts from 15 for 7.5 units, down
        /// to 7.5. The result is then snapped within 5 units to the NavMesh from 0.05 above it, or
        /// kept as is.
        /// </summary>
        private static Vector3 ResolveTileProbe(Vector3 point, Bounds bounds)
        {
            Vector3 probe = point;
            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound != null)
            {
                const float probeLift = 5f;
                Vector3 origin = point + (Vector3.up * probeLift);
                RecordPhysicsQuery();
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, origin.y - (bounds.min.y - 0.5f), startOfRound.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    probe = hit.point;
                }
            }

            return NavMesh.SamplePosition(probe + (Vector3.up * 0.05f), out NavMeshHit navHit, 5f, NavMesh.AllAreas)
                ? navHit.position
                : probe;
        }

        /// <summary>
        /// The same three starts EnsureTileEntranceCache uses: center, then center ± a quarter of
        /// the size on X and Z.
        /// </summary>
        private static Vector3[] TileProbeStarts(Bounds bounds)
        {
            Vector3 half = new Vector3(bounds.extents.x * 0.5f, 0f, bounds.extents.z * 0.5f);
            return new[] { bounds.center, bounds.center + half, bounds.center - half };
        }

        // Binds one round's lift reads to the exact referents they were taken from, any one of
        // which changing makes the cached answer stale.
        private static bool TryGetLiftReachabilityOrigin(out Vector3 landing)
        {
            // Returns false until entrance anchors validate. The decision reruns only when the
            // policy sees the controller, top and bottom instance IDs change; 0 stands for a
            // missing referent.
            landing = default;
            // Without validated entrance anchors there is no facility to credit the lift to.
            if (!AreEntranceAnchorsValidated)
            {
                return false;
            }

            RoundManager roundManager = RoundManager.Instance;
            MineshaftElevatorController elevator = roundManager != null ? roundManager.currentMineshaftElevator : null;
            bool hasElevator = elevator != null;
            Transform top = hasElevator ? elevator.elevatorTopPoint : null;
            Transform bottom = hasElevator ? elevator.elevatorBottomPoint : null;
            LiftOriginInputs inputs = new LiftOriginInputs(
                hasElevator ? elevator.GetInstanceID() : 0,
                top != null ? top.GetInstanceID() : 0,
                bottom != null ? bottom.GetInstanceID() : 0);
            if (InteriorEntranceAnchorPolicy.ShouldRedecideLiftOrigin(LiftOriginDecidedInputs, inputs))
            {
                DecideLiftReachabilityOrigin(inputs, top, bottom);
            }

            landing = LiftOriginLanding;
            return LiftOriginUsable;
        }

        // One decision per lift referent triple: the landing must be a supported anchor, the lift
        // top must be reached from a validated entrance, and the landing must reach another tile
        // before it counts as an origin.
        private static void DecideLiftReachabilityOrigin(
            LiftOriginInputs inputs,
            Transform topPoint,
            Transform bottomPoint)
        {
            // The entrance check paths from each validated anchor to the top point, not to the
            // landing. The landing is replaced by its NavMesh-snapped form when accepted.
            bool hasLiftGeometry = inputs.HasBothPoints;
            Vector3 top = topPoint != null ? ResolveFloorPosition(topPoint.position) : default;
            Vector3 landing = bottomPoint != null ? ResolveFloorPosition(bottomPoint.position) : default;
            bool landingSupported = false;
            bool landingReachesEntrance = false;
            bool landingReachesOtherTile = false;
            Tile ownTile = null;
            int tilesProbed = 0;
            int pathQueries = 0;
            if (hasLiftGeometry)
            {
                // The band's success flag is ignored; without a dungeon, the inverted fallback
                // band is passed.
                TryGetDungeonElevationBand(out float bandMinY, out float bandMaxY);
                landingSupported = EvaluateEntranceAnchor(landing, bandMinY, bandMaxY, out landing).Accepted;
                // CachedEntrancePositions is non-null here because the caller returned early
                // unless anchors were validated.
                for (int i = 0; landingSupported && !landingReachesEntrance && i < CachedEntrancePositions.Count; i++)
                {
                    pathQueries++;
                    landingReachesEntrance = TryEstimatePathDistance(CachedEntrancePositions[i], top, out _, out _);
                }

                if (landingReachesEntrance)
                {
                    landingReachesOtherTile = LiftLandingReachesOtherTile(landing, out ownTile, out tilesProbed, ref pathQueries);
                }
            }

            InteriorEntranceAnchorPolicy.LiftOriginOutcome outcome = InteriorEntranceAnchorPolicy.DecideLiftOrigin(
                hasLiftGeometry,
                landingSupported,
                landingReachesEntrance,
                landingReachesOtherTile);
            // The inputs are stored even for a rejected lift, so it is not examined again until a
            // referent changes. Tile lift verdicts and the top walk are cleared because they
            // depend on the landing.
            LiftOriginDecidedInputs = inputs;
            LiftOriginUsable = outcome == InteriorEntranceAnchorPolicy.LiftOriginOutcome.Accepted;
            LiftOriginLanding = LiftOriginUsable ? landing : default;
            LiftOriginTop = LiftOriginUsable ? top : default;
            LiftTopWalkDecided = false;
            LiftTopWalked = false;
            CachedTileLiftReachable.Clear();
            // Logged only when a lift controller exists.
            if (inputs.ControllerId != 0)
            {
                CoreDiagnostics.Log?.LogInfo(
                    $"[ZENRIRIX.InteriorAnchor] LIFT_ORIGIN outcome={outcome} top=({(topPoint != null ? FormatVector(top) : "none")}) bottom=({(bottomPoint != null ? FormatVector(landing) : "none")}) bottomTile='{(ownTile != null ? ownTile.name : "none")}' entranceAnchors={CachedEntrancePositions.Count} tilesProbed={tilesProbed} pathQueries={pathQueries}.");
            }
        }

        // Probes the four nearest tiles other than the one holding the landing; returns true when
        // any of them is path-proven from the landing.
        private static bool LiftLandingReachesOtherTile(
            Vector3 landing,
            out Tile ownTile,
            out int tilesProbed,
            ref int pathQueries)
        {
            // Every tile holding the landing is skipped, and the first becomes ownTile. The rest
            // are sorted by squared bounds distance to the landing, and the nearest four are
            // probed at three points each, so at most 12 path queries run.
            ownTile = null;
            tilesProbed = 0;
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null)
            {
                return false;
            }

            List<KeyValuePair<float, Tile>> nearby = new List<KeyValuePair<float, Tile>>(dungeon.AllTiles.Count);
            for (int tileIndex = 0; tileIndex < dungeon.AllTiles.Count; tileIndex++)
            {
                Tile tile = dungeon.AllTiles[tileIndex];
                if (tile == null)
                {
                    continue;
                }

                Bounds tileBounds = tile.Bounds;
                Vector3 tileMin = tileBounds.min;
                Vector3 tileMax = tileBounds.max;
                if (InteriorEntranceAnchorPolicy.HoldsLiftLanding(
                        landing.x, landing.y, landing.z,
                        tileMin.x, tileMin.y, tileMin.z,
                        tileMax.x, tileMax.y, tileMax.z))
                {
                    if (ownTile == null)
                    {
                        ownTile = tile;
                    }
                    continue;
                }

                nearby.Add(new KeyValuePair<float, Tile>(tileBounds.SqrDistance(landing), tile));
            }

            nearby.Sort((a, b) => a.Key.CompareTo(b.Key));
            int limit = Mathf.Min(nearby.Count, 4);
            for (int i = 0; i < limit; i++)
            {
                tilesProbed++;
                Bounds tileBounds = nearby[i].Value.Bounds;
                Vector3[] starts = TileProbeStarts(tileBounds);
                for (int startIndex = 0; startIndex < starts.Length; startIndex++)
                {
                    pathQueries++;
                    if (TryEstimatePathDistance(landing, ResolveTileProbe(starts[startIndex], tileBounds), out _, out _))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsTileReachedFromLift(Tile tile, Vector3 landing)
        {
            // Up to three probes, stopping on the first complete path. The verdict is cached per
            // tile until the lift is re-decided or forgotten.
            if (CachedTileLiftReachable.TryGetValue(tile, out bool reachable))
            {
                return reachable;
            }

            Bounds tileBounds = tile.Bounds;
            Vector3[] starts = TileProbeStarts(tileBounds);
            for (int i = 0; i < starts.Length && !reachable; i++)
            {
                reachable = TryEstimatePathDistance(landing, ResolveTileProbe(starts[i], tileBounds), out _, out _);
            }

            CachedTileLiftReachable[tile] = reachable;
            if (reachable)
            {
                // The log reads the tile's entrance distance, which IsTileReachable has always
                // filled before it calls this.
                CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.InteriorAnchor] Tile '{tile.name}' is reachable only from the mineshaft lift's bottom landing ({FormatVector(landing)}); nearest entrance estimate {CachedTileEntrancePathDistances[tile]:0.0}.");
            }

            return reachable;
        }

        // New round geometry (entrance anchors replaced, run reset): the landing and its verdicts
        // are forfeit and re-decided on the next read.
        private static void ForgetLiftOrigin()
        {
            LiftOriginDecidedInputs = default;
            LiftOriginUsable = false;
            LiftOriginLanding = default;
            LiftOriginTop = default;
            LiftTopWalkDecided = false;
            LiftTopWalked = false;
            CachedTileLiftReachable.Clear();
        }

        // Whether any validated facility entrance anchor has a player walk to the lift's top
        // endpoint; decided once per lift decision.
        private static bool LiftTopHasPlayerRoute()
        {
            // The decision is latched before walking, so a top point that fails to map still
            // counts as decided. Walks from each validated anchor to LiftOriginTop with the strict
            // player route and stops at the first Walked.
            if (LiftTopWalkDecided)
            {
                return LiftTopWalked;
            }

            LiftTopWalkDecided = true;
            LiftTopWalked = false;
            int walks = 0;
            if (TryMapPlayerRoutePoint(LiftOriginTop, out NavMeshLocation top))
            {
                for (int i = 0; !LiftTopWalked && i < CachedEntrancePositions.Count; i++)
                {
                    walks++;
                    LiftTopWalked = WalkPlayerRoute(CachedEntrancePositions[i], top, out _) == PlayerRouteStage.Walked;
                }
            }

            CoreDiagnostics.Log?.LogInfo(
                $"[ZENRIRIX.InteriorAnchor] LIFT_PLAYER_ROUTE walked={(LiftTopWalked ? "true" : "false")} top=({FormatVector(LiftOriginTop)}) entranceAnchors={CachedEntrancePositions.Count} walks={walks}.");
            return LiftTopWalked;
        }

        // Proves a player walk (the player agent's area mask, no off-mesh links) from an entrance
        // anchor, or from the lift's landing when its top is walkable, to the given spot.
        internal static bool TryProvePlayerRoute(Vector3 frontSpot, out PlayerRouteResult route)
        {
            EnsureDungeonCacheFresh();
            // Resolve the anchors when nothing has yet.
            if (CachedEntrancePositions == null)
            {
                GetInteriorEntrancePositions();
            }

            bool liftUsable = TryGetLiftReachabilityOrigin(out Vector3 liftLanding);
            // The top walk is tried only for a usable lift, so it runs at most once per lift
            // decision.
            bool liftTopRelayable = liftUsable && LiftTopHasPlayerRoute();
            List<Vector3> anchors = CachedEntrancePositions;
            if (!InteriorEntranceAnchorPolicy.TryDecidePlayerRouteOrigins(
                    AreEntranceAnchorsValidated,
                    ReachabilityVetoSuppressed,
                    liftUsable,
                    liftTopRelayable,
                    out InteriorEntranceAnchorPolicy.ReachabilityOrigins origins)
                || anchors.Count == 0)
            {
                route = PlayerRouteResult.Refused("no-origin");
                return false;
            }

            if (!TryMapPlayerRoutePoint(frontSpot, out NavMeshLocation frontLocation))
            {
                route = PlayerRouteResult.Refused("front-off-navmesh");
                return false;
            }

            // `anchors.Count` indexes the lift's landing when the lift is an origin.
            int originCount = anchors.Count + (origins == InteriorEntranceAnchorPolicy.ReachabilityOrigins.EntrancesAndLift ? 1 : 0);
            PlayerRouteStage worst = PlayerRouteStage.OriginOffNavMesh;
            int worstIndex = -1;
            float worstSqrDistance = -1f;
            // Each pass picks the nearest untried origin, ordered by squared distance, then index,
            // strictly past the last pick. Example: squared distances 9, 4, 9 give the order index
            // 1, 0, 2. The first Walked returns; otherwise the furthest-progressing stage is kept.
            for (int pass = 0; pass < originCount; pass++)
            {
                // Nearest-first, strictly past the previous pass; equal distances go by index.
                int next = -1;
                float nextSqrDistance = float.MaxValue;
                for (int i = 0; i < originCount; i++)
                {
                    Vector3 candidate = i < anchors.Count ? anchors[i] : liftLanding;
                    float sqrDistance = (candidate - frontSpot).sqrMagnitude;
                    if ((sqrDistance > worstSqrDistance || (sqrDistance == worstSqrDistance && i > worstIndex))
                        && sqrDistance < nextSqrDistance)
                    {
                        next = i;
                        nextSqrDistance = sqrDistance;
                    }
                }

                worstIndex = next;
                worstSqrDistance = nextSqrDistance;
                bool fromLift = next >= anchors.Count;
                PlayerRouteStage stage = WalkPlayerRoute(
                    fromLift ? liftLanding : anchors[next],
                    frontLocation,
                    out int polygons);
                if (stage == PlayerRouteStage.Walked)
                {
                    // -1 marks the lift's landing as the origin; any other value is the anchor
                    // index.
                    route = PlayerRouteResult.Walked(fromLift ? -1 : next, polygons);
                    return true;
                }

                if (stage > worst)
                {
                    worst = stage;
                }
            }

            // Walked cannot reach this point. OriginOffNavMesh is the starting value, so it is
            // reported when no origin mapped at all.
            route = PlayerRouteResult.Refused(
                worst == PlayerRouteStage.Link ? "link"
                : worst == PlayerRouteStage.SearchCap ? "search-cap"
                : worst == PlayerRouteStage.PathIncomplete ? "path-incomplete"
                : "origin-off-navmesh");
            return false;
        }

        private enum PlayerRouteStage
        {
            OriginOffNavMesh = 0,
            PathIncomplete = 1,
            SearchCap = 2,
            Link = 3,
            Walked = 4,
        }

        /// <summary>
        /// Created together with the corridor buffer on the first TryMapPlayerRoutePoint, both with
        /// persistent native allocations.
        /// </summary>
        private static NavMeshQuery PlayerRouteSearch;
        private static NativeArray<PolygonId> PlayerRouteCorridor;

        /// <summary>
        /// One synchronous search: BeginFindPath, at most one UpdateFindPath with the full node
        /// budget, then EndFindPath. A search still in progress is SearchCap; a partial result is
        /// SearchCap when out of nodes and PathIncomplete otherwise. A full corridor is scanned,
        /// and any off-mesh connection polygon yields Link, so a route using links never counts as
        /// walked.
        /// </summary>
        private static PlayerRouteStage WalkPlayerRoute(Vector3 origin, NavMeshLocation end, out int polygons)
        {
            polygons = 0;
            if (!TryMapPlayerRoutePoint(origin, out NavMeshLocation start))
            {
                return PlayerRouteStage.OriginOffNavMesh;
            }

            RecordNavMeshPathCalculation();
            PathQueryStatus status = PlayerRouteSearch.BeginFindPath(
                start,
                end,
                PlayerRouteAreaMask);
            if ((status & PathQueryStatus.InProgress) != 0)
            {
                status = PlayerRouteSearch.UpdateFindPath(
                    PlayerRouteSearchNodes,
                    out _);
            }

            if ((status & PathQueryStatus.InProgress) != 0)
            {
                return PlayerRouteStage.SearchCap;
            }

            if ((status & PathQueryStatus.Success) == 0)
            {
                return PlayerRouteStage.PathIncomplete;
            }

            status = PlayerRouteSearch.EndFindPath(out polygons);
            if ((status & PathQueryStatus.Success) == 0)
            {
                return PlayerRouteStage.PathIncomplete;
            }

            if ((status & PathQueryStatus.PartialResult) != 0)
            {
                return (status & PathQueryStatus.OutOfNodes) != 0
                    ? PlayerRouteStage.SearchCap
                    : PlayerRouteStage.PathIncomplete;
            }

            if (polygons > PlayerRouteMaxPolygons)
            {
                // Defensive: a corridor longer than the buffer cannot be read in full.
                return PlayerRouteStage.SearchCap;
            }

            int returned = PlayerRouteSearch.GetPathResult(PlayerRouteCorridor);
            for (int i = 0; i < returned; i++)
            {
                if (PlayerRouteSearch.GetPolygonType(PlayerRouteCorridor[i]) == NavMeshPolyTypes.OffMeshConnection)
                {
                    return PlayerRouteStage.Link;
                }
            }

            return PlayerRouteStage.Walked;
        }

        private static bool TryMapPlayerRoutePoint(Vector3 point, out NavMeshLocation location)
        {
            // IsCreated on the corridor serves as the flag for both native objects, which are
            // always created together.
            if (!PlayerRouteCorridor.IsCreated)
            {
                PlayerRouteSearch = new NavMeshQuery(
                    NavMeshWorld.GetDefaultWorld(),
                    Allocator.Persistent,
                    PlayerRouteSearchNodes);
                PlayerRouteCorridor = new NativeArray<PolygonId>(
                    PlayerRouteMaxPolygons,
                    Allocator.Persistent,
                    NativeArrayOptions.ClearMemory);
            }

            // MapLocation searches a box with half-extent 0.5, so a hit at a box corner could be
            // about 0.87 from the point. The check below narrows that to a 0.5 radius.
            float tolerance = 0.5f;
            location = PlayerRouteSearch.MapLocation(
                point,
                new Vector3(tolerance, tolerance, tolerance),
                HumanoidAgentTypeId,
                PlayerRouteAreaMask);
            // The mapped position must lie within the tolerance of the requested point, not merely
            // inside the search box.
            return PlayerRouteSearch.IsValid(location)
                   && IsWithinPlayerRouteTolerance(location.position, point);
        }

        private static bool IsWithinPlayerRouteTolerance(Vector3 a, Vector3 b)
        {
            float tolerance = 0.5f;
            return (a - b).sqrMagnitude <= tolerance * tolerance;
        }

        /// <summary>
        /// Ignores height, and returns 0 when there are no origins.
        /// </summary>
        internal static float EstimateNearestHorizontalDistance(IReadOnlyList<Vector3> fromPoints, Vector3 to)
        {
            if (fromPoints == null || fromPoints.Count == 0)
            {
                return 0f;
            }

            float nearest = float.MaxValue;
            for (int i = 0; i < fromPoints.Count; i++)
            {
                nearest = Mathf.Min(nearest, HorizontalDistance(fromPoints[i], to));
            }

            return nearest == float.MaxValue ? 0f : nearest;
        }

        /// <summary>
        /// Ties keep the earlier point, because only a strictly nearer one replaces it. With no
        /// origins it falls back to RoundManager's main entrance position.
        /// </summary>
        internal static Vector3 GetNearestEntrancePoint(IReadOnlyList<Vector3> fromPoints, Vector3 to)
        {
            if (fromPoints == null || fromPoints.Count == 0)
            {
                return RoundManager.FindMainEntrancePosition(false, false);
            }

            Vector3 nearestPoint = fromPoints[0];
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < fromPoints.Count; i++)
            {
                float distance = HorizontalDistance(fromPoints[i], to);
                if (distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = distance;
                nearestPoint = fromPoints[i];
            }

            return nearestPoint;
        }

        /// <summary>
        /// Height is ignored, so points on different floors above each other measure 0 apart.
        /// </summary>
        internal static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt((dx * dx) + (dz * dz));
        }

        /// <summary>
        /// Any exception while reading the placement yields depth 0.
        /// </summary>
        internal static float GetTileDepth(Tile tile)
        {
            if (tile == null)
            {
                return 0f;
            }

            try
            {
                return tile.Placement.NormalizedPathDepth;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Footprint of the bounds on X and Z; for example, a 12 by 8 tile gives 96.
        /// </summary>
        internal static float GetTileArea(Tile tile)
        {
            if (tile == null)
            {
                return 0f;
            }

            Bounds bounds = tile.Bounds;
            return Mathf.Max(0f, bounds.size.x) * Mathf.Max(0f, bounds.size.z);
        }

        /// <summary>
        /// ShadowRaid first tries authored placements. If authored records for this flow exist but
        /// none resolved to a tile, it fails outright rather than using heuristics. Otherwise every
        /// non-excluded tile becomes a candidate, the selectable ones are sorted with
        /// InteriorCandidateGates.Compare, and the first wins. Building candidates fills the
        /// per-tile reachability caches as a side effect.
        /// </summary>
        private static bool TrySelectInteriorTile(InteriorSelectionProfile profile, out InteriorTileSelection selection)
        {
            selection = default;
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            if (profile == InteriorSelectionProfile.ShadowRaid)
            {
                if (TrySelectAuthoredBlacksiteTile(out selection))
                {
                    return true;
                }

                string flowName = ResolveCurrentFlowName();
                // Records whose tile name is excluded for the flow do not count. An interior where
                // every authored record is excluded therefore still falls back to heuristics.
                if (AuthoredInteriorPlacementStore.GetRecordsForFlow("blacksite-container", flowName)
                    .Any((AuthoredInteriorPlacementRecord record) => !InteriorTileExclusionPolicy.IsExcluded(flowName, record != null ? record.tileName : null)))
                {
                    CoreDiagnostics.Log?.LogWarning("[MoonContracts.ShadowRaid] Authored Shadow Raid placements exist, but none matched the loaded interior. Skipping heuristic Shadow Raid room fallback so this contract only runs in authored interiors.");
                    return false;
                }
            }

            List<Vector3> entrances = GetInteriorEntrancePositions();
            bool shadowRaid = profile == InteriorSelectionProfile.ShadowRaid;
            InteriorCandidateRules rules = InteriorCandidateRules.Create(profile);
            List<Candidate> candidates = dungeon.AllTiles
                .Where((Tile tile) => tile != null && !IsTileExcludedFromPlacement(tile))
                .Select((Tile tile) => BuildCandidate(profile, tile, entrances, rules))
                .ToList();

            // ShadowRaid logs every candidate, selectable or not, with its tier and reason.
            if (shadowRaid)
            {
                foreach (Candidate ok in candidates)
                {
                    Candidate candidate = ok;
                    CoreDiagnostics.Log?.LogInfo($"[MoonContracts.ShadowRaid] Candidate '{candidate.Tile.name}' {candidate.Verdict.Tier}: {candidate.Verdict.Reason} | kind={candidate.Metrics.RoomVerdict}, depth={candidate.NormalizedDepth:0.00}, branch={candidate.NormalizedBranchDepth:0.00}, path={candidate.PathDistance:0.0}, horizontal={candidate.HorizontalDistance:0.0}, area={candidate.Area:0.0}, doorways={candidate.DoorwayCount}, mainPath={candidate.IsOnMainPath}, score={candidate.Score:0.0}, rank={candidate.Verdict.RankScore:0.0}.");
                }
            }

            List<Candidate> selectable = candidates.Where((Candidate candidate) => candidate.Verdict.Selectable).ToList();
            selectable.Sort(CompareCandidates);
            if (selectable.Count == 0)
            {
                CoreDiagnostics.Log?.LogWarning($"[MoonContracts] Interior injection could not find a valid {profile} room candidate.");
                return false;
            }

            Candidate best = selectable[0];
            int roomCount = 0;
            // Rooms are counted over all candidates, not only selectable ones, for the fallback
            // warning.
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].Metrics.RoomVerdict.IsRoom)
                {
                    roomCount++;
                }
            }

            // Compares tiers by enum order: every tier from TransitStrict upward is a transit
            // fallback.
            if (best.Verdict.Tier >= InteriorCandidateTier.TransitStrict)
            {
                CoreDiagnostics.Log?.LogWarning($"[MoonContracts] Interior injection for {profile} fell back to a transit tile '{best.Tile.name}' ({best.Metrics.RoomVerdict}): {roomCount} room tile(s) in the dungeon, none passed the hard gates.");
            }
            else if (best.Verdict.Tier == InteriorCandidateTier.RoomRelaxed)
            {
                CoreDiagnostics.Log?.LogInfo($"[MoonContracts] Interior injection for {profile} ranked room '{best.Tile.name}' past a missed gate ({best.Verdict.Reason}); no room passed every gate.");
            }

            Vector3 awayFromEntrance = best.FloorPosition - GetNearestEntrancePoint(entrances, best.FloorPosition);
            awayFromEntrance.y = 0f;
            // Faces horizontally away from the nearest entrance. When the horizontal offset is 0.1
            // units or less (squared 0.01), identity is used, so a near-zero vector is never
            // normalized.
            Quaternion rotation = awayFromEntrance.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(awayFromEntrance.normalized, Vector3.up)
                : Quaternion.identity;

            selection = new InteriorTileSelection(best.Tile, best.FloorPosition, rotation, best.Score, best.PathDistance, best.HorizontalDistance, best.NormalizedDepth, best.NormalizedBranchDepth, best.Area, best.DoorwayCount, best.IsOnMainPath);
            string tag = profile == InteriorSelectionProfile.ShadowRaid ? "[MoonContracts.ShadowRaid]" : "[MoonContracts]";
            CoreDiagnostics.Log?.LogInfo($"{tag} Interior injection selected tile '{selection.TileName}' tier={best.Verdict.Tier} kind={best.Metrics.RoomVerdict} center={FormatVector(selection.FloorPosition)}, depth={selection.NormalizedDepth:0.00}, branch={selection.NormalizedBranchDepth:0.00}, path={selection.PathDistance:0.0}, horizontal={selection.HorizontalDistance:0.0}, area={selection.Area:0.0}, doorways={selection.DoorwayCount}, mainPath={selection.IsOnMainPath}, score={selection.Score:0.0}.");
            return true;
        }

        private static int CompareCandidates(Candidate a, Candidate b)
        {
            // A null tile compares by an empty name, so the comparer never dereferences null.
            return InteriorCandidateGates.Compare(
                a.Verdict,
                a.Metrics,
                a.Tile != null ? a.Tile.name : string.Empty,
                b.Verdict,
                b.Metrics,
                b.Tile != null ? b.Tile.name : string.Empty);
        }

        private static bool TrySelectAuthoredBlacksiteTile(out InteriorTileSelection selection)
        {
            // The first pose with a live tile wins. The score is fixed at 20000 and the position
            // is the floor under the tile's bounds center; the pose's world position only feeds
            // the log. The pose rotation is used whenever it can be normalized.
            selection = default;
            if (!AuthoredInteriorPlacementStore.TryResolvePoses("blacksite-container", out List<AuthoredInteriorPlacementPose> poses) || poses == null)
            {
                return false;
            }

            for (int poseIndex = 0; poseIndex < poses.Count; poseIndex++)
            {
                AuthoredInteriorPlacementPose pose = poses[poseIndex];
                Tile tile = pose.Tile;
                if (tile == null)
                {
                    continue;
                }

                Bounds bounds = tile.Bounds;
                Vector3 floorPosition = ResolveFloorPosition(bounds.center);
                float area = Mathf.Max(0f, bounds.size.x) * Mathf.Max(0f, bounds.size.z);
                int doorways = CountConnectedDoorways(tile);

                float normalizedDepth = 0f;
                float normalizedBranchDepth = 0f;
                bool isOnMainPath = true;
                try
                {
                    normalizedDepth = tile.Placement.NormalizedPathDepth;
                    normalizedBranchDepth = tile.Placement.NormalizedBranchDepth;
                    isOnMainPath = tile.Placement.IsOnMainPath;
                }
                catch
                {
                }

                // Resolved inside the loop, but the loop returns on the first live tile, so the
                // anchors are fetched at most once per call.
                List<Vector3> entrances = GetInteriorEntrancePositions();
                float pathDistance = EstimateNearestPathDistance(entrances, floorPosition);
                float horizontalDistance = EstimateNearestHorizontalDistance(entrances, floorPosition);
                Quaternion rotation = TryNormalizeRotation(pose.WorldRotation, out Quaternion normalized)
                    ? normalized
                    : BuildAwayFromEntranceRotation(entrances, floorPosition);
                selection = new InteriorTileSelection(tile, floorPosition, rotation, 20000f, pathDistance, horizontalDistance, normalizedDepth, normalizedBranchDepth, area, doorways, isOnMainPath);
                CoreDiagnostics.Log?.LogInfo($"[MoonContracts.ShadowRaid] Authored placement selected tile '{selection.TileName}' from {pose.Source} id='{pose.Record?.objectId}' at {FormatVector(pose.WorldPosition)}.");
                return true;
            }

            return false;
        }

        // A rotation that cannot be normalized is refused so the away-from-entrance default
        // applies instead.
        private static bool TryNormalizeRotation(Quaternion rotation, out Quaternion normalized)
        {
            // magnitude is the squared length. Below 0.0001 (length 0.01), or non-finite, is
            // refused. Example: (0,0,0,2) has squared length 4 and normalizes to (0,0,0,1).
            normalized = Quaternion.identity;
            float magnitude = (rotation.x * rotation.x) + (rotation.y * rotation.y) + (rotation.z * rotation.z) + (rotation.w * rotation.w);
            if (float.IsNaN(magnitude) || float.IsInfinity(magnitude) || magnitude < PointSetMatchSqrEpsilon)
            {
                return false;
            }

            float inverse = 1f / Mathf.Sqrt(magnitude);
            normalized = new Quaternion(rotation.x * inverse, rotation.y * inverse, rotation.z * inverse, rotation.w * inverse);
            return true;
        }

        /// <summary>
        /// Uses the same 0.01 squared threshold as the heuristic selection, so both paths fall back
        /// to identity alike.
        /// </summary>
        private static Quaternion BuildAwayFromEntranceRotation(IReadOnlyList<Vector3> entrances, Vector3 floorPosition)
        {
            Vector3 awayFromEntrance = floorPosition - GetNearestEntrancePoint(entrances, floorPosition);
            awayFromEntrance.y = 0f;
            return awayFromEntrance.sqrMagnitude > 0.01f ? Quaternion.LookRotation(awayFromEntrance.normalized, Vector3.up) : Quaternion.identity;
        }

        private static Candidate BuildCandidate(InteriorSelectionProfile profile, Tile tile, IReadOnlyList<Vector3> entrances, InteriorCandidateRules rules)
        {
            // The floor point is the bounds center dropped by raycast, then snapped within 5 units
            // to the NavMesh when possible. onNav records whether that snap succeeded.
            Bounds tileBounds = tile.Bounds;
            float area = GetTileArea(tile);
            TileRoomVerdict verdict = TileRoomClassifierRuntime.Classify(tile, true);
            int doorways = CountConnectedDoorways(tile);
            Vector3 floorPosition = ResolveFloorPosition(tileBounds.center);

            bool onNav = NavMesh.SamplePosition(floorPosition + (Vector3.up * 0.05f), out NavMeshHit navHit, 5f, NavMesh.AllAreas);
            if (onNav)
            {
                floorPosition = navHit.position;
            }

            float normalizedDepth = 0f;
            float normalizedBranchDepth = 0f;
            bool isOnMainPath = true;
            try
            {
                normalizedDepth = tile.Placement.NormalizedPathDepth;
                normalizedBranchDepth = tile.Placement.NormalizedBranchDepth;
                isOnMainPath = tile.Placement.IsOnMainPath;
            }
            catch
            {
            }

            // Called before IsTileReachableFromEntrance so the cache entry exists; both read the
            // same entry, computed against the caller's entrance list. The horizontal distance
            // uses the snapped floor point.
            float pathDistance = EstimateTileEntrancePathDistance(tile, entrances);
            bool reachable = IsTileReachableFromEntrance(tile, entrances);
            float horizontalDistance = EstimateNearestHorizontalDistance(entrances, floorPosition);

            InteriorCandidateMetrics metrics = new InteriorCandidateMetrics(area, verdict, onNav, reachable, normalizedDepth, normalizedBranchDepth, pathDistance, horizontalDistance, doorways, isOnMainPath);
            InteriorCandidateVerdict candidateVerdict = InteriorCandidateGates.Evaluate(profile, rules, metrics);
            return new Candidate(tile, floorPosition, metrics, candidateVerdict);
        }

        // Wipes every dungeon-derived cache when the current dungeon's tile set changes.
        private static void EnsureDungeonCacheFresh()
        {
            // Clears the same state as ResetRunState except the diagnostic counters. Any change to
            // the tile set, including a new dungeon with different instance IDs, triggers the
            // wipe.
            int dungeonHash = GetCurrentDungeonHash();
            if (CachedDungeonHash == dungeonHash)
            {
                return;
            }

            CachedDungeonHash = dungeonHash;
            CachedSelections.Clear();
            TileRoomClassifierRuntime.ResetRunState();
            CachedTileEntrancePathDistances.Clear();
            CachedTileEntranceReachable.Clear();
            CachedEntranceAnchorTiles.Clear();
            ForgetLiftOrigin();
            CachedTileExcluded.Clear();
            CachedEntrancePositions = null;
            LastEntranceResolutionWasProvisional = false;
            ReachabilityVetoSuppressed = false;
            AnchorRefreshAttempted = false;
            AnchorRejectionWarningLogged = false;
            ReachabilityRecomputeEmptyLogged = false;
            ProvisionalEntrancePositions = null;
            ProvisionalEntranceFrame = 0;
        }

        private static int GetCurrentDungeonHash()
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null)
            {
                return 0;
            }

            // Order-sensitive over tile instance IDs, and overflow wraps in the default unchecked
            // context. Example: IDs 5 then 7 give (17·31 + 5)·31 + 7 = 16499. A null tile
            // contributes 0.
            int hash = 17;
            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                hash = (hash * 31) + (tile != null ? tile.GetInstanceID() : 0);
            }

            return hash;
        }

        /// <summary>
        /// Counts only used doorways that are joined to another doorway.
        /// </summary>
        private static int CountConnectedDoorways(Tile tile)
        {
            if (tile?.UsedDoorways == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < tile.UsedDoorways.Count; i++)
            {
                Doorway doorway = tile.UsedDoorways[i];
                if (doorway != null && doorway.ConnectedDoorway != null)
                {
                    count++;
                }
            }

            return count;
        }

        private static string FormatVector(Vector3 value)
        {
            // One decimal per axis, matching the log fields.
            return $"{value.x:0.0},{value.y:0.0},{value.z:0.0}";
        }

        /// <summary>
        /// NoQuery falls to the default "no-anchor" label, which is what a tile evaluated with no
        /// origins reports.
        /// </summary>
        private static string DescribePathQuery(PathQueryResult result)
        {
            switch (result)
            {
                case PathQueryResult.OriginOffNavMesh:
                    return "origin-off-navmesh";
                case PathQueryResult.TargetOffNavMesh:
                    return "target-off-navmesh";
                case PathQueryResult.PathInvalid:
                    return "PathInvalid";
                case PathQueryResult.PathPartial:
                    return "PathPartial";
                case PathQueryResult.SingleCorner:
                    return "single-corner";
                case PathQueryResult.Complete:
                    return "PathComplete";
                default:
                    return "no-anchor";
            }
        }

        private static string ResolveCurrentFlowName()
        {
            // Any failure or a missing or empty flow name yields "unknown-flow", so exclusion
            // lookups always get a name.
            try
            {
                DungeonFlow flow = RoundManager.Instance?.dungeonGenerator?.Generator?.DungeonFlow;
                return flow != null && !string.IsNullOrEmpty(flow.name) ? flow.name : "unknown-flow";
            }
            catch
            {
                return "unknown-flow";
            }
        }
    }
}
