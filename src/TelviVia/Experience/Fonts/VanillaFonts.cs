using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using TelleTec;

namespace TelviVia.Experience.Fonts
{
    /// <summary>
    /// A value snapshot of one loaded font asset, so the selection rule is a pure
    /// function that needs no UnityEngine instance.
    /// </summary>
    internal readonly struct VanillaFontCandidate
    {
        public VanillaFontCandidate(
            string name,
            string familyName,
            string renderMode,
            bool hasAtlas,
            bool coversProbe,
            bool isDynamic)
        {
            Name = name;
            FamilyName = familyName;
            RenderMode = renderMode;
            HasAtlas = hasAtlas;
            CoversProbe = coversProbe;
            IsDynamic = isDynamic;
        }

        public string Name { get; }
        public string FamilyName { get; }
        public string RenderMode { get; }
        public bool HasAtlas { get; }
        public bool CoversProbe { get; }
        public bool IsDynamic { get; }
    }

    /// <summary>
    /// Pure, UnityEngine-free half of the HUD-font policy, so it is testable without a
    /// scene. All the engine interaction lives in <see cref="VanillaFonts"/>.
    /// </summary>
    internal static class VanillaFontChooser
    {
        /// <summary>
        /// The HUD's vocabulary: letters, digits and the separator and sign glyphs.
        /// A font that covers all of them is preferred.
        /// </summary>
        internal const string HudProbe =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 "
            + "\u00b7$/%+-:()";   // · $ / % + - : ( )

