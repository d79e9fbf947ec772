/*
 * The core's PluginHost: the hidden object whose LateUpdate ticks the module registry each frame,
 * so the core's own ticks (the module handshake, next-landing deliveries) run. CorePlugin.Awake
 * creates and activates it; when it is destroyed, the core's module teardowns run once.
 */
using BepInEx.Logging;
using HarmonyLib;

namespace TelleTec.Lifecycle
{
    internal sealed class CorePluginHost : PluginHost<CorePluginHost>
    {
        protected override string Package => CorePlugin.PluginName;

        protected override string DestroyedEffect => "Module ticks and teardowns no longer run.";

        protected override void TearDownPlugin(Harmony harmony, ManualLogSource log)
        {
            if (!BeginTearDown()) return;
            ModuleTickRegistry.RunTeardown(CorePlugin.PluginGuid);
            UnpatchSelf(harmony, log, Package);
        }
    }
}
