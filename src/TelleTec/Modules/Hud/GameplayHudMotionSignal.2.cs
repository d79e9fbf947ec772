/*
 * Broadcasts two kinds of HUD events to subscribers: motion offset samples and layout-changed
 * notices. It also keeps the latest offset so it can be read without subscribing. Each subscriber
 * is called on its own, so one that throws is logged and does not stop the others.
 */
using System;
using UnityEngine;
using TelleTec;
namespace TelleTec.Modules.Hud {
  public static class GameplayHudMotionSignal {
    public static Vector2 CurrentOffset { get; private set; }
    public static event Action<Vector2> MotionSampled;
    public static event Action LayoutChanged;
    public static void PublishOffset(Vector2 offset) {
      // The offset is stored before any handler is checked, so CurrentOffset updates even when
      // nobody is subscribed.
      CurrentOffset = offset;

      Action<Vector2> handlers = MotionSampled;
      if (handlers == null) {
        return;
      }

      foreach (Delegate d in handlers.GetInvocationList()) {
        try {
          ((Action<Vector2>)d)(offset);
        } catch (Exception ex) {
          ModuleDiagnostics.WarnOnce(
            "hud.gameplayHudMotionSignal.motion",
            "[GameplayHudMotionSignal] A motion subscriber threw: "
              + ex.GetType().Name + ": " + ex.Message
          );
        }
      }
    }
    public static void PublishLayoutChanged() {
      Action handlers = LayoutChanged;
      if (handlers == null) {
        return;
      }

      foreach (Delegate d in handlers.GetInvocationList()) {
        try {
          ((Action)d)();
        } catch (Exception ex) {
          ModuleDiagnostics.WarnOnce(
            "hud.gameplayHudMotionSignal.layout",
            "[GameplayHudMotionSignal] A layout subscriber threw: "
              + ex.GetType().Name + ": " + ex.Message
          );
        }
      }
    }

    /// <summary>
    /// Clears only the offset. Subscribers stay attached and no event is raised.
    /// </summary>
    public static void Reset() {
      CurrentOffset = Vector2.zero;
    }

    // Tests only.
    public static void ResetForTests() {
      CurrentOffset = Vector2.zero;
      MotionSampled = null;
      LayoutChanged = null;
    }
  }
}
