/*
 * Finds an optional external monitors API by reflection, probes its monitors by index and exposes
 * their mesh renderers and material slots as drawable surfaces. Resolve runs once, lazily, and
 * caches the reflected members. TryGetScreen is the single probe, and every enumeration walks
 * indices from 0 upward, stopping at the first index it rejects or at 64.
 * EnumerateResolvedApiSurfaces adds a path and geometry relative to the first screen's
 * MonitorGroup ancestor, which GeneralImprovementsMonitorTopology uses to pick a row by names and
 * vertical gaps. The map-screen and announcement lists put the map surface first and then add API
 * screens without repeating a renderer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Core.Compat
{
    /// <summary>
    /// Optional bridge to the ShaosilGaming.GeneralImprovements monitors API.
    /// </summary>
    internal static class GeneralImprovementsMonitors
    {
        internal const string PluginGuid = "ShaosilGaming.GeneralImprovements";

        /// <summary>
        /// Assembly-qualified name, so Type.GetType can find the type in the named assembly with no
        /// compile-time reference; if that assembly is not loaded the lookup yields null and every
        /// probe fails.
        /// </summary>
        private const string MonitorsApiTypeName =
            "GeneralImprovements.API.MonitorsAPI, GeneralImprovements";

        /// <summary>
        /// Upper bound on probed indices; enumerations also stop at the first rejected index, so
        /// monitors after a gap or past 64 are never seen.
        /// </summary>
        private const int MaxMonitorProbeCount = 64;

        /// <summary>
        /// Set before the reflection attempt, so Resolve does its work at most once even when it
        /// fails; the cached members then stay null for the rest of the process.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Public static method taking an int; while it is null, TryGetScreen returns false for
        /// every index.
        /// </summary>
        private static MethodInfo _getMonitorAtIndex;
        private static MemberInfo _meshRendererMember;
        private static MemberInfo _screenMaterialIndexMember;
        private static MemberInfo _poweredOnMember;
        /// <summary>
        /// Frame stamp for the BetterMonitorsActive cache; -1 cannot equal Time.frameCount, so the
        /// first read always probes.
        /// </summary>
        private static int _activeProbeFrame = -1;
        private static bool _activeProbeResult;
        /// <summary>
        /// Sites already reported by LogStandDown; it is never cleared, and ordinal comparison
        /// keeps sites that differ only in case apart.
        /// </summary>
        private static readonly HashSet<string> _standDownLogged =
            new HashSet<string>(StringComparer.Ordinal);

        internal static bool BetterMonitorsActive
        {
            get
            {
                // Caches one probe per frame, so many reads in a frame cost one reflected call; a
                // change to the monitors later in the same frame is not seen until the next frame.
                var frame = Time.frameCount;
                if (_activeProbeFrame == frame)
                    return _activeProbeResult;

                _activeProbeFrame = frame;
                // Active means the API returns a usable screen at index 0, by the same rules
                // TryGetScreen applies to any index.
                _activeProbeResult = TryGetScreen(
                    0,
                    out _,
                    out _);
                return _activeProbeResult;
            }
        }

        /// <summary>
        /// Returns true only when the API yields a monitor at the index whose MeshRenderer member
        /// reads as a MeshRenderer that has at least one shared material. The material index falls
        /// back to 0 when its member is missing, not an int, negative or past the end, e.g. a value
        /// of 3 on a renderer with two materials gives 0.
        /// </summary>
        internal static bool TryGetScreen(
            int index,
            out MeshRenderer renderer,
            out int materialIndex)
        {
            // Cleared first so that every false return leaves null and 0 in the outputs.
            renderer = null;
            materialIndex = 0;
            if (index < 0)
                return false;

            // Only the first call performs the reflection lookups; later calls return at once.
            Resolve();
            if (_getMonitorAtIndex == null || _meshRendererMember == null)
                return false;

            try
            {
                // Exceptions thrown inside the reflected method arrive wrapped in a
                // TargetInvocationException and are caught below, giving false.
                var monitor = _getMonitorAtIndex.Invoke(null, new object[] { index });
                if (monitor == null)
                    return false;

                renderer = ReadMember(_meshRendererMember, monitor) as MeshRenderer;
                if (renderer == null)
                    return false;

                // When the member was not found, ReadMember gets null, hits its default case and
                // returns null, so the index stays 0.
                var indexValue = ReadMember(_screenMaterialIndexMember, monitor);
                if (indexValue is int parsed && parsed >= 0)
                    materialIndex = parsed;

                // A renderer with no materials has no slot to draw into, so both outputs are reset
                // instead of returning a renderer without a usable index.
                var materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    renderer = null;
                    materialIndex = 0;
                    return false;
                }

                // Out-of-range slots fall back to slot 0 instead of failing the probe.
                if (materialIndex >= materials.Length)
                    materialIndex = 0;

                return true;
            }
            catch
            {
                renderer = null;
                materialIndex = 0;
                return false;
            }
        }

        /// <summary>
        /// Returns renderers for the contiguous run of indices from 0; no duplicates are removed,
        /// and material indices are dropped.
        /// </summary>
        internal static List<MeshRenderer> EnumerateScreens()
        {
            var list = new List<MeshRenderer>();
            for (var i = 0; i < MaxMonitorProbeCount; i++)
            {
                if (!TryGetScreen(i, out var renderer, out _))
                    break;
                list.Add(renderer);
            }
            return list;
        }

        /// <summary>
        /// Reports off only when the PoweredOn member exists and reads as an explicit false; a
        /// missing member, a non-bool value or a read that throws all count as on.
        /// </summary>
        internal static bool MonitorsPoweredOn()
        {
            Resolve();
            if (_poweredOnMember == null)
            {
                return true;
            }

            try
            {
                var value = ReadStaticMember(_poweredOnMember);
                return !(value is bool powered) || powered;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The map surface comes first with material slot 0, and only when it sits under a
        /// MonitorGroup ancestor; API screens follow in index order with their own slots, skipping
        /// any renderer already listed, such as a map surface that is also an API screen.
        /// </summary>
        internal static List<(MeshRenderer Renderer, int MaterialIndex)> EnumerateAllSurfaces()
        {
            var surfaces = new List<(MeshRenderer Renderer, int MaterialIndex)>();
            var mapScreen = ResolveMapScreenSurface(StartOfRound.Instance?.mapScreen);
            if (mapScreen != null && FindMonitorGroupRoot(mapScreen.transform) != null)
                surfaces.Add((mapScreen, 0));

            for (var i = 0; i < MaxMonitorProbeCount; i++)
            {
                if (!TryGetScreen(i, out var renderer, out var materialIndex))
                    break;

                if (renderer == null || ContainsRenderer(surfaces, renderer))
                    continue;

                surfaces.Add((renderer, materialIndex));
            }

            return surfaces;
        }

        /// <summary>
        /// Starts like EnumerateAllSurfaces with the map surface. With no map surface it falls back
        /// to one primary screen. With mirror set, every large screen not yet listed is added in
        /// rank order: BigLeft, then BigRight, then the rest.
        /// </summary>
        internal static List<(MeshRenderer Renderer, int MaterialIndex)> EnumerateAnnouncementSurfaces(
            bool mirror)
        {
            var surfaces = new List<(MeshRenderer Renderer, int MaterialIndex)>();
            var mapScreen = ResolveMapScreenSurface(StartOfRound.Instance?.mapScreen);
            if (mapScreen != null && FindMonitorGroupRoot(mapScreen.transform) != null)
                surfaces.Add((mapScreen, 0));

            var screens = EnumerateResolvedApiSurfaces();

            var largeScreens = new List<ResolvedSurface>();

            for (var i = 0; i < screens.Count; i++)
            {
                var descriptor = screens[i].Descriptor;
                // Classification uses the path relative to the MonitorGroup, e.g.
                // "Monitors/BigLeft/LScreen".
                if (GeneralImprovementsMonitorTopology.LooksLikeLargeScreen(descriptor.Name))
                    largeScreens.Add(screens[i]);
            }

            // List.Sort is not stable, so large screens sharing a rank, such as two named neither
            // BigLeft nor BigRight, may come out in either order.
            largeScreens.Sort((left, right) =>
            {
                var leftRank = LargeScreenRank(left.Descriptor.Name);
                var rightRank = LargeScreenRank(right.Descriptor.Name);
                return leftRank.CompareTo(rightRank);
            });

            // E.g. no map surface, and four API screens where only index 2 has a path containing
            // "BigRight": index 2 becomes the primary; with no large screens, index 0 is used.
            if (surfaces.Count == 0)
            {
                // default(ResolvedSurface) has a null Renderer, so the check below adds nothing
                // when the API returned no screens.
                var primary = largeScreens.Count > 0
                    ? largeScreens[0]
                    : screens.Count > 0
                        ? screens[0]
                        : default;
                if (primary.Renderer != null)
                    surfaces.Add((primary.Renderer, primary.MaterialIndex));
            }

            if (mirror)
            {
                for (var i = 0; i < largeScreens.Count; i++)
                {
                    var surface = largeScreens[i];
                    if (surface.Renderer == null
                        || ContainsRenderer(surfaces, surface.Renderer))
                        continue;

                    surfaces.Add((surface.Renderer, surface.MaterialIndex));
                }
            }

            return surfaces;
        }

        /// <summary>
        /// Normalizes only the requested name, then compares it case-insensitively with the last
        /// path segment of each API screen as stored; the first match in index order wins. E.g. "
        /// screen_3 " becomes "screen3" and matches "Screen3", and "4" becomes "Screen4". Empty or
        /// whitespace input returns false without probing.
        /// </summary>
        internal static bool TryResolveScreenByName(
            string screenName,
            out MeshRenderer renderer,
            out int materialIndex)
        {
            renderer = null;
            materialIndex = 0;
            var key = NormalizeScreenName(screenName);
            if (key.Length == 0)
                return false;

            var screens = EnumerateResolvedApiSurfaces();
            for (var i = 0; i < screens.Count; i++)
            {
                var surface = screens[i];
                if (surface.Renderer == null)
                    continue;
                if (!string.Equals(
                        LastPathSegment(surface.Descriptor.Name),
                        key,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                renderer = surface.Renderer;
                materialIndex = surface.MaterialIndex;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps TryResolveScreenByName as a list holding zero or one surface, for callers that
        /// take lists.
        /// </summary>
        internal static List<(MeshRenderer Renderer, int MaterialIndex)> EnumerateNamedScreenSurface(
            string screenName)
        {
            var results = new List<(MeshRenderer Renderer, int MaterialIndex)>(1);
            if (TryResolveScreenByName(screenName, out var renderer, out var materialIndex))
                results.Add((renderer, materialIndex));
            return results;
        }

        /// <summary>
        /// Last path segment of each API screen in index order, with empty segments dropped;
        /// screens under different parents can yield the same name.
        /// </summary>
        internal static List<string> EnumerateScreenNames()
        {
            var screens = EnumerateResolvedApiSurfaces();
            var list = new List<string>(screens.Count);
            for (var i = 0; i < screens.Count; i++)
            {
                var name = LastPathSegment(screens[i].Descriptor.Name);
                if (name.Length > 0)
                    list.Add(name);
            }
            return list;
        }

        /// <summary>
        /// E.g. "Monitors/Screen3" gives "Screen3"; a path with no slash, or ending in a slash like
        /// "Monitors/", is returned whole.
        /// </summary>
        private static string LastPathSegment(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            var slash = path.LastIndexOf('/');
            return slash < 0 || slash + 1 >= path.Length
                ? path
                : path.Substring(slash + 1);
        }

        private static string NormalizeScreenName(string screenName)
        {
            if (string.IsNullOrWhiteSpace(screenName))
                return string.Empty;

            // Removes only spaces and underscores; other characters and case are kept and left to
            // the case-insensitive compare.
            var key = screenName.Trim().Replace(" ", string.Empty).Replace("_", string.Empty);
            if (key.Length == 0)
                return string.Empty;

            var allDigits = true;
            for (var i = 0; i < key.Length; i++)
            {
                if (key[i] < '0' || key[i] > '9')
                {
                    allDigits = false;
                    break;
                }
            }

            // A bare number maps to the small-screen naming, e.g. "12" becomes "Screen12".
            return allDigits ? "Screen" + key : key;
        }

        /// <summary>
        /// The upper row of monitors, preferring small screens (Screen1–Screen12) when valid;
        /// otherwise the upper geometry row (see GeneralImprovementsMonitorTopology).
        /// </summary>
        internal static List<ResolvedSurface> EnumerateRibbonRow()
        {
            var surfaces = EnumerateResolvedApiSurfaces();
            var descriptors = new List<GeneralImprovementsMonitorDescriptor>(surfaces.Count);
            for (var i = 0; i < surfaces.Count; i++)
                descriptors.Add(surfaces[i].Descriptor);

            // Returns API indices already sorted left to right; each is mapped back to its surface
            // by ApiIndex, keeping that order.
            var indices = GeneralImprovementsMonitorTopology.SelectRibbonRow(descriptors);
            var row = new List<ResolvedSurface>(indices.Length);
            for (var i = 0; i < indices.Length; i++)
            {
                var index = indices[i];
                for (var j = 0; j < surfaces.Count; j++)
                {
                    if (surfaces[j].ApiIndex != index)
                        continue;
                    row.Add(surfaces[j]);
                    break;
                }
            }
            return row;
        }

        /// <summary>
        /// Union of the world-space bounds of the ribbon renderers; false with default bounds when
        /// the row is empty.
        /// </summary>
        internal static bool TryGetRibbonRowBounds(out Bounds bounds)
        {
            bounds = default;
            var row = EnumerateRibbonRow();
            var hasBounds = false;
            for (var i = 0; i < row.Count; i++)
            {
                var renderer = row[i].Renderer;
                if (renderer == null)
                    continue;
                if (!hasBounds)
                {
                    // Starts from the first renderer's bounds because encapsulating into default
                    // bounds would also take in the world origin.
                    bounds = renderer.bounds;
                    hasBounds = true;
                    continue;
                }
                bounds.Encapsulate(renderer.bounds);
            }

            return hasBounds;
        }

        /// <summary>
        /// Reference identity against each probed renderer, stopping at the first rejected index
        /// like the other enumerations.
        /// </summary>
        internal static bool IsGeneralImprovementsScreen(Renderer renderer)
        {
            if (renderer == null)
                return false;

            for (var i = 0; i < MaxMonitorProbeCount; i++)
            {
                if (!TryGetScreen(i, out var screen, out _))
                    break;
                if (ReferenceEquals(screen, renderer))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Preference order: an "MScreen" child of the map mesh, then "Monitors/BigMiddle/MScreen"
        /// under the MonitorGroup of API screen 0, each only if bindable. Failing both, a map mesh
        /// that itself sits under a MonitorGroup yields null, as does an active API; otherwise the
        /// map mesh itself is returned.
        /// </summary>
        internal static MeshRenderer ResolveMapScreenSurface(ManualCameraRenderer mapScreen)
        {
            var mesh = mapScreen != null ? mapScreen.mesh : null;

            var gimScreenTransform =
                mesh != null ? mesh.transform.Find("MScreen") : null;
            var gimScreen = gimScreenTransform != null
                ? gimScreenTransform.GetComponent<MeshRenderer>()
                : null;
            if (IsBindableMapSurface(gimScreen))
                return gimScreen;

            var screens = EnumerateScreens();
            var group = screens.Count > 0 ? FindMonitorGroupRoot(screens[0].transform) : null;
            var scaled = group != null
                ? group.Find("Monitors/BigMiddle/MScreen")
                : null;
            var scaledRenderer = scaled != null
                ? scaled.GetComponent<MeshRenderer>()
                : null;
            if (IsBindableMapSurface(scaledRenderer))
                return scaledRenderer;

            if (mesh != null && FindMonitorGroupRoot(mesh.transform) != null)
                return null;
            return BetterMonitorsActive ? null : mesh;
        }

        /// <summary>
        /// Bindable means under a MonitorGroup ancestor with at least one shared material; an
        /// exception while reading materials counts as not bindable.
        /// </summary>
        private static bool IsBindableMapSurface(MeshRenderer renderer)
        {
            if (renderer == null || FindMonitorGroupRoot(renderer.transform) == null)
                return false;

            try
            {
                var materials = renderer.sharedMaterials;
                return materials != null && materials.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only while the API is active and the renderer is disabled or its GameObject is
        /// inactive in the hierarchy; with the API absent, nothing counts as hidden.
        /// </summary>
        internal static bool IsHiddenByBetterMonitors(Renderer renderer)
        {
            if (renderer == null)
                return false;

            if (!BetterMonitorsActive)
                return false;

            return !renderer.enabled || !renderer.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Logs once per site for the process lifetime; a null log or empty site returns without
        /// recording the site, so a later valid call still logs.
        /// </summary>
        internal static void LogStandDown(ManualLogSource log, string site, string reason)
        {
            if (log == null || string.IsNullOrEmpty(site))
                return;
            if (!_standDownLogged.Add(site))
                return;
            log.LogInfo(
                $"[GeneralImprovements] UseBetterMonitors is active; {site} stood down: {reason}.");
        }

        private static void Resolve()
        {
            if (_resolved)
                return;
            _resolved = true;

            try
            {
                // With throwOnError false, a missing assembly or type gives null instead of an
                // exception, leaving every member null.
                var apiType = Type.GetType(MonitorsApiTypeName, throwOnError: false);
                if (apiType == null)
                    return;

                _getMonitorAtIndex = apiType.GetMethod(
                    "GetMonitorAtIndex",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(int) },
                    null);
                if (_getMonitorAtIndex == null)
                    return;

                // The instance members are looked up on the declared return type of
                // GetMonitorAtIndex, while PoweredOn is looked up on the API type itself.
                var monitorType = _getMonitorAtIndex.ReturnType;
                _meshRendererMember = FindMember(monitorType, "MeshRenderer");
                _screenMaterialIndexMember = FindMember(monitorType, "ScreenMaterialIndex");
                _poweredOnMember = FindStaticMember(apiType, "PoweredOn");
            }
            catch
            {
                // Any exception clears every member, so a partial lookup never leaves some members
                // set and others not.
                _getMonitorAtIndex = null;
                _meshRendererMember = null;
                _screenMaterialIndexMember = null;
                _poweredOnMember = null;
            }
        }

        /// <summary>All monitors from the API in index order.</summary>
        private static List<ResolvedSurface> EnumerateResolvedApiSurfaces()
        {
            // First pass collects the contiguous probes; the second builds descriptors, all
            // measured against the one group found from screen 0.
            var probed = new List<(int Index, MeshRenderer Renderer, int MaterialIndex)>();
            for (var i = 0; i < MaxMonitorProbeCount; i++)
            {
                if (!TryGetScreen(i, out var renderer, out var materialIndex))
                    break;
                probed.Add((i, renderer, materialIndex));
            }

            // When screen 0 has no MonitorGroup ancestor, positions stay in world space and paths
            // run up to the scene root.
            var group = probed.Count > 0
                ? FindMonitorGroupRoot(probed[0].Renderer.transform)
                : null;

            var surfaces = new List<ResolvedSurface>(probed.Count);
            for (var i = 0; i < probed.Count; i++)
            {
                var (index, renderer, materialIndex) = probed[i];
                ResolveHorizontalBounds(
                    renderer,
                    group,
                    out var minX,
                    out var maxX,
                    out var centerY);
                // Midpoint of the local horizontal extent, e.g. minX -1.2 and maxX 0.4 give -0.4.
                var centerX = (minX + maxX) * 0.5f;
                // Path below the group, e.g. "Monitors/Screen3"; this string is what the
                // name-based rules in GeneralImprovementsMonitorTopology inspect.
                var path = GetRelativePath(renderer.transform, group);

                var descriptor = new GeneralImprovementsMonitorDescriptor(
                    index,
                    path,
                    centerX,
                    centerY,
                    minX,
                    maxX);
                surfaces.Add(new ResolvedSurface(index, renderer, materialIndex, descriptor));
            }

            return surfaces;
        }

        /// <summary>
        /// Takes the renderer's world-space box, moves all eight corners into the group's local
        /// space and keeps their local x range and y midpoint. This follows the group's own axes
        /// even when it is rotated, at the cost of a range that can be wider than the mesh itself.
        /// </summary>
        private static void ResolveHorizontalBounds(
            MeshRenderer renderer,
            Transform group,
            out float minX,
            out float maxX,
            out float centerY)
        {
            var bounds = renderer.bounds;
            minX = float.PositiveInfinity;
            maxX = float.NegativeInfinity;
            var minY = float.PositiveInfinity;
            var maxY = float.NegativeInfinity;

            // Each of x, y and z takes -1 and +1, giving the eight corner sign combinations.
            for (var x = -1; x <= 1; x += 2)
            for (var y = -1; y <= 1; y += 2)
            for (var z = -1; z <= 1; z += 2)
            {
                var corner = bounds.center
                             + Vector3.Scale(
                                 bounds.extents,
                                 new Vector3(x, y, z));
                var local = group != null
                    ? group.InverseTransformPoint(corner)
                    : corner;
                minX = Mathf.Min(minX, local.x);
                maxX = Mathf.Max(maxX, local.x);
                minY = Mathf.Min(minY, local.y);
                maxY = Mathf.Max(maxY, local.y);
            }

            centerY = (minY + maxY) * 0.5f;
        }

        /// <summary>
        /// Nearest of the transform itself and its ancestors whose name starts with "MonitorGroup",
        /// compared case-sensitively; null when there is none.
        /// </summary>
        private static Transform FindMonitorGroupRoot(Transform transform)
        {
            for (var current = transform; current != null; current = current.parent)
            {
                if (current.name != null
                    && current.name.StartsWith("MonitorGroup", StringComparison.Ordinal))
                {
                    return current;
                }
            }

            return null;
        }

        /// <summary>
        /// Names from the transform up to, but not including, root, joined with "/"; when root is
        /// null or not an ancestor, the path runs to the scene root.
        /// </summary>
        private static string GetRelativePath(Transform transform, Transform root)
        {
            if (transform == null)
                return string.Empty;

            var segments = new List<string>();
            for (var current = transform; current != null && current != root; current = current.parent)
                segments.Add(current.name ?? string.Empty);

            segments.Reverse();
            return string.Join("/", segments);
        }

        /// <summary>
        /// Lower ranks sort first; a path that contains both names gets 0, since BigLeft is checked
        /// first.
        /// </summary>
        private static int LargeScreenRank(string path)
        {
            if (path != null && path.IndexOf("BigLeft", StringComparison.OrdinalIgnoreCase) >= 0)
                return 0;
            if (path != null && path.IndexOf("BigRight", StringComparison.OrdinalIgnoreCase) >= 0)
                return 1;
            return 2;
        }

        private static bool ContainsRenderer(
            List<(MeshRenderer Renderer, int MaterialIndex)> list,
            MeshRenderer renderer)
        {
            for (var i = 0; i < list.Count; i++)
            {
                // Uses Unity object equality, so renderers are matched by object, not by material
                // slot.
                if (list[i].Renderer == renderer)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A public instance property wins over a field with the same name; null when neither
        /// exists or the type is null.
        /// </summary>
        private static MemberInfo FindMember(Type type, string name)
        {
            if (type == null)
                return null;

            var prop = type.GetProperty(
                name,
                BindingFlags.Public | BindingFlags.Instance);
            if (prop != null)
                return prop;

            return type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Same lookup order as FindMember, but for public static members, read later with a null
        /// target.
        /// </summary>
        private static MemberInfo FindStaticMember(Type type, string name)
        {
            if (type == null)
                return null;

            var prop = type.GetProperty(
                name,
                BindingFlags.Public | BindingFlags.Static);
            if (prop != null)
                return prop;

            return type.GetField(name, BindingFlags.Public | BindingFlags.Static);
        }

        /// <summary>
        /// A null member matches neither case and returns null; exceptions from a getter pass up to
        /// the caller's catch.
        /// </summary>
        private static object ReadMember(MemberInfo member, object instance)
        {
            switch (member)
            {
                case PropertyInfo property:
                    return property.GetValue(instance);
                case FieldInfo field:
                    return field.GetValue(instance);
                default:
                    return null;
            }
        }

        private static object ReadStaticMember(MemberInfo member)
        {
            switch (member)
            {
                case PropertyInfo property:
                    return property.GetValue(null);
                case FieldInfo field:
                    return field.GetValue(null);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Immutable bundle of an API index, its renderer and slot, and its geometry; the default
        /// value has a null Renderer, which EnumerateAnnouncementSurfaces treats as no screen.
        /// </summary>
        internal readonly struct ResolvedSurface
        {
            internal ResolvedSurface(
                int apiIndex,
                MeshRenderer renderer,
                int materialIndex,
                GeneralImprovementsMonitorDescriptor descriptor)
            {
                ApiIndex = apiIndex;
                Renderer = renderer;
                MaterialIndex = materialIndex;
                Descriptor = descriptor;
            }

            internal int ApiIndex { get; }
            internal MeshRenderer Renderer { get; }
            internal int MaterialIndex { get; }
            internal GeneralImprovementsMonitorDescriptor Descriptor { get; }
        }
    }

    /// <summary>Geometry inputs for ribbon selection.</summary>
    internal readonly struct GeneralImprovementsMonitorDescriptor
    {
        /// <summary>
        /// A null name becomes empty, and a reversed range is swapped so MinX never exceeds MaxX,
        /// e.g. (5, 2) gives MinX 2 and MaxX 5; CenterX is kept as given and not recomputed.
        /// </summary>
        internal GeneralImprovementsMonitorDescriptor(
            int index,
            string name,
            float centerX,
            float centerY,
            float minX,
            float maxX)
        {
            Index = index;
            Name = name ?? string.Empty;
            CenterX = centerX;
            CenterY = centerY;
            MinX = Math.Min(minX, maxX);
            MaxX = Math.Max(minX, maxX);
        }

        internal int Index { get; }
        internal string Name { get; }
        internal float CenterX { get; }
        internal float CenterY { get; }
        internal float MinX { get; }
        internal float MaxX { get; }
    }

    /// <summary>Ribbon selection rules from monitor names and geometry.</summary>
    internal static class GeneralImprovementsMonitorTopology
    {
        /// <summary>
        /// Names with a "Screen1" to "Screen12" suffix are small screens, split into a low shelf (1
        /// to 6) and a high shelf (7 to 12). The low shelf wins with at least two members, then the
        /// high shelf; otherwise the geometry rule runs on the non-large names, or on all monitors
        /// when there are none. E.g. Screen1, Screen2, Screen8 and BigLeft give the Screen1 and
        /// Screen2 indices.
        /// </summary>
        internal static int[] SelectRibbonRow(
            IReadOnlyList<GeneralImprovementsMonitorDescriptor> monitors)
        {
            if (monitors == null || monitors.Count == 0)
                return Array.Empty<int>();

            var smallShelfLow = new List<GeneralImprovementsMonitorDescriptor>();
            var smallShelfHigh = new List<GeneralImprovementsMonitorDescriptor>();
            var upperCandidates = new List<GeneralImprovementsMonitorDescriptor>();

            for (var i = 0; i < monitors.Count; i++)
            {
                var monitor = monitors[i];
                // The small-number check runs before the large-screen check, so a name that parses
                // as a small screen is never classed as large.
                if (TryReadSmallScreenNumber(monitor.Name, out var number))
                {
                    upperCandidates.Add(monitor);
                    if (number <= 6)
                        smallShelfLow.Add(monitor);
                    else
                        smallShelfHigh.Add(monitor);
                    continue;
                }

                if (!LooksLikeLargeScreen(monitor.Name))
                    upperCandidates.Add(monitor);
            }

            // Prefer low-numbered small screens.
            List<GeneralImprovementsMonitorDescriptor> selected;
            if (smallShelfLow.Count >= 2)
                selected = smallShelfLow;
            else if (smallShelfHigh.Count >= 2)
                selected = smallShelfHigh;
            else
                selected = SelectUpperGeometryRow(
                    upperCandidates.Count > 0 ? upperCandidates : Copy(monitors));

            // Sorts left to right by CenterX, with the API index breaking ties so equal positions
            // give a fixed order.
            selected.Sort(
                (left, right) =>
                {
                    var byX = left.CenterX.CompareTo(right.CenterX);
                    return byX != 0 ? byX : left.Index.CompareTo(right.Index);
                });

            var indices = new int[selected.Count];
            for (var i = 0; i < selected.Count; i++)
                indices[i] = selected[i].Index;
            return indices;
        }

        internal static bool LooksLikeLargeScreen(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            // Case-insensitive substring matches anywhere in the path, so a parent folder name
            // alone is enough, e.g. "BigMiddle/Anything".
            return name.IndexOf("LScreen", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("RScreen", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("BigLeft", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("BigRight", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("BigMiddle", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("MScreen", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Fewer than three candidates come back unchanged. Otherwise they are sorted top-down by
        /// CenterY and split at the largest gap between neighbours, and the top part is kept only
        /// if both parts have at least two members. E.g. Y values 2.0, 1.98, 1.0, 0.97 split after
        /// the second and keep two; 2.0, 1.0, 0.99 would split after the first, so all three
        /// return.
        /// </summary>
        private static List<GeneralImprovementsMonitorDescriptor> SelectUpperGeometryRow(
            List<GeneralImprovementsMonitorDescriptor> candidates)
        {
            if (candidates.Count < 3)
                return candidates;

            candidates.Sort(
                (left, right) =>
                {
                    var byY = right.CenterY.CompareTo(left.CenterY);
                    return byY != 0 ? byY : left.CenterX.CompareTo(right.CenterX);
                });

            const float yGapEpsilon = 0.001f;
            var splitIndex = -1;
            // Gaps must exceed 0.001, so candidates at nearly equal heights never produce a split.
            var largestGap = yGapEpsilon;

            for (var i = 0; i < candidates.Count - 1; i++)
            {
                var gap = candidates[i].CenterY - candidates[i + 1].CenterY;
                // The strict comparison keeps the first of several equal largest gaps.
                if (gap <= largestGap)
                    continue;

                largestGap = gap;
                splitIndex = i + 1;
            }

            if (splitIndex < 2 || candidates.Count - splitIndex < 2)
                return candidates;

            return candidates.GetRange(0, splitIndex);
        }

        /// <summary>
        /// Reads the digits right after the last "Screen", matched case-insensitively, and accepts
        /// 1 to 12. E.g. "Monitors/Screen07" gives 7, while "Screen13", "Screen0" and a bare
        /// "MScreen" give false.
        /// </summary>
        private static bool TryReadSmallScreenNumber(string name, out int number)
        {
            number = 0;
            if (string.IsNullOrEmpty(name))
                return false;

            const string prefix = "Screen";
            var start = name.LastIndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return false;

            var pos = start + prefix.Length;
            if (pos >= name.Length || !char.IsDigit(name[pos]))
                return false;

            var value = 0;
            while (pos < name.Length && char.IsDigit(name[pos]))
            {
                // The checked arithmetic throws OverflowException on a digit run too long for an
                // int, and that exception leaves SelectRibbonRow.
                value = checked(value * 10 + (name[pos] - '0'));
                pos++;
            }

            if (value < 1 || value > 12)
                return false;

            number = value;
            return true;
        }

        /// <summary>
        /// Copies the struct values into a new list that the caller may sort without touching the
        /// source.
        /// </summary>
        private static List<GeneralImprovementsMonitorDescriptor> Copy(
            IReadOnlyList<GeneralImprovementsMonitorDescriptor> source)
        {
            var copy = new List<GeneralImprovementsMonitorDescriptor>(source.Count);
            for (var i = 0; i < source.Count; i++)
                copy.Add(source[i]);
            return copy;
        }
    }
}
