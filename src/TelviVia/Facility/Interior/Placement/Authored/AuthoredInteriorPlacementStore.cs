/*
 * Persists authored interior placements as poses relative to a DunGen tile, and maps them back
 * onto matching tiles of later generations. Load merges three tiers: the shipped pack beside the
 * plugin assembly, the per-user local profile (plus one-time legacy imports into it), and
 * community packs. It reparses only when a tracked file's write time changes. Queries read
 * EnumerateMergedRecords, where a local record overrides pack and community records in the same
 * slot. Resolution tries an exact fingerprint-and-index hit, then a tile marker, then a scored
 * name match. Edits change the in-memory local profile and write it straight back to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using TelviVia.Core;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement.Authored
{
    /// <summary>
    /// Static store with no instance state. Every field below is shared process-wide, and each
    /// public query calls Load first, so it sees current files.
    /// </summary>
    public static class AuthoredInteriorPlacementStore
    {
        private const string LocalFolderName = "TelviVia";
        private const string LocalFileName = "interior-authored-placements.local.json";
        private const string PackFileName = "interior-authored-placements.json";
        /// <summary>
        /// Any top-level .json in this config subfolder is treated as a community pack. Packs found
        /// under the plugin folder must instead match PluginAdjacentPackPattern and sit beside a
        /// DLL.
        /// </summary>
        private const string CommunityPackFolderName = "placement-packs";
        private const string PluginAdjacentPackPattern = "*.placement-pack.json";
        /// <summary>
        /// Prefix of the Source label attached to community records, followed by the pack's full
        /// path. BuildPoseSource and DescribeCommunityPackSource test for it.
        /// </summary>
        private const string CommunityPackSourcePrefix = "community-pack:";
        /// <summary>
        /// Import keys are stored in the local profile's legacyLocalImportKeys once the matching
        /// legacy import has run. Each local import therefore happens at most once per profile.
        /// </summary>
        private const string LegacyLocalInteriorImportKey = "legacy-local-interior";
        private const string LegacyLocalCameraSuppressionImportKey = "legacy-local-camera-suppression";
        private const string LegacyLocalDefuseImportKey = "legacy-local-defuse";
        private const string LegacyLocalBreachImportKey = "legacy-local-breach";
        private const string LegacyBreachFileName = "breach-authored-placements.local.json";
        /// <summary>
        /// Limits used by TryFindBestTileAtPosition. Horizontal distance past 3.5 or vertical
        /// penalty past 6 disqualifies a tile, and the winning score (horizontal × 10 + vertical)
        /// must not exceed 35. For example, 3.2 outside horizontally plus a penalty of 4 scores 36
        /// and is rejected.
        /// </summary>
        private const float MaxTilePlacementScore = 35f;
        private const float MaxTilePlacementHorizontalDistance = 3.5f;
        private const float MaxTilePlacementVerticalPenalty = 6f;
        /// <summary>
        /// Added in ScoreTileMatch when bounds fail TileBoundsCompatible. A bounds-compatible
        /// candidate then sorts ahead unless its other score terms exceed 1000.
        /// </summary>
        public const float BoundsMismatchScorePenalty = 1000f;
        /// <summary>
        /// Appears inside every fingerprint built by BuildDungeonFingerprint from a dungeon with
        /// tiles. IsLegacyFingerprint treats any fingerprint without it as old-format.
        /// </summary>
        private const string StableFingerprintMarker = "_fnv1a64_";
        /// <summary>
        /// Standard 64-bit FNV-1a offset basis and prime, consumed by ComputeFnv1a64.
        /// </summary>
        private const ulong Fnv1a64OffsetBasis = 14695981039346656037UL;
        private const ulong Fnv1a64Prime = 1099511628211UL;
        /// <summary>
        /// Matches one trailing instance suffix: "(Clone)", a parenthesised number such as "(2)",
        /// or underscores, spaces or hyphens followed by digits. NormalizeTileNameForMatch applies
        /// it repeatedly, so "Room_3(Clone)" becomes "Room_3" and then "Room". A name that
        /// genuinely ends in digits, such as "Hall 2", also loses them.
        /// </summary>
        private static readonly Regex TrailingTileInstanceMarker = new Regex(
            @"(?:\s*\(\s*clone\s*\)\s*|\s*\(\s*\d+\s*\)\s*|[_\s-]+\d+\s*)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Records from the shipped pack file and from legacy pack imports, each paired with its
        /// source label. The pack loaders dedupe it with SamePackRecord.
        /// </summary>
        private static readonly List<AuthoredInteriorRecordEntry> PackRecords = new List<AuthoredInteriorRecordEntry>();
        /// <summary>
        /// Community records that survived the shadow check in LoadCommunityPacks, kept in pack
        /// discovery order.
        /// </summary>
        private static readonly List<AuthoredInteriorRecordEntry> CommunityPackRecords = new List<AuthoredInteriorRecordEntry>();
        /// <summary>
        /// The editable per-user profile. It is the only tier saved back to disk, and its records
        /// take precedence over both pack lists.
        /// </summary>
        private static AuthoredInteriorPlacementProfile _localProfile = new AuthoredInteriorPlacementProfile();
        /// <summary>
        /// _loaded and the write-time fields together let Load skip reparsing when no source file
        /// has changed. DateTime.MinValue stands for a missing or unreadable file.
        /// </summary>
        private static bool _loaded;
        private static DateTime _localWriteUtc;
        private static DateTime _packWriteUtc;
        private static Dictionary<string, DateTime> _communityPackWriteUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Number of community pack files discovered, including ones that failed to parse; reported
        /// by Load's log line and BuildStatus.
        /// </summary>
        private static int _communityPackFileCount;
        /// <summary>
        /// Held by Load for the whole reparse and by the local-profile writers that take it, so a
        /// reload cannot interleave with those edits.
        /// </summary>
        private static readonly object LoadLock = new object();

        public static string LocalProfilePath => Path.Combine(Paths.ConfigPath, LocalFolderName, LocalFileName);

        public static string CommunityPackFolderPath => Path.Combine(Paths.ConfigPath, LocalFolderName, CommunityPackFolderName);

        /// <summary>
        /// An unresolvable assembly directory leaves Path.Combine with the bare file name, which
        /// then resolves against the working directory.
        /// </summary>
        private static string PackProfilePath => Path.Combine(Path.GetDirectoryName(typeof(AuthoredInteriorPlacementStore).Assembly.Location) ?? string.Empty, PackFileName);

        /// <summary>
        /// On the first call, or when any tracked write time differs, rebuilds all three tiers;
        /// otherwise returns without touching state. The order matters: shipped pack, then local
        /// profile, then legacy imports, then community packs last. FindCommunityShadowSource
        /// compares each community record against everything already loaded.
        /// </summary>
        public static void Load()
        {
            lock (LoadLock)
            {
                // The snapshot is taken before the comparison. Adding or deleting a pack file
                // changes the snapshot's key set, which forces a reload.
                List<string> communityPackPaths = DiscoverCommunityPackPaths();
                Dictionary<string, DateTime> communityPackWriteUtc = BuildWriteTimeSnapshot(communityPackPaths);
                DateTime localWriteUtc = GetLastWriteUtc(LocalProfilePath);
                DateTime packWriteUtc = GetLastWriteUtc(PackProfilePath);
                if (_loaded && localWriteUtc == _localWriteUtc && packWriteUtc == _packWriteUtc
                    && WriteTimeSnapshotsMatch(_communityPackWriteUtc, communityPackWriteUtc))
                {
                    return;
                }

                // State is committed before any parsing. A file that fails to parse is not retried
                // until its write time changes again.
                _loaded = true;
                _localWriteUtc = localWriteUtc;
                _packWriteUtc = packWriteUtc;
                _communityPackWriteUtc = communityPackWriteUtc;
                _communityPackFileCount = communityPackPaths.Count;

                // Everything is cleared first, so a reload never merges with earlier contents. The
                // local profile is replaced from disk, dropping any in-memory change not yet
                // saved.
                PackRecords.Clear();
                CommunityPackRecords.Clear();
                _localProfile = new AuthoredInteriorPlacementProfile();
                EnsureProfileCollections(_localProfile);

                // The shipped pack goes through the entry-level LoadProfile with isLocal false, so
                // duplicate records (same slot and tile request key) are kept once.
                LoadProfile(PackProfilePath, PackRecords, false, "pack");
                LoadCanonicalLocalProfile();
                ImportLegacyLocalProfiles();
                LoadCommunityPacks(communityPackPaths);

                // Counts records across all tiers whose fingerprint lacks the FNV marker. Such
                // records get new fingerprints in memory the next time a fallback pass resolves
                // them.
                int legacyFingerprintCount = CountLegacyFingerprintRecords();
                CoreDiagnostics.Log?.LogInfo(
                    $"[ZENRIRIX.AuthoredPlacement] FINGERPRINT_MIGRATION legacyRecords={legacyFingerprintCount}; records refresh to FNV-1a after their next successful fallback resolve and persist on the next local save.");

                CoreDiagnostics.Log?.LogInfo(
                    $"[ZENRIRIX.AuthoredPlacement] Loaded pack={PackRecords.Count}, communityPacks={_communityPackFileCount}, communityRecords={CommunityPackRecords.Count}, local={_localProfile.placements?.Count ?? 0}, localPath='{LocalProfilePath}', communityPath='{CommunityPackFolderPath}'.");
            }
        }

        /// <summary>
        /// Returns distinct trimmed flow names from merged records, sorted case-insensitively. With
        /// no kinds, or only blank ones, records of every kind count. Names differing only in case
        /// collapse to whichever spelling is met first in merged order.
        /// </summary>
        public static IReadOnlyList<string> GetConfiguredFlowNames(params string[] objectKinds)
        {
            // Load must run before EnumerateMergedRecords, which reads the static tier lists
            // directly.
            Load();

            HashSet<string> kinds = BuildKindSet(objectKinds);

            return EnumerateMergedRecords()
                .Where(entry => entry.Record != null)
                .Where(entry => kinds.Count == 0 || kinds.Contains(AuthoredInteriorPlacementKinds.Normalize(entry.Record.objectKind)))
                .Select(entry => entry.Record.flowName)
                .Where(flow => !string.IsNullOrWhiteSpace(flow))
                .Select(flow => flow.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(flow => flow, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Matches on normalised kind and exact flow name (case-insensitive, with no trimming of
        /// the argument). A record with a null or empty flowName never matches, because a blank
        /// argument returns early. Results are sorted by objectId, then tileName, so callers see a
        /// stable order whatever tier a record came from.
        /// </summary>
        public static IReadOnlyList<AuthoredInteriorPlacementRecord> GetRecordsForFlow(string objectKind, string flowName)
        {
            Load();

            string kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);
            if (string.IsNullOrWhiteSpace(flowName))
            {
                return Array.Empty<AuthoredInteriorPlacementRecord>();
            }

            return EnumerateMergedRecords()
                .Where(entry => entry.Record != null)
                .Where(entry => string.Equals(AuthoredInteriorPlacementKinds.Normalize(entry.Record.objectKind), kind, StringComparison.OrdinalIgnoreCase))
                .Where(entry => string.Equals(entry.Record.flowName ?? string.Empty, flowName, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Record)
                .OrderBy(record => record.objectId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(record => record.tileName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A null transform fails with a message instead of throwing. Otherwise the world pose is
        /// saved through RecordWorldPose.
        /// </summary>
        public static bool RecordPlacement(Transform transform, string objectKind, string objectId, string metadataJson, out string message)
        {
            message = string.Empty;
            if (transform == null)
            {
                message = "missing placement transform";
                return false;
            }

            return RecordWorldPose(transform.position, transform.rotation, objectKind, objectId, metadataJson, out message);
        }

        /// <summary>
        /// Saves a camera view as kind "cctv-camera", with metadata built by
        /// AuthoredInteriorPlacementMetadata.CctvCamera.
        /// </summary>
        public static bool RecordCameraView(string objectId, Vector3 position, Quaternion rotation, out string message)
        {
            string metadata = AuthoredInteriorPlacementMetadata.CctvCamera(objectId, "debugtools-ghost");
            return RecordWorldPose(position, rotation, "cctv-camera", objectId, metadata, out message);
        }

        /// <summary>
        /// Stores a suppression record in the local profile at the tile containing the camera. An
        /// authored camera gets kind "camera-deleted" with its id; an automatic camera gets
        /// "camera-disabled" with id "auto". Because suppression slot keys include the normalised
        /// tile name, one "auto" record can exist per tile.
        /// </summary>
        public static bool RecordCameraSuppression(Vector3 worldPosition, Quaternion worldRotation, bool authoredCamera, string authoredCameraId, out string message)
        {
            Load();
            message = string.Empty;

            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                message = "load an interior before suppressing a camera";
                return false;
            }

            // Uses the same tolerant tile search as placement saving, so a camera slightly outside
            // a tile's bounds still attaches to it.
            if (!TryFindBestTileAtPosition(dungeon, worldPosition, out Tile tile, out int tileIndex))
            {
                message = "camera is not inside a generated interior tile";
                return false;
            }

            string suppressionKind = authoredCamera
                ? "camera-deleted"
                : "camera-disabled";
            // A blank authored id falls back to "auto", like automatic cameras. The kind still
            // differs, so the slot does not collide with camera-disabled records.
            string targetId = authoredCamera && !string.IsNullOrWhiteSpace(authoredCameraId)
                ? authoredCameraId.Trim()
                : "auto";
            AuthoredInteriorPlacementRecord record = CreateRecord(
                worldPosition,
                worldRotation,
                tile,
                tileIndex,
                suppressionKind,
                targetId,
                string.Empty);

            lock (LoadLock)
            {
                EnsureProfileCollections(_localProfile);
                // Deleting an authored camera also drops the local cctv-camera record with that id
                // on the same flow and normalised tile. The suppression record is still added, so
                // pack or community copies of the camera stay hidden.
                if (authoredCamera)
                {
                    _localProfile.placements.RemoveAll(existing =>
                        existing != null
                        && AuthoredInteriorPlacementKinds.IsCctvCamera(existing.objectKind)
                        && string.Equals(existing.objectId ?? string.Empty, targetId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.flowName ?? string.Empty, record.flowName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(NormalizeTileNameForMatch(existing.tileName), NormalizeTileNameForMatch(record.tileName), StringComparison.OrdinalIgnoreCase));
                }

                // Replacing any record in the same slot makes re-suppressing the same tile
                // idempotent.
                _localProfile.placements.RemoveAll(existing => SamePlacementSlot(existing, record));
                _localProfile.placements.Add(record);
                SaveLocalProfile();
            }

            message = authoredCamera ? $"deleted authored camera {targetId}" : $"disabled auto camera {tile.name}";
            return true;
        }

        /// <summary>
        /// Looks for a "camera-deleted" record for the current flow whose objectId equals the
        /// camera record's id and which resolves to cameraTile. Null inputs, or a record that is
        /// not a CCTV camera, return false.
        /// </summary>
        public static bool TryGetAuthoredCameraDeletion(AuthoredInteriorPlacementRecord cameraRecord, Tile cameraTile, out AuthoredInteriorPlacementRecord suppressionRecord, out string source)
        {
            suppressionRecord = null;
            source = null;
            if (cameraRecord == null || cameraTile == null || !AuthoredInteriorPlacementKinds.IsCctvCamera(cameraRecord.objectKind))
            {
                return false;
            }

            return TryGetCameraSuppression(
                "camera-deleted",
                cameraTile,
                record => string.Equals(record.objectId ?? string.Empty, cameraRecord.objectId ?? string.Empty, StringComparison.OrdinalIgnoreCase),
                out suppressionRecord,
                out source);
        }

        /// <summary>
        /// Any "camera-disabled" record for the current flow that resolves to this tile counts. No
        /// predicate is passed, so objectId is not checked.
        /// </summary>
        public static bool TryGetCameraTileSuppression(Tile tile, out AuthoredInteriorPlacementRecord suppressionRecord, out string source)
        {
            return TryGetCameraSuppression("camera-disabled", tile, null, out suppressionRecord, out source);
        }

        /// <summary>
        /// Returns the first pose in GetRecordsForFlow order (objectId, then tileName). Records
        /// whose tile was absent or excluded are already skipped, so this is the first record that
        /// actually resolved.
        /// </summary>
        public static bool TryResolveFirstPose(string objectKind, out AuthoredInteriorPlacementPose pose)
        {
            pose = default;
            if (!TryResolvePoses(objectKind, out List<AuthoredInteriorPlacementPose> poses) || poses.Count == 0)
            {
                return false;
            }

            pose = poses[0];
            return true;
        }

        /// <summary>
        /// Maps each record for the kind and the current flow onto a tile of the live dungeon, then
        /// converts its stored tile-local pose to world space. Each record is reported to
        /// AuthoredPlacementRoundReport as considered, then as absent, suppressed or matched.
        /// Returns false with an empty list when no interior is generated or nothing resolved.
        /// </summary>
        public static bool TryResolvePoses(string objectKind, out List<AuthoredInteriorPlacementPose> poses)
        {
            Load();
            poses = new List<AuthoredInteriorPlacementPose>();

            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            string kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);
            string currentFlow = ResolveFlowName();
            IReadOnlyList<AuthoredInteriorPlacementRecord> records = GetRecordsForFlow(kind, currentFlow);
            // BeginResolutionKind's result gates the per-round extras: the shadow report and the
            // padded-cell log line run only when it returns true.
            bool beganReportKind = AuthoredPlacementRoundReport.BeginResolutionKind(
                currentFlow,
                CountRecordsForOtherFlows(currentFlow),
                kind);

            if (beganReportKind)
            {
                ReportMatchingShadows(dungeon.AllTiles, kind, currentFlow);
            }

            for (int i = 0; i < records.Count; i++)
            {
                AuthoredInteriorPlacementRecord record = records[i];
                string source = ResolveRecordSource(record);
                AuthoredPlacementRoundReport.RecordConsidered(record, source);

                // Resolving can rewrite tileSourceIndex and dungeonFingerprint on the record in
                // memory. For local records those changes reach disk with the next
                // SaveLocalProfile.
                if (!TryFindBestTileForRecord(dungeon.AllTiles, record, out Tile tile, out string rejectReason, out string matchOutcome, out int candidateCount))
                {
                    AuthoredPlacementRoundReport.RecordTileAbsent(record, source, rejectReason);
                    CoreDiagnostics.Log?.LogInfo(
                        $"[ZENRIRIX.AuthoredPlacement] RESOLVE_SKIP kind={kind} id='{record?.objectId}' tile='{record?.tileName}' reason={rejectReason}.");
                    continue;
                }

                // Tiles excluded by InteriorAnchorService are skipped even when the record matched
                // them. The next record is then tried; no other tile is searched for this one.
                if (InteriorAnchorService.IsTileExcludedFromPlacement(tile))
                {
                    AuthoredPlacementRoundReport.RecordSuppressed(record, "padded-cell");
                    if (beganReportKind)
                    {
                        CoreDiagnostics.Log?.LogInfo(
                            $"[ZENRIRIX.AuthoredPlacement] RESOLVE_SKIP kind={kind} id='{record?.objectId}' tile='{tile?.name}' reason=padded-cell (authored record skipped: padded cell).");
                    }
                    continue;
                }

                AuthoredPlacementRoundReport.RecordMatched(record, source, matchOutcome, candidateCount, tile?.name);

                // World position is tile position plus tile rotation × stored offset. World
                // rotation is tile rotation × Euler(stored angles). This reverses CreateRecord, so
                // a pose saved on one generation lands at the same spot in a matching tile
                // elsewhere.
                poses.Add(new AuthoredInteriorPlacementPose(
                    tile,
                    TileLocalToWorld(tile, record.tileLocalPosition),
                    tile.Placement.Rotation * Quaternion.Euler(record.tileLocalEuler),
                    BuildPoseSource(source),
                    record));
            }

            return poses.Count > 0;
        }

        /// <summary>
        /// Joins flow, raw tile name and absolute bounds size in tenths of a unit. Example: flow
        /// "F", tile "Hall", size (4.26, 3, -8.04) gives "F|Hall|43|30|80". This string is the key
        /// tile markers are compared against, and part of the pack dedupe test.
        /// </summary>
        public static string BuildTileRequestKey(AuthoredInteriorPlacementRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            return string.Join("|", new[]
            {
                record.flowName ?? string.Empty,
                record.tileName ?? string.Empty,
                Mathf.RoundToInt(Mathf.Abs(record.tileBoundsSize.x) * 10f).ToString(),
                Mathf.RoundToInt(Mathf.Abs(record.tileBoundsSize.y) * 10f).ToString(),
                Mathf.RoundToInt(Mathf.Abs(record.tileBoundsSize.z) * 10f).ToString()
            });
        }

        /// <summary>
        /// Removes only from the local profile, and only for the current flow. Every local record
        /// with that kind and id goes, whatever its tile. Pack or community records in the same
        /// slot are untouched and reappear in merged results once the local override is gone.
        /// </summary>
        public static string DeletePlacement(string objectKind, string objectId)
        {
            Load();

            string kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);
            // A blank id means the kind name, matching the default CreateRecord and
            // NormalizeRecord give records.
            string id = string.IsNullOrWhiteSpace(objectId) ? kind : objectId.Trim();
            string flow = ResolveFlowName();

            if (_localProfile.placements == null)
            {
                _localProfile.placements = new List<AuthoredInteriorPlacementRecord>();
            }

            int removed = _localProfile.placements.RemoveAll(record =>
                record != null
                && string.Equals(AuthoredInteriorPlacementKinds.Normalize(record.objectKind), kind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(record.objectId ?? string.Empty, id, StringComparison.OrdinalIgnoreCase)
                && string.Equals(record.flowName ?? string.Empty, flow, StringComparison.OrdinalIgnoreCase));

            // The file is rewritten only when something was removed, so a miss leaves the write
            // time and reload state unchanged.
            if (removed > 0)
            {
                SaveLocalProfile();
            }

            return removed > 0
                ? $"deleted {AuthoredInteriorPlacementKinds.DisplayLabel(kind)} {id}"
                : $"no local {AuthoredInteriorPlacementKinds.DisplayLabel(kind)} {id} placement found";
        }

        public static string BuildStatus()
        {
            Load();
            int localCount = _localProfile.placements?.Count ?? 0;
            return $"Authored placements loaded. local={localCount}, pack={PackRecords.Count}, communityPacks={_communityPackFileCount}, communityRecords={CommunityPackRecords.Count}, path={LocalProfilePath}";
        }

        /// <summary>
        /// Writes local records as a new pack file in the community folder, either all of them or
        /// those of one flow (trimmed, matched case-insensitively). On the next reload that file is
        /// discovered as a community pack. Each of its records is then shadowed by the local
        /// original it was copied from.
        /// </summary>
        public static bool ExportLocalProfile(string flowName, out string exportPath, out int recordCount, out string message)
        {
            Load();

            exportPath = null;
            recordCount = 0;
            message = string.Empty;

            string flowFilter = string.IsNullOrWhiteSpace(flowName) ? null : flowName.Trim();

            lock (LoadLock)
            {
                EnsureProfileCollections(_localProfile);

                List<AuthoredInteriorPlacementRecord> records = _localProfile.placements
                    .Where(record => record != null)
                    .Where(record => flowFilter == null
                        || string.Equals(record.flowName ?? string.Empty, flowFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // An empty selection fails before the folder is created or any file is written.
                if (records.Count == 0)
                {
                    message = flowFilter == null
                        ? "the local profile has no placements to export"
                        : $"the local profile has no placements for flow '{flowFilter}'";
                    return false;
                }

                try
                {
                    Directory.CreateDirectory(CommunityPackFolderPath);

                    string baseName = BuildExportBaseName(flowFilter);
                    exportPath = FindAvailableExportPath(baseName);

                    // Import keys are written empty so the pack carries no local import
                    // bookkeeping.
                    var profile = new AuthoredInteriorPlacementProfile
                    {
                        schemaVersion = 1,
                        placements = records,
                        legacyLocalImportKeys = new List<string>()
                    };

                    File.WriteAllText(exportPath, WriteProfile(profile));
                    recordCount = records.Count;
                    message = $"exported {recordCount} local placement(s) to '{exportPath}'";
                    return true;
                }
                catch (Exception ex)
                {
                    exportPath = null;
                    message = $"failed writing placement pack: {ex.Message}";
                    CoreDiagnostics.Log?.LogWarning(
                        $"[ZENRIRIX.AuthoredPlacement] Failed exporting local profile to '{CommunityPackFolderPath}': {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Shared save path: finds the enclosing tile of the live dungeon, builds a tile-relative
        /// record, and replaces any local record in the same slot (kind, id, flow). One pose per
        /// object id, kind and flow is kept; saving again on another tile moves it.
        /// </summary>
        private static bool RecordWorldPose(Vector3 worldPosition, Quaternion worldRotation, string objectKind, string objectId, string metadataJson, out string message)
        {
            Load();

            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                message = "load an interior before saving placement";
                return false;
            }

            if (!TryFindBestTileAtPosition(dungeon, worldPosition, out Tile tile, out int tileIndex))
            {
                message = "move placement inside a generated interior tile";
                return false;
            }

            AuthoredInteriorPlacementRecord record = CreateRecord(worldPosition, worldRotation, tile, tileIndex, objectKind, objectId, metadataJson);

            lock (LoadLock)
            {
                if (_localProfile.placements == null)
                {
                    _localProfile.placements = new List<AuthoredInteriorPlacementRecord>();
                }

                _localProfile.placements.RemoveAll(existing => SamePlacementSlot(existing, record));
                _localProfile.placements.Add(record);
                SaveLocalProfile();
            }

            message = $"saved {AuthoredInteriorPlacementKinds.DisplayLabel(record.objectKind)} {record.objectId} on {record.flowName} / {record.tileName}";
            return true;
        }

        /// <summary>
        /// Captures what later resolution needs. Flow, fingerprint and tile index serve the exact
        /// pass; tile name, centre, bounds, doorway count and depth serve the scored fallback; the
        /// pose is stored relative to the tile's placement.
        /// </summary>
        private static AuthoredInteriorPlacementRecord CreateRecord(Vector3 worldPosition, Quaternion worldRotation, Tile tile, int tileIndex, string objectKind, string objectId, string metadataJson)
        {
            string kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);
            string id = string.IsNullOrWhiteSpace(objectId) ? kind : objectId.Trim();
            // Rotation relative to the tile is inverse(tile rotation) × world rotation.
            // TryResolvePoses reverses it with tile rotation × Euler(local angles).
            Quaternion localWorldRotation = Quaternion.Inverse(tile.Placement.Rotation) * worldRotation;
            ReadTileDepth(tile, out float pathDepth, out float branchDepth, out bool onMainPath);

            return new AuthoredInteriorPlacementRecord
            {
                objectKind = kind,
                objectId = id,
                timestampUtc = DateTime.UtcNow.ToString("o"),
                flowName = ResolveFlowName(),
                dungeonName = ResolveDungeonName(),
                dungeonFingerprint = BuildDungeonFingerprint(),
                tileName = tile.name ?? "<unnamed>",
                tileSourceIndex = tileIndex,
                tileWorldCenter = tile.Bounds.center,
                tileBoundsSize = tile.Bounds.size,
                tileDoorwayCount = tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0,
                normalizedPathDepth = pathDepth,
                normalizedBranchDepth = branchDepth,
                isOnMainPath = onMainPath,
                tileLocalPosition = WorldToTileLocal(tile, worldPosition),
                tileLocalEuler = localWorldRotation.eulerAngles,
                metadataJson = metadataJson ?? string.Empty
            };
        }

        /// <summary>
        /// Collects full paths from the config community folder (top level, any .json; the folder
        /// is created if missing). It also collects any *.placement-pack.json under the plugin path
        /// whose directory holds at least one DLL. Each scan logs its own failure without stopping
        /// the other. The set removes case-insensitive duplicates.
        /// </summary>
        private static List<string> DiscoverCommunityPackPaths()
        {
            var discovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                Directory.CreateDirectory(CommunityPackFolderPath);
                foreach (string path in Directory.EnumerateFiles(CommunityPackFolderPath, "*.json", SearchOption.TopDirectoryOnly))
                {
                    discovered.Add(Path.GetFullPath(path));
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.AuthoredPlacement] Failed scanning community pack folder '{CommunityPackFolderPath}': {ex.Message}");
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(Paths.PluginPath) && Directory.Exists(Paths.PluginPath))
                {
                    foreach (string path in Directory.EnumerateFiles(Paths.PluginPath, PluginAdjacentPackPattern, SearchOption.AllDirectories))
                    {
                        if (DirectoryContainsPluginDll(Path.GetDirectoryName(path)))
                        {
                            discovered.Add(Path.GetFullPath(path));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.AuthoredPlacement] Failed scanning plugin-adjacent community packs under '{Paths.PluginPath}': {ex.Message}");
            }

            // Sorted by file name before full path, so load order, and therefore which pack wins a
            // contested slot, follows file names rather than folders.
            return discovered
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ThenBy(path => path, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// A pack file under the plugin path counts only beside a DLL. A missing directory or an
        /// enumeration error returns false, and the error is logged.
        /// </summary>
        private static bool DirectoryContainsPluginDll(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return false;
            }

            try
            {
                return Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly).Any();
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning(
                    $"[ZENRIRIX.AuthoredPlacement] Failed checking community pack directory '{directory}' for plugin DLLs: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Keys use the same case-insensitive comparer as the stored snapshot, so
        /// WriteTimeSnapshotsMatch compares like with like.
        /// </summary>
        private static Dictionary<string, DateTime> BuildWriteTimeSnapshot(IReadOnlyList<string> paths)
        {
            var timestamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            if (paths == null)
            {
                return timestamps;
            }

            for (int i = 0; i < paths.Count; i++)
            {
                timestamps[paths[i]] = GetLastWriteUtc(paths[i]);
            }

            return timestamps;
        }

        /// <summary>
        /// Equal only when both snapshots hold the same paths with identical times. An added,
        /// removed or rewritten pack makes them differ.
        /// </summary>
        private static bool WriteTimeSnapshotsMatch(IReadOnlyDictionary<string, DateTime> current, IReadOnlyDictionary<string, DateTime> next)
        {
            if (ReferenceEquals(current, next))
            {
                return true;
            }

            if (current == null || next == null || current.Count != next.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, DateTime> entry in next)
            {
                if (!current.TryGetValue(entry.Key, out DateTime currentWriteUtc) || currentWriteUtc != entry.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Loads each pack in discovery order. A record whose slot is already held by the local
        /// profile, the shipped pack or an earlier community record is skipped with a
        /// COMMUNITY_SHADOW warning. So the first pack in sort order wins, and a repeat of a slot
        /// inside the same pack is shadowed by its first occurrence. A summary line is logged for
        /// every pack, including ones that failed to parse.
        /// </summary>
        private static void LoadCommunityPacks(IReadOnlyList<string> packPaths)
        {
            if (packPaths == null)
            {
                return;
            }

            for (int i = 0; i < packPaths.Count; i++)
            {
                string path = packPaths[i];
                string packLabel = Path.GetFileName(path);
                string packSource = CommunityPackSourcePrefix + path;
                var packRecords = new List<AuthoredInteriorPlacementRecord>();
                bool parsed = LoadProfile(path, packRecords, packSource);

                int loadedCount = 0;
                int shadowedCount = 0;
                // Flow names are collected before the shadow check, so flowsCovered includes flows
                // whose records were all shadowed.
                var flowNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (parsed)
                {
                    for (int j = 0; j < packRecords.Count; j++)
                    {
                        AuthoredInteriorPlacementRecord record = packRecords[j];
                        if (record == null)
                        {
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(record.flowName))
                        {
                            flowNames.Add(record.flowName.Trim());
                        }

                        string shadowedBy = FindCommunityShadowSource(record);
                        if (!string.IsNullOrEmpty(shadowedBy))
                        {
                            shadowedCount++;
                            CoreDiagnostics.Log?.LogWarning(
                                $"[ZENRIRIX.AuthoredPlacement] COMMUNITY_SHADOW pack='{packLabel}' kind={AuthoredInteriorPlacementKinds.Normalize(record.objectKind)} id='{record.objectId}' flow='{record.flowName}' shadowedBy='{shadowedBy}'.");
                            continue;
                        }

                        CommunityPackRecords.Add(new AuthoredInteriorRecordEntry(record, false, packSource));
                        loadedCount++;
                    }
                }

                string flowsLabel = flowNames.Count == 0
                    ? "<none>"
                    : string.Join(",", flowNames.OrderBy(flow => flow, StringComparer.OrdinalIgnoreCase));
                CoreDiagnostics.Log?.LogInfo(
                    $"[ZENRIRIX.AuthoredPlacement] COMMUNITY_PACK pack='{packLabel}' path='{path}' records={packRecords.Count} recordsLoaded={loadedCount} shadowed={shadowedCount} flowsCovered={flowNames.Count} flows='{flowsLabel}' status={(parsed ? "loaded" : "failed")}.");
            }
        }

        /// <summary>
        /// Checks in precedence order (local profile, shipped pack, earlier community records) and
        /// returns a label for the log, or null when the slot is free.
        /// </summary>
        private static string FindCommunityShadowSource(AuthoredInteriorPlacementRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (_localProfile?.placements != null && _localProfile.placements.Any(local => SamePlacementSlot(local, record)))
            {
                return "local profile";
            }

            for (int i = 0; i < PackRecords.Count; i++)
            {
                AuthoredInteriorRecordEntry entry = PackRecords[i];
                if (SamePlacementSlot(entry.Record, record))
                {
                    // Source "pack" marks the shipped file. Other labels come from legacy pack
                    // imports that were merged into PackRecords.
                    return string.Equals(entry.Source, "pack", StringComparison.OrdinalIgnoreCase)
                        ? "shipped pack interior-authored-placements.json"
                        : $"shipped pack {entry.Source}";
                }
            }

            for (int i = 0; i < CommunityPackRecords.Count; i++)
            {
                AuthoredInteriorRecordEntry entry = CommunityPackRecords[i];
                if (SamePlacementSlot(entry.Record, record))
                {
                    return DescribeCommunityPackSource(entry.Source);
                }
            }

            return null;
        }

        private static string DescribeCommunityPackSource(string source)
        {
            if (string.IsNullOrWhiteSpace(source) || !source.StartsWith(CommunityPackSourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return "earlier community pack";
            }

            string path = source.Substring(CommunityPackSourcePrefix.Length);
            return $"community pack {Path.GetFileName(path)}";
        }

        /// <summary>
        /// If the local file cannot be read, it is copied to ".unreadable.bak" (replacing any
        /// earlier copy) and the profile stays empty. Any later local save then overwrites the
        /// original file with only the new records; the backup is what keeps the old content.
        /// </summary>
        private static void LoadCanonicalLocalProfile()
        {
            if (!File.Exists(LocalProfilePath))
            {
                return;
            }

            if (!TryReadProfile(LocalProfilePath, "local", out AuthoredInteriorPlacementProfile localProfile))
            {
                try
                {
                    File.Copy(LocalProfilePath, LocalProfilePath + ".unreadable.bak", true);
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.AuthoredPlacement] Failed copying unreadable local profile '{LocalProfilePath}': {ex.Message}");
                }

                return;
            }

            _localProfile = localProfile ?? new AuthoredInteriorPlacementProfile();
            EnsureProfileCollections(_localProfile);

            // Records that needed trimming or defaulting are written back at once, so the file on
            // disk matches memory.
            bool normalized = NormalizeAndFilterProfile(_localProfile);
            if (normalized)
            {
                SaveLocalProfile();
            }
        }

        /// <summary>
        /// Runs three passes over one legacy local interior file, each under its own import key:
        /// all records, camera suppressions only, and "dead-drop-bomb" only. It then imports two
        /// legacy breach files that share one key. Each local pass runs once per profile because
        /// its key is stored afterwards. Legacy pack files beside the plugin are read into
        /// PackRecords on every load and never trigger a save.
        /// </summary>
        private static void ImportLegacyLocalProfiles()
        {
            bool changed = false;

            changed |= ImportLegacyInteriorAuthoredProfile(Path.Combine(Paths.ConfigPath, "LethalCCTV", LocalFileName), true, LegacyLocalInteriorImportKey);
            changed |= ImportLegacyInteriorAuthoredProfile(Path.Combine(Paths.ConfigPath, "LethalCCTV", LocalFileName), true, LegacyLocalCameraSuppressionImportKey, requiredKind: null, suppressionOnly: true);
            changed |= ImportLegacyInteriorAuthoredProfile(Path.Combine(Paths.ConfigPath, "LethalCCTV", LocalFileName), true, LegacyLocalDefuseImportKey, "dead-drop-bomb");
            // Both breach imports share one key. Once the first completes, the second is skipped
            // even if its file holds other records.
            changed |= ImportLegacyBreachProfile(Path.Combine(Paths.ConfigPath, LocalFolderName, LegacyBreachFileName), true, LegacyLocalBreachImportKey);
            changed |= ImportLegacyBreachProfile(Path.Combine(Paths.ConfigPath, "LGUContractHUD", LegacyBreachFileName), true, LegacyLocalBreachImportKey);

            string pathPluginDirectory = Path.GetDirectoryName(typeof(AuthoredInteriorPlacementStore).Assembly.Location) ?? string.Empty;
            ImportLegacyInteriorAuthoredProfile(Path.Combine(pathPluginDirectory, PackFileName), false, null);
            ImportLegacyBreachProfile(Path.Combine(pathPluginDirectory, "breach-authored-placements.json"), false, null);

            if (changed)
            {
                SaveLocalProfile();
            }
        }

        /// <summary>
        /// Returns true only for a local import that added a record or stored its key; pack imports
        /// return false. A file that fails to parse leaves the key unset, so the import is tried
        /// again on the next load.
        /// </summary>
        private static bool ImportLegacyInteriorAuthoredProfile(string path, bool isLocal, string legacyLocalImportKey, string requiredKind = null, bool suppressionOnly = false)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            if (isLocal && IsLegacyLocalImportComplete(legacyLocalImportKey))
            {
                return false;
            }

            var records = new List<AuthoredInteriorPlacementRecord>();
            // Records are tagged with LegacyLocalInteriorImportKey as their load label whatever
            // key this pass uses; the label only appears in load failure logs.
            if (!LoadProfile(path, records, isLocal ? LegacyLocalInteriorImportKey : "legacy-pack-interior"))
            {
                return false;
            }

            bool changed = false;
            for (int i = 0; i < records.Count; i++)
            {
                AuthoredInteriorPlacementRecord record = records[i];
                if (record == null)
                {
                    continue;
                }

                string kind = AuthoredInteriorPlacementKinds.Normalize(record.objectKind);
                // Camera-suppression filtering runs before the kind filter. A pass can use either
                // one, or neither to import everything.
                if (suppressionOnly && !IsCameraSuppressionRecord(record))
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(requiredKind) && !string.Equals(kind, AuthoredInteriorPlacementKinds.Normalize(requiredKind), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Stores the normalised kind, then renames a normalised "dead-drop" kind to
                // "dead-drop-bomb".
                record.objectKind = kind;
                if (string.Equals(kind, "dead-drop", StringComparison.OrdinalIgnoreCase))
                {
                    record.objectKind = "dead-drop-bomb";
                }

                AddImportedRecord(record, isLocal, isLocal ? LegacyLocalInteriorImportKey : "legacy-pack-interior", ref changed);
            }

            // The key is stored even when no record was added, so an already-merged legacy file is
            // not rescanned on later loads.
            if (isLocal)
            {
                changed |= MarkLegacyLocalImportComplete(legacyLocalImportKey);
            }

            return changed && isLocal;
        }

        /// <summary>
        /// Keeps only "blacksite-container" records. Blank metadata is rebuilt from the record's
        /// containerSize through ReadLegacyContainerSize.
        /// </summary>
        private static bool ImportLegacyBreachProfile(string path, bool isLocal, string legacyLocalImportKey)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            if (isLocal && IsLegacyLocalImportComplete(legacyLocalImportKey))
            {
                return false;
            }

            var records = new List<AuthoredInteriorPlacementRecord>();
            if (!LoadProfile(path, records, isLocal ? LegacyLocalBreachImportKey : "legacy-pack-breach"))
            {
                return false;
            }

            bool changed = false;
            for (int i = 0; i < records.Count; i++)
            {
                AuthoredInteriorPlacementRecord record = records[i];
                if (record == null || !string.Equals(AuthoredInteriorPlacementKinds.Normalize(record.objectKind), "blacksite-container", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                record.objectKind = "blacksite-container";
                if (string.IsNullOrWhiteSpace(record.metadataJson))
                {
                    record.metadataJson = AuthoredInteriorPlacementMetadata.Container(ReadLegacyContainerSize(record));
                }

                AddImportedRecord(record, isLocal, isLocal ? LegacyLocalBreachImportKey : "legacy-pack-breach", ref changed);
            }

            if (isLocal)
            {
                changed |= MarkLegacyLocalImportComplete(legacyLocalImportKey);
            }

            return changed && isLocal;
        }

        /// <summary>
        /// Local imports never overwrite: a record whose slot already exists in the local profile
        /// is skipped, so edits made since win over legacy data. Pack imports are skipped when slot
        /// and tile request key both match an existing pack record.
        /// </summary>
        private static void AddImportedRecord(AuthoredInteriorPlacementRecord record, bool isLocal, string source, ref bool changed)
        {
            if (record == null)
            {
                return;
            }

            NormalizeRecord(record);

            if (isLocal)
            {
                if (_localProfile.placements == null)
                {
                    _localProfile.placements = new List<AuthoredInteriorPlacementRecord>();
                }

                if (_localProfile.placements.Any(existing => SamePlacementSlot(existing, record)))
                {
                    return;
                }

                _localProfile.placements.Add(record);
                changed = true;
            }
            else
            {
                if (PackRecords.Any(entry => SamePackRecord(entry.Record, record)))
                {
                    return;
                }

                PackRecords.Add(new AuthoredInteriorRecordEntry(record, false, source));
            }
        }

        /// <summary>
        /// Reads containerSize through reflection, returning "medium" when the record is null, the
        /// field is missing, the value is not a string, or the lookup throws. ReadProfile fills the
        /// field with an empty string when the key is absent, and that empty string is returned as
        /// is.
        /// </summary>
        private static string ReadLegacyContainerSize(AuthoredInteriorPlacementRecord record)
        {
            if (record == null)
            {
                return "medium";
            }

            try
            {
                var field = record.GetType().GetField("containerSize");
                if (field != null && field.GetValue(record) is string value)
                {
                    return value;
                }
            }
            catch
            {
            }

            return "medium";
        }

        /// <summary>
        /// Wraps the record-level overload. Pack destinations (isLocal false) skip any record
        /// matching an existing entry by SamePackRecord. Returns false when the file is missing or
        /// unreadable, with nothing added.
        /// </summary>
        private static bool LoadProfile(string path, List<AuthoredInteriorRecordEntry> destination, bool isLocal, string source)
        {
            var temporary = new List<AuthoredInteriorPlacementRecord>();
            if (!LoadProfile(path, temporary, source))
            {
                return false;
            }

            for (int i = 0; i < temporary.Count; i++)
            {
                AuthoredInteriorPlacementRecord record = temporary[i];
                if (record == null)
                {
                    continue;
                }

                if (!isLocal && destination.Any(entry => SamePackRecord(entry.Record, record)))
                {
                    continue;
                }

                destination.Add(new AuthoredInteriorRecordEntry(record, isLocal, source));
            }

            return true;
        }

        /// <summary>
        /// A missing file, null destination or parse failure returns false. A parsed file with no
        /// placements returns true with nothing added. Every record is normalised on the way in, so
        /// later slot comparisons see trimmed values.
        /// </summary>
        private static bool LoadProfile(string path, List<AuthoredInteriorPlacementRecord> destination, string source)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || destination == null)
            {
                return false;
            }

            if (!TryReadProfile(path, source, out AuthoredInteriorPlacementProfile profile))
            {
                return false;
            }

            if (profile?.placements == null)
            {
                return true;
            }

            for (int i = 0; i < profile.placements.Count; i++)
            {
                AuthoredInteriorPlacementRecord record = profile.placements[i];
                if (record != null)
                {
                    NormalizeRecord(record);
                    destination.Add(record);
                }
            }

            return true;
        }

        /// <summary>
        /// Stamps schema 1 and rewrites the whole file, then stores the new write time. Without
        /// that, the next Load would see the store's own save as an external change and reparse
        /// everything. Write failures are only logged, and memory keeps the change.
        /// </summary>
        private static void SaveLocalProfile()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LocalProfilePath));
                _localProfile.schemaVersion = 1;
                EnsureProfileCollections(_localProfile);
                File.WriteAllText(LocalProfilePath, WriteProfile(_localProfile));
                _localWriteUtc = GetLastWriteUtc(LocalProfilePath);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.AuthoredPlacement] Failed writing local profile '{LocalProfilePath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Example: flow "Level 1 / A" has each run of other characters replaced by "-", giving
        /// "Level-1-A". It is then trimmed of edge "-", "." and "_", capped at 80 characters, and
        /// given a UTC stamp to the second. A blank flow becomes "all-flows", and one with no
        /// allowed characters becomes "flow".
        /// </summary>
        private static string BuildExportBaseName(string flowFilter)
        {
            string scope = string.IsNullOrWhiteSpace(flowFilter) ? "all-flows" : flowFilter.Trim();
            scope = Regex.Replace(scope, @"[^A-Za-z0-9._-]+", "-").Trim('-', '.', '_');
            if (string.IsNullOrWhiteSpace(scope))
            {
                scope = "flow";
            }

            if (scope.Length > 80)
            {
                scope = scope.Substring(0, 80).TrimEnd('-', '.', '_');
            }

            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            return $"zenririx-placement-pack-{scope}-{stamp}";
        }

        /// <summary>
        /// Tries the base name first, then appends -2, -3 and so on until a file name is unused.
        /// </summary>
        private static string FindAvailableExportPath(string exportBaseName)
        {
            string candidate = Path.Combine(CommunityPackFolderPath, $"{exportBaseName}.placement-pack.json");
            int suffix = 2;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(
                    CommunityPackFolderPath,
                    $"{exportBaseName}-{suffix.ToString(CultureInfo.InvariantCulture)}.placement-pack.json");
                suffix++;
            }

            return candidate;
        }

        /// <summary>
        /// A blank file reads as an empty profile. Any other text that ReadProfile rejects, and any
        /// I/O error, is logged with its source label and returns false with a null profile.
        /// </summary>
        private static bool TryReadProfile(string path, string source, out AuthoredInteriorPlacementProfile profile)
        {
            profile = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                string json = File.ReadAllText(path);
                // Text that does not parse is a failure, not an empty profile.
                profile = ReadProfile(json) ?? (string.IsNullOrWhiteSpace(json) ? new AuthoredInteriorPlacementProfile() : throw new FormatException("not a JSON object"));
                EnsureProfileCollections(profile);
                return true;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.AuthoredPlacement] Failed loading profile '{path}' source={source}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Maps the JSON tree field by field. Absent strings become empty, schemaVersion defaults
        /// to 1, and tileSourceIndex defaults to -1, which fails the exact pass's range check so
        /// the record goes to a fallback pass. Returns null when Parse yields no root object.
        /// </summary>
        internal static AuthoredInteriorPlacementProfile ReadProfile(string json)
        {
            ZENRIRIXJsonObject root = ZENRIRIXJson.Parse(json);
            if (root == null)
            {
                return null;
            }

            var profile = new AuthoredInteriorPlacementProfile
            {
                schemaVersion = root.GetInt("schemaVersion", 1),
                legacyLocalImportKeys = root.GetStringList("legacyLocalImportKeys")
            };

            // A missing placements array still returns the profile with its header fields read.
            ZENRIRIXJsonArray placements = root.GetArray("placements");
            if (placements == null)
            {
                return profile;
            }

            for (int i = 0; i < placements.Count; i++)
            {
                ZENRIRIXJsonObject placement = placements.GetObject(i);
                if (placement == null)
                {
                    continue;
                }

                profile.placements.Add(new AuthoredInteriorPlacementRecord
                {
                    objectKind = placement.GetString("objectKind", string.Empty),
                    objectId = placement.GetString("objectId", string.Empty),
                    timestampUtc = placement.GetString("timestampUtc", string.Empty),
                    flowName = placement.GetString("flowName", string.Empty),
                    dungeonName = placement.GetString("dungeonName", string.Empty),
                    dungeonFingerprint = placement.GetString("dungeonFingerprint", string.Empty),
                    tileName = placement.GetString("tileName", string.Empty),
                    tileSourceIndex = placement.GetInt("tileSourceIndex", -1),
                    tileWorldCenter = placement.GetVector3("tileWorldCenter"),
                    tileBoundsSize = placement.GetVector3("tileBoundsSize"),
                    tileDoorwayCount = placement.GetInt("tileDoorwayCount", 0),
                    normalizedPathDepth = placement.GetFloat("normalizedPathDepth", 0f),
                    normalizedBranchDepth = placement.GetFloat("normalizedBranchDepth", 0f),
                    isOnMainPath = placement.GetBool("isOnMainPath", false),
                    containerSize = placement.GetString("containerSize", string.Empty),
                    tileLocalPosition = placement.GetVector3("tileLocalPosition"),
                    tileLocalEuler = placement.GetVector3("tileLocalEuler"),
                    metadataJson = placement.GetString("metadataJson", string.Empty)
                });
            }

            return profile;
        }

        /// <summary>
        /// Mirrors ReadProfile with the same keys, so a record survives a save and reload. Null
        /// records are dropped rather than written as empty entries.
        /// </summary>
        private static string WriteProfile(AuthoredInteriorPlacementProfile profile)
        {
            var root = new ZENRIRIXJsonObject();
            root.SetInt("schemaVersion", profile?.schemaVersion ?? 1);

            ZENRIRIXJsonArray placements = root.SetArray("placements");
            if (profile?.placements != null)
            {
                for (int i = 0; i < profile.placements.Count; i++)
                {
                    AuthoredInteriorPlacementRecord record = profile.placements[i];
                    if (record == null)
                    {
                        continue;
                    }

                    ZENRIRIXJsonObject json = placements.AddObject();
                    json.SetString("objectKind", record.objectKind);
                    json.SetString("objectId", record.objectId);
                    json.SetString("timestampUtc", record.timestampUtc);
                    json.SetString("flowName", record.flowName);
                    json.SetString("dungeonName", record.dungeonName);
                    json.SetString("dungeonFingerprint", record.dungeonFingerprint);
                    json.SetString("tileName", record.tileName);
                    json.SetInt("tileSourceIndex", record.tileSourceIndex);
                    json.SetVector3("tileWorldCenter", record.tileWorldCenter);
                    json.SetVector3("tileBoundsSize", record.tileBoundsSize);
                    json.SetInt("tileDoorwayCount", record.tileDoorwayCount);
                    json.SetFloat("normalizedPathDepth", record.normalizedPathDepth);
                    json.SetFloat("normalizedBranchDepth", record.normalizedBranchDepth);
                    json.SetBool("isOnMainPath", record.isOnMainPath);
                    json.SetString("containerSize", record.containerSize);
                    json.SetVector3("tileLocalPosition", record.tileLocalPosition);
                    json.SetVector3("tileLocalEuler", record.tileLocalEuler);
                    json.SetString("metadataJson", record.metadataJson);
                }
            }

            root.SetStringList("legacyLocalImportKeys", profile?.legacyLocalImportKeys);
            return ZENRIRIXJson.Write(root, true);
        }

        /// <summary>
        /// Callers rely on both lists existing afterwards; a null profile is ignored.
        /// </summary>
        private static void EnsureProfileCollections(AuthoredInteriorPlacementProfile profile)
        {
            if (profile == null)
            {
                return;
            }

            if (profile.placements == null)
            {
                profile.placements = new List<AuthoredInteriorPlacementRecord>();
            }

            if (profile.legacyLocalImportKeys == null)
            {
                profile.legacyLocalImportKeys = new List<string>();
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift unvisited entries. Returns true when a null
        /// was removed or any record was normalised, so the caller knows to save.
        /// </summary>
        private static bool NormalizeAndFilterProfile(AuthoredInteriorPlacementProfile profile)
        {
            if (profile?.placements == null)
            {
                return false;
            }

            bool changed = false;

            for (int i = profile.placements.Count - 1; i >= 0; i--)
            {
                AuthoredInteriorPlacementRecord record = profile.placements[i];
                if (record == null)
                {
                    profile.placements.RemoveAt(i);
                    changed = true;
                    continue;
                }

                changed |= NormalizeRecord(record);
            }

            return changed;
        }

        private static bool IsLegacyLocalImportComplete(string importKey)
        {
            if (string.IsNullOrWhiteSpace(importKey))
            {
                return false;
            }

            EnsureProfileCollections(_localProfile);
            // Import keys are compared case-insensitively.
            return _localProfile.legacyLocalImportKeys.Any(key => string.Equals(key, importKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true only when a key was newly added; that marks the profile as changed so it
        /// gets saved.
        /// </summary>
        private static bool MarkLegacyLocalImportComplete(string importKey)
        {
            if (string.IsNullOrWhiteSpace(importKey))
            {
                return false;
            }

            EnsureProfileCollections(_localProfile);
            if (IsLegacyLocalImportComplete(importKey))
            {
                return false;
            }

            _localProfile.legacyLocalImportKeys.Add(importKey);
            return true;
        }

        /// <summary>
        /// Builds a new list on each call: shipped pack, then community records, then local
        /// records. Each local record first removes every earlier entry with the same slot key.
        /// Example: if pack and community both hold "cctv-camera|cam1|F", a local record with that
        /// key removes both and only the local one remains. Two local records in one slot leave
        /// only the later.
        /// </summary>
        private static IEnumerable<AuthoredInteriorRecordEntry> EnumerateMergedRecords()
        {
            var merged = new List<AuthoredInteriorRecordEntry>(PackRecords);
            merged.AddRange(CommunityPackRecords);

            if (_localProfile?.placements != null)
            {
                for (int i = 0; i < _localProfile.placements.Count; i++)
                {
                    AuthoredInteriorPlacementRecord localRecord = _localProfile.placements[i];
                    if (localRecord == null)
                    {
                        continue;
                    }

                    string slot = PlacementSlotKey(localRecord);
                    merged.RemoveAll(entry => string.Equals(PlacementSlotKey(entry.Record), slot, StringComparison.OrdinalIgnoreCase));
                    merged.Add(new AuthoredInteriorRecordEntry(localRecord, true, "local"));
                }
            }

            return merged;
        }

        /// <summary>
        /// Counts merged records whose flow differs from the current one. A null flow counts as
        /// empty, so a blank-flow record counts as another flow unless the current flow is also
        /// blank.
        /// </summary>
        private static int CountRecordsForOtherFlows(string currentFlow)
        {
            int count = 0;

            foreach (AuthoredInteriorRecordEntry entry in EnumerateMergedRecords())
            {
                AuthoredInteriorPlacementRecord record = entry.Record;
                if (record == null)
                {
                    continue;
                }

                if (!string.Equals(record.flowName ?? string.Empty, currentFlow ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Finds the tier holding this record: the local profile first, then the pack lists by
        /// reference. A record found nowhere is reported as "pack".
        /// </summary>
        private static string ResolveRecordSource(AuthoredInteriorPlacementRecord record)
        {
            if (record == null)
            {
                return "unknown";
            }

            if (IsLocalRecord(record))
            {
                return "local";
            }

            for (int i = 0; i < PackRecords.Count; i++)
            {
                AuthoredInteriorRecordEntry entry = PackRecords[i];
                if (ReferenceEquals(entry.Record, record))
                {
                    return string.IsNullOrWhiteSpace(entry.Source) ? "pack" : entry.Source;
                }
            }

            for (int i = 0; i < CommunityPackRecords.Count; i++)
            {
                AuthoredInteriorRecordEntry entry = CommunityPackRecords[i];
                if (ReferenceEquals(entry.Record, record))
                {
                    return string.IsNullOrWhiteSpace(entry.Source) ? "community-pack" : entry.Source;
                }
            }

            return "pack";
        }

        /// <summary>
        /// Collapses detailed source labels into three pose source tags. Any label that is neither
        /// "local" nor community-prefixed, legacy ones included, becomes "authored-pack".
        /// </summary>
        private static string BuildPoseSource(string source)
        {
            if (string.Equals(source, "local", StringComparison.OrdinalIgnoreCase))
            {
                return "authored-local";
            }
            if (!string.IsNullOrWhiteSpace(source) && source.StartsWith(CommunityPackSourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return "authored-community-pack";
            }

            return "authored-pack";
        }

        /// <summary>
        /// For the current kind and flow, reports each shipped-pack record that a local record
        /// overrides and that would still have resolved to a tile this generation. The override is
        /// found by slot key, scanning local records from the end. Ambiguity logging is off for
        /// these probes. The warning is logged only when the round report accepts the entry.
        /// </summary>
        private static void ReportMatchingShadows(IReadOnlyList<Tile> tiles, string objectKind, string currentFlow)
        {
            if (tiles == null || _localProfile?.placements == null || _localProfile.placements.Count == 0)
            {
                return;
            }

            string kind = AuthoredInteriorPlacementKinds.Normalize(objectKind);

            for (int i = 0; i < PackRecords.Count; i++)
            {
                AuthoredInteriorPlacementRecord packRecord = PackRecords[i].Record;
                if (packRecord == null
                    || !string.Equals(AuthoredInteriorPlacementKinds.Normalize(packRecord.objectKind), kind, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(packRecord.flowName ?? string.Empty, currentFlow ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string slot = PlacementSlotKey(packRecord);
                AuthoredInteriorPlacementRecord localMatch = null;
                for (int j = _localProfile.placements.Count - 1; j >= 0; j--)
                {
                    AuthoredInteriorPlacementRecord localRecord = _localProfile.placements[j];
                    if (localRecord != null && string.Equals(PlacementSlotKey(localRecord), slot, StringComparison.OrdinalIgnoreCase))
                    {
                        localMatch = localRecord;
                        break;
                    }
                }

                // Probing a pack record can rewrite its tileSourceIndex and fingerprint in memory,
                // as any fallback resolve does.
                if (localMatch == null || !TryFindBestTileForRecord(tiles, packRecord, out Tile packTile, out _, out string packMatchOutcome, out int packCandidateCount, emitAmbiguityLog: false))
                {
                    continue;
                }

                if (AuthoredPlacementRoundReport.RecordShadowedByLocal(packRecord, "pack", localMatch, packMatchOutcome, packCandidateCount, packTile?.name))
                {
                    CoreDiagnostics.Log?.LogWarning(
                        $"[ZENRIRIX.AuthoredPlacement] SHADOW_MATCH kind={kind} id='{packRecord.objectId}' flow='{currentFlow}' packTile='{packRecord.tileName}' matchedTile='{packTile?.name}' localTile='{localMatch.tileName}'; local record overrides a pack record that would have matched this generation.");
                }
            }
        }

        /// <summary>
        /// Membership test against the local placement list, used to label a record's source as
        /// "local".
        /// </summary>
        private static bool IsLocalRecord(AuthoredInteriorPlacementRecord record)
        {
            if (record == null || _localProfile?.placements == null)
            {
                return false;
            }

            return _localProfile.placements.Contains(record);
        }

        private static HashSet<string> BuildKindSet(string[] objectKinds)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (objectKinds == null)
            {
                return result;
            }

            for (int i = 0; i < objectKinds.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(objectKinds[i]))
                {
                    result.Add(AuthoredInteriorPlacementKinds.Normalize(objectKinds[i]));
                }
            }

            return result;
        }

        /// <summary>
        /// Normalises kind, defaults a blank id to the kind, trims flow and tile names, and turns
        /// null metadata into an empty string. Returns true when any field changed. Example: id "
        /// cam1 " becomes "cam1", one change. A null flowName stays null and counts as unchanged.
        /// </summary>
        private static bool NormalizeRecord(AuthoredInteriorPlacementRecord record)
        {
            if (record == null)
            {
                return false;
            }

            int changes = 0;

            string normalizedKind = AuthoredInteriorPlacementKinds.Normalize(record.objectKind);
            changes += string.Equals(record.objectKind ?? string.Empty, normalizedKind, StringComparison.Ordinal) ? 0 : 1;
            record.objectKind = normalizedKind;

            string normalizedId = string.IsNullOrWhiteSpace(record.objectId) ? normalizedKind : record.objectId.Trim();
            changes += string.Equals(record.objectId ?? string.Empty, normalizedId, StringComparison.Ordinal) ? 0 : 1;
            record.objectId = normalizedId;

            string normalizedFlow = record.flowName?.Trim();
            changes += string.Equals(record.flowName, normalizedFlow, StringComparison.Ordinal) ? 0 : 1;
            record.flowName = normalizedFlow;

            string normalizedTileName = record.tileName?.Trim();
            changes += string.Equals(record.tileName, normalizedTileName, StringComparison.Ordinal) ? 0 : 1;
            record.tileName = normalizedTileName;

            string normalizedMetadata = record.metadataJson ?? string.Empty;
            changes += string.Equals(record.metadataJson, normalizedMetadata, StringComparison.Ordinal) ? 0 : 1;
            record.metadataJson = normalizedMetadata;

            return changes > 0;
        }

        /// <summary>
        /// The two suppression kinds are the ones whose slot key also includes the tile name.
        /// </summary>
        private static bool IsCameraSuppressionRecord(AuthoredInteriorPlacementRecord record)
        {
            if (record == null)
            {
                return false;
            }

            string kind = AuthoredInteriorPlacementKinds.Normalize(record.objectKind);
            return string.Equals(kind, "camera-deleted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "camera-disabled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the tile whose bounds best contain the point. Within 0.75 of the XZ footprint
        /// counts as inside, with distance 0; beyond that the true horizontal distance is used, so
        /// 0.7 outside scores 0 but 0.8 scores 8. Up to 2 past the vertical bounds is free; beyond
        /// that the full distance past the edge is the penalty. Example: 1.2 outside in X and 3
        /// above the top scores 12 + 3 = 15, which is accepted. Ties keep the earlier index.
        /// </summary>
        private static bool TryFindBestTileAtPosition(Dungeon dungeon, Vector3 worldPosition, out Tile tile, out int tileIndex)
        {
            tile = null;
            tileIndex = -1;
            if (dungeon?.AllTiles == null)
            {
                return false;
            }

            float best = float.PositiveInfinity;
            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                Tile candidate = dungeon.AllTiles[i];
                if (candidate == null)
                {
                    continue;
                }

                Bounds bounds = candidate.Bounds;
                bool insideHorizontal = worldPosition.x >= bounds.min.x - 0.75f && worldPosition.x <= bounds.max.x + 0.75f
                                        && worldPosition.z >= bounds.min.z - 0.75f && worldPosition.z <= bounds.max.z + 0.75f;
                float horizontalDistance = insideHorizontal ? 0f : HorizontalDistanceToBounds(worldPosition, bounds);
                float verticalPenalty = worldPosition.y < bounds.min.y - 2f
                    ? bounds.min.y - worldPosition.y
                    : worldPosition.y > bounds.max.y + 2f
                        ? worldPosition.y - bounds.max.y
                        : 0f;

                if (horizontalDistance > MaxTilePlacementHorizontalDistance || verticalPenalty > MaxTilePlacementVerticalPenalty)
                {
                    continue;
                }

                float score = horizontalDistance * 10f + verticalPenalty;
                if (score < best)
                {
                    best = score;
                    tile = candidate;
                    tileIndex = i;
                }
            }

            // A null tile here means every candidate failed the per-tile limits.
            if (tile == null || best > MaxTilePlacementScore)
            {
                tile = null;
                tileIndex = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries three passes. Exact: the stored fingerprint equals the live one and
        /// tileSourceIndex is in range, and that tile has the same normalised name and compatible
        /// bounds. Marker: a tile whose marker carries this record's request key, with a blank or
        /// matching flow, beats any name match. Name: tiles with the same normalised name, best
        /// score first. Both fallbacks rewrite tileSourceIndex and fingerprint, so the same layout
        /// next time takes the exact pass.
        /// </summary>
        private static bool TryFindBestTileForRecord(IReadOnlyList<Tile> tiles, AuthoredInteriorPlacementRecord record, out Tile tile, out string rejectReason, out string matchOutcome, out int candidateCount, bool emitAmbiguityLog = true)
        {
            tile = null;
            rejectReason = null;
            matchOutcome = null;
            candidateCount = 0;
            if (record == null)
            {
                rejectReason = "null-record";
                return false;
            }

            string currentFlow = ResolveFlowName();
            // A record with an empty flow skips this check.
            if (!string.IsNullOrEmpty(record.flowName) && !string.Equals(record.flowName, currentFlow, StringComparison.OrdinalIgnoreCase))
            {
                rejectReason = $"flow-mismatch current='{currentFlow}'";
                return false;
            }

            string currentFingerprint = BuildDungeonFingerprint();

            // Fingerprints compare ordinally. A legacy fingerprint without the FNV marker does not
            // equal a marked one, so such records fall through to the fallback passes.
            if (!string.IsNullOrEmpty(record.dungeonFingerprint)
                && string.Equals(record.dungeonFingerprint, currentFingerprint, StringComparison.Ordinal)
                && record.tileSourceIndex >= 0 && record.tileSourceIndex < tiles.Count
                && TileMatchesBasic(record, tiles[record.tileSourceIndex])
                && TileBoundsMatch(record, tiles[record.tileSourceIndex], out _, out _, out _))
            {
                tile = tiles[record.tileSourceIndex];
                matchOutcome = "matched-exact";
                candidateCount = 1;
                return true;
            }

            string requestKey = BuildTileRequestKey(record);
            var markerMatches = new List<AuthoredInteriorTileMatch>();
            var nameMatches = new List<AuthoredInteriorTileMatch>();
            for (int i = 0; i < tiles.Count; i++)
            {
                Tile candidate = tiles[i];
                if (candidate == null)
                {
                    continue;
                }

                // One scan fills both lists, and a tile can land in both. Marker matches are still
                // scored, so several marked tiles are ranked the same way as name matches.
                if (TileHasMatchingMarker(candidate, requestKey))
                {
                    markerMatches.Add(new AuthoredInteriorTileMatch(candidate, i, ScoreTileMatch(record, candidate, i)));
                }

                if (TileMatchesBasic(record, candidate))
                {
                    nameMatches.Add(new AuthoredInteriorTileMatch(candidate, i, ScoreTileMatch(record, candidate, i)));
                }
            }

            if (markerMatches.Count > 0)
            {
                markerMatches.Sort(CompareTileMatches);
                tile = markerMatches[0].Tile;
                matchOutcome = "matched-marker";
                // Remembers the chosen index so ScoreTileMatch and the exact pass use it next
                // time.
                record.tileSourceIndex = markerMatches[0].Index;
                candidateCount = markerMatches.Count;
                RefreshFingerprintAfterFallback(record, currentFingerprint);
                WarnIfBoundsMismatch(record, tile, matchOutcome);
                return true;
            }

            // No marker and no tile with the same normalised name means the saved tile is absent
            // from this generation.
            if (nameMatches.Count == 0)
            {
                rejectReason = "tile-not-present";
                return false;
            }

            nameMatches.Sort(CompareTileMatches);
            // Ambiguous means the runner-up scores within 0.75 of the best. The lowest score, with
            // lowest index on ties, is still picked; the log line is only a diagnostic.
            if (emitAmbiguityLog && nameMatches.Count > 1 && !IsClearBestMatch(nameMatches))
            {
                CoreDiagnostics.Log?.LogInfo(
                    $"[ZENRIRIX.AuthoredPlacement] RESOLVE_AMBIGUOUS kind={AuthoredInteriorPlacementKinds.Normalize(record.objectKind)} id='{record.objectId}' tile='{record.tileName}' candidates={nameMatches.Count} picked bestScore={nameMatches[0].Score:0.00} runnerUp={nameMatches[1].Score:0.00}.");
            }

            tile = nameMatches[0].Tile;
            matchOutcome = "matched-name";
            record.tileSourceIndex = nameMatches[0].Index;
            candidateCount = nameMatches.Count;
            RefreshFingerprintAfterFallback(record, currentFingerprint);
            WarnIfBoundsMismatch(record, tile, matchOutcome);
            return true;
        }

        /// <summary>
        /// Returns the first record of the kind, in objectId then tileName order, that passes the
        /// predicate and resolves to exactly targetTile by reference. Only the matching record is
        /// reported to the round report, so probing other tiles does not flood it.
        /// </summary>
        private static bool TryGetCameraSuppression(string suppressionKind, Tile targetTile, Func<AuthoredInteriorPlacementRecord, bool> predicate, out AuthoredInteriorPlacementRecord suppressionRecord, out string source)
        {
            Load();
            suppressionRecord = null;
            source = null;

            if (targetTile == null)
            {
                return false;
            }

            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            string currentFlow = ResolveFlowName();
            IReadOnlyList<AuthoredInteriorPlacementRecord> records = GetRecordsForFlow(suppressionKind, currentFlow);
            for (int i = 0; i < records.Count; i++)
            {
                AuthoredInteriorPlacementRecord candidate = records[i];
                if (candidate == null || (predicate != null && !predicate(candidate)))
                {
                    continue;
                }

                if (TryFindBestTileForRecord(dungeon.AllTiles, candidate, out Tile candidateTile, out _, out string matchOutcome, out int candidateCount, emitAmbiguityLog: false)
                    && ReferenceEquals(candidateTile, targetTile))
                {
                    source = ResolveRecordSource(candidate);
                    AuthoredPlacementRoundReport.RecordConsidered(candidate, source);
                    AuthoredPlacementRoundReport.RecordMatched(candidate, source, matchOutcome, candidateCount, candidateTile?.name);
                    suppressionRecord = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for the marker on the tile itself, then on any child, including inactive children.
        /// The key is compared case-insensitively, and a marker with no flow matches any flow.
        /// </summary>
        private static bool TileHasMatchingMarker(Tile tile, string requestKey)
        {
            if (tile == null || string.IsNullOrWhiteSpace(requestKey))
            {
                return false;
            }

            AuthoredInteriorTileMarker marker = tile.GetComponent<AuthoredInteriorTileMarker>()
                                             ?? tile.GetComponentInChildren<AuthoredInteriorTileMarker>(true);
            if (marker == null)
            {
                return false;
            }

            string currentFlow = ResolveFlowName();
            return string.Equals(marker.TileRequestKey ?? string.Empty, requestKey, StringComparison.OrdinalIgnoreCase)
                   && (string.IsNullOrWhiteSpace(marker.FlowName) || string.Equals(marker.FlowName, currentFlow, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Names are compared after stripping instance suffixes, so "Hall(Clone)" in the record
        /// matches "Hall_2" in the scene.
        /// </summary>
        private static bool TileMatchesBasic(AuthoredInteriorPlacementRecord record, Tile tile)
        {
            if (record == null || tile == null)
            {
                return false;
            }

            return string.Equals(NormalizeTileNameForMatch(record.tileName), NormalizeTileNameForMatch(tile.name), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null record or tile counts as compatible, which keeps bounds checks from rejecting
        /// those cases.
        /// </summary>
        private static bool TileBoundsMatch(AuthoredInteriorPlacementRecord record, Tile tile, out float spanError, out float areaError, out float heightError)
        {
            spanError = 0f;
            areaError = 0f;
            heightError = 0f;

            if (record == null || tile == null)
            {
                return true;
            }

            return TileBoundsCompatible(record.tileBoundsSize, tile.Bounds, out spanError, out areaError, out heightError);
        }

        /// <summary>
        /// Tolerant XZ footprint check between saved tile bounds and a candidate tile's bounds.
        /// </summary>
        public static bool TileBoundsCompatible(Vector3 savedBoundsSize, Bounds bounds, out float spanError, out float areaError, out float heightError)
        {
            spanError = 0f;
            areaError = 0f;
            heightError = 0f;

            // A near-zero saved size, as in records without bounds data, accepts any tile.
            if (savedBoundsSize.sqrMagnitude < 0.000001f)
            {
                return true;
            }

            // Sorting each footprint into short and long sides makes the check ignore 90°
            // rotation. A saved 4×10 matches an actual 10×4 with span error 0.
            float savedShortSpan = Mathf.Min(Mathf.Abs(savedBoundsSize.x), Mathf.Abs(savedBoundsSize.z));
            float savedLongSpan = Mathf.Max(Mathf.Abs(savedBoundsSize.x), Mathf.Abs(savedBoundsSize.z));
            float actualShortSpan = Mathf.Min(Mathf.Abs(bounds.size.x), Mathf.Abs(bounds.size.z));
            float actualLongSpan = Mathf.Max(Mathf.Abs(bounds.size.x), Mathf.Abs(bounds.size.z));

            spanError = Mathf.Abs(savedShortSpan - actualShortSpan) + Mathf.Abs(savedLongSpan - actualLongSpan);
            heightError = Mathf.Abs(Mathf.Abs(savedBoundsSize.y) - Mathf.Abs(bounds.size.y));

            float savedArea = savedShortSpan * savedLongSpan;
            float actualArea = actualShortSpan * actualLongSpan;
            areaError = Mathf.Abs(savedArea - actualArea);

            // Accepts when the spans differ by under 2.25 in total. Otherwise it accepts when area
            // differs by under max(6, 8% of saved area) and height by under 2.5. Example: saved
            // 10×20 (area 200) against actual 11.5×21 gives span error 2.5 and area error 41.5
            // against an allowance of 16, so they are incompatible.
            return spanError < 2.25f || (areaError < Mathf.Max(6f, savedArea * 0.08f) && heightError < 2.5f);
        }

        /// <summary>
        /// Lower is better. Terms: 0.02 per unit between tile centres, 0.15 per index step from the
        /// saved index, depth terms when present, 0.1 per unit of raw X and Z size difference, and
        /// BoundsMismatchScorePenalty on incompatible bounds. Example: centres 50 apart, index off
        /// by 2, same depth and size gives 1.0 + 0.3 = 1.3. Unlike TileBoundsCompatible, the size
        /// terms are sensitive to rotation.
        /// </summary>
        private static float ScoreTileMatch(AuthoredInteriorPlacementRecord record, Tile tile, int index)
        {
            if (record == null || tile == null)
            {
                return float.MaxValue;
            }

            float score = 0f;
            // A zero saved centre is treated as unknown and adds nothing.
            if (record.tileWorldCenter.sqrMagnitude > 0.000001f)
            {
                score += Vector3.Distance(tile.Bounds.center, record.tileWorldCenter) * 0.02f;
            }

            if (record.tileSourceIndex >= 0)
            {
                score += Mathf.Abs(index - record.tileSourceIndex) * 0.15f;
            }

            // Depth terms weigh path depth ×8, branch depth ×3, and +2 for a differing main-path
            // flag. If reading placement depth throws, those terms are left out.
            try
            {
                if (HasPlacementDepthMetadata(record))
                {
                    score += Mathf.Abs(tile.Placement.NormalizedPathDepth - Mathf.Clamp01(record.normalizedPathDepth)) * 8f;
                    score += Mathf.Abs(tile.Placement.NormalizedBranchDepth - Mathf.Clamp01(record.normalizedBranchDepth)) * 3f;
                    if (record.isOnMainPath != tile.Placement.IsOnMainPath)
                    {
                        score += 2f;
                    }
                }
            }
            catch
            {
            }

            score += Mathf.Abs(tile.Bounds.size.x - record.tileBoundsSize.x) * 0.1f;
            score += Mathf.Abs(tile.Bounds.size.z - record.tileBoundsSize.z) * 0.1f;

            if (!TileBoundsMatch(record, tile, out _, out _, out _))
            {
                score += BoundsMismatchScorePenalty;
            }

            return score;
        }

        /// <summary>
        /// Logs a tile that was picked despite incompatible bounds, with the three error values, so
        /// bad matches show up in logs.
        /// </summary>
        private static void WarnIfBoundsMismatch(AuthoredInteriorPlacementRecord record, Tile tile, string matchOutcome)
        {
            if (TileBoundsMatch(record, tile, out float spanError, out float areaError, out float heightError))
            {
                return;
            }

            CoreDiagnostics.Log?.LogWarning(
                $"[ZENRIRIX.AuthoredPlacement] RESOLVE_BOUNDS_MISMATCH kind={AuthoredInteriorPlacementKinds.Normalize(record.objectKind)} id='{record.objectId}' savedTile='{record.tileName}' matchedTile='{tile?.name}' pass={matchOutcome} spanError={spanError:0.00}m areaError={areaError:0.00}m2 heightError={heightError:0.00}m penalty={BoundsMismatchScorePenalty:0}.");
        }

        /// <summary>
        /// Strips one trailing instance marker at a time and trims, until a pass changes nothing. A
        /// null becomes an empty string.
        /// </summary>
        public static string NormalizeTileNameForMatch(string value)
        {
            string name = (value ?? string.Empty).Trim();
            while (name.Length > 0)
            {
                string stripped = TrailingTileInstanceMarker.Replace(name, string.Empty, 1).TrimEnd();
                if (string.Equals(stripped, name, StringComparison.Ordinal))
                {
                    break;
                }

                name = stripped;
            }

            return name;
        }

        /// <summary>
        /// An empty current fingerprint, or one already equal, leaves the record unchanged. Only
        /// memory changes here; disk is updated by the next SaveLocalProfile.
        /// </summary>
        private static void RefreshFingerprintAfterFallback(AuthoredInteriorPlacementRecord record, string currentFingerprint)
        {
            if (record == null || string.IsNullOrEmpty(currentFingerprint))
            {
                return;
            }

            if (string.Equals(record.dungeonFingerprint, currentFingerprint, StringComparison.Ordinal))
            {
                return;
            }

            record.dungeonFingerprint = currentFingerprint;
        }

        /// <summary>
        /// A record with both depths at 0 and the off-main-path flag looks the same as one saved
        /// without depth, so it skips depth scoring.
        /// </summary>
        private static bool HasPlacementDepthMetadata(AuthoredInteriorPlacementRecord record)
        {
            return record != null && (record.normalizedPathDepth > 0.0001f || record.normalizedBranchDepth > 0.0001f || record.isOnMainPath);
        }

        /// <summary>
        /// Ties on score fall back to tile index, which gives List.Sort a deterministic order.
        /// </summary>
        private static int CompareTileMatches(AuthoredInteriorTileMatch a, AuthoredInteriorTileMatch b)
        {
            int scoreCompare = a.Score.CompareTo(b.Score);
            return scoreCompare != 0 ? scoreCompare : a.Index.CompareTo(b.Index);
        }

        /// <summary>
        /// Example: scores 1.3 and 2.0 differ by 0.7, so the match is not clear; 1.3 and 2.1 differ
        /// by 0.8 and are clear.
        /// </summary>
        private static bool IsClearBestMatch(IReadOnlyList<AuthoredInteriorTileMatch> matches)
        {
            if (matches == null || matches.Count == 0)
            {
                return false;
            }

            if (matches.Count == 1)
            {
                return true;
            }

            return matches[1].Score - matches[0].Score >= 0.75f;
        }

        /// <summary>
        /// Distance from the point to the XZ rectangle of the bounds; zero when the point is inside
        /// it.
        /// </summary>
        private static float HorizontalDistanceToBounds(Vector3 point, Bounds bounds)
        {
            float dx = point.x < bounds.min.x ? bounds.min.x - point.x : point.x > bounds.max.x ? point.x - bounds.max.x : 0f;
            float dz = point.z < bounds.min.z ? bounds.min.z - point.z : point.z > bounds.max.z ? point.z - bounds.max.z : 0f;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Inverse of TileLocalToWorld. Both use unit scale, so tile scale is ignored in both
        /// directions and positions round-trip up to float error.
        /// </summary>
        private static Vector3 WorldToTileLocal(Tile tile, Vector3 world)
        {
            Matrix4x4 inverse = Matrix4x4.TRS(tile.Placement.Position, tile.Placement.Rotation, Vector3.one).inverse;
            return inverse.MultiplyPoint3x4(world);
        }

        private static Vector3 TileLocalToWorld(Tile tile, Vector3 local)
        {
            return tile.Placement.Position + tile.Placement.Rotation * local;
        }

        /// <summary>
        /// Two records fill the same slot when their slot keys match case-insensitively; nulls
        /// never match.
        /// </summary>
        private static bool SamePlacementSlot(AuthoredInteriorPlacementRecord a, AuthoredInteriorPlacementRecord b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            return string.Equals(PlacementSlotKey(a), PlacementSlotKey(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stricter than SamePlacementSlot: tile request keys must also match, so pack records for
        /// the same object on different tiles or tile sizes are both kept.
        /// </summary>
        private static bool SamePackRecord(AuthoredInteriorPlacementRecord a, AuthoredInteriorPlacementRecord b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            return string.Equals(PlacementSlotKey(a), PlacementSlotKey(b), StringComparison.OrdinalIgnoreCase)
                   && string.Equals(BuildTileRequestKey(a), BuildTileRequestKey(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key is kind|id|flow. Camera suppressions add the normalised tile name so each tile
        /// holds its own. Example: tile "Hallway_2(Clone)" gives "camera-disabled|auto|F|Hallway".
        /// </summary>
        private static string PlacementSlotKey(AuthoredInteriorPlacementRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            string baseKey = string.Join("|", new[]
            {
                AuthoredInteriorPlacementKinds.Normalize(record.objectKind),
                record.objectId ?? string.Empty,
                record.flowName ?? string.Empty
            });

            if (!IsCameraSuppressionRecord(record))
            {
                return baseKey;
            }

            return baseKey + "|" + NormalizeTileNameForMatch(record.tileName);
        }

        /// <summary>
        /// Defaults are depth 0, 0 and on the main path when placement is missing or reading it
        /// throws.
        /// </summary>
        private static void ReadTileDepth(Tile tile, out float pathDepth, out float branchDepth, out bool onMainPath)
        {
            pathDepth = 0f;
            branchDepth = 0f;
            onMainPath = true;

            if (tile?.Placement == null)
            {
                return;
            }

            try
            {
                pathDepth = tile.Placement.NormalizedPathDepth;
                branchDepth = tile.Placement.NormalizedBranchDepth;
                onMainPath = tile.Placement.IsOnMainPath;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the flow asset's name, or "unknown-flow" when no generator or flow is reachable.
        /// Records saved as "unknown-flow" match only when the flow again cannot be resolved.
        /// </summary>
        private static string ResolveFlowName()
        {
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

        /// <summary>
        /// Used only to fill dungeonName on new records; resolution never reads it.
        /// </summary>
        private static string ResolveDungeonName()
        {
            try
            {
                DunGen.Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
                return dungeon != null && !string.IsNullOrEmpty(dungeon.name) ? dungeon.name : "unknown-dungeon";
            }
            catch
            {
                return "unknown-dungeon";
            }
        }

        /// <summary>
        /// Hashes the tile count and, for each tile in order, its name and XZ centre in tenths of a
        /// unit. A change in tile order, naming or layout gives a different value; height is not
        /// included. The result has the form "tiles{count}_fnv1a64_{16 hex digits}". With no
        /// dungeon it returns "tiles0", which lacks the marker.
        /// </summary>
        private static string BuildDungeonFingerprint()
        {
            DunGen.Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null)
            {
                return "tiles0";
            }

            var builder = new StringBuilder();
            builder.Append(dungeon.AllTiles.Count.ToString(CultureInfo.InvariantCulture)).Append('|');
            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                if (tile == null)
                {
                    builder.Append("null;");
                    continue;
                }

                string name = tile.name ?? string.Empty;
                Vector3 center = tile.Bounds.center;
                // Prefixing each name with its length keeps names that contain separators from
                // producing the same string as a different layout.
                builder.Append(name.Length.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(name).Append('|')
                    .Append(Mathf.RoundToInt(center.x * 10f).ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Mathf.RoundToInt(center.z * 10f).ToString(CultureInfo.InvariantCulture)).Append(';');
            }

            ulong hash = ComputeFnv1a64(builder.ToString());
            return "tiles" + dungeon.AllTiles.Count.ToString(CultureInfo.InvariantCulture)
                   + StableFingerprintMarker
                   + hash.ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// XORs each UTF-8 byte into the hash, then multiplies by the prime. Overflow wraps modulo
        /// 2^64 in C#'s default unchecked context.
        /// </summary>
        private static ulong ComputeFnv1a64(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            ulong hash = Fnv1a64OffsetBasis;
            for (int i = 0; i < bytes.Length; i++)
            {
                hash ^= bytes[i];
                hash *= Fnv1a64Prime;
            }

            return hash;
        }

        /// <summary>
        /// Counts across all three tiers for the load-time migration log.
        /// </summary>
        private static int CountLegacyFingerprintRecords()
        {
            int count = 0;
            for (int i = 0; i < PackRecords.Count; i++)
            {
                AuthoredInteriorPlacementRecord record = PackRecords[i].Record;
                if (record != null && IsLegacyFingerprint(record.dungeonFingerprint))
                {
                    count++;
                }
            }

            for (int i = 0; i < CommunityPackRecords.Count; i++)
            {
                AuthoredInteriorPlacementRecord record = CommunityPackRecords[i].Record;
                if (record != null && IsLegacyFingerprint(record.dungeonFingerprint))
                {
                    count++;
                }
            }

            if (_localProfile?.placements != null)
            {
                for (int i = 0; i < _localProfile.placements.Count; i++)
                {
                    AuthoredInteriorPlacementRecord record = _localProfile.placements[i];
                    if (record != null && IsLegacyFingerprint(record.dungeonFingerprint))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// A blank fingerprint also counts as legacy.
        /// </summary>
        private static bool IsLegacyFingerprint(string fingerprint)
        {
            return string.IsNullOrWhiteSpace(fingerprint) || fingerprint.IndexOf(StableFingerprintMarker, StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// A missing file or any error maps to DateTime.MinValue, so "absent" is a stable state for
        /// change detection.
        /// </summary>
        private static DateTime GetLastWriteUtc(string path)
        {
            try
            {
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
    }
}
