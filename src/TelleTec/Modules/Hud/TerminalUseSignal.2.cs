/*
 * Holds whether the terminal is in use and notifies subscribers only on a real change. A throwing
 * subscriber is logged and the remaining ones still run.
 */
using System;
using TelleTec;
namespace TelleTec.Modules.Hud {
  public static class TerminalUseSignal {
    private static bool _inUse;

    public static event Action<bool> Changed;

    public static bool IsTerminalInUse => _inUse;

    /// <summary>
    /// A repeated value returns early, so Set(true) twice raises Changed once.
    /// </summary>
    public static void Set(bool inUse) {
      if (_inUse == inUse) {
        return;
      }

      _inUse = inUse;

      Action<bool> handlers = Changed;
      if (handlers == null) {
        return;
      }

      foreach (Delegate d in handlers.GetInvocationList()) {
        try {
          ((Action<bool>)d)(inUse);
        } catch (Exception ex) {
          ModuleDiagnostics.WarnOnce(
            "hud.terminalUseSignal",
            "[TerminalUseSignal] A subscriber threw: "
              + ex.GetType().Name + ": " + ex.Message
          );
        }
      }
    }

    /// <summary>
    /// Goes through Set, so subscribers hear the change to false. Calling it again does nothing.
    /// </summary>
    public static void Reset() {
      if (!_inUse) {
        return;
      }

      Set(false);
    }

    public static void ResetForTests() {
      _inUse = false;
      Changed = null;
    }
  }
}