        /// <summary>
        /// Whether a render mode name is one of TMP's distance-field modes.
        /// Comparison is case-insensitive.
        /// </summary>
        internal static bool IsDistanceField(string renderMode)
        {
            if (string.IsNullOrEmpty(renderMode)) return false;
            for (int i = 0; i < DistanceFieldModes.Length; i++)
            {
                if (string.Equals(renderMode, DistanceFieldModes[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Whether a font is a 3270 family, by asset name or by family name.</summary>
        internal static bool Is3270Family(string name, string familyName)
        {
            return Contains3270(name) || Contains3270(familyName);
        }

        /// <summary>
        /// The selection rule. A candidate must be a 3270 family, a true distance field
        /// and have an atlas. Among them the one covering <see cref="HudProbe"/> wins,
        /// then a runtime one over a baked one (a runtime font grows, a baked one
        /// cannot), then the first found. Returns <c>-1</c> when nothing qualifies, which
        /// leaves HUD text on the clock font.
        /// </summary>
        internal static int ChooseHud3270Sdf(IReadOnlyList<VanillaFontCandidate> candidates, out string why)
        {
            if (candidates == null || candidates.Count == 0)
            {
                why = "no font assets loaded";
                return -1;
            }

            int best = -1;
            int familyCount = 0;
            int distanceCount = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                VanillaFontCandidate candidate = candidates[i];
                if (!Is3270Family(candidate.Name, candidate.FamilyName)) continue;
                familyCount++;

                if (!IsDistanceField(candidate.RenderMode)) continue;
                distanceCount++;

                if (!candidate.HasAtlas) continue;

                if (best < 0)
                {
                    best = i;
                    continue;
                }

                VanillaFontCandidate current = candidates[best];
                if (Outranks(candidate, current)) best = i;
            }

            if (best < 0)
            {
                why = familyCount == 0
                    ? "no 3270 font asset loaded"
                    : distanceCount == 0
                        ? "no 3270 asset with a distance-field atlas (" + familyCount + " 3270 assets, all bitmap)"
                        : "no 3270 asset with a distance-field atlas (" + distanceCount + " of "
                            + familyCount + " 3270 assets are distance-field, none has an atlas)";
                return -1;
            }

            VanillaFontCandidate chosen = candidates[best];
            why = chosen.CoversProbe ? "covers probe" : "SDF but missing probe glyphs";
            return best;
        }

        private static bool Outranks(in VanillaFontCandidate challenger, in VanillaFontCandidate holder)
        {
            if (challenger.CoversProbe != holder.CoversProbe) return challenger.CoversProbe;
            if (challenger.IsDynamic != holder.IsDynamic) return challenger.IsDynamic;
            return false;
        }

        private static bool Contains3270(string value)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf("3270", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly string[] DistanceFieldModes =
        {
            "SDF", "SDF8", "SDF16", "SDF32", "SDFAA", "SDFAA_HINTED"
        };
    }

    /// <summary>
    /// Supplies the 3270 distance-field font the HUD's readouts draw with, and carries
    /// a material's underlay settings onto another material.
    ///
    /// The font is chosen by what it is -- a 3270 family, a distance-field atlas,
    /// present -- rather than by the order assets happened to load. The choice is
    /// cached and invalidated whenever a scene loads or unloads.
    /// </summary>
    internal static class VanillaFonts
    {
        private const string UnderlayColorProperty = "_UnderlayColor";

        private static readonly string[] UnderlayFloatProperties =
        {
            "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness"
        };

        private static readonly string[] UnderlayKeywords = { "UNDERLAY_ON", "UNDERLAY_INNER" };

        private static bool _scanned;
        private static TMP_FontAsset _hudFont;
        private static bool _sceneHooked;

        /// <summary>
        /// Returns the loaded 3270 distance-field font for HUD text, scanning the loaded
        /// font assets when no choice is cached. Returns false when none qualifies.
        /// </summary>
        internal static bool TryGetHud3270Sdf(out TMP_FontAsset font)
        {
            EnsureSceneHook();

            // A cached font that Unity has since destroyed forces a fresh scan.
            if (_scanned && (object)_hudFont != null && _hudFont == null) Invalidate();
            if (!_scanned) Scan();

            font = _hudFont;
            return font != null;
        }

        /// <summary>
        /// Copies the underlay colour, offsets, dilate, softness and underlay keywords
        /// from <paramref name="look"/> onto <paramref name="target"/>, and nothing else.
        /// Properties missing on either material are skipped.
        /// </summary>
        internal static void CarryHudUnderlay(Material target, Material look)
        {
            if (target == null || look == null) return;
            if (target.HasProperty(UnderlayColorProperty) && look.HasProperty(UnderlayColorProperty))
                target.SetColor(UnderlayColorProperty, look.GetColor(UnderlayColorProperty));

            for (int i = 0; i < UnderlayFloatProperties.Length; i++)
            {
                string property = UnderlayFloatProperties[i];
                if (target.HasProperty(property) && look.HasProperty(property))
                    target.SetFloat(property, look.GetFloat(property));
            }

            for (int i = 0; i < UnderlayKeywords.Length; i++)
            {
                string keyword = UnderlayKeywords[i];
                if (look.IsKeywordEnabled(keyword)) target.EnableKeyword(keyword);
                else target.DisableKeyword(keyword);
            }
        }

        /// <summary>
        /// The material of the HUD's 3270 distance-field font, whose underlay is the HUD look;
        /// null when no such font is loaded.
        /// </summary>
        internal static Material HudClockMaterial()
        {
            return TryGetHud3270Sdf(out TMP_FontAsset font) ? font.material : null;
        }

        /// <summary>
        /// A copy of <paramref name="source"/> carrying the underlay of <paramref name="look"/>,
        /// shared by every caller that acquires it for the same source until each releases it.
        /// With no source or no look, the source itself is returned and nothing is held.
        /// </summary>
        internal static Material AcquireUnderlaid(Material source, Material look)
        {
            if (source == null || look == null) return source;
            if (!Underlaid.TryGetValue(source, out UnderlaidCopy held) || held.Material == null)
            {
                var copy = new Material(source) { name = source.name + " (HUD underlay)" };
                CarryHudUnderlay(copy, look);
                held = new UnderlaidCopy { Source = source, Material = copy };
                Underlaid[source] = held;
            }

            held.Users++;
            return held.Material;
        }

        /// <summary>Releases one hold on an underlaid copy; the last release destroys it.</summary>
        internal static void ReleaseUnderlaid(Material material)
        {
            foreach (UnderlaidCopy held in Underlaid.Values)
            {
                if (!ReferenceEquals(held.Material, material)) continue;
                if (--held.Users > 0) return;
                Underlaid.Remove(held.Source);
                if (material != null) UnityEngine.Object.Destroy(material);
                return;
            }
        }

        private sealed class UnderlaidCopy
        {
            internal Material Source;
            internal Material Material;
            internal int Users;
        }

        private static readonly Dictionary<Material, UnderlaidCopy> Underlaid = new Dictionary<Material, UnderlaidCopy>();

        private static void Scan()
        {
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            var assets = new List<TMP_FontAsset>(all.Length);
            var candidates = new List<VanillaFontCandidate>(all.Length);
            var coverageMisses = new List<string>(all.Length);

            int family3270Count = 0;
            int distanceCount = 0;
            for (int i = 0; i < all.Length; i++)
            {
                TMP_FontAsset asset = all[i];
                if (asset == null) continue;

                string name = asset.name;
                string familyName = asset.faceInfo.familyName;
                string renderMode = asset.atlasRenderMode.ToString();
                bool hasAtlas = HasAtlas(asset);
                bool isDynamic = asset.atlasPopulationMode == AtlasPopulationMode.Dynamic;

                bool is3270 = VanillaFontChooser.Is3270Family(name, familyName);
                bool isDistanceField = is3270 && VanillaFontChooser.IsDistanceField(renderMode);
                if (is3270) family3270Count++;
                if (isDistanceField) distanceCount++;

                // Coverage is only checked for 3270 distance-field fonts with an atlas.
                string missingText = null;
                bool probeCovered = isDistanceField && hasAtlas && CoversProbe(asset, out missingText);

                assets.Add(asset);
                candidates.Add(new VanillaFontCandidate(
                    name, familyName, renderMode, hasAtlas, probeCovered, isDynamic));
                coverageMisses.Add(missingText);
            }

            int chosen = VanillaFontChooser.ChooseHud3270Sdf(candidates, out string why);
            _scanned = true;

            if (chosen < 0)
            {
                _hudFont = null;
                CoreDiagnostics.Log.LogWarning("[VanillaFonts] No true distance-field 3270 font loaded ("
                    + why + "); HUD text falls back to the clock font.");
                return;
            }

            bool coversProbe = candidates[chosen].CoversProbe;
            string missing = coversProbe ? null : coverageMisses[chosen];
            if (!coversProbe && missing != null) why = why + ": " + missing;

            TMP_FontAsset font = assets[chosen];
            Material material = font.material;
            _hudFont = font;

            string message = "[VanillaFonts] HUD font: '" + font.name
                + "' id=" + font.GetInstanceID()
                + " render=" + candidates[chosen].RenderMode
                + " population=" + font.atlasPopulationMode
                + " glyphs=" + (font.characterTable != null ? font.characterTable.Count : -1)
                + " material='" + (material != null && material.shader != null ? material.shader.name : "none")
                + "' (" + why + "; 3270 assets=" + family3270Count
                + ", distance-field=" + distanceCount + ")";

            if (coversProbe) CoreDiagnostics.Log.LogInfo(message);
            else CoreDiagnostics.Log.LogWarning(message);
        }

        private static bool HasAtlas(TMP_FontAsset asset)
        {
            Texture2D[] textures = asset.atlasTextures;
            if (textures == null || textures.Length == 0) return false;

            Texture2D first = asset.atlasTexture;
            return first != null && first.width > 0 && first.height > 0;
        }

        /// <summary>
        /// Whether the font has every character of <see cref="VanillaFontChooser.HudProbe"/>,
        /// searching fallbacks and letting a dynamic font add characters, and if not,
        /// which characters it is missing.
        /// </summary>
        private static bool CoversProbe(TMP_FontAsset asset, out string missingText)
        {
            try
            {
                uint[] missing;
                if (asset.HasCharacters(
                    VanillaFontChooser.HudProbe, out missing, searchFallbacks: true, tryAddCharacter: true))
                {
                    missingText = null;
                    return true;
                }
                missingText = DescribeMissing(missing);
                return false;
            }
            catch (Exception e)
            {
                missingText = "coverage check failed: " + e.GetType().Name;
                return false;
            }
        }

        private static string DescribeMissing(uint[] characters)
        {
            if (characters == null || characters.Length == 0) return "missing characters unknown";

            var builder = new StringBuilder("missing");
            for (int i = 0; i < characters.Length; i++)
                builder.Append(i == 0 ? " U+" : ", U+").Append(characters[i].ToString("X4"));
            return builder.ToString();
        }

        private static void EnsureSceneHook()
        {
            if (_sceneHooked) return;

            // Loading or unloading a scene can add or remove font assets, so both
            // invalidate the cached choice.
            _sceneHooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Invalidate();
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            Invalidate();
        }

        private static void Invalidate()
        {
            _scanned = false;
            _hudFont = null;
        }
    }
}
