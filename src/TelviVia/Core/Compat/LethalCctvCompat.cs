/*
 * Reads four pieces of a surveillance mod's static state through reflection: whether the security
 * light is pulsing, a call that starts the containment wave pulse, the active mainframe's
 * transform, and whether CCTV holds the vanilla monitor display. Resolve binds all four on first
 * use and reports every miss in one combined line. After that, each accessor returns a neutral
 * false or null for an unbound slot. A slot whose reflected read or call throws is reported and
 * cleared, so it stays off for the rest of the session.
 */
using System.Collections.Generic;
using System.Reflection;
using TelleTec.Interop;

namespace TelviVia.Core.Compat
{
    // Soft interop with LethalCCTV: its security light pulse, the containment wave pulse, the active
    // mainframe and its vanilla monitor display flag. LethalCCTV is bound by name at runtime; when a
    // binding misses, the matching feature here degrades and one line names what was lost.
    internal static class LethalCctvCompat
    {
        /// <summary>
        /// Each type is looked up on its own, with throwOnError false, so one missing type leaves
        /// the others bound.
        /// </summary>
        private const string LightPulseTypeName = "TelviVia.Facility.Security.CctvSecurityLightPulse, LethalCCTV";
        private const string ProtocolDirectorTypeName = "TelviVia.Facility.Security.MainframeProtocolDirector, LethalCCTV";
        private const string MainframeSupportTypeName = "TelviVia.Facility.Mainframe.MainframeSupport, LethalCCTV";
        private const string VanillaMonitorDisplayTypeName = "TelviVia.ShipSystems.Surveillance.CCTVVanillaMonitorDisplay, LethalCCTV";

