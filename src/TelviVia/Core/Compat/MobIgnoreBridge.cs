/*
 * Answers whether monsters currently ignore a player by calling two static predicates of a debug
 * tool, turned once by reflection into typed delegates. EnsureResolved binds on the first query
 * and logs a single summary of whatever it could not bind. An unbound predicate answers false for
 * everyone.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using TelleTec.Interop;

namespace TelviVia.Core.Compat
{
    // ZENRIRIXDebugTools' `mob ignore` state, read by name rather than referenced, so the gate holds while
    // DebugTools is absent or not yet loaded. The player-aware overload is preferred; without it the
    // lookup falls back to the player id.
    internal static class MobIgnoreBridge
    {
        internal const string DebugToolsGuid = "com.zenririx.debugtools";

        private const string MobIgnoreStateTypeName =
            "ZENRIRIXDebugTools.MobIgnoreState, ZENRIRIXDebugTools";

        private static bool _resolved;
        private static Func<ulong, bool>? _isIgnored;
        private static Func<object, bool>? _isIgnoredPlayer;

        internal static bool IsIgnored(ulong clientId)
        {
            EnsureResolved();
            // Unbound means nobody is ignored.
            return _isIgnored != null && _isIgnored(clientId);
        }

        // `actualClientId` is the fallback when the player-aware overload is missing.
        internal static bool IsIgnoredPlayer(object? player, ulong actualClientId)
        {
            // A null player answers false before any binding is attempted.
            if (player == null)
            {
                return false;
            }

            EnsureResolved();
            if (_isIgnoredPlayer != null)
            {
                return _isIgnoredPlayer(player);
            }

            return _isIgnored != null && _isIgnored(actualClientId);
        }

        private const string ShapeEffect =
            "the debug mob-ignore switch is read by player id only (host dummies are ignored with the host) or not at all for the session";

        private static void EnsureResolved()
        {
            if (_resolved)
            {
                return;
            }
            // The gate runs on monster paths, so the unbound case is summarised once rather than per call.
            _resolved = true;

            Type? stateType = Type.GetType(MobIgnoreStateTypeName, throwOnError: false);
            if (stateType == null)
            {
                // A missing type is reported here and Bind then returns at once, so no second line
                // follows for the same miss.
                ReportShape($"the type {MobIgnoreStateTypeName}", ShapeEffect);
            }

            Bind(stateType);
        }

        private static void ReportShape(string member, string effect)
        {
            PluginPresence.WarnShapeChanged(TelleTec.CorePlugin.Log, "TelleTec.Compat", "MobIgnoreBridge",
                DebugToolsGuid, member, effect, "TelleTec", "1.0.18");
        }

        private static void Bind(Type? stateType)
        {
            if (stateType == null)
            {
                return;
            }

            // The two overloads bind independently, so either can be present without the other.
            _isIgnored = BindPredicate<ulong>(stateType, "IsIgnored");
            _isIgnoredPlayer = BindPredicate<object>(stateType, "IsIgnoredPlayer");
            if (_isIgnored == null || _isIgnoredPlayer == null)
            {
                // A null predicate ignores nobody, with no log: name the shape DebugTools changed, once.
                ReportShape(
                    $"{(_isIgnored == null ? "MobIgnoreState.IsIgnored(ulong) returning bool" : "")}" +
                    $"{(_isIgnored == null && _isIgnoredPlayer == null ? " and " : "")}" +
                    $"{(_isIgnoredPlayer == null ? "MobIgnoreState.IsIgnoredPlayer(object) returning bool" : "")}",
                    ShapeEffect);
            }
        }

        /// <summary>
        /// Needs a static method with exactly one parameter of type T that returns bool;
        /// CreateDelegate turns it into a direct delegate, so monster checks avoid a reflected
        /// invoke on each call. Any failure returns null.
        /// </summary>
        private static Func<T, bool>? BindPredicate<T>(Type stateType, string name)
        {
            try
            {
                MethodInfo? method = stateType.GetMethod(
                    name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    new[] { typeof(T) },
                    null);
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

        /// <summary>
        /// Passes the controller itself to the player-aware predicate and its actualClientId for
        /// the fallback; a null controller is never ignored.
        /// </summary>
        internal static bool IsIgnored(PlayerControllerB? player)
        {
            return player != null && IsIgnoredPlayer(player, player.actualClientId);
        }
    }
}
