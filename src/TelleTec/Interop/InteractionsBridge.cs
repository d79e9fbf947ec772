/*
 * Reaches the animation add-on's API only by full type name through TypeLookup and reflection,
 * with no compile-time reference. TryResolveApiTypes needs all seven API types or none. On failure
 * it separates an assembly that is not loaded from one that lacks a type. TryReadManifest runs the
 * add-on's own TryParse and copies the result into plain ManifestFields. TryClaimPlayerBody hands
 * back an opaque handle that TryReleasePlayerBody later takes. ApplyPriorityConflictPolicy sets
 * enum properties on a request by member name. RunWhenInteractionsLoads queues callbacks that the
 * AssemblyLoad handler runs when a matching assembly loads. Most entry points report failure
 * through a bool and a reason string rather than by throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using TelleTec.Diagnostics;

namespace TelleTec.Interop
{
    /// <summary>
    /// Bridge primitives that reach the ZENRIRIXInteractions API purely through
    /// reflection, without a compile-time reference.
    /// </summary>
    internal static class InteractionsBridge
    {
        /// <summary>
        /// Internal so callers can compare a returned reason against it.
        /// </summary>
        internal const string NotLoadedReason = "interactions_not_loaded";
        /// <summary>
        /// Matched case-insensitively anywhere in an assembly's simple name, not as the whole name.
        /// </summary>
        private const string AssemblyNameFragment = "ZENRIRIXInteractions";
        /// <summary>
        /// Ends in a dot so simple type names can be appended directly.
        /// </summary>
        private const string ApiNamespace = "ZENRIRIXInteractions.InteractionAnimationApi.";
        private const string ManifestTypeName =
            ApiNamespace + "Authoring.InteractionAnimationManifest";

        /// <summary>
        /// Guards LoadCallbacks and the one-time attachment of OnAssemblyLoad.
        /// </summary>
        private static readonly object HookGate = new object();
        /// <summary>
        /// Nothing here removes entries, so each registered callback runs again on every later
        /// matching assembly load.
        /// </summary>
        private static readonly List<Action> LoadCallbacks = new List<Action>();

        /// <summary>
        /// Resolves the Interactions API types. Reports
        /// "required_api_types_missing" when the assembly is loaded but a type
        /// is absent, and <see cref="NotLoadedReason"/> (logged once per
        /// session under <paramref name="notLoadedLogKey"/>) when it is not loaded.
        /// </summary>
        internal static bool TryResolveApiTypes(
            ManualLogSource log,
            string notLoadedLogKey,
            string notLoadedLine,
            out ApiTypes types,
            out string reason)
        {
            // All seven lookups run before any is checked; each hit is cached by TypeLookup, so
            // later calls are cheap.
            types = new ApiTypes
            {
                Api = TypeLookup.Find(ApiNamespace + "LCInteractionAnimationAPI"),
                PackDefinition = TypeLookup.Find(
                    ApiNamespace + "InteractionAnimationPackDefinition"),
                InteractionDefinition = TypeLookup.Find(
                    ApiNamespace + "InteractionAnimationDefinition"),
                PresentationKind = TypeLookup.Find(
                    ApiNamespace + "InteractionAnimationPresentationKind"),
                Request = TypeLookup.Find(
                    ApiNamespace + "InteractionAnimationRequest"),
                Handle = TypeLookup.Find(
                    ApiNamespace + "InteractionAnimationHandle"),
                StopReason = TypeLookup.Find(
                    ApiNamespace + "InteractionAnimationStopReason")
            };

            if (types.Api != null &&
                types.PackDefinition != null &&
                types.InteractionDefinition != null &&
                types.PresentationKind != null &&
                types.Request != null &&
                types.Handle != null &&
                types.StopReason != null)
            {
                reason = string.Empty;
                return true;
            }

            // Cleared so a caller never receives a partly filled set.
            types = null;
            // A loaded assembly that lacks a type gets its own reason and is not logged here; only
            // the not-loaded case logs.
            if (IsInteractionsAssemblyLoaded())
            {
                reason = "required_api_types_missing";
                return false;
            }

            reason = NotLoadedReason;
            // The gate key comes from the caller, so each caller's not-loaded line appears at most
            // once per session.
            if (LogGate.Once(notLoadedLogKey, LogScope.Session))
            {
                log?.LogInfo(notLoadedLine);
            }

            return false;
        }

        /// <summary>
        /// Returns the first candidate file that exists on disk, else the first
        /// candidate built from a non-blank folder, else null.
        /// </summary>
        internal static string ResolvePackageFile(
            IEnumerable<string> folders,
            string fileName)
        {
            // Example: folders ["", "A", "B"] where only B holds the file returns the B path. If
            // no folder holds it, the result is the A path; the blank entry is skipped either way.
            string firstParsed = null;
            foreach (string folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder))
                {
                    continue;
                }

                string candidate = Path.Combine(folder, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                if (firstParsed == null)
                {
                    firstParsed = candidate;
                }
            }

            return firstParsed;
        }

        /// <summary>
        /// Only future assembly loads trigger callbacks; a callback registered after the add-on has
        /// already loaded does not run until another matching assembly loads.
        /// </summary>
        internal static void RunWhenInteractionsLoads(Action callback)
        {
            if (callback == null)
            {
                return;
            }

            lock (HookGate)
            {
                // Delegate equality compares method and target, so the same handler on the same
                // object is queued only once.
                if (LoadCallbacks.Contains(callback))
                {
                    return;
                }

                // The list only grows, so this branch attaches OnAssemblyLoad once per process.
                if (LoadCallbacks.Count == 0)
                {
                    // The assembly-load hook attaches only once someone is waiting.
                    AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                }

                LoadCallbacks.Add(callback);
            }
        }

        internal static bool TryReadManifest(
            string json,
            out ManifestFields manifest,
            out string reason)
        {
            manifest = null;
            // The parser is looked up with the exact signature (string, out manifest, out string).
            // If the type is absent, the null-conditional leaves tryParse null, and an unloaded
            // add-on reports manifest_parser_missing too.
            Type type = TypeLookup.Find(ManifestTypeName);
            MethodInfo tryParse = type?.GetMethod(
                "TryParse",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new Type[] { typeof(string), type.MakeByRefType(), typeof(string).MakeByRefType() },
                null);
            if (tryParse == null)
            {
                reason = "manifest_parser_missing";
                return false;
            }

            // Reflection writes out parameters back into this array: args[1] receives the manifest
            // and args[2] the parser's reason.
            object[] args = new object[] { json, null, null };
            try
            {
                if (!(bool)tryParse.Invoke(null, args))
                {
                    reason = args[2] as string ?? string.Empty;
                    return false;
                }

                object value = args[1];
                // ReadField records only the first absent field and keeps returning null, so every
                // read still runs and one name is reported.
                string missing = null;
                // A section that is null gets a null nested object, and its inner fields are not
                // read or checked at all.
                object bodyValue = ReadField(value, "body", ref missing);
                object viewValue = ReadField(value, "localViewmodel", ref missing);
                ManifestFields fields = new ManifestFields
                {
                    InteractionId = ReadField(value, "interactionId", ref missing) as string,
                    BundleInternalName = ReadField(
                        value,
                        "bundleInternalName",
                        ref missing) as string,
                    Body = bodyValue == null
                        ? null
                        : new ManifestFields.BodyFields
                        {
                            Enabled = ReadField(bodyValue, "enabled", ref missing) is bool b && b,
                            BundleFileName = ReadField(
                                bodyValue,
                                "bundleFileName",
                                ref missing) as string,
                            ControllerAssetName = ReadField(
                                bodyValue,
                                "controllerAssetName",
                                ref missing) as string
                        },
                    LocalViewmodel = viewValue == null
                        ? null
                        : new ManifestFields.LocalViewmodelFields
                        {
                            BundleFileName = ReadField(
                                viewValue,
                                "bundleFileName",
                                ref missing) as string,
                            PrefabAssetName = ReadField(
                                viewValue,
                                "prefabAssetName",
                                ref missing) as string,
                            ControllerAssetName = ReadField(
                                viewValue,
                                "controllerAssetName",
                                ref missing) as string
                        }
                };

                // One missing field fails the whole read, even though the parser itself succeeded.
                if (missing != null)
                {
                    reason = "manifest_field_missing:" + missing;
                    return false;
                }

                manifest = fields;
                reason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // Invoke wraps the parser's own exception, so the inner one is reported when
                // present.
                Exception cause = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException
                    : ex;
                manifest = null;
                reason = "manifest_read_exception:" + cause.GetType().Name + ": " + cause.Message;
                return false;
            }
        }

        // Reads a public instance field; the first missing one is recorded in missing.
        private static object ReadField(object owner, string fieldName, ref string missing)
        {
            // Only public instance fields are read; a property with the same name counts as
            // missing.
            Type ownerType = owner.GetType();
            FieldInfo field = ownerType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
            if (field != null)
            {
                return field.GetValue(owner);
            }

            if (missing == null)
            {
                // Recorded as runtime type name plus field, for example
                // InteractionAnimationManifest.interactionId.
                missing = ownerType.Name + "." + fieldName;
            }

            return null;
        }

        private static bool IsInteractionsAssemblyLoaded()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                if (IsInteractionsAssembly(assembly))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsInteractionsAssembly(Assembly assembly)
        {
            // Null-safe, so a null assembly from the load event simply fails the match.
            string name = assembly?.GetName()?.Name;
            return name != null &&
                   name.IndexOf(AssemblyNameFragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Runs on whichever thread loads an assembly, for every assembly load once attached.
        /// </summary>
        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (!IsInteractionsAssembly(args?.LoadedAssembly))
            {
                return;
            }

            Action[] callbacks;
            lock (HookGate)
            {
                // The copy is taken under the lock and run outside it, so a callback can register
                // more callbacks without changing the array being walked.
                callbacks = LoadCallbacks.ToArray();
            }

            for (int i = 0; i < callbacks.Length; i++)
            {
                callbacks[i]();
            }
        }

        /// <summary>
        /// Sets the request's <c>ConflictPolicy</c> to <c>PreemptByPriority</c>
        /// (falling back to <c>InterruptExisting</c>), its <c>Priority</c> to
        /// <paramref name="priorityName"/> when the preempt policy applied, and
        /// <c>SuspendWhenPreempted</c> when asked. Each member is set only when
        /// it exists on the target; any mismatch fails soft.
        /// </summary>
        internal static void ApplyPriorityConflictPolicy(
            object request,
            string priorityName,
            bool suspendWhenPreempted = false)
        {
            if (request == null)
            {
                return;
            }

            try
            {
                // Properties are found by name on the request's runtime type, so any request type
                // with matching members works.
                Type requestType = request.GetType();
                PropertyInfo conflictPolicy = requestType.GetProperty(
                    "ConflictPolicy", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo priority = requestType.GetProperty(
                    "Priority", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo sWP = requestType.GetProperty(
                    "SuspendWhenPreempted", BindingFlags.Public | BindingFlags.Instance);

                // Policy: first member present on the target enum.
                bool policyApplied = false;
                // Requires a writable enum property; anything else leaves the policy unset and
                // policyApplied false.
                if (conflictPolicy != null && conflictPolicy.CanWrite && conflictPolicy.PropertyType.IsEnum)
                {
                    // Enum.IsDefined with a string matches the member name exactly, case included.
                    if (Enum.IsDefined(conflictPolicy.PropertyType, "PreemptByPriority"))
                    {
                        conflictPolicy.SetValue(
                            request,
                            Enum.Parse(conflictPolicy.PropertyType, "PreemptByPriority"),
                            null);
                        // Only PreemptByPriority arms the priority step. Example: an enum defining
                        // only InterruptExisting gets that policy, but Priority stays untouched
                        // even for a valid priorityName.
                        policyApplied = true;
                    }
                    else if (Enum.IsDefined(conflictPolicy.PropertyType, "InterruptExisting"))
                    {
                        conflictPolicy.SetValue(
                            request,
                            Enum.Parse(conflictPolicy.PropertyType, "InterruptExisting"),
                            null);
                    }
                }

                // Priority: only set under a PreemptByPriority policy.
                if (policyApplied &&
                    priority != null && priority.CanWrite && priority.PropertyType.IsEnum &&
                    !string.IsNullOrWhiteSpace(priorityName) &&
                    Enum.IsDefined(priority.PropertyType, priorityName))
                {
                    priority.SetValue(
                        request,
                        Enum.Parse(priority.PropertyType, priorityName),
                        null);
                }

                // Set only when asked for and the property is a writable bool; it is independent
                // of whether a policy was applied.
                if (suspendWhenPreempted &&
                    sWP != null && sWP.CanWrite && sWP.PropertyType == typeof(bool))
                {
                    sWP.SetValue(request, true, null);
                }
            }
            catch
            {
                // Fail soft: a mismatch leaves the request at its defaults.
            }
        }

        /// <summary>
        /// Claims a player's body through the Interactions API, resolved by
        /// reflection. An unknown <paramref name="priorityName"/> falls back to
        /// <c>StationOrMovement</c>.
        /// </summary>
        internal static bool TryClaimPlayerBody(
            object player,
            string ownerId,
            string priorityName,
            out object claimHandle,
            out string reason)
        {
            // The outs are reset first, so every early false leaves a null handle and an empty
            // reason.
            claimHandle = null;
            reason = string.Empty;
            if (player == null || string.IsNullOrWhiteSpace(ownerId))
            {
                return false;
            }

            const string apiNs = "ZENRIRIXInteractions.InteractionAnimationApi.";
            try
            {
                // The names are resolved on each call, but TypeLookup serves them from its cache
                // after the first hit.
                Type apiType = TypeLookup.Find(apiNs + "LCInteractionAnimationAPI");
                Type priorityType = TypeLookup.Find(apiNs + "InteractionAnimationPriority");
                Type handleType = TypeLookup.Find(apiNs + "InteractionBodyClaimHandle");
                if (apiType == null || priorityType == null || handleType == null)
                {
                    return false;
                }

                // The lookup uses the player's runtime type and out-parameter types built with
                // MakeByRefType to select the overload.
                MethodInfo tryClaim = apiType.GetMethod(
                    "TryClaimPlayerBody",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[]
                    {
                        player.GetType(),
                        typeof(string),
                        priorityType,
                        handleType.MakeByRefType(),
                        typeof(string).MakeByRefType()
                    },
                    null);
                if (tryClaim == null)
                {
                    return false;
                }

                // The fallback is parsed by name too; if StationOrMovement were absent, Enum.Parse
                // would throw into the catch below.
                object pri = !string.IsNullOrWhiteSpace(priorityName) &&
                    Enum.IsDefined(priorityType, priorityName)
                    ? Enum.Parse(priorityType, priorityName)
                    : Enum.Parse(priorityType, "StationOrMovement");
                object[] args = new object[] { player, ownerId, pri, null, null };
                bool ok = (bool)tryClaim.Invoke(null, args);
                // The handle is kept only on success, but the API's reason string is passed
                // through either way.
                claimHandle = ok ? args[3] : null;
                reason = args[4] as string ?? string.Empty;
                return ok;
            }
            catch (Exception ex)
            {
                // Any reflection or API exception becomes false, carrying that exception's
                // message.
                reason = ex.Message;
                claimHandle = null;
                return false;
            }
        }

        /// <summary>
        /// Expects a handle from TryClaimPlayerBody; it returns the API's own result, or false when
        /// the API or method cannot be found.
        /// </summary>
        internal static bool TryReleasePlayerBody(object claimHandle)
        {
            if (claimHandle == null)
            {
                return false;
            }

            const string apiNs = "ZENRIRIXInteractions.InteractionAnimationApi.";
            try
            {
                Type apiType = TypeLookup.Find(apiNs + "LCInteractionAnimationAPI");
                Type handleType = TypeLookup.Find(apiNs + "InteractionBodyClaimHandle");
                if (apiType == null || handleType == null)
                {
                    return false;
                }

                MethodInfo release = apiType.GetMethod(
                    "TryReleasePlayerBody",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { handleType },
                    null);
                if (release == null)
                {
                    return false;
                }

                return (bool)release.Invoke(null, new object[] { claimHandle });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Filled by TryResolveApiTypes; when that returns true, all seven fields are non-null.
        /// </summary>
        internal sealed class ApiTypes
        {
            internal Type Api;
            internal Type PackDefinition;
            internal Type InteractionDefinition;
            internal Type PresentationKind;
            internal Type Request;
            internal Type Handle;
            internal Type StopReason;
        }

        /// <summary>
        /// A plain copy of the parsed manifest, so callers read values without reflection; Body and
        /// LocalViewmodel are null when the manifest had no such section.
        /// </summary>
        internal sealed class ManifestFields
        {
            internal string InteractionId;
            internal string BundleInternalName;
            internal BodyFields Body;
            internal LocalViewmodelFields LocalViewmodel;

            internal sealed class BodyFields
            {
                /// <summary>
                /// False when the field held null or a non-bool value.
                /// </summary>
                internal bool Enabled;
                internal string BundleFileName;
                internal string ControllerAssetName;
            }

            internal sealed class LocalViewmodelFields
            {
                internal string BundleFileName;
                internal string PrefabAssetName;
                internal string ControllerAssetName;
            }
        }
    }
}
