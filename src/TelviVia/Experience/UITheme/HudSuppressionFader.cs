/*
 * Wake creates one hidden host object on first use and enables it. Its Update then calls Advance
 * each frame with unscaled time, which asks the shared fade registry to step every fade and
 * disables the host once the registry returns false, until the next Wake.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // Drives the suppression fades each frame while any are running, and
    // switches itself off once they have all settled.
    internal sealed class HudSuppressionFader : MonoBehaviour
    {
        const string HostName = "TelleTec_HudSuppressionFader";

        static HudSuppressionFader _host;

        internal static void Wake()
        {
            // Unity's null check also treats a destroyed host as missing, so a new one is built.
            if (_host == null)
            {
                // HideAndDontSave plus DontDestroyOnLoad: one hidden host that
                // survives scene loads; fade state lives in the static registry.
                var host = new GameObject(HostName) { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(host);
                _host = host.AddComponent<HudSuppressionFader>();
            }
            _host.enabled = true;
        }

        internal static void Advance(float deltaSeconds)
        {
            if (HudSuppressionRegistry.AdvanceFades(deltaSeconds))
                return;
            if (_host != null) _host.enabled = false;
        }

        // Unscaled: the fades keep running while the game pauses.
        void Update() => Advance(Time.unscaledDeltaTime);
    }
}