        /// <summary>
        /// Set before any lookup, so a failed or throwing Resolve is never retried; the nullable
        /// slots below are the only state the readers consult.
        /// </summary>
        private static bool _resolved;
        private static PropertyInfo? _isPulsing;
        private static MethodInfo? _beginContainmentWavePulse;
        private static PropertyInfo? _activeMainframe;
        private static PropertyInfo? _cctvModeActive;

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
                    // A static property read with a null target; null or a non-bool value reads as
                    // not pulsing.
                    return _isPulsing.GetValue(null) is bool pulsing && pulsing;
                }
                catch (System.Exception ex)
                {
                    SlotFailed(_isPulsing, ex, "Containment Breach no longer sees the CCTV light pulse and its lights can fight the alarm for the session");
                    // Clearing the slot after reporting means the failure is logged once and later
                    // reads return false without touching reflection.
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
                // The seconds are boxed into the argument array; the call returns nothing here,
                // and what it does is left to the other mod.
                _beginContainmentWavePulse.Invoke(null, new object[] { seconds });
            }
            catch (System.Exception ex)
            {
                SlotFailed(_beginContainmentWavePulse, ex, "the containment wave starts without the CCTV alarm strobe for the session");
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
                    // As with the pulse flag, only a real true counts; null or a non-bool value
                    // reads as not holding the display.
                    return _cctvModeActive.GetValue(null) is bool active && active;
                }
                catch (System.Exception ex)
                {
                    SlotFailed(_cctvModeActive, ex, "the quota ceremony cannot tell that CCTV holds the monitor wall for the session");
                    _cctvModeActive = null;
                    return false;
                }
            }
        }

        // The transform of the active CCTV mainframe, or null when there is none.
        internal static UnityEngine.Transform? ActiveMainframeTransform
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
                    // A value that is not a Component, null included, gives null; otherwise the
                    // result is that component's transform.
                    UnityEngine.Component? support = _activeMainframe.GetValue(null) as UnityEngine.Component;
                    return support != null ? support.transform : null;
                }
                catch (System.Exception ex)
                {
                    SlotFailed(_activeMainframe, ex, "placement anchors that follow the CCTV mainframe fall back to their own position for the session");
                    _activeMainframe = null;
                    return null;
                }
            }
        }

        // A binding that throws is dropped for the session; one line names the member and the cause.
        private static void SlotFailed(MemberInfo member, System.Exception ex, string effect)
        {
            // Reflected calls wrap the callee's exception in a TargetInvocationException, so the
            // inner exception, when present, is reported to name the real cause.
            System.Exception cause = ex.InnerException ?? ex;
            ShapeChanged($"a working {member.DeclaringType?.Name}.{member.Name} ({cause.GetType().Name}: {cause.Message})", effect);
        }

        private const string LethalCctvGuid = "com.zenririx.company.lethalcctv";

        private static void ShapeChanged(string member, string effect)
        {
            PluginPresence.WarnShapeChanged(TelleTec.CorePlugin.Log, "TelleTec.Compat", "LethalCctvCompat",
                LethalCctvGuid, member, effect, "TelleTec", "1.0.18");
        }

        /// <summary>
        /// Passes the member through unchanged and records its display name when it is null, so
        /// Resolve can gather every miss before logging.
        /// </summary>
        private static T? Found<T>(T? member, string name, List<string> missing) where T : MemberInfo
        {
            if (member == null)
            {
                missing.Add(name);
            }
            return member;
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }
            _resolved = true;

            var missing = new List<string>();
            try
            {
                System.Type? lightPulse = System.Type.GetType(LightPulseTypeName, throwOnError: false);
                if (lightPulse == null)
                {
                    missing.Add(LightPulseTypeName);
                }
                else
                {
                    // Public and non-public static members are both accepted; a property is
                    // matched by name alone.
                    _isPulsing = Found(lightPulse.GetProperty("IsPulsing", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), "CctvSecurityLightPulse.IsPulsing", missing);
                }

                System.Type? mainframe = System.Type.GetType(MainframeSupportTypeName, throwOnError: false);
                if (mainframe == null)
                {
                    missing.Add(MainframeSupportTypeName);
                }
                else
                {
                    _activeMainframe = Found(mainframe.GetProperty("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), "MainframeSupport.Active", missing);
                }

                System.Type? director = System.Type.GetType(ProtocolDirectorTypeName, throwOnError: false);
                if (director == null)
                {
                    missing.Add(ProtocolDirectorTypeName);
                }
                else
                {
                    // The method must take exactly one float; any other signature leaves the slot
                    // null and lists it as missing.
                    _beginContainmentWavePulse = Found(director.GetMethod("BeginContainmentWavePulse", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float) }, null), "MainframeProtocolDirector.BeginContainmentWavePulse(float)", missing);
                }

                System.Type? monitorDisplay = System.Type.GetType(VanillaMonitorDisplayTypeName, throwOnError: false);
                if (monitorDisplay == null)
                {
                    missing.Add(VanillaMonitorDisplayTypeName);
                }
                else
                {
                    _cctvModeActive = Found(monitorDisplay.GetProperty("IsCctvModeActive", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic), "CCTVVanillaMonitorDisplay.IsCctvModeActive", missing);
                }
            }
            catch (System.Exception ex)
            {
                // An exception partway through drops every slot, even those already bound, and
                // lists its cause in place of individual members.
                _isPulsing = null;
                _beginContainmentWavePulse = null;
                _activeMainframe = null;
                _cctvModeActive = null;
                System.Exception cause = ex.InnerException ?? ex;
                missing.Add($"the LethalCCTV types ({cause.GetType().Name}: {cause.Message})");
            }

            if (missing.Count > 0)
            {
                // All misses go out in one line, joined with commas, e.g.
                // "CctvSecurityLightPulse.IsPulsing, MainframeSupport.Active" when those two
                // properties are absent.
                ShapeChanged(string.Join(", ", missing), "Containment Breach and the quota ceremony stop coordinating lights, the monitor wall and placement with CCTV for the session");
            }
        }
    }
}
