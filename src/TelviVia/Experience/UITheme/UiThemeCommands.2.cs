using System;
using TelleTec.Modules;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// The preview and commit handlers a UI theme owner registers. Without a registered handler
    /// a command does nothing, and a probe answers false.
    /// </summary>
    public static class UiThemeCommands
    {
        public static System.Func<bool> HasPreviewProbe;
        public static System.Func<bool> GlobalUiOverhaulEnabledProbe;
        public static System.Action<HudColorPreset> PreviewPresetHandler;
        public static System.Action CommitPreviewHandler;
        public static System.Action RevertPreviewHandler;
        public static System.Action<HudColorPreset> CommitPresetHandler;
        public static System.Action RefreshHandler;

        /// <summary>Whether a registered theme owner currently shows a preview.</summary>
        public static bool HasPreview => Probe(HasPreviewProbe);

        /// <summary>Whether the global UI overhaul is enabled; false when no probe is registered.</summary>
        public static bool GlobalUiOverhaulEnabled => Probe(GlobalUiOverhaulEnabledProbe);

        public static void PreviewPreset(HudColorPreset preset) => Invoke(PreviewPresetHandler, preset);

        public static void CommitPreview() => Invoke(CommitPreviewHandler);

        public static void RevertPreview() => Invoke(RevertPreviewHandler);

        public static void CommitPreset(HudColorPreset preset) => Invoke(CommitPresetHandler, preset);

        public static void Refresh()
        {
            if (RefreshHandler == null)
            {
                UiThemeState.Republish();
                return;
            }

            Invoke(RefreshHandler);
        }

        public static void ResetForTests()
        {
            HasPreviewProbe = null;
            GlobalUiOverhaulEnabledProbe = null;
            PreviewPresetHandler = null;
            CommitPreviewHandler = null;
            RevertPreviewHandler = null;
            CommitPresetHandler = null;
            RefreshHandler = null;
        }

        // A probe or handler is foreign code; a throw from it must not propagate into the caller.
        // A failing probe answers false, and a failing handler is logged once.
        private static bool Probe(System.Func<bool> probe)
        {
            if (probe == null)
            {
                return false;
            }

            try
            {
                return probe();
            }
            catch
            {
                return false;
            }
        }

        private static void Invoke(System.Action handler)
        {
            if (handler == null)
            {
                return;
            }

            try
            {
                handler();
            }
            catch (System.Exception ex)
            {
                ModuleDiagnostics.WarnOnce("uiTheme.commands", $"[UiThemeCommands] The theme owner's handler threw: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void Invoke(System.Action<HudColorPreset> handler, HudColorPreset preset)
        {
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(preset);
            }
            catch (System.Exception ex)
            {
                ModuleDiagnostics.WarnOnce("uiTheme.commands", $"[UiThemeCommands] The theme owner's handler threw: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
