/*
 * Finds the canvas the game's HUD draws on and places mod-created host rectangles on it, ordered
 * among the canvas's direct children so they draw above the HUD but beneath the pause menu. The
 * pause-menu anchor is a caller-held ref, resolved lazily from the local player's quick menu and
 * resolved again whenever it reads as null. Without an anchor, the HUD container's canvas-level
 * ancestor serves as the reference point.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Hosts content on the vanilla HUD canvas, kept beneath the pause menu.
    /// </summary>
    public static class VanillaHudCanvasHost
    {
        /// <summary>Vanilla content is authored against a 1080-pixel-tall canvas.</summary>
        public const float ReferenceHeight = 1080f;

        /// <summary>
        /// The root canvas vanilla HUD content belongs to, or null while HUD content is
        /// not live. Resolved fresh every call — not cached — because the canvas can be
        /// destroyed and recreated.
        /// </summary>
        public static Canvas ResolveCanvas()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return null;
            }

            // Prefer the player screen's canvas.
            if (hud.playerScreenTexture != null && hud.playerScreenTexture.canvas != null)
            {
                return hud.playerScreenTexture.canvas;
            }

            // Otherwise fall back to the canvas above the HUD container.
            if (hud.HUDContainer != null)
            {
                // GetComponentInParent returns the nearest Canvas on the container or its
                // ancestors.
                return hud.HUDContainer.GetComponentInParent<Canvas>();
            }

            return null;
        }

        /// <summary>
        /// Create a host stretched across the canvas, on the canvas's own layer, placed
        /// beneath the pause menu.
        /// </summary>
        public static RectTransform CreateHost(string name, Canvas canvas, ref Transform pauseMenuAnchor)
        {
            var go = new GameObject(name, typeof(RectTransform));
            RectTransform host = go.GetComponent<RectTransform>();
            AttachHost(host, canvas, ref pauseMenuAnchor);
            return host;
        }

        /// <summary>
        /// The reparent-and-initialise half of <see cref="CreateHost"/>, for a host that
        /// already exists.
        /// </summary>
        public static void AttachHost(RectTransform host, Canvas canvas, ref Transform pauseMenuAnchor)
        {
            // The host takes the canvas's layer so cameras that cull by layer draw it together
            // with the canvas.
            host.gameObject.layer = canvas.gameObject.layer;
            host.SetParent(canvas.transform, false);
            Stretch(host);
            // The anchor is cleared so it is always resolved again against this canvas, since a
            // held anchor may belong to a different canvas.
            pauseMenuAnchor = null;
            KeepBeneathPauseMenu(host, canvas, ref pauseMenuAnchor);
        }

        /// <summary>
        /// Keep a host sibling sorted under the pause menu. The menu anchor is resolved
        /// lazily; without one the host is kept no further than just above the HUD.
        /// </summary>
        public static void KeepBeneathPauseMenu(RectTransform host, Canvas canvas, ref Transform pauseMenuAnchor)
        {
            if (host == null || canvas == null)
            {
                return;
            }

            // Stale once a destroyed menu's transform fake-nulls; re-resolve lazily.
            if (pauseMenuAnchor == null)
            {
                // Unity's overloaded null check makes a destroyed transform compare equal to null,
                // and that is what triggers this re-resolve.
                pauseMenuAnchor = ResolvePauseMenuAnchor(canvas);
            }

            if (pauseMenuAnchor != null)
            {
                int anchorIndex = pauseMenuAnchor.GetSiblingIndex();
                // This only moves the host down; a host already below the anchor keeps its place.
                // Example: with the anchor at 3, a host at 6 moves to 3 and pushes the anchor to
                // 4.
                if (host.GetSiblingIndex() > anchorIndex)
                {
                    host.SetSiblingIndex(anchorIndex);
                }

                return;
            }

            // No anchor held: keep the host no further than just above the HUD.
            GameObject hudGo = HUDManager.Instance != null ? HUDManager.Instance.HUDContainer : null;
            // The search climbs from the HUD container to its ancestor whose parent is the canvas,
            // because sibling order only applies among the canvas's direct children.
            Transform hudRoot = hudGo != null ? CanvasLevelAncestor(hudGo.transform, canvas.transform) : null;
            // Example: with the HUD root at 2, a host at 5 moves to 3, while a host anywhere from
            // 0 to 3 is left alone.
            if (hudRoot != null && host.GetSiblingIndex() > hudRoot.GetSiblingIndex() + 1)
            {
                host.SetSiblingIndex(hudRoot.GetSiblingIndex() + 1);
            }
        }

        /// <summary>
        /// Place one node directly beneath the pause menu — the single-node counterpart of
        /// <see cref="KeepBeneathPauseMenu"/>. Without a menu anchor the node goes directly
        /// above the HUD.
        /// </summary>
        public static void PlaceBeneathPauseMenu(RectTransform node, Canvas canvas, ref Transform anchor)
        {
            if (node == null || canvas == null)
            {
                return;
            }

            if (anchor == null)
            {
                anchor = ResolvePauseMenuAnchor(canvas);
            }

            if (anchor != null)
            {
                // Unlike KeepBeneathPauseMenu, this moves the node whether it sits above or below
                // the anchor, so it always ends up adjacent to the menu.
                CanvasSiblingOrder.PlaceBelow(node, anchor);
                return;
            }

            GameObject hudGo = HUDManager.Instance != null ? HUDManager.Instance.HUDContainer : null;
            Transform hudRoot = hudGo != null ? CanvasLevelAncestor(hudGo.transform, canvas.transform) : null;
            if (hudRoot != null)
            {
                // With neither an anchor nor a HUD root, the node is not moved.
                CanvasSiblingOrder.PlaceAbove(node, hudRoot);
            }
        }

        /// <summary>
        /// The screen height relative to <see cref="ReferenceHeight"/>, divided by the
        /// canvas's scale factor (1 when there is no canvas).
        /// </summary>
        public static float ReferenceScaleRatio(Canvas canvas)
        {
            // Example: a 1440-pixel screen gives 1.333, and with a scale factor of 2 the result is
            // about 0.667. Both parts are clamped to at least 0.001 to keep the division finite.
            float screenRatio = Mathf.Max(0.001f, Screen.height / ReferenceHeight);
            float scale = canvas != null ? Mathf.Max(0.001f, canvas.scaleFactor) : 1f;
            return screenRatio / scale;
        }

        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Zero offsets with full anchors make the rect exactly fill its parent.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
        }

        public static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }

            // The true argument includes inactive children, so hidden descendants also move to the
            // layer.
            Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                transforms[i].gameObject.layer = layer;
            }
        }

        private static Transform ResolvePauseMenuAnchor(Canvas canvas)
        {
            GameNetcodeStuff.PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            // Falls back to the round's local player when the network manager has none.
            if (player == null && StartOfRound.Instance != null)
            {
                player = StartOfRound.Instance.localPlayerController;
            }

            QuickMenuManager quickMenu = player != null ? player.quickMenuManager : null;
            GameObject menu = quickMenu != null ? quickMenu.menuContainer : null;
            // The menu container's canvas-level ancestor is returned, so comparisons use indices
            // among the canvas's direct children.
            return menu != null ? CanvasLevelAncestor(menu.transform, canvas.transform) : null;
        }

        private static Transform CanvasLevelAncestor(Transform node, Transform canvasRoot)
        {
            // Stops at the child of canvasRoot. If canvasRoot is not an ancestor, the loop runs
            // past the hierarchy root and returns null.
            while (node != null && node.parent != canvasRoot)
            {
                node = node.parent;
            }

            return node;
        }
    }

}
