/*
 * Describes where and how an interior fixture is placed: a finished plan, a profile that
 * identifies the generated interior, a mutable request holding placement constraints, and an
 * optional bridge that reads per-tile review hints from another assembly by reflection.
 * InteriorPlacementProfile.Detect combines the resolved flow name, the dungeon name and a
 * fingerprint of the tile layout into ProfileKey. InteriorPlacementReviewHints resolves its target
 * API once and caches the reflected members in static fields. After that it converts each review
 * object into an InteriorPlacementReviewHint, and it returns false whenever the API or any
 * expected field is absent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DunGen;
using DunGen.Graph;
using UnityEngine;
using TelviVia.Facility.Interior.Map;

namespace TelviVia.Facility.Interior.Placement
{
    public sealed class InteriorPlacementPlan
    {
        public InteriorPlacementRole Role { get; }
        public InteriorPlacementProfile Profile { get; }
        public PlacementPose Pose { get; }
        public string FallbackTier { get; }
        public IReadOnlyList<string> ValidationReasons { get; }

        public InteriorPlacementPlan(
            InteriorPlacementRole role,
            InteriorPlacementProfile profile,
            PlacementPose pose,
            string fallbackTier,
            IReadOnlyList<string> validationReasons)
        {
            Role = role;
            Profile = profile;
            Pose = pose;
            // Null inputs are replaced, so consumers can read FallbackTier and ValidationReasons
            // without null checks.
            FallbackTier = fallbackTier ?? "unknown";
            ValidationReasons = validationReasons ?? new List<string>();
        }
    }

    public sealed class InteriorPlacementProfile
    {
        public string FlowName { get; }
        public string InteriorName { get; }
        public string TileFingerprint { get; }
        public string ProfileKey { get; }
        public bool HasAuthoredRules { get; }

        private InteriorPlacementProfile(
            string flowName,
            string interiorName,
            string tileFingerprint,
            bool hasAuthoredRules)
        {
            // Each part gets a placeholder when empty, so ProfileKey always has three non-empty
            // segments.
            FlowName = string.IsNullOrEmpty(flowName) ? "unknown-flow" : flowName;
            InteriorName = string.IsNullOrEmpty(interiorName)
                ? "unknown-interior"
                : interiorName;
            TileFingerprint = string.IsNullOrEmpty(tileFingerprint)
                ? "empty"
                : tileFingerprint;
            HasAuthoredRules = hasAuthoredRules;
            // Joined with '|' in flow, interior, fingerprint order, so the same flow and interior
            // still produce a different key when the tile layout fingerprint changes.
            ProfileKey = FlowName + "|" + InteriorName + "|" + TileFingerprint;
        }

        public static InteriorPlacementProfile Detect(Dungeon dungeon)
        {
            // The flow name is resolved first because the interior name falls back to it.
            string flowName = ResolveFlowName(dungeon);
            string interiorName = ResolveInteriorName(dungeon, flowName);
            string fingerprint = BuildTileFingerprint(dungeon);
            bool authored = IsAuthored(flowName, interiorName);
            return new InteriorPlacementProfile(
                flowName,
                interiorName,
                fingerprint,
                authored);
        }

        private static string ResolveFlowName(Dungeon dungeon)
        {
            try
            {
                // The generator's active flow takes precedence over the flow stored on the
                // dungeon. An exception from either lookup is swallowed and the next source is
                // tried.
                DungeonFlow active = RoundManager.Instance?.dungeonGenerator?.Generator
                    ?.DungeonFlow;
                if (active != null && !string.IsNullOrEmpty(active.name))
                {
                    return active.name;
                }
            }
            catch
            {
            }

            try
            {
                DungeonFlow flow = dungeon?.DungeonFlow;
                if (flow != null && !string.IsNullOrEmpty(flow.name))
                {
                    return flow.name;
                }
            }
            catch
            {
            }

            return "unknown-flow";
        }

        /// <summary>
        /// Prefers the dungeon object's name and falls back to the resolved flow name, which may
        /// itself be "unknown-flow".
        /// </summary>
        private static string ResolveInteriorName(Dungeon dungeon, string flowName)
        {
            string dungeonName = dungeon != null && !string.IsNullOrEmpty(dungeon.name)
                ? dungeon.name
                : null;
            if (!string.IsNullOrEmpty(dungeonName))
            {
                return dungeonName;
            }

            return flowName;
        }

        private static string BuildTileFingerprint(Dungeon dungeon)
        {
            // A null or empty tile list yields just "tiles0". A list holding only null entries
            // instead produces "tiles0_doors0_area0".
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return "tiles0";
            }

            Dictionary<string, int> counts = new Dictionary<string, int>(
                StringComparer.Ordinal);
            int tileCount = 0;
            int doorwayCount = 0;
            float roundedArea = 0f;
            for (int i = 0; i < dungeon.AllTiles.Count; i++)
            {
                Tile tile = dungeon.AllTiles[i];
                if (tile == null)
                {
                    continue;
                }

                tileCount++;
                doorwayCount += tile.UsedDoorways != null
                    ? tile.UsedDoorways.Count
                    : 0;
                Bounds tileBounds = tile.Bounds;
                // Each tile's floor area is rounded to the nearest 25 before summing, so small
                // changes in bounds leave the key unchanged. A 12 by 9 tile (108) adds round(4.32)
                // * 25 = 100.
                roundedArea += Mathf.Round(
                    Mathf.Max(0f, tileBounds.size.x * tileBounds.size.z) / 25f) * 25f;
                string name = NormalizeTileName(tile.name);
                // TryGetValue leaves count at 0 for a name not seen yet, so the first tile with a
                // name records 1.
                counts.TryGetValue(name, out int count);
                counts[name] = count + 1;
            }

            List<string> names = new List<string>(counts.Keys);
            // Ordinal sorting makes the fingerprint independent of tile order and of culture
            // settings.
            names.Sort(StringComparer.Ordinal);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("tiles").Append(tileCount)
                .Append("_doors").Append(doorwayCount)
                .Append("_area").Append(Mathf.RoundToInt(roundedArea));
            // Only the first 8 names in sorted order are appended, which bounds the key length.
            // Tiles with later names still count in the tile, doorway and area totals.
            int styleCount = Mathf.Min(8, names.Count);
            for (int i = 0; i < styleCount; i++)
            {
                string styleName = names[i];
                stringBuilder.Append('_').Append(styleName).Append('x')
                    .Append(counts[styleName]);
            }

            return stringBuilder.ToString();
        }

        private static string NormalizeTileName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "unnamed";
            }

            // Removes every "(Clone)" occurrence so instantiated copies group under the same name.
            // A name that is empty after trimming becomes "unnamed".
            string trimmed = value.Replace("(Clone)", string.Empty).Trim();
            return trimmed.Length > 0 ? trimmed : "unnamed";
        }

        private static bool IsAuthored(string flowName, string interiorName)
        {
            // Case-insensitive substring matches, so any flow or interior name containing factory,
            // mansion or manor counts as authored.
            return Contains(flowName, "factory") || Contains(flowName, "mansion")
                || Contains(flowName, "manor") || Contains(interiorName, "factory")
                || Contains(interiorName, "mansion")
                || Contains(interiorName, "manor");
        }

        private static bool Contains(string value, string token)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public sealed class InteriorPlacementRequest
    {
        public const float DefaultMinSeparationFromOtherFixturesMeters = 25f;

        public InteriorPlacementRole Role { get; set; }
        public FixtureFootprint Footprint { get; set; }
        public DunGen.Tile PreferredTile { get; set; }
        public bool ForcePreferredTile { get; set; }
        public DunGen.Tile ExcludedTile { get; set; }
        public IReadOnlyCollection<DunGen.Tile> ExcludedTiles { get; set; }
        public DunGen.Tile MustDifferFromTile { get; set; }
        public Vector3? PreferredTarget { get; set; }
        public float MinEntranceDistance { get; set; } = 24f;
        public float MinSeparationFromOtherFixturesMeters { get; set; } =
            DefaultMinSeparationFromOtherFixturesMeters;
        public bool RequireWallContact { get; set; } = true;
        public bool DisallowHallway { get; set; } = true;
        public bool RequireBodyClearance { get; set; } = true;
        public bool RequireReachableInteractionPoint { get; set; } = true;
        public float FreeStandingClearanceRadiusMeters { get; set; } = 1f;
        public bool RequireFixtureSeparation { get; set; }
        public bool AllowEntranceRoom { get; set; }
        // Category-specific proximity requirements; they default off.
        public bool RequireStructuralWallPatch { get; set; }
        public bool RequireDoorwayApproachPath { get; set; }
        public bool PreferDeadEndRoom { get; set; }
        public bool RequireFloorContact { get; set; }
        public bool RequireCctvLineOfSight { get; set; }
        public bool PreferImportantRoom { get; set; }
        public bool RequireImportantRoomWhenReviewed { get; set; }

        public float MinTileAreaSquareMeters { get; set; }

        public int VariantIndex { get; set; }
        public string DebugLabel { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Value settings become independent, but the tile
        /// references and the ExcludedTiles collection are shared with the source.
        /// </summary>
        internal InteriorPlacementRequest Copy()
        {
            return (InteriorPlacementRequest)MemberwiseClone();
        }
    }

    // Optional seam into the CCTV placement-review API. It is deliberately
    // reflection-only, so this assembly stays loadable without LethalCCTV.
    internal static class InteriorPlacementReviewHints
    {
        private const string ApiTypeName =
            "TelviVia.Facility.Cameras.CctvPlacementReviewApi";
        private const string LegacyApiTypeName =
            "LethalCCTV.Cameras.CctvPlacementReviewApi";

        /// <summary>
        /// Set on the first EnsureResolved call, so after that a failed lookup is not retried.
        /// </summary>
        private static bool _lookupAttempted;
        private static System.Reflection.MethodInfo _tryGetMethod;
        private static System.Reflection.FieldInfo _hasAnyReviewField;
        private static System.Reflection.FieldInfo _importantRoomField;
        private static System.Reflection.FieldInfo _mainframeCandidateField;
        private static System.Reflection.FieldInfo _companyStashCandidateField;
        private static System.Reflection.FieldInfo _objectiveScoreField;
        private static System.Reflection.FieldInfo _cameraScoreBonusField;
        private static System.Reflection.FieldInfo _positiveCountField;
        private static System.Reflection.FieldInfo _hardRejectCountField;
        private static System.Reflection.FieldInfo _skyboxRejectCountField;
        private static System.Reflection.FieldInfo _furnitureRejectCountField;
        private static System.Reflection.FieldInfo _mainframeRejectCountField;
        private static System.Reflection.FieldInfo _companyStashRejectCountField;

        internal static bool TryGet(
            DunGen.Tile tile,
            out InteriorPlacementReviewHint hint)
        {
            hint = default;
            if (tile == null)
            {
                return false;
            }

            try
            {
                if (!EnsureResolved())
                {
                    return false;
                }

                // The out parameter is passed as a null slot in the argument array. Invoke writes
                // the produced review back into arguments[1].
                object[] arguments = new object[] { tile, null };
                object result = _tryGetMethod.Invoke(null, arguments);
                // Any result other than a boxed true, or a missing review, is treated as no hint.
                if (!(result is bool) || !(bool)result || arguments[1] == null)
                {
                    return false;
                }

                object review = arguments[1];
                hint = new InteriorPlacementReviewHint(
                    GetBool(_hasAnyReviewField, review),
                    GetBool(_importantRoomField, review),
                    GetBool(_mainframeCandidateField, review),
                    GetBool(_companyStashCandidateField, review),
                    GetFloat(_objectiveScoreField, review),
                    GetFloat(_cameraScoreBonusField, review),
                    GetInt(_positiveCountField, review),
                    GetInt(_hardRejectCountField, review),
                    GetInt(_skyboxRejectCountField, review),
                    GetInt(_furnitureRejectCountField, review),
                    GetInt(_mainframeRejectCountField, review),
                    GetInt(_companyStashRejectCountField, review));
                // Even when the call succeeds, success is reported only if the review's
                // HasAnyReview flag is set. Any exception during the call or the field reads
                // resets hint to default.
                return hint.HasAnyReview;
            }
            catch
            {
                hint = default;
                return false;
            }
        }

        private static bool EnsureResolved()
        {
            // Later calls reuse the cached outcome. _tryGetMethod is assigned only after every
            // check passes, so a non-null value means all fields were found.
            if (_lookupAttempted)
            {
                return _tryGetMethod != null;
            }

            _lookupAttempted = true;
            // Candidates are tried in order: the current type name in two assemblies, then the
            // legacy name, then a scan of all loaded assemblies for the current name only.
            Type api = Type.GetType(ApiTypeName + ", LethalCCTV", false)
                       ?? Type.GetType(ApiTypeName + ", TelviVia", false)
                       ?? Type.GetType(LegacyApiTypeName + ", LethalCCTV", false)
                       ?? FindLoadedApiType();
            if (api == null)
            {
                return false;
            }

            System.Reflection.MethodInfo method = api.GetMethod(
                "TryGetTilePlacementHint",
                System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Static);
            if (method == null)
            {
                return false;
            }
            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            // The target must be public and static, with exactly two parameters: an object first
            // and an out parameter second. The out parameter's element type is the review type
            // whose fields are read.
            if (parameters.Length != 2 || parameters[0].ParameterType != typeof(object)
                || !parameters[1].IsOut)
            {
                return false;
            }
            Type output = parameters[1].ParameterType.GetElementType();
            if (output == null)
            {
                return false;
            }

            const System.Reflection.BindingFlags instance =
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public;
            _hasAnyReviewField = output.GetField("HasAnyReview", instance);
            _importantRoomField = output.GetField("ImportantRoom", instance);
            _mainframeCandidateField = output.GetField("MainframeCandidate", instance);
            _companyStashCandidateField = output.GetField(
                "CompanyStashCandidate",
                instance);
            _objectiveScoreField = output.GetField("ObjectiveScore", instance);
            _cameraScoreBonusField = output.GetField("CameraScoreBonus", instance);
            _positiveCountField = output.GetField("PositiveCount", instance);
            _hardRejectCountField = output.GetField("HardRejectCount", instance);
            _skyboxRejectCountField = output.GetField("SkyboxRejectCount", instance);
            _furnitureRejectCountField = output.GetField("FurnitureRejectCount", instance);
            _mainframeRejectCountField = output.GetField("MainframeRejectCount", instance);
            _companyStashRejectCountField = output.GetField(
                "CompanyStashRejectCount",
                instance);
            // All twelve fields must exist. If any is missing, the fields already found stay
            // cached but _tryGetMethod remains null, so TryGet keeps returning false.
            if (_hasAnyReviewField == null || _importantRoomField == null
                || _mainframeCandidateField == null
                || _companyStashCandidateField == null
                || _objectiveScoreField == null || _cameraScoreBonusField == null
                || _positiveCountField == null
                || _hardRejectCountField == null || _skyboxRejectCountField == null
                || _furnitureRejectCountField == null || _mainframeRejectCountField == null
                || _companyStashRejectCountField == null)
            {
                return false;
            }

            _tryGetMethod = method;
            return true;
        }

        private static Type FindLoadedApiType()
        {
            System.Reflection.Assembly[] assemblies =
                AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                // Looks up the name without an assembly qualifier and returns the first match in
                // GetAssemblies order.
                Type candidate = assemblies[i].GetType(ApiTypeName, false);
                if (candidate != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// These readers return false or 0 when the stored value is not exactly the expected boxed
        /// type, so a field of another numeric type reads as 0 instead of throwing.
        /// </summary>
        private static bool GetBool(System.Reflection.FieldInfo field, object source)
        {
            object value = field.GetValue(source);
            return value is bool && (bool)value;
        }

        private static float GetFloat(System.Reflection.FieldInfo field, object source)
        {
            object value = field.GetValue(source);
            return value is float ? (float)value : 0f;
        }

        private static int GetInt(System.Reflection.FieldInfo field, object source)
        {
            object value = field.GetValue(source);
            return value is int ? (int)value : 0;
        }
    }
}
