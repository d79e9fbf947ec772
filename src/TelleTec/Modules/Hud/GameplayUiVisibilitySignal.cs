/*
 * Keeps two HUD visibility readings, the main one and one for the pause menu, each with an
 * optional live probe and a last published value. The getters ask the probe first and fall back to
 * the published value when no probe is installed or the probe throws. Set and SetUnderPauseMenu
 * only update the published value and raise their change events; they neither consult nor change
 * the probes.
 */
using System;

namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Answers whether the gameplay HUD is up, from a live probe when one is installed
    /// and from the last published reading otherwise, so consumers agree about it.
    /// <para>
    /// A second reading, <see cref="IsVisibleUnderPauseMenu"/>, is kept alongside for
    /// callers that must tell the pause menu apart from the rest of the HUD.
    /// </para>
    /// </summary>
    public static class GameplayUiVisibilitySignal
    {
        /// <summary>
        /// Both published readings start true, so before anything is published or probed the HUD
        /// counts as visible.
        /// </summary>
        private static bool _lastPublished = true;
        private static System.Func<bool> _liveProbe;
        private static bool _lastPublishedUnderPauseMenu = true;
        private static System.Func<bool> _liveUnderPauseMenuProbe;

        /// <summary>Fired when the published IsVisible reading changes.</summary>
        public static event Action<bool> Changed;
        /// <summary>Fired when the published IsVisibleUnderPauseMenu reading changes.</summary>
        public static event Action<bool> UnderPauseMenuChanged;

        /// <summary>
        /// Whether the HUD is up RIGHT NOW. Answers live when a probe is installed, and
        /// falls back to the last published reading otherwise (true by default). A
        /// throwing probe also falls back.
        /// </summary>
        public static bool IsVisible
        {
            get { return Read(_liveProbe, _lastPublished); }
        }

        /// <summary>
        /// The pause-menu reading. Answers live when its probe is installed, and falls
        /// back to the last published under-menu reading otherwise (true by default).
        /// </summary>
        public static bool IsVisibleUnderPauseMenu
        {
            get { return Read(_liveUnderPauseMenuProbe, _lastPublishedUnderPauseMenu); }
        }

        /// <summary>
        /// Example: with a probe that throws and a last published false, the getter returns false.
        /// A probe result is never written back into the published value.
        /// </summary>
        private static bool Read(System.Func<bool> probe, bool lastPublished)
        {
            if (probe == null)
            {
                return lastPublished;
            }

            try
            {
                return probe();
            }
            catch
            {
                return lastPublished;
            }
        }

        /// <summary>Install the live probe behind IsVisible.</summary>
        public static void InstallLiveProbe(Func<bool> probe)
        {
            // Passing null removes the probe, so the getter returns to the published value.
            _liveProbe = probe;
        }

        /// <summary>Counterpart of InstallLiveProbe for IsVisibleUnderPauseMenu.</summary>
        public static void InstallUnderPauseMenuLiveProbe(Func<bool> probe)
        {
            _liveUnderPauseMenuProbe = probe;
        }

        /// <summary>Publish the main signal, so consumers that cannot probe still track it.</summary>
        public static void Set(bool visible)
        {
            // Change events fire only on a real transition of the published value, so repeated
            // calls with the same value do nothing. A live probe can disagree with this value
            // without any event.
            if (_lastPublished == visible)
            {
                return;
            }

            _lastPublished = visible;
            Raise(Changed, visible);
        }

        /// <summary>Publish the pause-menu reading.</summary>
        public static void SetUnderPauseMenu(bool visible)
        {
            if (_lastPublishedUnderPauseMenu == visible)
            {
                return;
            }

            _lastPublishedUnderPauseMenu = visible;
            Raise(UnderPauseMenuChanged, visible);
        }

        private static void Raise(Action<bool> handlers, bool visible)
        {
            if (handlers == null)
            {
                return;
            }

            // Each subscriber is called separately, so one that throws is logged and the rest
            // still get the value.
            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<bool>)invocationList[i])(visible);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce("hud.gameplayUiVisibilitySignal",
                        "[GameplayUiVisibilitySignal] A subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Round end / scene hand-off: forget live probes and report visible again.</summary>
        public static void Reset()
        {
            _liveProbe = null;
            _liveUnderPauseMenuProbe = null;
            // Probes are cleared first, then both readings return to true through the setters, so
            // subscribers hear a change only where a reading was false.
            Set(true);
            SetUnderPauseMenu(true);
        }

        /// <summary>Forget everything, including subscribers, so tests start clean. Tests only.</summary>
        public static void ResetForTests()
        {
            _liveProbe = null;
            _liveUnderPauseMenuProbe = null;
            // Unlike Reset, this sets the fields directly and raises no events.
            _lastPublished = true;
            _lastPublishedUnderPauseMenu = true;
            Changed = null;
            UnderPauseMenuChanged = null;
        }
    }

}
