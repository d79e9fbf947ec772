/*
 * Both predicates are bound on first use into strongly typed delegates, so later checks call them
 * directly rather than through MethodInfo.Invoke. The player overload tries the object-typed
 * predicate first and falls back to the client-id predicate. Each check answers false when the
 * type or method is missing.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using TelleTec.Modules;

namespace TelviVia.Core.Compat
{
    // Consumes ZENRIRIXDebugTools's MobIgnoreState WITHOUT a direct assembly reference:
    // DebugTools is an optional soft dependency, so its members are resolved by
    // reflection, lazily and once.
    internal static class MobIgnoreBridge
    {
        private const string MobIgnoreStateTypeName = "ZENRIRIXDebugTools.MobIgnoreState, ZENRIRIXDebugTools";
        private static bool _resolved;
        private static Func<ulong, bool> _isIgnored;
        private static Func<object, bool> _isIgnoredPlayer;

        internal static bool IsIgnored(ulong clientId)
        {
            EnsureResolved();
            // This is false when the type or the ulong predicate could not be bound.
            return _isIgnored != null && _isIgnored(clientId);
        }

        internal static bool IsIgnoredPlayer(object player, ulong actualClientId)
        {
            if (player == null)
            {
                return false;
            }

            EnsureResolved();
            if (_isIgnoredPlayer != null)
            {
                return _isIgnoredPlayer(player);
            }

            // This fallback is used only when no object-typed predicate exists, and it checks the
            // client id the caller supplies.
            return _isIgnored != null && _isIgnored(actualClientId);
        }

        private static void EnsureResolved()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            Bind(Type.GetType(MobIgnoreStateTypeName, false));
        }

        private static void Bind(Type stateType)
        {
            if (stateType == null)
            {
                return;
            }

            // nameof ties the looked-up names to this class's own method names, so renaming
            // IsIgnored or IsIgnoredPlayer here changes which members are searched for.
            _isIgnored = BindPredicate<ulong>(stateType, nameof(IsIgnored));
            _isIgnoredPlayer = BindPredicate<object>(stateType, nameof(IsIgnoredPlayer));
        }

        private static Func<T, bool> BindPredicate<T>(Type stateType, string name)
        {
            try
            {
                MethodInfo method = stateType.GetMethod(
                    name,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new[] { typeof(T) },
                    null);
                // The method must take exactly T and return bool. Any other shape leaves the
                // predicate null rather than failing at call time.
                if (method == null || method.ReturnType != typeof(bool))
                {
                    return null;
                }

                return (Func<T, bool>)Delegate.CreateDelegate(typeof(Func<T, bool>), method);
            }
            catch
            {
                return null;
            }
        }

        internal static bool IsIgnored(PlayerControllerB player)
        {
            // actualClientId is passed so that the id-based fallback still works when only the
            // ulong predicate exists.
            return player != null && IsIgnoredPlayer(player, player.actualClientId);
        }
    }
}
