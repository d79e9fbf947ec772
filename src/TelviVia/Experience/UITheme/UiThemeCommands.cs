/*
 * Command surface for the panel that owns theme choices: the owner fills the public delegate
 * slots, and callers request preview, commit, revert or refresh without holding a reference to it.
 * Unset probes read as false and unset handlers do nothing. A probe that throws also reads as
 * false, while a throwing handler is caught and reported through ModuleDiagnostics.WarnOnce.
 */
using System;
using TelleTec.Modules;

namespace TelviVia.Experience.UITheme
{
    public static class UiThemeCommands
    {
        public static Func<bool> HasPreviewProbe;
        public static Func<bool> GlobalUiOverhaulEnabledProbe;
        public static Action<HudColorPreset> PreviewPresetHandler;
        public static Action CommitPreviewHandler;
        public static Action RevertPreviewHandler;
        public static Action<HudColorPreset> CommitPresetHandler;
        public static Action RefreshHandler;

        public static bool HasPreview => Probe(HasPreviewProbe);

        public static bool GlobalUiOverhaulEnabled => Probe(GlobalUiOverhaulEnabledProbe);

        public static void PreviewPreset(HudColorPreset preset)
        {
            Invoke(PreviewPresetHandler, preset);
        }

        public static void CommitPreview()
        {
            Invoke(CommitPreviewHandler);
        }

        public static void RevertPreview()
        {
            Invoke(RevertPreviewHandler);
        }

        public static void CommitPreset(HudColorPreset preset)
        {
            Invoke(CommitPresetHandler, preset);
        }

        public static void Refresh()
        {
            // Copying the slot to a local means the null check and the call see the same delegate,
            // even if the slot is reassigned in between.
            Action refresh = RefreshHandler;
            // No owner yet: republish so readers still refresh.
            if (refresh == null)
            {
                // Republish changes no state and fires only ThemeChanged, carrying the current
                // preset.
                UiThemeState.Republish();
                return;
            }
            Invoke(refresh);
        }

        public static void ResetForTests()
        {
            // Clearing every slot makes probes read false and sends Refresh back to republishing.
            HasPreviewProbe = null;
            GlobalUiOverhaulEnabledProbe = null;
            PreviewPresetHandler = null;
            CommitPreviewHandler = null;
            RevertPreviewHandler = null;
            CommitPresetHandler = null;
            RefreshHandler = null;
        }

        private static bool Probe(Func<bool> probe)
        {
            if (probe == null) return false;
            // Exceptions from a probe are swallowed without any log.
            try { return probe(); }
            catch { return false; }
        }

        private static void Invoke(Action handler)
        {
            if (handler == null) return;
            try { handler(); }
            catch (Exception e)
            {
                // Both Invoke overloads pass the same key, "uiTheme.commands".
                ModuleDiagnostics.WarnOnce(
                    "uiTheme.commands",
                    "[UiThemeCommands] The theme owner's handler threw: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Invoke(Action<HudColorPreset> handler, HudColorPreset preset)
        {
            if (handler == null) return;
            try { handler(preset); }
            catch (Exception e)
            {
                ModuleDiagnostics.WarnOnce(
                    "uiTheme.commands",
                    "[UiThemeCommands] The theme owner's handler threw: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
