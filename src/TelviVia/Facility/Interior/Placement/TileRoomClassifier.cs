/*
 * Decides what kind of space a DunGen tile is: a room, an entrance or one of several transit
 * kinds. TileRoomClassifier tries the tile name, then the tile set name, then the archetype name
 * against an ordered list of substring tokens. If none of those match, it falls back to shape
 * tests on the bounds and used doorways. TileRoomClassifierRuntime collects those inputs from a
 * Tile and caches each verdict per tile, with one cache for strict and one for relaxed shape
 * rules, until ResetRunState clears them.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using TelviVia.Facility.Cameras.Placement;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Token records the rule token or shape label behind the verdict, and is never null.
    /// </summary>
    internal readonly struct TileRoomVerdict
    {
        internal readonly TileRoomKind Kind;
        internal readonly TileRoomVerdictSource Source;
        internal readonly string Token;

        internal TileRoomVerdict(TileRoomKind kind, TileRoomVerdictSource source, string token)
        {
            this.Kind = kind;
            this.Source = source;
            this.Token = token ?? string.Empty;
        }

        internal bool IsRoom => this.Kind == TileRoomKind.Room;
        /// <summary>
        /// Junction, Stair, Catwalk, Connector, Hallway and any other kind that is neither Room nor
        /// Entrance all count as transit.
        /// </summary>
        internal bool IsTransit => this.Kind != TileRoomKind.Room && this.Kind != TileRoomKind.Entrance;

        public override string ToString()
        {
            // Formats as Kind/Source:Token, for example "Room/Name:office".
            return this.Kind + "/" + this.Source + ":" + this.Token;
        }
    }

    internal static class TileRoomClassifier
    {
        private readonly struct TokenRule
        {
            internal readonly string Token;
            internal readonly TileRoomKind Kind;
            internal TokenRule(string token, TileRoomKind kind)
            {
                this.Token = token;
                this.Kind = kind;
            }
        }

        // Substring matching in rule order; transit tokens precede room tokens so `corridor_room` stays Hallway.
        private static readonly TokenRule[] IdentityRules =
        {
            new TokenRule("startroom", TileRoomKind.Entrance),
            new TokenRule("starttile", TileRoomKind.Entrance),
            new TokenRule("entrance", TileRoomKind.Entrance),
            new TokenRule("entryroom", TileRoomKind.Entrance),
            new TokenRule("exittile", TileRoomKind.Entrance),

            new TokenRule("intersect", TileRoomKind.Junction),
            new TokenRule("junction", TileRoomKind.Junction),
            new TokenRule("clover", TileRoomKind.Junction),
            new TokenRule("crossroad", TileRoomKind.Junction),
            new TokenRule("crossing", TileRoomKind.Junction),

            new TokenRule("stair", TileRoomKind.Stair),
            new TokenRule("ramp", TileRoomKind.Stair),
            new TokenRule("elevator", TileRoomKind.Stair),
            new TokenRule("ladder", TileRoomKind.Stair),

            new TokenRule("catwalk", TileRoomKind.Catwalk),
            new TokenRule("gantry", TileRoomKind.Catwalk),
            new TokenRule("bridge", TileRoomKind.Catwalk),

            new TokenRule("connector", TileRoomKind.Connector),
            new TokenRule("transition", TileRoomKind.Connector),
            new TokenRule("diagonal", TileRoomKind.Connector),
            new TokenRule("corner", TileRoomKind.Connector),

            new TokenRule("hallway", TileRoomKind.Hallway),
            new TokenRule("corridor", TileRoomKind.Hallway),
            new TokenRule("passage", TileRoomKind.Hallway),
            new TokenRule("tunnel", TileRoomKind.Hallway),
            new TokenRule("walkway", TileRoomKind.Hallway),

            new TokenRule("room", TileRoomKind.Room),
            new TokenRule("storage", TileRoomKind.Room),
            new TokenRule("server", TileRoomKind.Room),
            new TokenRule("office", TileRoomKind.Room),
            new TokenRule("library", TileRoomKind.Room),
            new TokenRule("kitchen", TileRoomKind.Room),
            new TokenRule("bath", TileRoomKind.Room),
            new TokenRule("bedroom", TileRoomKind.Room),
            new TokenRule("cellar", TileRoomKind.Room),
            new TokenRule("vault", TileRoomKind.Room),
            new TokenRule("closet", TileRoomKind.Room),
            new TokenRule("study", TileRoomKind.Room),
            new TokenRule("dining", TileRoomKind.Room),
            new TokenRule("lounge", TileRoomKind.Room),
            new TokenRule("chamber", TileRoomKind.Room),
            new TokenRule("quarters", TileRoomKind.Room),
            new TokenRule("barracks", TileRoomKind.Room),
            new TokenRule("cafeteria", TileRoomKind.Room),
            new TokenRule("infirmary", TileRoomKind.Room),
            new TokenRule("garage", TileRoomKind.Room),
            new TokenRule("workshop", TileRoomKind.Room),
            new TokenRule("armory", TileRoomKind.Room),
            new TokenRule("armoury", TileRoomKind.Room),
            new TokenRule("pantry", TileRoomKind.Room),
            new TokenRule("lobby", TileRoomKind.Room),
            new TokenRule("atrium", TileRoomKind.Room),
            new TokenRule("warehouse", TileRoomKind.Room),
            new TokenRule("reactor", TileRoomKind.Room),
            new TokenRule("generator", TileRoomKind.Room),
            new TokenRule("boiler", TileRoomKind.Room),
            new TokenRule("theater", TileRoomKind.Room),
            new TokenRule("theatre", TileRoomKind.Room),
            new TokenRule("chapel", TileRoomKind.Room),
            new TokenRule("gallery", TileRoomKind.Room),
            new TokenRule("laboratory", TileRoomKind.Room),
            new TokenRule("lab", TileRoomKind.Room),
            new TokenRule("hall", TileRoomKind.Room),
        };

        /// <summary>
        /// Name beats tile set, and tile set beats archetype: a tile named "Stair_A" in a set named
        /// "OfficeSet" is Stair by Name. The bounds, area and doorway count matter only when no
        /// identity string matches.
        /// </summary>
        internal static TileRoomVerdict Classify(
            string tileName,
            string tileSetName,
            string archetypeName,
            Bounds bounds,
            float area,
            int usedDoorwayCount,
            bool strictShape)
        {
            if (TryClassifyByIdentity(tileName, TileRoomVerdictSource.Name, out TileRoomVerdict verdict))
            {
                return verdict;
            }

            if (TryClassifyByIdentity(tileSetName, TileRoomVerdictSource.TileSet, out verdict))
            {
                return verdict;
            }

            if (TryClassifyByIdentity(archetypeName, TileRoomVerdictSource.Archetype, out verdict))
            {
                return verdict;
            }

            return ClassifyByShape(bounds, area, usedDoorwayCount, strictShape);
        }

        /// <summary>
        /// The first matching rule in array order wins, so "Corridor_Room" returns Hallway with
        /// token "corridor". "hall" sits last so that "hallway" is caught by the Hallway rule
        /// first. A null or empty identity returns false with a default verdict.
        /// </summary>
        internal static bool TryClassifyByIdentity(string identity, TileRoomVerdictSource source, out TileRoomVerdict verdict)
        {
            verdict = default;
            if (string.IsNullOrEmpty(identity))
            {
                return false;
            }

            // Invariant lowercasing with an ordinal search makes the match case-insensitive and
            // independent of culture.
            string lowered = identity.ToLowerInvariant();
            for (int i = 0; i < IdentityRules.Length; i++)
            {
                TokenRule rule = IdentityRules[i];
                if (lowered.IndexOf(rule.Token, StringComparison.Ordinal) >= 0)
                {
                    verdict = new TileRoomVerdict(rule.Kind, source, rule.Token);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hallway comes from the plain shape test, labelled by whether strict or relaxed rules
        /// applied. Junction comes from the overload that also takes the used doorway count.
        /// Anything that passes neither is a Room.
        /// </summary>
        internal static TileRoomVerdict ClassifyByShape(Bounds bounds, float area, int usedDoorwayCount, bool strict)
        {
            if (TileShapeClassifier.LooksHallwayLike(bounds, area, strict))
            {
                return new TileRoomVerdict(TileRoomKind.Hallway, TileRoomVerdictSource.Shape, strict ? "aabb-strict" : "aabb-relaxed");
            }

            if (TileShapeClassifier.LooksHallwayLike(bounds, area, strict, usedDoorwayCount))
            {
                return new TileRoomVerdict(TileRoomKind.Junction, TileRoomVerdictSource.Shape, "doorway-junction");
            }

            return new TileRoomVerdict(TileRoomKind.Room, TileRoomVerdictSource.Shape, "aabb-room");
        }

        /// <summary>
        /// A null or empty list has no rooms.
        /// </summary>
        internal static bool AnyRoom(IReadOnlyList<TileRoomVerdict> verdicts)
        {
            if (verdicts == null)
            {
                return false;
            }

            for (int i = 0; i < verdicts.Count; i++)
            {
                if (verdicts[i].IsRoom)
                {
                    return true;
                }
            }

            return false;
        }
    }

    // Thin Tile-side adapter with separate per-tile verdict caches for strict and relaxed shape rules.
    internal static class TileRoomClassifierRuntime
    {
        /// <summary>
        /// Keyed by Tile reference. The entries never expire, so ResetRunState must run before a
        /// new run reuses these caches.
        /// </summary>
        private static readonly Dictionary<Tile, TileRoomVerdict> StrictVerdicts = new Dictionary<Tile, TileRoomVerdict>();
        private static readonly Dictionary<Tile, TileRoomVerdict> RelaxedVerdicts = new Dictionary<Tile, TileRoomVerdict>();

        internal static void ResetRunState()
        {
            StrictVerdicts.Clear();
            RelaxedVerdicts.Clear();
        }

        internal static TileRoomVerdict Classify(Tile tile, bool strictShape = true)
        {
            if (tile == null)
            {
                // A null tile is never cached and never counts as a room.
                return new TileRoomVerdict(TileRoomKind.Hallway, TileRoomVerdictSource.Shape, "null-tile");
            }

            Dictionary<Tile, TileRoomVerdict> cache = strictShape ? StrictVerdicts : RelaxedVerdicts;
            if (cache.TryGetValue(tile, out TileRoomVerdict cached))
            {
                return cached;
            }

            TileRoomVerdict verdict = TileRoomClassifier.Classify(
                tile.name,
                ResolveTileSetName(tile),
                ResolveArchetypeName(tile),
                tile.Bounds,
                InteriorAnchorService.GetTileArea(tile),
                tile.UsedDoorways == null ? 0 : tile.UsedDoorways.Count,
                strictShape);
            // Once the cache holds more than 4096 tiles it is emptied in one go, and the current
            // verdict starts the new cache.
            if (cache.Count > 4096)
            {
                cache.Clear();
            }

            cache[tile] = verdict;
            return verdict;
        }

        internal static bool IsRoom(Tile tile, bool strictShape = true)
        {
            return Classify(tile, strictShape).IsRoom;
        }

        internal static string ResolveTileSetName(Tile tile)
        {
            // Any exception while reading the placement data gives null, which Classify treats as
            // no tile set identity.
            try
            {
                TileSet set = tile?.Placement?.TileSet;
                return set != null ? set.name : null;
            }
            catch
            {
                return null;
            }
        }

        internal static string ResolveArchetypeName(Tile tile)
        {
            try
            {
                DungeonArchetype archetype = tile?.Placement?.Archetype;
                return archetype != null ? archetype.name : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses strict shape rules and adds the tile set and archetype names, with "-" for missing
        /// ones, for logging.
        /// </summary>
        internal static string Describe(Tile tile)
        {
            TileRoomVerdict verdict = Classify(tile);
            return verdict + " set='" + (ResolveTileSetName(tile) ?? "-") + "' archetype='" + (ResolveArchetypeName(tile) ?? "-") + "'";
        }
    }
}
