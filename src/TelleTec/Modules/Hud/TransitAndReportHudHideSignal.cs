/*
 * Stores a HUD-widening hide flag for transit and report screens, plus whether anything has
 * published since the last reset. It raises no events, so consumers must poll it.
 */
namespace TelleTec.Modules.Hud
{
    /// <summary>
    /// Whether HUD widening should stay off for transit and report screens. Boot default
    /// is true.
    /// </summary>
    public static class TransitAndReportHudHideSignal
    {
        private static bool _hide = true;
        private static bool _published;

        /// <summary>Whether a reading has been published since the last reset.</summary>
        public static bool IsPublished
        {
            get { return _published; }
        }

        /// <summary>The last published reading; true by default.</summary>
        public static bool Hide
        {
            get { return _hide; }
        }

        /// <summary>Publish the current reading.</summary>
        public static void Set(bool hide)
        {
            // Every call marks the reading published, even when the value is unchanged. Reset
            // returns both fields to true and unpublished.
            _hide = hide;
            _published = true;
        }

        /// <summary>Round end and scene teardown: back to the default and unpublished.</summary>
        public static void Reset()
        {
            _hide = true;
            _published = false;
        }
    }

}
