using UnityEngine;
using UnityEngine.UI;
namespace TelleTec.Modules.Hud {
  // Where a module draws UI on the vanilla HUD.
  public static class VanillaHudCanvasHost {
    public const float ReferenceHeight = 1080f;
    // Prefers the canvas of the player screen texture, else the canvas above the HUD container.
    public static Canvas ResolveCanvas() {
      HUDManager hud = HUDManager.Instance;
      if (hud == null) {
        return null;
      }
      if (hud.playerScreenTexture != null && hud.playerScreenTexture.canvas != null) {
        return hud.playerScreenTexture.canvas;
      }
      return hud.HUDContainer != null ? hud.HUDContainer.GetComponentInParent<Canvas>() : null;
    }
    // Creates one stretched host of our own on top of `canvas`.
    public static RectTransform CreateHost(string name, Canvas canvas, ref Transform pauseMenuAnchor) {
      RectTransform host = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
      AttachHost(host, canvas, ref pauseMenuAnchor);
      return host;
    }
    // Puts an EXISTING host under some canvas.
    public static void AttachHost(RectTransform host, Canvas canvas, ref Transform pauseMenuAnchor) {
      host.gameObject.layer = canvas.gameObject.layer;
      host.SetParent(canvas.transform, worldPositionStays: false);
      Stretch(host);
      // A re-parent invalidates the remembered pause-menu anchor: it belongs to the canvas being left.
      pauseMenuAnchor = null;
      KeepBeneathPauseMenu(host, canvas, ref pauseMenuAnchor);
    }
    // Keeps the host at or beneath the canvas's pause-menu container, so the menu's clicks still go
    // to the menu's buttons. Cheap no-op while the host is already beneath the container.
    public static void KeepBeneathPauseMenu(RectTransform host, Canvas canvas, ref Transform pauseMenuAnchor) {
      if (host == null || canvas == null) {
        return;
      }
      if (pauseMenuAnchor == null) {
        pauseMenuAnchor = ResolvePauseMenuAnchor(canvas);
      }
      if (pauseMenuAnchor != null) {
        int anchorIndex = pauseMenuAnchor.GetSiblingIndex();
        if (host.GetSiblingIndex() > anchorIndex) {
          host.SetSiblingIndex(anchorIndex);
        }
        return;
      }
      // Without a pause-menu anchor, keep the host no higher than just above the HUD body.
      GameObject container = HUDManager.Instance != null ? HUDManager.Instance.HUDContainer : null;
      Transform hudBody = container != null ? CanvasLevelAncestor(container.transform, canvas.transform) : null;
      if (hudBody != null && host.GetSiblingIndex() > hudBody.GetSiblingIndex() + 1) {
        host.SetSiblingIndex(hudBody.GetSiblingIndex() + 1);
      }
    }
    // Multiplier that converts a value authored for the reference height into screen pixels.
    // Clamped away from zero against a canvas that has not been scaled yet.
    public static float ReferenceScaleRatio(Canvas canvas) {
      float screenHeight = Mathf.Max(0.001f, Screen.height / ReferenceHeight);
      float canvasScale = canvas != null ? Mathf.Max(0.001f, canvas.scaleFactor) : 1f;
      return screenHeight / canvasScale;
    }
    // The ancestor of the local player's pause-menu container that sits directly under the canvas.
    private static Transform ResolvePauseMenuAnchor(Canvas canvas) {
      GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance != null
        ? GameNetworkManager.Instance.localPlayerController
        : null;
      if (localPlayer == null && StartOfRound.Instance != null) {
        localPlayer = StartOfRound.Instance.localPlayerController;
      }
      QuickMenuManager quickMenu = localPlayer != null ? localPlayer.quickMenuManager : null;
      GameObject menuRoot = quickMenu != null ? quickMenu.menuContainer : null;
      if (menuRoot == null) {
        return null;
      }
      return CanvasLevelAncestor(menuRoot.transform, canvas.transform);
    }
    private static Transform CanvasLevelAncestor(Transform node, Transform canvasRoot) {
      while (node != null && node.parent != canvasRoot) {
        node = node.parent;
      }
      return node;
    }
    public static void Stretch(RectTransform rect) {
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
      rect.pivot = new Vector2(0.5f, 0.5f);
      rect.offsetMin = Vector2.zero;
      rect.offsetMax = Vector2.zero;
      rect.localRotation = Quaternion.identity;
      rect.localScale = Vector3.one;
    }
    public static void SetLayerRecursively(GameObject go, int layer) {
      if (go == null) {
        return;
      }

      Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
      for (int index = 0; index < transforms.Length; index++) {
        transforms[index].gameObject.layer = layer;
      }
    }
  }
}
