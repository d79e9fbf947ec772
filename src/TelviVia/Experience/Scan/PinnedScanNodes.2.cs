using System;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TelleTec;

namespace TelviVia.Experience.Scan
{
    /// <summary>
    /// Keeps scan-node highlights that modules pin on the HUD's scan display.
    ///
    /// Modules ask for a short priority pin while their verdict is visible.
    /// After every vanilla assignment pass, we restore qualifying pinned nodes through the
    /// same private HUD calls vanilla uses. Expired entries are simply not restored, so no
    /// timer can linger after the player looks away.
    /// </summary>
    public static class PinnedScanNodes
    {
        /// <summary>How many nodes can be pinned at once.</summary>
        public const int Capacity = 4;

        /// <summary>Self-identifying for multi-instance bug reports.</summary>
        private const string LogPrefix = "[ScanPins]";

        private static Harmony _harmony;
        private static bool _enabled;
        private static bool _faultReported;

        private static AccessTools.FieldRef<HUDManager, System.Collections.Generic.Dictionary<RectTransform, ScanNodeProperties>> _scanNodes;
        private static AccessTools.FieldRef<HUDManager, System.Collections.Generic.List<ScanNodeProperties>> _nodesOnScreen;
        private static Action<HUDManager, ScanNodeProperties> _assignNodeToUIElement;

        /// <summary>
        /// Keeps <paramref name="node"/> on the scan display for at most
        /// <paramref name="seconds"/>. Zero or negative seconds removes an existing pin.
        /// Returns whether the request was accepted by a patched scanner.
        /// </summary>
        public static bool Pin(ScanNodeProperties node, float seconds)
        {
            if (!_enabled || node == null) return false;
            return Pins.Pin(node, Time.unscaledTime, seconds);
        }

        /// <summary>Removes a pin without waiting for its deadline.</summary>
        public static bool Unpin(ScanNodeProperties node)
        {
            return Pins.Unpin(node);
        }

        public static void Clear()
        {
            Pins.Clear();
        }

        public static bool IsPinned(ScanNodeProperties node)
        {
            return node != null && Pins.IsLive(node, Time.unscaledTime);
        }

        internal static void Install()
        {
            if (_harmony != null) return;

            _harmony = new Harmony("com.zenririx.core.scanpins");
            try
            {
                MethodInfo assign = typeof(HUDManager).GetMethod(
                    "AssignNewNodes",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(PlayerControllerB) },
                    null);
                MethodInfo single = typeof(HUDManager).GetMethod(
                    "AssignNodeToUIElement",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(ScanNodeProperties) },
                    null);
                MethodInfo shipLeave = typeof(StartOfRound).GetMethod(
                    "ShipLeave",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                FieldInfo scanField = typeof(HUDManager).GetField(
                    "scanNodes",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo shownField = typeof(HUDManager).GetField(
                    "nodesOnScreen",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                string missing = null;
                if (assign == null) missing = AddMissing(missing, "HUDManager.AssignNewNodes(PlayerControllerB)");
                if (single == null || single.ReturnType != typeof(void)) missing = AddMissing(missing, "HUDManager.AssignNodeToUIElement(ScanNodeProperties)");
                if (shipLeave == null) missing = AddMissing(missing, "StartOfRound.ShipLeave()");
                if (scanField == null || scanField.FieldType != typeof(System.Collections.Generic.Dictionary<RectTransform, ScanNodeProperties>)) missing = AddMissing(missing, "HUDManager.scanNodes");
                if (shownField == null || shownField.FieldType != typeof(System.Collections.Generic.List<ScanNodeProperties>)) missing = AddMissing(missing, "HUDManager.nodesOnScreen");
                if (missing != null)
                {
                    CorePlugin.Log?.LogWarning(LogPrefix + " Vanilla scan members not found (" + missing + "); scan-node pins are disabled.");
                    return;
                }

                _scanNodes = AccessTools.FieldRefAccess<HUDManager, System.Collections.Generic.Dictionary<RectTransform, ScanNodeProperties>>(scanField);
                _nodesOnScreen = AccessTools.FieldRefAccess<HUDManager, System.Collections.Generic.List<ScanNodeProperties>>(shownField);
                _assignNodeToUIElement = AccessTools.MethodDelegate<Action<HUDManager, ScanNodeProperties>>(single);
                MethodInfo bootstrap = AccessTools.Method(typeof(PinnedScanNodes), nameof(ShipLeavePostfix));
                _harmony.Patch(shipLeave, postfix: new HarmonyMethod(bootstrap));

                // Run after vanilla's assignment loop. The lowest priority orders this
                // postfix after other postfixes on the same method.
                var patch = new HarmonyMethod(AccessTools.Method(typeof(PinnedScanNodes), nameof(AssignNewNodesPostfix)));
                patch.priority = Priority.Last;
                _harmony.Patch(assign, postfix: patch);

                SceneManager.sceneUnloaded += OnSceneUnloaded;
                _enabled = true;
                CorePlugin.Log?.LogInfo(LogPrefix + " Scan-node pins active.");
            }
            catch (Exception e)
            {
                CorePlugin.Log?.LogWarning(LogPrefix + " Scan-node pins could not be installed ("
                    + e.GetType().Name + ": " + e.Message + "); scan-node pins are disabled.");
            }
        }

        private static string AddMissing(string list, string member)
        {
            return list == null ? member : list + ", " + member;
        }

        private static readonly HudPinHost Host = new HudPinHost();

        private sealed class HudPinHost : IScanNodePinHost<ScanNodeProperties>
        {
            internal HUDManager Hud;
            internal Camera Camera;

            public bool IsAlive(ScanNodeProperties node)
            {
                return node != null;
            }

            public bool InView(ScanNodeProperties node)
            {
                return Camera != null && Camera.WorldToViewportPoint(node.transform.position).z > 0f;
            }

            public bool IsOnScreen(ScanNodeProperties node)
            {
                return _nodesOnScreen(Hud).Contains(node);
            }

            public void AddOnScreen(ScanNodeProperties node)
            {
                _nodesOnScreen(Hud).Add(node);
            }

            public bool IsAssigned(ScanNodeProperties node)
            {
                return _scanNodes(Hud).ContainsValue(node);
            }

            public void Assign(ScanNodeProperties node)
            {
                _assignNodeToUIElement(Hud, node);
            }
        }

        // Reassert pinned nodes after vanilla's visibility update. Pinned nodes are added
        // to nodesOnScreen directly, so the highlight appears immediately.
        private static void AssignNewNodesPostfix(HUDManager __instance, PlayerControllerB playerScript)
        {
            if (Pins.Count == 0) return;

            try
            {
                Host.Hud = __instance;
                Host.Camera = playerScript != null ? playerScript.gameplayCamera : null;
                Pins.Reassert(Time.unscaledTime, Host);
            }
            catch (Exception e)
            {
                if (!_faultReported)
                {
                    _faultReported = true;
                    CorePlugin.Log?.LogWarning(string.Format(
                        "{0} Re-asserting pinned scan nodes failed; vanilla scanning continues. {1}",
                        LogPrefix,
                        e));
                }
            }
            finally
            {
                Host.Hud = null;
                Host.Camera = null;
            }
        }

        // Pins do not survive the ship leaving a moon.
        private static void ShipLeavePostfix()
        {
            Pins.Clear();
        }

        // Scene unloads can destroy pinned nodes, so all pins are dropped.
        private static void OnSceneUnloaded(Scene scene)
        {
            Pins.Clear();
        }

        private static readonly ScanNodePinSet<ScanNodeProperties> Pins =
            new ScanNodePinSet<ScanNodeProperties>(Capacity);
    }

