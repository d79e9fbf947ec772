/*
 * Carries one level's security policy as an immutable value and fetches it from the registered
 * directory. The constructor normalises its input, and the lookup turns absence or a fault into
 * false with a default value.
 */
using System;

namespace TelleTec.Modules.Security
{
    /// <summary>
    /// One level's effective security policy: the risk tier, whether security is enabled for
    /// it, and the activation chance in percent.
    /// </summary>
    public readonly struct MoonSecurity
    {
        private readonly string _riskTier;
        private readonly bool _enabledForTier;
        private readonly int _activationChancePercent;

        public MoonSecurity(string riskTier, bool enabledForTier, int activationChancePercent)
        {
            _riskTier = riskTier ?? string.Empty;
            _enabledForTier = enabledForTier;
            // The chance is forced to zero when disabled and otherwise clamped. Example: (true,
            // 140) stores 100, (true, -5) stores 0, (false, 60) stores 0.
            _activationChancePercent = !enabledForTier || activationChancePercent < 0
                ? 0
                : activationChancePercent > 100 ? 100 : activationChancePercent;
        }

        /// <summary>The level's risk tier; never null.</summary>
        public string RiskTier => _riskTier ?? string.Empty;

        /// <summary>Whether security is enabled for the tier.</summary>
        public bool EnabledForTier => _enabledForTier;

        /// <summary>The activation chance, percent, clamped to 0..100 and zero while disabled.</summary>
        public int ActivationChancePercent => _activationChancePercent;
    }

    /// <summary>
    /// The door to the facility security directory (<see cref="IMoonSecurityDirectory"/>).
    /// </summary>
    public static class MoonSecurityDirectory
    {
        /// <summary>
        /// Looks up a level's policy; false when no directory is installed or the lookup
        /// fails.
        /// </summary>
        public static bool TryGet(int levelId, out MoonSecurity info)
        {
            // A default MoonSecurity has a null tier field, which RiskTier still reads as empty.
            info = default;
            if (!ModuleCapabilityRegistry.TryGet("zenririx.facility.security_directory", out IMoonSecurityDirectory directory))
            {
                return false;
            }

            try
            {
                if (directory.TryGet(levelId, out info))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "moonSecurity.tryGet",
                    "[MoonSecurity] Lookup failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Reset again because a lookup that answered false or threw could have written info;
            // callers get the default on every false result.
            info = default;
            return false;
        }
    }
}
