/*
 * Reaches four static members of an optional assembly by reflection: two state flags, the active
 * mainframe component and a pulse trigger. The handles are looked up lazily on first use and only
 * once. Each accessor answers false, null or does nothing when its member was not found. An
 * exception from a member clears that member's cached handle, so it is not used again for the rest
 * of the process.
 */
using System;
using System.Reflection;
using TelleTec.Modules;
using UnityEngine;

namespace TelviVia.Core.Compat
{
    internal static class LethalCctvCompat
    {
        /// <summary>
        /// These are assembly-qualified names, and Type.GetType with throwOnError false returns
        /// null for them when that assembly is not loaded.
        /// </summary>
        private const string LightPulseTypeName = "TelviVia.Facility.Security.CctvSecurityLightPulse, LethalCCTV";
        private const string ProtocolDirectorTypeName = "TelviVia.Facility.Security.MainframeProtocolDirector, LethalCCTV";
        private const string MainframeSupportTypeName = "TelviVia.Facility.Mainframe.MainframeSupport, LethalCCTV";
        private const string VanillaMonitorDisplayTypeName = "TelviVia.ShipSystems.Surveillance.CCTVVanillaMonitorDisplay, LethalCCTV";
        /// <summary>
        /// Once set, resolution is never retried, so an assembly that loads after the first access
        /// is not picked up.
        /// </summary>
        private static bool _resolved;
        private static PropertyInfo _isPulsing;
        private static MethodInfo _beginContainmentWavePulse;
        private static PropertyInfo _activeMainframe;
        private static PropertyInfo _cctvModeActive;

        internal static bool SecurityLightPulseActive
        {
            get
            {
                Resolve();
                if (_isPulsing == null)
                {
                    return false;
                }

                try
                {
                    // A null or non-bool value reads as false.
                    return _isPulsing.GetValue(null) is bool active && active;
                }
                catch
                {
                    // Clearing the handle turns every later read into a plain false without
                    // another reflective call.
                    _isPulsing = null;
                    return false;
                }
            }
        }

        internal static void BeginContainmentWavePulse(float seconds)
        {
            Resolve();
            if (_beginContainmentWavePulse == null)
            {
                return;
            }

            try
            {
                // The float is boxed into the argument array, and the call matches the
                // single-float overload selected in Resolve.
                _beginContainmentWavePulse.Invoke(null, new object[] { seconds });
            }
            catch
            {
                _beginContainmentWavePulse = null;
            }
        }

        internal static bool VanillaMonitorDisplayActive
        {
            get
            {
                Resolve();
                if (_cctvModeActive == null)
                {
                    return false;
                }

                try
                {
                    return _cctvModeActive.GetValue(null) is bool active && active;
                }
                catch
                {
                    _cctvModeActive = null;
                    return false;
                }
            }
        }

        internal static Transform ActiveMainframeTransform
        {
            get
            {
                Resolve();
                if (_activeMainframe == null)
                {
                    return null;
                }

                try
                {
                    // Any value that is not a Component, or a destroyed object under Unity's null
                    // check, yields null.
                    Component component = _activeMainframe.GetValue(null) as Component;
                    return component != null ? component.transform : null;
                }
                catch
                {
                    _activeMainframe = null;
                    return null;
                }
            }
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            // The flag is set before the lookups, so even a throwing resolution counts as done.
            _resolved = true;
            try
            {
                var pulseType = Type.GetType(LightPulseTypeName, false);
                if (pulseType != null)
                {
                    _isPulsing = pulseType.GetProperty(
                        "IsPulsing",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }

                var mainframeType = Type.GetType(MainframeSupportTypeName, false);
                if (mainframeType != null)
                {
                    _activeMainframe = mainframeType.GetProperty(
                        "Active",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }

                var protocolType = Type.GetType(ProtocolDirectorTypeName, false);
                if (protocolType != null)
                {
                    // Only a static overload taking exactly one float is accepted, and any other
                    // signature leaves the handle null.
                    _beginContainmentWavePulse = protocolType.GetMethod(
                        "BeginContainmentWavePulse",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(float) },
                        null);
                }

                var cctvDisplayType = Type.GetType(VanillaMonitorDisplayTypeName, false);
                if (cctvDisplayType != null)
                {
                    _cctvModeActive = cctvDisplayType.GetProperty(
                        "IsCctvModeActive",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
            }
            catch
            {
                // A throw at any step clears all four handles, including any found before the
                // failure.
                _isPulsing = null;
                _beginContainmentWavePulse = null;
                _activeMainframe = null;
                _cctvModeActive = null;
            }
        }
    }
}
