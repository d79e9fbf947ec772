/*
 * Wake lazily creates one hidden host object that survives scene loads and re-enables it; a
 * destroyed host compares equal to null and is recreated. Each frame Advance feeds frame time to
 * the registry and disables the host once it reports no running fade.
 */
using UnityEngine;

namespace TelviVia.Experience.UITheme
{
    // A hidden, persistent host that advances suppression fades each frame and switches
    // itself off once no fade is running.
    internal sealed class HudSuppressionFader : MonoBehaviour
    {
        private const string HostName = "TelleTec_HudSuppressionFader";
        private static HudSuppressionFader _host;

        internal static void Wake()
        {
            if (_host == null)
            {
                var host = new GameObject(HostName) { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(host);
                _host = host.AddComponent<HudSuppressionFader>();
            }
            _host.enabled = true;
        }

        internal static void Advance(float deltaSeconds)
        {
            if (!HudSuppressionRegistry.AdvanceFades(deltaSeconds) && _host != null)
            {
                _host.enabled = false;
            }
        }

        private void Update()
        {
            // Unscaled time keeps fades moving when Time.timeScale is zero.
            Advance(Time.unscaledDeltaTime);
        }
    }
}
