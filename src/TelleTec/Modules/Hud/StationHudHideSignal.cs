/*
 * Publishes whether HUD widening should be held off at stations, with a flag that tells a
 * published value apart from the boot default of true. Set and Reset raise Changed only on a real
 * transition, and each subscriber is called on its own, so a throwing one is logged and skipped.
 */
using System;

namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Lets the core's gameplay HUD widening disable itself while a station is in use.
    /// </summary>
    public static class StationHudHideSignal
    {
        /// <summary>
        /// Starts true so that, before anything publishes, widening stays off.
        /// </summary>
        private static bool _hide = true;
        private static bool _published;

        /// <summary>
        /// Fired when HideAtStations changes. The bool is the new value.
        /// </summary>
        public static event Action<bool> Changed;

        /// <summary>
        /// Whether HUD widening should be suppressed. True means the core must not widen the
        /// HUD; <b>the default is true</b> — see <see cref="IsPublished"/> for telling a
        /// published true from the default.
        /// </summary>
        public static bool HideAtStations
        {
            get { return _hide; }
        }

        /// <summary>
        /// Whether a reading has been published since the last reset — as opposed to
        /// <see cref="HideAtStations"/>'s default of true, which always has a value.
        /// </summary>
        public static bool IsPublished
        {
            get { return _published; }
        }

        /// <summary>Publish the station state.</summary>
        public static void Set(bool hide)
        {
            // Marked published before the equality check, so publishing true while at the default
            // still flips IsPublished, without raising Changed.
            _published = true;
            if (_hide == hide)
            {
                return;
            }

            _hide = hide;
            Raise(hide);
        }

        /// <summary>Drop back to the default of true and forget the publication.</summary>
        public static void Reset()
        {
            // Clearing IsPublished never raises anything. Changed fires only if the value was
            // false and goes back to true.
            _published = false;
            if (_hide)
            {
                return;
            }
            _hide = true;
            Raise(true);
        }

        /// <summary>Back to the boot-time defaults, and drop subscribers, so tests start clean.</summary>
        public static void ResetForTests()
        {
            // Sets fields directly, so no subscriber hears this reset.
            _hide = true;
            _published = false;
            Changed = null;
        }

        /// <summary>A throwing subscriber must not stop the rest from hearing the transition.</summary>
        private static void Raise(bool hide)
        {
            Action<bool> handlers = Changed;
            if (handlers == null)
            {
                return;
            }

            // The invocation list is fixed at the start, so subscribers added or removed by a
            // handler take effect only on the next raise.
            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<bool>)invocationList[i])(hide);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce("hud.stationHudHideSignal",
                        "[StationHudHideSignal] A subscriber threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
