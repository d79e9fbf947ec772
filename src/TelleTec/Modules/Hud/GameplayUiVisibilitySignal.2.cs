/*
 * Tracks two independent gameplay-UI visibility flags: normal, and under the pause menu. Reads
 * prefer an installed live probe and fall back to the last published value when there is no probe
 * or it throws. Set methods raise their event only when the published value actually changes, and
 * they compare against the published value, not against the probe.
 */
using System;
using TelleTec;
namespace TelleTec.Modules.Hud {
  public static class GameplayUiVisibilitySignal {
    private static Func<bool> _liveProbe;
    private static Func<bool> _liveUnderPauseMenuProbe;

    public static event Action<bool> Changed;
    public static event Action<bool> UnderPauseMenuChanged;

    /// <summary>
    /// Both flags start as visible, so a first Set(true) raises nothing.
    /// </summary>
    private static bool _lastPublished = true;
    private static bool _lastPublishedUnderPauseMenu = true;

    public static bool IsVisible => Read(_liveProbe, _lastPublished);
    public static bool IsVisibleUnderPauseMenu => Read(_liveUnderPauseMenuProbe, _lastPublishedUnderPauseMenu);

    /// <summary>
    /// A probe exception is swallowed here and the last published value is returned.
    /// </summary>
    private static bool Read(Func<bool> probe, bool lastPublished) {
      if (probe == null) {
        return lastPublished;
      }

      try {
        return probe();
      } catch {
        return lastPublished;
      }
    }

    public static void InstallLiveProbe(Func<bool> probe) {
      _liveProbe = probe;
    }

    public static void InstallUnderPauseMenuLiveProbe(Func<bool> probe) {
      _liveUnderPauseMenuProbe = probe;
    }

    /// <summary>
    /// Compares with the last published value only. A probe may already report false while
    /// Set(false) still raises Changed once.
    /// </summary>
    public static void Set(bool visible) {
      if (_lastPublished == visible) {
        return;
      }

      _lastPublished = visible;
      Raise(Changed, visible);
    }

    public static void SetUnderPauseMenu(bool visible) {
      if (_lastPublishedUnderPauseMenu == visible) {
        return;
      }

      _lastPublishedUnderPauseMenu = visible;
      Raise(UnderPauseMenuChanged, visible);
    }

    private static void Raise(Action<bool> handlers, bool visible) {
      if (handlers == null) {
        return;
      }

      foreach (Delegate d in handlers.GetInvocationList()) {
        try {
          ((Action<bool>)d)(visible);
        } catch (Exception ex) {
          ModuleDiagnostics.WarnOnce(
            "hud.gameplayUiVisibilitySignal",
            "[GameplayUiVisibilitySignal] A subscriber threw: "
              + ex.GetType().Name + ": " + ex.Message
          );
        }
      }
    }

    /// <summary>
    /// Drops both probes, then publishes true. Changed or UnderPauseMenuChanged fires only for a
    /// flag that was false, and subscribers are kept.
    /// </summary>
    public static void Reset() {
      _liveProbe = null;
      _liveUnderPauseMenuProbe = null;
      Set(true);
      SetUnderPauseMenu(true);
    }

    /// <summary>
    /// Sets state directly without raising events and detaches every subscriber.
    /// </summary>
    public static void ResetForTests() {
      _liveProbe = null;
      _liveUnderPauseMenuProbe = null;
      _lastPublished = true;
      _lastPublishedUnderPauseMenu = true;
      Changed = null;
      UnderPauseMenuChanged = null;
    }
  }
}
