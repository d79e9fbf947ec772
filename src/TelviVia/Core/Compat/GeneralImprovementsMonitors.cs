/*
 * Finds another mod's replacement ship monitors through its static API and hands callers renderer
 * and material-slot pairs to draw on. Resolve binds by reflection, once per session, the index
 * lookup, the renderer and material-index members and the static power flag. TryGetScreen is the
 * single probe that every enumeration walks from index 0 up to the first miss. Each surface is
 * named by its transform path below the enclosing MonitorGroup object, which announcement routing
 * uses to rank large screens and to pick the map surface. A missing mod or member makes these
 * lookups return nothing or a neutral value instead of throwing.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Core.Compat
{
    // Soft interop with General Improvements' "Better Monitors" ship map replacements. The mod is not
    // a project dependency, so every type here is bound by name at runtime and a missing install simply
    // resolves nothing.
    internal static class GeneralImprovementsMonitors
    {
        internal const string PluginGuid = "ShaosilGaming.GeneralImprovements";

        /// <summary>
        /// The name carries its assembly, so Type.GetType with throwOnError false returns null
        /// instead of throwing when that assembly is not loaded.
        /// </summary>
        private const string MonitorsApiTypeName = "GeneralImprovements.API.MonitorsAPI, GeneralImprovements";

        // A replacement monitor surface together with its path below the monitor group.
        internal readonly struct ResolvedSurface
        {
            internal ResolvedSurface(MeshRenderer renderer, int materialIndex, GeneralImprovementsMonitorDescriptor descriptor)
            {
                Renderer = renderer;
                MaterialIndex = materialIndex;
                Descriptor = descriptor;
            }

            internal MeshRenderer Renderer { get; }
            internal int MaterialIndex { get; }
            /// <summary>
            /// Descriptor.Name holds the path relative to the monitor group, such as
            /// "Monitors/BigLeft/MScreen", and the ranking and naming helpers read it.
            /// </summary>
            internal GeneralImprovementsMonitorDescriptor Descriptor { get; }
        }

        // Probing stops at the first index without a monitor; this only caps the walk.
        private const int MaxMonitorProbeCount = 64;

        /// <summary>
        /// Set before binding starts, so binding runs once per session even when it fails or
        /// throws; after a failure the cached members stay null and every reader reports nothing.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// Null means unbound. Without _getMonitorAtIndex or _meshRendererMember no screen ever
        /// resolves, while the material-index and power members are optional and fall back to slot
        /// 0 and to powered on.
        /// </summary>
        private static MethodInfo _getMonitorAtIndex;
        private static MemberInfo _meshRendererMember;
        private static MemberInfo _screenMaterialIndexMember;
        private static MemberInfo _poweredOnMember;

        // BetterMonitorsActive is consulted often, so the probe runs at most once per frame.
        private static int _activeProbeFrame = -1;
        private static bool _activeProbeResult;
        internal static bool BetterMonitorsActive
        {
            get
            {
                // Example: three reads in frame 120 run one probe, and the first read in frame 121
                // probes again; frame counts are never negative, so the -1 start forces a probe on
                // the very first read.
                int frame = Time.frameCount;
                if (_activeProbeFrame == frame)
                {
                    return _activeProbeResult;
                }
                _activeProbeFrame = frame;
                // Active means that index 0 resolves to a renderer with materials, so the mod
                // being loaded with no monitor spawned yet reads as inactive.
                _activeProbeResult = TryGetScreen(0, out _, out _);
                return _activeProbeResult;
            }
        }

        /// <summary>
        /// Probes one monitor slot and returns its renderer and a material index that lies within
        /// the renderer's shared materials; on any miss both outs are reset to null and 0 and the
        /// result is false.
        /// </summary>
        internal static bool TryGetScreen(int index, out MeshRenderer renderer, out int materialIndex)
        {
            renderer = null;
            materialIndex = 0;

            // Negative indices are turned away before binding, so they never reach the reflected
            // call.
            if (index < 0)
            {
                return false;
            }

            Resolve();
            if (_getMonitorAtIndex == null || _meshRendererMember == null)
            {
                return false;
            }

            try
            {
                // Static call through reflection with the index boxed; any exception the other
                // mod's lookup throws lands in the catch below and reads as no screen.
                object monitor = _getMonitorAtIndex.Invoke(null, new object[] { index });
                if (monitor == null)
                {
                    return false;
                }

                renderer = ReadMember(_meshRendererMember, monitor) as MeshRenderer;
                if (renderer == null)
                {
                    return false;
                }

                // With the member unbound, ReadMember returns null and the index stays 0; a
                // non-int or negative value also keeps 0.
                object materialIndexValue = ReadMember(_screenMaterialIndexMember, monitor);
                if (materialIndexValue is int resolvedMaterialIndex && resolvedMaterialIndex >= 0)
                {
                    materialIndex = resolvedMaterialIndex;
                }

                // A renderer with no materials has no slot to draw into, so it counts as no screen
                // instead of a screen at slot 0.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    renderer = null;
                    materialIndex = 0;
                    return false;
                }

                // An out-of-range index falls back to the first slot: a reported index 3 on a
                // renderer with two shared materials gives 0.
                if (materialIndex >= materials.Length)
                {
                    materialIndex = 0;
                }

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
        /// Stops at the first index that fails, so a gap hides every monitor after it; the walk
        /// makes at most 64 probes.
        /// </summary>
        internal static List<MeshRenderer> EnumerateScreens()
        {
            var screens = new List<MeshRenderer>();

            for (int index = 0; index < MaxMonitorProbeCount; index++)
            {
                if (!TryGetScreen(index, out MeshRenderer renderer, out _))
                {
                    break;
                }

                screens.Add(renderer);
            }

            return screens;
        }

        // GI's MonitorsAPI.PoweredOn mirrors the monitors' power state. A missing member must not read as
        // the monitors being off.
        internal static bool MonitorsPoweredOn()
        {
            Resolve();
            if (_poweredOnMember == null)
            {
                return true;
            }

            try
            {
                object value = ReadStaticMember(_poweredOnMember);
                // Only an actual false turns the monitors off: null or a non-bool value reads as
                // on, just as a missing member or a throwing read does.
                return !(value is bool resolvedValue) || resolvedValue;
            }
            catch
            {
                return true;
            }
        }

        // All screen surfaces: the map surface when it sits inside a monitor group, plus every GI-replaced
        // surface, each renderer once.
        internal static List<(MeshRenderer renderer, int materialIndex)> EnumerateAllSurfaces()
        {
            var surfaces = new List<(MeshRenderer renderer, int materialIndex)>();

            // The null-conditional keeps this working before the round object exists; with no map
            // screen, the fallback to BigMiddle under the first monitor's group still runs.
            MeshRenderer vanillaMapSurface = ResolveMapScreenSurface(StartOfRound.Instance?.mapScreen);
            if (vanillaMapSurface != null && FindMonitorGroupRoot(vanillaMapSurface.transform) != null)
            {
                // The map surface always uses material slot 0.
                surfaces.Add((vanillaMapSurface, 0));
            }

            for (int index = 0; index < MaxMonitorProbeCount; index++)
            {
                if (!TryGetScreen(index, out MeshRenderer renderer, out int materialIndex))
                {
                    break;
                }

                // The duplicate check also covers the map surface, so a monitor whose renderer is
                // the map surface is listed once, with slot 0 and not with its own index.
                if (renderer == null || ContainsRenderer(surfaces, renderer))
                {
                    continue;
                }

                surfaces.Add((renderer, materialIndex));
            }

            return surfaces;
        }

        // The main-screen surface(s) a ship announcement belongs on: the map surface when it sits inside a
        // monitor group, otherwise the first large GI surface (BigLeft before BigRight) or the first GI
        // surface at all. With mirror, every large GI surface not already listed is added as well.
        internal static List<(MeshRenderer renderer, int materialIndex)> EnumerateAnnouncementSurfaces(bool mirror)
        {
            var surfaces = new List<(MeshRenderer renderer, int materialIndex)>();

            MeshRenderer vanillaMapSurface = ResolveMapScreenSurface(StartOfRound.Instance?.mapScreen);
            if (vanillaMapSurface != null && FindMonitorGroupRoot(vanillaMapSurface.transform) != null)
            {
                surfaces.Add((vanillaMapSurface, 0));
            }

            List<ResolvedSurface> resolvedSurfaces = EnumerateResolvedApiSurfaces();
            var largeSurfaces = new List<ResolvedSurface>();
            for (int index = 0; index < resolvedSurfaces.Count; index++)
            {
                // Classification reads the whole relative path, so a marker in any segment counts;
                // "Monitors/BigRight/MScreen" is large, "Monitors/Small/SScreen" is not.
                if (GeneralImprovementsMonitorTopology.LooksLikeLargeScreen(resolvedSurfaces[index].Descriptor.Name))
                {
                    largeSurfaces.Add(resolvedSurfaces[index]);
                }
            }
            // Orders by path rank, BigLeft 0, BigRight 1, any other large screen 2; for example,
            // BigRight, BigMiddle, BigLeft sorts to BigLeft, BigRight, BigMiddle.
            largeSurfaces.Sort((left, right) => LargeScreenRank(left.Descriptor.Name).CompareTo(LargeScreenRank(right.Descriptor.Name)));

            if (surfaces.Count == 0)
            {
                // Example: no map surface inside a group, and monitors BigRight, BigLeft and a
                // small screen, gives BigLeft; with no large screen it takes monitor 0; with no
                // monitors the default struct has a null Renderer and nothing is added.
                ResolvedSurface fallback = largeSurfaces.Count > 0 ? largeSurfaces[0] : resolvedSurfaces.Count > 0 ? resolvedSurfaces[0] : default;
                if (fallback.Renderer != null)
                {
                    surfaces.Add((fallback.Renderer, fallback.MaterialIndex));
                }
            }

            if (mirror)
            {
                // When the map surface was listed, this adds every large monitor whose renderer
                // differs from it; after a fallback, it adds the remaining large screens, such as
                // BigRight after BigLeft.
                for (int index = 0; index < largeSurfaces.Count; index++)
                {
                    ResolvedSurface surface = largeSurfaces[index];
                    if (surface.Renderer == null || ContainsRenderer(surfaces, surface.Renderer))
                    {
                        continue;
                    }

                    surfaces.Add((surface.Renderer, surface.MaterialIndex));
                }
            }

            return surfaces;
        }

        internal static List<string> EnumerateScreenNames()
        {
            List<ResolvedSurface> surfaces = EnumerateResolvedApiSurfaces();
            var names = new List<string>(surfaces.Count);
            for (int index = 0; index < surfaces.Count; index++)
            {
                // Only the last path segment is kept, so several monitors can share a name such as
                // MScreen; a path that comes out empty is dropped.
                string name = LastPathSegment(surfaces[index].Descriptor.Name);
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
            return names;
        }

        // Last segment of a relative transform path ("Monitors/BigLeft/MScreen").
        private static string LastPathSegment(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            int separatorIndex = path.LastIndexOf('/');
            // Examples: "Monitors/BigLeft/MScreen" gives "MScreen"; "MScreen" has no separator and
            // is returned whole; "Monitors/" ends in the separator and is also returned whole.
            return separatorIndex < 0 || separatorIndex + 1 >= path.Length ? path : path.Substring(separatorIndex + 1);
        }

        internal static bool IsGeneralImprovementsScreen(Renderer renderer)
        {
            if (renderer == null)
            {
                return false;
            }

            for (int index = 0; index < MaxMonitorProbeCount; index++)
            {
                if (!TryGetScreen(index, out MeshRenderer screen, out _))
                {
                    break;
                }

                // The cast to object makes this a reference comparison, bypassing Unity's
                // overloaded equality, so a match means the very same renderer object the probe
                // returned.
                if ((object)screen == renderer)
                {
                    return true;
                }
            }

            return false;
        }

        // The map surface is the MScreen child of the vanilla map mesh, or else the BigMiddle screen of the
        // monitor group holding GI's first monitor; either must lie inside a MonitorGroup.
        internal static MeshRenderer ResolveMapScreenSurface(ManualCameraRenderer mapScreen)
        {
            MeshRenderer vanilla = mapScreen != null ? mapScreen.mesh : null;
            Transform screenChild = vanilla != null ? vanilla.transform.Find("MScreen") : null;
            MeshRenderer byChild = screenChild != null ? screenChild.GetComponent<MeshRenderer>() : null;
            // First choice: the MScreen child of the vanilla map mesh, accepted only inside a
            // monitor group and with at least one material.
            if (IsBindableMapSurface(byChild))
            {
                return byChild;
            }

            // Second choice: the BigMiddle screen under the group that holds the first monitor
            // EnumerateScreens returns.
            List<MeshRenderer> screens = EnumerateScreens();
            Transform firstGroupRoot = screens.Count > 0 ? FindMonitorGroupRoot(screens[0].transform) : null;
            Transform bigMiddle = firstGroupRoot != null ? firstGroupRoot.Find("Monitors/BigMiddle/MScreen") : null;
            MeshRenderer byScreen = bigMiddle != null ? bigMiddle.GetComponent<MeshRenderer>() : null;
            if (IsBindableMapSurface(byScreen))
            {
                return byScreen;
            }

            // A vanilla mesh inside a monitor group without a bindable surface gets none.
            if (vanilla != null && FindMonitorGroupRoot(vanilla.transform) != null)
            {
                return null;
            }

            // Outside any monitor group, the vanilla mesh is returned only while no replacement
            // monitor resolves; once one does, the original map counts as replaced and the result
            // is null.
            return BetterMonitorsActive ? null : vanilla;
        }

        private static bool IsBindableMapSurface(MeshRenderer renderer)
        {
            // Only a group ancestor whose name has the prefix FindMonitorGroupRoot checks makes a
            // surface bindable.
            if (renderer == null || FindMonitorGroupRoot(renderer.transform) == null)
            {
                return false;
            }

            try
            {
                Material[] materials = renderer.sharedMaterials;
                return materials != null && materials.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        // With Better Monitors active, a disabled or inactive original screen has been replaced and shows
        // nothing.
        internal static bool IsHiddenByBetterMonitors(Renderer renderer)
        {
            if (renderer == null || !BetterMonitorsActive)
            {
                return false;
            }

            // The component's enabled flag and the object's active state up the hierarchy both
            // count, so a renderer under a disabled parent is hidden too.
            return !renderer.enabled || !renderer.gameObject.activeInHierarchy;
        }

        // Every GI monitor surface in index order, each with its path relative to the monitor group that
        // holds the first one.
        private static List<ResolvedSurface> EnumerateResolvedApiSurfaces()
        {
            var screens = new List<(MeshRenderer Renderer, int MaterialIndex)>();
            for (int index = 0; index < MaxMonitorProbeCount; index++)
            {
                if (!TryGetScreen(index, out MeshRenderer renderer, out int materialIndex))
                {
                    break;
                }

                screens.Add((renderer, materialIndex));
            }

            // Every path is taken relative to the group of monitor 0; a monitor outside that group
            // gets a path from the scene root, because GetRelativePath then never meets the root.
            Transform containerRoot = screens.Count > 0 ? FindMonitorGroupRoot(screens[0].Renderer.transform) : null;
            var surfaces = new List<ResolvedSurface>(screens.Count);
            for (int index = 0; index < screens.Count; index++)
            {
                (MeshRenderer renderer, int materialIndex) = screens[index];
                var descriptor = new GeneralImprovementsMonitorDescriptor(GetRelativePath(renderer.transform, containerRoot));
                surfaces.Add(new ResolvedSurface(renderer, materialIndex, descriptor));
            }
            return surfaces;
        }

        /// <summary>
        /// Walks up from the transform itself and returns the nearest ancestor whose name starts,
        /// case-sensitively, with "MonitorGroup", so "MonitorGroup(Clone)" matches too; null when
        /// there is none.
        /// </summary>
        private static Transform FindMonitorGroupRoot(Transform transform)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (current.name != null && current.name.StartsWith("MonitorGroup", System.StringComparison.Ordinal))
                {
                    return current;
                }
            }
            return null;
        }

        private static string GetRelativePath(Transform transform, Transform root)
        {
            if (transform == null)
            {
                return string.Empty;
            }

            var names = new List<string>();
            // Collects names from leaf to root and stops before the root, so the root's own name
            // is not in the path: MScreen under BigLeft under Monitors under the group gives
            // "Monitors/BigLeft/MScreen" after the reverse.
            for (Transform current = transform; current != null && current != root; current = current.parent)
            {
                names.Add(current.name ?? string.Empty);
            }

            names.Reverse();
            return string.Join("/", names);
        }

        private static int LargeScreenRank(string path)
        {
            // Case-insensitive substring test, with BigLeft checked first, so a path holding both
            // names ranks 0.
            if (path != null && path.IndexOf("BigLeft", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 0;
            }

            if (path != null && path.IndexOf("BigRight", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 1;
            }

            return 2;
        }

        private static bool ContainsRenderer(List<(MeshRenderer renderer, int materialIndex)> surfaces, MeshRenderer renderer)
        {
            for (int index = 0; index < surfaces.Count; index++)
            {
                // Uses Unity's equality on MeshRenderer; lists here hold at most 65 entries, the
                // map surface plus 64 probes, so a linear scan serves.
                if (surfaces[index].renderer == renderer)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void LogStandDown(ManualLogSource log, string site, string reason)
        {
            // HashSet.Add returns false for a site already logged, so a repeated site logs
            // nothing, as do a null log and an empty site.
            if (log == null || string.IsNullOrEmpty(site) || !_standDownLogged.Add(site))
            {
                return;
            }

            log.LogInfo($"[GeneralImprovements] UseBetterMonitors is active; {site} stood down: {reason}.");
        }

        // Each site stands down with one log line per session, not once per display change.
        private static readonly HashSet<string> _standDownLogged = new HashSet<string>(System.StringComparer.Ordinal);

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;

            try
            {
                Type monitorsApiType = Type.GetType(MonitorsApiTypeName, throwOnError: false);
                if (monitorsApiType == null)
                {
                    WarnApiUnresolved("GeneralImprovements.API.MonitorsAPI");
                    return;
                }

                _getMonitorAtIndex = monitorsApiType.GetMethod(
                    "GetMonitorAtIndex",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(int) },
                    null);
                if (_getMonitorAtIndex == null)
                {
                    WarnApiUnresolved("MonitorsAPI.GetMonitorAtIndex(int)");
                    return;
                }

                // Members are looked up on the lookup method's declared return type, so they
                // follow whatever type the other mod returns.
                Type monitorInfoType = _getMonitorAtIndex.ReturnType;
                _meshRendererMember = FindMember(monitorInfoType, "MeshRenderer");
                // A missing renderer member is warned about, but binding continues, so the power
                // flag can still bind while no screen ever resolves.
                if (_meshRendererMember == null)
                {
                    WarnApiUnresolved("MonitorInfo.MeshRenderer");
                }

                _screenMaterialIndexMember = FindMember(monitorInfoType, "ScreenMaterialIndex");
                // The material index and the power flag are optional and bind without a warning;
                // their absence only changes the defaults readers fall back to.
                _poweredOnMember = FindStaticMember(monitorsApiType, "PoweredOn");
            }
            catch (System.Exception ex)
            {
                // Any exception resets every slot, including those already bound, so readers see a
                // fully unbound API and never a half-bound one.
                _getMonitorAtIndex = null;
                _meshRendererMember = null;
                _screenMaterialIndexMember = null;
                _poweredOnMember = null;
                WarnApiUnresolved($"MonitorsAPI binding ({ex.GetType().Name}: {ex.Message})");
            }
        }

        /// <summary>
        /// Resolve runs once per session, so each unbound piece is reported at most once, named in
        /// the member argument.
        /// </summary>
        private static void WarnApiUnresolved(string member)
        {
            TelleTec.Interop.PluginPresence.WarnShapeChanged(TelleTec.CoreDiagnostics.Log, "GeneralImprovements", "monitor API",
                PluginGuid, member, "ship monitor takeovers and readouts ignore GeneralImprovements' replacement monitors",
                "TelleTec", "1.0.18");
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            if (type == null)
            {
                return null;
            }

            // A property wins over a field of the same name; only public instance members are
            // found.
            MemberInfo member = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            return member ?? (MemberInfo)type.GetField(name, BindingFlags.Instance | BindingFlags.Public);
        }

        private static MemberInfo FindStaticMember(Type type, string name)
        {
            if (type == null)
            {
                return null;
            }

            // Like FindMember, but for public static members, which ReadStaticMember later reads
            // with a null target.
            MemberInfo member = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            return member ?? (MemberInfo)type.GetField(name, BindingFlags.Public | BindingFlags.Static);
        }

        private static object ReadMember(MemberInfo member, object instance)
        {
            // Properties and fields are read; any other member kind, or a null member, gives null,
            // which callers treat as unset.
            switch (member)
            {
                case PropertyInfo property:
                    return property.GetValue(instance);
                case FieldInfo field:
                    return field.GetValue(instance);
            }

            return null;
        }

        private static object ReadStaticMember(MemberInfo member)
        {
            switch (member)
            {
                case PropertyInfo property:
                    return property.GetValue(null);
                case FieldInfo field:
                    return field.GetValue(null);
            }

            return null;
        }
    }

    /// <summary>
    /// The constructor maps a null name to an empty string, so name checks built on it need no null
    /// test.
    /// </summary>
    internal readonly struct GeneralImprovementsMonitorDescriptor
    {
        internal GeneralImprovementsMonitorDescriptor(string name)
        {
            Name = name ?? string.Empty;
        }

        internal string Name { get; }
    }

    internal static class GeneralImprovementsMonitorTopology
    {
        /// <summary>
        /// True when the name contains any of six screen markers, ignoring case; a null or empty
        /// name is never large. "Monitors/BigLeft/MScreen" matches two markers,
        /// "Monitors/Small/SScreen" none.
        /// </summary>
        internal static bool LooksLikeLargeScreen(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.IndexOf("LScreen", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("RScreen", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("BigLeft", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("BigRight", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("BigMiddle", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("MScreen", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