    /// <summary>
    /// Generic, engine-free core of scan-node pinning.
    ///
    /// A bounded set of pins with deadlines, oldest first. Camera and HUD checks stay
    /// with the host supplied by <see cref="PinnedScanNodes"/>.
    /// </summary>
    public sealed class ScanNodePinSet<T> where T : class
    {
        /// <summary>Default number of nodes a set can hold.</summary>
        public const int DefaultCapacity = 4;

        private readonly T[] _nodes;
        private readonly float[] _expiresAt;
        private int _count;

        public ScanNodePinSet(int capacity = DefaultCapacity)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity", capacity, "A scan pin set holds at least one node.");
            _nodes = new T[capacity];
            _expiresAt = new float[capacity];
        }

        public int Count
        {
            get { return _count; }
        }

        /// <summary>One complete refresh for a node; duplicates cannot create a queue.</summary>
        public bool Pin(T node, float now, float seconds)
        {
            if (node == null) return false;
            if (!(seconds > 0f))
            {
                Unpin(node);
                return false;
            }

            DropExpired(now);
            int existing = IndexOf(node);
            if (existing >= 0)
            {
                RemoveAt(existing);
            }
            else if (_count == _nodes.Length)
            {
                // The oldest retained entry gives way to the new pin.
                RemoveAt(0);
            }

            _nodes[_count] = node;
            _expiresAt[_count] = now + seconds;
            _count++;
            return true;
        }

        public bool Unpin(T node)
        {
            int index = IndexOf(node);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            Array.Clear(_nodes, 0, _count);
            _count = 0;
        }

        public bool IsPinned(T node)
        {
            return IndexOf(node) >= 0;
        }

        /// <summary>Whether <paramref name="node"/> is pinned and its deadline has not passed.</summary>
        public bool IsLive(T node, float now)
        {
            int index = IndexOf(node);
            return index >= 0 && now < _expiresAt[index];
        }

        /// <summary>
        /// Restores live pins that are in view, with the same two private operations
        /// vanilla's <c>AssignNewNodes</c> uses.
        /// </summary>
        public void Reassert(float now, IScanNodePinHost<T> host)
        {
            if (host == null) throw new ArgumentNullException("host");

            // Destroyed or expired entries must never occupy the bounded restoration set.
            for (int i = _count - 1; i >= 0; i--)
            {
                if (now >= _expiresAt[i] || !host.IsAlive(_nodes[i])) RemoveAt(i);
            }

            for (int i = 0; i < _count; i++)
            {
                T node = _nodes[i];
                if (!host.InView(node)) continue;
                if (!host.IsOnScreen(node)) host.AddOnScreen(node);
                if (!host.IsAssigned(node)) host.Assign(node);
            }
        }

        private void DropExpired(float now)
        {
            for (int i = _count - 1; i >= 0; i--)
            {
                if (now >= _expiresAt[i]) RemoveAt(i);
            }
        }

        private int IndexOf(T node)
        {
            if (node == null) return -1;
            for (int i = 0; i < _count; i++)
            {
                if (ReferenceEquals(_nodes[i], node)) return i;
            }
            return -1;
        }

        private void RemoveAt(int index)
        {
            _count--;
            for (int i = index; i < _count; i++)
            {
                _nodes[i] = _nodes[i + 1];
                _expiresAt[i] = _expiresAt[i + 1];
            }
            _nodes[_count] = default(T);
        }
    }
}
