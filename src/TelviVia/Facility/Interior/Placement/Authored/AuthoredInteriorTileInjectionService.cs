/*
 * Forces tiles named in stored authored-placement records into generated interiors by adding
 * required DunGen tile-injection rules to dungeon flows, and writes a text report of authored
 * placement counts per interior. For each flow entry and each kind that can force a tile, the
 * records are looked up, and the matching tile prefab is found in the flow's own tile sets or
 * among loaded Tile objects. The prefab is cloned into a hidden, marked template, wrapped in a
 * one-entry TileSet and appended to the flow as a required rule. Each rule, tile set and template
 * is remembered in static state, so RestoreInjectedRules can take the rules back out and destroy
 * the created objects. The apply entry points restore first unless the caller opts out, so rules
 * do not pile up across generations. The report merges counts from the local profile JSON with
 * flows found in memory and on the round manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using TelleTec;

namespace TelviVia.Facility.Interior.Placement.Authored;

/// <summary>
/// Holds all of its state in static fields, so every caller shares one set of injected rules until
/// a restore clears them.
/// </summary>
internal static class AuthoredInteriorTileInjectionService
{
    /// <summary>
    /// Bookkeeping for everything this class added to a flow; RestoreInjectedRules has no other way
    /// to find rules to remove or objects to destroy.
    /// </summary>
    private static readonly List<AppliedRule> AppliedRules = new();
    /// <summary>
    /// Keys of the form flowName|kind|requestKey, compared case-insensitively, for rules that are
    /// currently applied. They let a non-restoring apply skip requests that are already injected,
    /// and they are always cleared together with AppliedRules.
    /// </summary>
    private static readonly HashSet<string> ActiveRuleKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Clones are parked far below the origin so the template object stays away from the playable
    /// area.
    /// </summary>
    private static readonly Vector3 TemplateHoldingPosition = new(0f, -10000f, 0f);

    /// <summary>
    /// One injection as added: the flow it was added to, the rule object itself (removed by
    /// reference), and the two Unity objects created for it.
    /// </summary>
    private readonly struct AppliedRule
    {
        internal readonly DungeonFlow Flow;
        internal readonly TileInjectionRule Rule;
        internal readonly TileSet TileSet;
        internal readonly GameObject Template;

        internal AppliedRule(DungeonFlow flow, TileInjectionRule rule, TileSet tileSet, GameObject template)
        {
            Flow = flow;
            Rule = rule;
            TileSet = tileSet;
            Template = template;
        }
    }

    internal static void ResetRunState()
    {
        // Nothing else is reset here; run state consists only of the injected rules and their
        // keys.
        RestoreInjectedRules("run reset");
    }

    /// <summary>
    /// The restore runs before the null checks, so even a call that bails out leaves no rules from
    /// the previous generation behind.
    /// </summary>
    internal static void ApplyForLevel(RoundManager round, params string[] objectKinds)
    {
        RestoreInjectedRules("new generation");
        if (round?.currentLevel?.dungeonFlowTypes == null || round.dungeonFlowTypes == null) return;

        ApplyForFlowEntries(round, round.currentLevel.dungeonFlowTypes, objectKinds);
    }

    /// <summary>
    /// This overload always restores first, so only the rules for this call's flows and kinds
    /// remain afterwards.
    /// </summary>
    internal static void ApplyForApprovedFlows(RoundManager round, IReadOnlyList<IntWithRarity>? approvedFlows, params string[] objectKinds)
    {
        ApplyForApprovedFlows(round, approvedFlows, true, objectKinds);
    }

    /// <summary>
    /// Passing false layers new kinds onto rules applied by an earlier call; ActiveRuleKeys keeps a
    /// request already injected from being added twice.
    /// </summary>
    internal static void ApplyForApprovedFlows(RoundManager round, IReadOnlyList<IntWithRarity>? approvedFlows, bool restoreExistingRules, params string[] objectKinds)
    {
        if (restoreExistingRules) RestoreInjectedRules("new approved-flow generation");
        ApplyForFlowEntries(round, approvedFlows, objectKinds);
    }

    /// <summary>
    /// The removed count only includes rules still found in their flow's list. The template and
    /// tile set are destroyed whether or not the rule was found.
    /// </summary>
    internal static void RestoreInjectedRules(string reason)
    {
        // Keys are cleared even on this early exit, so a key can never outlive its rule.
        if (AppliedRules.Count == 0)
        {
            ActiveRuleKeys.Clear();
            return;
        }

        var removed = 0;
        for (var i = 0; i < AppliedRules.Count; i++)
        {
            var applied = AppliedRules[i];
            if (applied.Flow?.TileInjectionRules != null && applied.Rule != null && applied.Flow.TileInjectionRules.Remove(applied.Rule))
                removed++;

            // Unity's Object.Destroy is deferred to the end of the frame, so these objects may
            // still exist for the rest of the current frame.
            if (applied.Template != null) UnityEngine.Object.Destroy(applied.Template);
            if (applied.TileSet != null) UnityEngine.Object.Destroy(applied.TileSet);
        }

        AppliedRules.Clear();
        ActiveRuleKeys.Clear();
        CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.AuthoredPlacement] TILE_INJECTION_RESTORE removed={removed} ({reason}).");
    }

    /// <summary>
    /// Walks each entry, then its flow, then each requested kind, then that kind's records for the
    /// flow. The local set dedupes keys within this one call, for example the same flow id listed
    /// twice. ActiveRuleKeys dedupes against earlier calls. The summary line is only logged when at
    /// least one rule was added.
    /// </summary>
    private static void ApplyForFlowEntries(RoundManager round, IReadOnlyList<IntWithRarity>? flowEntries, params string[] objectKinds)
    {
        if (round?.dungeonFlowTypes == null || flowEntries == null || flowEntries.Count == 0) return;

        var applied = 0;
        var missing = 0;
        var processedFlows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var e = 0; e < flowEntries.Count; e++)
        {
            var entry = flowEntries[e];
            // Entry ids index round.dungeonFlowTypes; negative or out-of-range ids are skipped
            // silently.
            if (entry == null || entry.id < 0 || entry.id >= round.dungeonFlowTypes.Length) continue;

            var flow = round.dungeonFlowTypes[entry.id]?.dungeonFlow;
            if (flow == null) continue;

            // An unnamed flow at id 3 becomes "#3". This name is both the lookup key for records
            // and part of the rule key.
            var flowName = string.IsNullOrWhiteSpace(flow.name) ? $"#{entry.id}" : flow.name;
            for (var kindIndex = 0; objectKinds != null && kindIndex < objectKinds.Length; kindIndex++)
            {
                var kind = AuthoredInteriorPlacementKinds.Normalize(objectKinds[kindIndex]);
                // Kinds that cannot force a tile are skipped without a log entry.
                if (!AuthoredInteriorPlacementKinds.CanForceTile(kind)) continue;

                var records = AuthoredInteriorPlacementStore.GetRecordsForFlow(kind, flowName);
                for (var i = 0; records != null && i < records.Count; i++)
                {
                    var record = records[i];
                    if (record == null || string.IsNullOrWhiteSpace(record.tileName)) continue;

                    var requestKey = AuthoredInteriorPlacementStore.BuildTileRequestKey(record);
                    var key = BuildActiveRuleKey(flowName, kind, requestKey);
                    // A key is added to the local set before the apply is attempted. A failed
                    // request is therefore not retried within this call, but it is retried on a
                    // later call because it never reaches ActiveRuleKeys.
                    if (!processedFlows.Add(key) || ActiveRuleKeys.Contains(key)) continue;

                    if (TryApplyRequiredRule(flow, flowName, record, requestKey))
                    {
                        applied++;
                        ActiveRuleKeys.Add(key);
                    }
                    else
                    {
                        missing++;
                        CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.AuthoredPlacement] TILE_INJECTION_SKIP kind={kind} flow='{flowName}' tile='{record.tileName}' reason=tile-prefab-not-in-flow.");
                    }
                }
            }
        }

        if (applied > 0)
            CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.AuthoredPlacement] TILE_INJECTION_APPLIED rules={applied} missing={missing}.");
    }

    /// <summary>
    /// Finds the prefab, builds a marked template from it, wraps the template in a new TileSet with
    /// a single weighted entry, and appends a required injection rule to the flow. Returns false,
    /// with nothing added, when any lookup or clone step fails.
    /// </summary>
    private static bool TryApplyRequiredRule(DungeonFlow flow, string flowName, AuthoredInteriorPlacementRecord record, string requestKey)
    {
        if (flow == null || record == null || string.IsNullOrWhiteSpace(requestKey)) return false;
        if (!TryFindTilePrefabInFlow(flow, record, out var prefab, out var sourceTileSet)) return false;

        var template = CreateMarkedTemplate(prefab, flowName, record, requestKey);
        if (template == null) return false;

        var tileSet = ScriptableObject.CreateInstance<TileSet>();
        // Sanitize turns every character outside letters, digits, '_' and '-' into '_', so the
        // asset name holds only those characters.
        tileSet.name = "ZENRIRIXAuthoredTileSet_" + Sanitize(flowName) + "_" + Sanitize(record.objectKind) + "_" + Sanitize(record.tileName);
        tileSet.TileWeights = new GameObjectChanceTable { Weights = new List<GameObjectChance>() };
        // Lock prefabs are copied only when the prefab came from one of the flow's tile sets. A
        // prefab found globally has no source set, so the new set keeps its default lock prefabs.
        if (sourceTileSet?.LockPrefabs != null) tileSet.LockPrefabs = new List<LockedDoorwayAssociation>(sourceTileSet.LockPrefabs);

        // This is the only entry in the set, with weight 1 on both main and branch paths, so the
        // injected tile is always this template.
        var chance = new GameObjectChance(template, 1f, 1f, tileSet)
        {
            Value = template,
            MainPathWeight = 1f,
            BranchPathWeight = 1f,
            TileSet = tileSet
        };
        tileSet.TileWeights.Weights.Add(chance);

        // Marked as required and allowed on both path types. Placement depth follows the record's
        // saved depth where there is one, and falls back to broad ranges otherwise.
        var rule = new TileInjectionRule
        {
            TileSet = tileSet,
            NormalizedPathDepth = BuildDepthRange(record.normalizedPathDepth, 0.15f, 0.9f),
            NormalizedBranchDepth = BuildDepthRange(record.normalizedBranchDepth, 0f, 1f),
            CanAppearOnMainPath = true,
            CanAppearOnBranchPath = true,
            IsRequired = true,
            IsLocked = false,
            LockID = 0
        };

        // Some flows have no injection list yet, so one is created on demand before adding.
        flow.TileInjectionRules ??= new List<TileInjectionRule>();
        flow.TileInjectionRules.Add(rule);
        // Recorded only after the rule is in the flow, so every entry in AppliedRules refers to a
        // rule that was actually added.
        AppliedRules.Add(new AppliedRule(flow, rule, tileSet, template));
        CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.AuthoredPlacement] TILE_INJECTION_RULE kind={record.objectKind} flow='{flowName}' tile='{record.tileName}' request='{requestKey}'.");
        return true;
    }

    /// <summary>
    /// Clones the prefab and names the clone after the source, without "(Clone)", plus a hex hash
    /// of the request key; a source named "Hallway(Clone)" gives
    /// "Hallway_ZENRIRIXAuthoredTemplate_" followed by eight hex digits. HideAndDontSave keeps the
    /// clone out of the hierarchy and unsaved, and DontDestroyOnLoad keeps it across scene loads
    /// until a restore destroys it.
    /// </summary>
    private static GameObject? CreateMarkedTemplate(GameObject sourcePrefab, string flowName, AuthoredInteriorPlacementRecord record, string requestKey)
    {
        if (sourcePrefab == null || record == null) return null;

        var template = UnityEngine.Object.Instantiate(sourcePrefab);
        if (template == null) return null;
        template.name = $"{NormalizeTileName(sourcePrefab.name)}_ZENRIRIXAuthoredTemplate_{Mathf.Abs(requestKey.GetHashCode()):X8}";
        template.hideFlags = HideFlags.HideAndDontSave;
        template.transform.position = TemplateHoldingPosition;
        template.transform.rotation = Quaternion.identity;
        template.transform.localScale = sourcePrefab.transform.localScale;
        UnityEngine.Object.DontDestroyOnLoad(template);

        // Reuses a marker already on the prefab rather than adding a second one. The marker
        // carries the flow, tile and request key so spawned copies of the tile can be traced back
        // to the request.
        var marker = template.GetComponent<AuthoredInteriorTileMarker>() ?? template.AddComponent<AuthoredInteriorTileMarker>();
        marker.FlowName = flowName ?? string.Empty;
        marker.TileName = record.tileName ?? string.Empty;
        marker.TileRequestKey = requestKey ?? string.Empty;
        return template;
    }

    /// <summary>
    /// Searches node tile sets first, then line archetype sets, then existing injection rule sets,
    /// and takes the first name-and-size match. Earlier templates carry a suffix in their names, so
    /// they fail the name comparison here. Falls back to a global search when the flow has no
    /// match.
    /// </summary>
    private static bool TryFindTilePrefabInFlow(DungeonFlow flow, AuthoredInteriorPlacementRecord record, out GameObject? prefab, out TileSet? sourceTileSet)
    {
        prefab = null;
        sourceTileSet = null;
        if (flow == null || record == null) return false;

        foreach (var tileSet in EnumerateNormalTileSets(flow))
        {
            if (tileSet?.TileWeights?.Weights == null) continue;
            for (var i = 0; i < tileSet.TileWeights.Weights.Count; i++)
            {
                var candidate = tileSet.TileWeights.Weights[i]?.Value;
                if (!TilePrefabMatches(candidate, record)) continue;
                prefab = candidate;
                sourceTileSet = tileSet;
                return true;
            }
        }

        return TryFindTilePrefabGlobally(record, out prefab);
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns assets that are not in any scene. Objects in a
    /// loaded scene are skipped, so spawned instances are never chosen over prefab assets.
    /// </summary>
    private static bool TryFindTilePrefabGlobally(AuthoredInteriorPlacementRecord record, out GameObject? prefab)
    {
        prefab = null;
        if (record == null) return false;

        var tiles = Resources.FindObjectsOfTypeAll<Tile>();
        for (var i = 0; i < tiles.Length; i++)
        {
            var tile = tiles[i];
            var candidate = tile != null ? tile.gameObject : null;
            if (candidate == null) continue;

            var candidateName = candidate.name ?? string.Empty;
            // Clones whose names contain any of these template markers are excluded, so a template
            // is never used as the source for another template.
            if (candidateName.IndexOf("ZENRIRIXAuthoredTemplate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                candidateName.IndexOf("BreachAuthoredTemplate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                candidateName.IndexOf("MainframeAuthoredTemplate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                candidateName.IndexOf("DefuseAuthoredTemplate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                candidateName.IndexOf("DeadDropAuthoredTemplate", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (candidate.scene.IsValid() && candidate.scene.isLoaded) continue;
            if (!TilePrefabMatches(candidate, record)) continue;

            prefab = candidate;
            CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.AuthoredPlacement] TILE_PREFAB_GLOBAL_MATCH kind={record.objectKind} tile='{record.tileName}' prefab='{candidate.name}'.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lazily yields non-null tile sets in a fixed order: nodes, then line archetypes, then
    /// injection rules. That order decides which match TryFindTilePrefabInFlow takes first.
    /// </summary>
    private static IEnumerable<TileSet> EnumerateNormalTileSets(DungeonFlow flow)
    {
        if (flow == null) yield break;

        if (flow.Nodes != null)
        {
            foreach (var node in flow.Nodes)
            {
                if (node?.TileSets == null) continue;
                foreach (var tileSet in node.TileSets)
                    if (tileSet != null) yield return tileSet;
            }
        }

        if (flow.Lines != null)
        {
            foreach (var line in flow.Lines)
            {
                if (line?.DungeonArchetypes == null) continue;
                foreach (var archetype in line.DungeonArchetypes)
                foreach (var tileSet in EnumerateArchetypeTileSets(archetype))
                    yield return tileSet;
            }
        }

        if (flow.TileInjectionRules != null)
        {
            foreach (var rule in flow.TileInjectionRules)
                if (rule?.TileSet != null) yield return rule.TileSet;
        }
    }

    /// <summary>
    /// An archetype's main sets come before its branch-start and branch-cap sets.
    /// </summary>
    private static IEnumerable<TileSet> EnumerateArchetypeTileSets(DungeonArchetype? archetype)
    {
        if (archetype == null) yield break;

        foreach (var tileSet in EnumerateTileSetList(archetype.TileSets))
            yield return tileSet;
        foreach (var tileSet in EnumerateTileSetList(archetype.BranchStartTileSets))
            yield return tileSet;
        foreach (var tileSet in EnumerateTileSetList(archetype.BranchCapTileSets))
            yield return tileSet;
    }

    private static IEnumerable<TileSet> EnumerateTileSetList(IEnumerable<TileSet>? tileSets)
    {
        if (tileSets == null) yield break;
        foreach (var tileSet in tileSets)
            if (tileSet != null) yield return tileSet;
    }

    /// <summary>
    /// Names must match case-insensitively after "(Clone)" is removed and whitespace trimmed. A
    /// record with a zero saved size (squared length at most 1e-6) is matched by name alone.
    /// </summary>
    private static bool TilePrefabMatches(GameObject? candidate, AuthoredInteriorPlacementRecord record)
    {
        if (candidate == null || record == null) return false;
        if (!string.Equals(NormalizeTileName(candidate.name), NormalizeTileName(record.tileName), StringComparison.OrdinalIgnoreCase)) return false;
        if (record.tileBoundsSize.sqrMagnitude <= 0.000001f) return true;
        return TilePrefabSizeMatches(candidate, record.tileBoundsSize);
    }

    /// <summary>
    /// Footprints are compared as sorted (small, large) pairs, so a tile rotated 90 degrees still
    /// matches. For saved (10,4,20) against actual (21,5,10), both small sides are 10 and the large
    /// sides are 20 and 21, so the footprint delta is 1, which is under 2.25, and the tile matches.
    /// Against (12,4,22) the delta is 4; the areas are 200 and 264, so the area delta of 64 exceeds
    /// max(6, 16) = 16, and it fails. A prefab without a Tile component always matches.
    /// </summary>
    private static bool TilePrefabSizeMatches(GameObject prefab, Vector3 savedSize)
    {
        var tileComponent = prefab != null ? prefab.GetComponent<Tile>() : null;
        if (tileComponent == null) return true;

        var actual = tileComponent.Bounds;
        var actualSize = actual.size;
        var savedSmall = Mathf.Min(Mathf.Abs(savedSize.x), Mathf.Abs(savedSize.z));
        var savedLarge = Mathf.Max(Mathf.Abs(savedSize.x), Mathf.Abs(savedSize.z));
        var actualSmall = Mathf.Min(Mathf.Abs(actualSize.x), Mathf.Abs(actualSize.z));
        var actualLarge = Mathf.Max(Mathf.Abs(actualSize.x), Mathf.Abs(actualSize.z));
        var footprintDelta = Mathf.Abs(savedSmall - actualSmall) + Mathf.Abs(savedLarge - actualLarge);
        var heightDelta = Mathf.Abs(Mathf.Abs(savedSize.y) - Mathf.Abs(actualSize.y));
        var savedArea = savedSmall * savedLarge;
        var actualArea = actualSmall * actualLarge;
        var areaDelta = Mathf.Abs(savedArea - actualArea);
        return footprintDelta < 2.25f || (areaDelta < Mathf.Max(6f, savedArea * 0.08f) && heightDelta < 2.5f);
    }

    /// <summary>
    /// A saved depth strictly between 0.0001 and 0.9999 gives a window of ±0.18, clamped to [0,1]:
    /// 0.5 gives [0.32,0.68] and 0.1 gives [0,0.28]. Within that input range the width never drops
    /// below 0.18, so the 0.05 check passes there. Zero, one, out-of-range values and NaN all use
    /// the fallback.
    /// </summary>
    private static FloatRange BuildDepthRange(float savedDepth, float fallbackMin, float fallbackMax)
    {
        if (savedDepth > 0.0001f && savedDepth < 0.9999f)
        {
            var min = Mathf.Clamp01(savedDepth - 0.18f);
            var max = Mathf.Clamp01(savedDepth + 0.18f);
            if (max - min >= 0.05f) return new FloatRange(min, max);
        }

        return new FloatRange(fallbackMin, fallbackMax);
    }

    /// <summary>
    /// The replace is case-sensitive and removes every "(Clone)"; "Room (Clone)" becomes "Room". A
    /// blank or null value becomes an empty string.
    /// </summary>
    private static string NormalizeTileName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return value.Replace("(Clone)", string.Empty).Trim();
    }

    /// <summary>
    /// "Main Hall#2" becomes "Main_Hall_2"; a blank value becomes "unknown".
    /// </summary>
    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-') chars[i] = '_';
        return new string(chars);
    }

    /// <summary>
    /// Null parts become empty strings, so the key always has exactly two separators.
    /// </summary>
    private static string BuildActiveRuleKey(string flowName, string kind, string requestKey)
    {
        return (flowName ?? string.Empty) + "|" + AuthoredInteriorPlacementKinds.Normalize(kind) + "|" + (requestKey ?? string.Empty);
    }
}

/// <summary>
/// Builds and writes a plain-text summary of authored placements per interior, including interiors
/// seen this run that have none.
/// </summary>
internal static class AuthoredPlacementCoverageReport
{
    private const string ReportFileName = "authored-placement-coverage.txt";
    /// <summary>
    /// The report goes to this folder under the BepInEx config path.
    /// </summary>
    private const string ReportFolderName = "TelviVia";

    /// <summary>
    /// Per-interior totals. Total counts every record for the interior; the named fields count only
    /// the kinds handled in the switch below.
    /// </summary>
    private sealed class FlowCounts
    {
        internal readonly string FlowName;
        internal bool LoadedInGame;
        internal int NodeCount;
        internal int Total;
        internal int Mainframes;
        internal int CompanyStashes;
        internal int DefuseBombs;
        internal int ShippingContainers;
        internal int CctvCameras;
        internal readonly Dictionary<string, TileCounts> Tiles = new(StringComparer.OrdinalIgnoreCase);

        internal FlowCounts(string flowName)
        {
            FlowName = flowName;
        }

        /// <summary>
        /// A blank tile name is grouped as "unknown-tile". Names are trimmed and merged
        /// case-insensitively, so "Room" and " room" share one entry.
        /// </summary>
        internal TileCounts EnsureTile(string? tileName)
        {
            var normalized = string.IsNullOrWhiteSpace(tileName) ? "unknown-tile" : tileName.Trim();
            if (Tiles.TryGetValue(normalized, out var tile)) return tile;
            tile = new TileCounts(normalized);
            Tiles[normalized] = tile;
            return tile;
        }
    }

    private sealed class TileCounts
    {
        internal readonly string TileName;
        internal int Total;
        internal int Mainframes;
        internal int CompanyStashes;
        internal int DefuseBombs;
        internal int ShippingContainers;
        internal int CctvCameras;

        internal TileCounts(string tileName)
        {
            TileName = tileName;
        }
    }

    internal static string ReportPath => Path.Combine(BepInEx.Paths.ConfigPath, ReportFolderName, ReportFileName);

    /// <summary>
    /// Authored counts are loaded first; loaded and registered flows are then added, so interiors
    /// with no placements appear with zero totals. Any exception is logged as a warning and not
    /// rethrown, and the file is only written after the whole report has been built.
    /// </summary>
    internal static void WriteReport(string reason)
    {
        try
        {
            var flows = LoadAuthoredCounts();
            AddLoadedDungeonFlows(flows);
            AddRegisteredDungeonFlows(flows);
            var report = BuildReport(flows, reason);
            Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
            File.WriteAllText(ReportPath, report);
            CoreDiagnostics.Log?.LogInfo($"[ZENRIRIX.AuthoredPlacement] Coverage report written to '{ReportPath}' ({flows.Count} interiors, reason={reason ?? "unspecified"}).");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log?.LogWarning($"[ZENRIRIX.AuthoredPlacement] Failed writing coverage report '{ReportPath}': {ex.Message}");
        }
    }

    /// <summary>
    /// A missing or unreadable profile path yields an empty dictionary. Records without a flow name
    /// are skipped. Kinds outside the switch still raise Total but none of the named counts.
    /// </summary>
    private static Dictionary<string, FlowCounts> LoadAuthoredCounts()
    {
        var flows = new Dictionary<string, FlowCounts>(StringComparer.OrdinalIgnoreCase);
        var profilePath = AuthoredInteriorPlacementStore.LocalProfilePath;
        if (string.IsNullOrWhiteSpace(profilePath) || !File.Exists(profilePath)) return flows;

        var profile = AuthoredInteriorPlacementStore.ReadProfile(File.ReadAllText(profilePath));
        if (profile?.placements == null) return flows;
        for (var i = 0; i < profile.placements.Count; i++)
        {
            var record = profile.placements[i];
            if (record == null || string.IsNullOrWhiteSpace(record.flowName)) continue;
            var flow = EnsureFlow(flows, record.flowName.Trim());
            flow.Total++;
            var kind = AuthoredInteriorPlacementKinds.Normalize(record.objectKind);
            var tile = flow.EnsureTile(record.tileName);
            tile.Total++;
            switch (kind)
            {
                case "mainframe":
                    flow.Mainframes++;
                    tile.Mainframes++;
                    break;
                case "vault":
                    flow.CompanyStashes++;
                    tile.CompanyStashes++;
                    break;
                case "dead-drop-bomb":
                    flow.DefuseBombs++;
                    tile.DefuseBombs++;
                    break;
                case "blacksite-container":
                    flow.ShippingContainers++;
                    tile.ShippingContainers++;
                    break;
                case "cctv-camera":
                    flow.CctvCameras++;
                    tile.CctvCameras++;
                    break;
            }
        }

        return flows;
    }

    /// <summary>
    /// Includes flow assets held in memory even when no scene uses them; each one is marked as
    /// loaded and its node count is taken.
    /// </summary>
    private static void AddLoadedDungeonFlows(Dictionary<string, FlowCounts> flows)
    {
        var loaded = Resources.FindObjectsOfTypeAll<DungeonFlow>();
        if (loaded == null) return;

        for (var i = 0; i < loaded.Length; i++)
        {
            var dungeon = loaded[i];
            if (dungeon == null || string.IsNullOrWhiteSpace(dungeon.name)) continue;
            var flow = EnsureFlow(flows, dungeon.name.Trim());
            flow.LoadedInGame = true;
            flow.NodeCount = SafeNodeCount(dungeon);
        }
    }

    /// <summary>
    /// Errors are swallowed so that the report can still be written from the other two sources.
    /// When the same name is found again, the node count is overwritten with this source's value.
    /// </summary>
    private static void AddRegisteredDungeonFlows(Dictionary<string, FlowCounts> flows)
    {
        try
        {
            var dungeonFlowTypes = RoundManager.Instance?.dungeonFlowTypes;
            if (dungeonFlowTypes == null) return;
            for (var i = 0; i < dungeonFlowTypes.Length; i++)
            {
                var dungeon = dungeonFlowTypes[i]?.dungeonFlow;
                if (dungeon == null || string.IsNullOrWhiteSpace(dungeon.name)) continue;
                var flow = EnsureFlow(flows, dungeon.name.Trim());
                flow.LoadedInGame = true;
                flow.NodeCount = SafeNodeCount(dungeon);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same normalization as EnsureTile, with "unknown-flow" standing in for a blank name.
    /// </summary>
    private static FlowCounts EnsureFlow(Dictionary<string, FlowCounts> flows, string flowName)
    {
        var normalized = string.IsNullOrWhiteSpace(flowName) ? "unknown-flow" : flowName.Trim();
        if (flows.TryGetValue(normalized, out var flow)) return flow;
        flow = new FlowCounts(normalized);
        flows[normalized] = flow;
        return flow;
    }

    /// <summary>
    /// Interiors are sorted case-insensitively by name. An interior counts as covered when its
    /// Total is above zero, whatever its kinds.
    /// </summary>
    private static string BuildReport(Dictionary<string, FlowCounts> flows, string reason)
    {
        var names = new List<string>(flows.Keys);
        names.Sort(StringComparer.OrdinalIgnoreCase);

        var coveredInteriors = 0;
        var zeroInteriors = 0;
        for (var i = 0; i < names.Count; i++)
        {
            if (flows[names[i]].Total > 0) coveredInteriors++;
            else zeroInteriors++;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("ZENRIRIX Authored Placement Coverage");
        // Local time with the UTC offset, so reports written on different machines can be
        // compared.
        sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        sb.AppendLine("Reason: " + (string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim()));
        sb.AppendLine("Source: " + AuthoredInteriorPlacementStore.LocalProfilePath);
        sb.AppendLine("Note: Counts come from the canonical authored placement JSON. Zero-count interiors come from registered/loaded DungeonFlow resources discovered this run.");
        sb.AppendLine();
        sb.AppendLine("Summary");
        sb.AppendLine("interiors listed: " + names.Count);
        sb.AppendLine("with authored placements: " + coveredInteriors);
        sb.AppendLine("with zero authored placements: " + zeroInteriors);
        sb.AppendLine();

        for (var i = 0; i < names.Count; i++)
        {
            var flow = flows[names[i]];
            sb.Append(flow.FlowName)
                .Append(" authored mainframes: ").Append(flow.Mainframes)
                .Append(", company stashes: ").Append(flow.CompanyStashes)
                .Append(", defuse bombs: ").Append(flow.DefuseBombs)
                .Append(", shipping containers (blacksite-container): ").Append(flow.ShippingContainers)
                .Append(", cctv cameras: ").Append(flow.CctvCameras)
                .Append(", loaded in game: ").Append(flow.LoadedInGame ? "yes" : "not seen this run")
                .Append(", dungeon flow nodes: ").Append(flow.NodeCount)
                .AppendLine();

            // Tiles under each interior are sorted the same way, so the order of the report does
            // not depend on dictionary order.
            var tileNames = new List<string>(flow.Tiles.Keys);
            tileNames.Sort(StringComparer.OrdinalIgnoreCase);
            for (var t = 0; t < tileNames.Count; t++)
            {
                var tile = flow.Tiles[tileNames[t]];
                sb.Append("  tile: ").Append(tile.TileName)
                    .Append(" | total: ").Append(tile.Total)
                    .Append(" | mainframes: ").Append(tile.Mainframes)
                    .Append(" | company stashes: ").Append(tile.CompanyStashes)
                    .Append(" | defuse bombs: ").Append(tile.DefuseBombs)
                    .Append(" | shipping containers: ").Append(tile.ShippingContainers)
                    .Append(" | cctv cameras: ").Append(tile.CctvCameras)
                    .AppendLine();
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Any exception while reading the nodes reports zero rather than failing the report.
    /// </summary>
    private static int SafeNodeCount(DungeonFlow flow)
    {
        try { return flow?.Nodes != null ? flow.Nodes.Count : 0; }
        catch { return 0; }
    }
}
