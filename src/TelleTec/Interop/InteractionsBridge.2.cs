/*
 * Reaches the optional interactions assembly only through reflection by full type name, so this
 * code runs without it. TryResolveApiTypes resolves seven API types together and returns a reason
 * when any is missing, telling an absent assembly apart from one whose types cannot be found.
 * TryReadManifest calls that assembly's public static TryParse and copies the parsed model's
 * public fields into local ManifestFields, recording the first field it cannot find.
 * RunWhenInteractionsLoads queues callbacks for a matching assembly load, and ResolvePackageFile
 * picks a file from candidate folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using TelleTec.Diagnostics;

namespace TelleTec.Interop
{
    // Shared Interactions API reflection plus reader-private bundle manifest parsing used by installed package adapters.
    internal static class InteractionsBridge
    {
        /// <summary>
        /// Reason returned when the assembly is absent, which lets callers tell absence apart from
        /// an unusable install.
        /// </summary>
        internal const string NotLoadedReason = "interactions_not_loaded";
        /// <summary>
        /// Matched as a case-insensitive substring of loaded assembly names, not as an exact name.
        /// </summary>
        private const string AssemblyNameFragment = "ZENRIRIXInteractions";
        private const string ApiNamespace = "ZENRIRIXInteractions.InteractionAnimationApi.";
        private const string ManifestTypeName = ApiNamespace + "Authoring.InteractionAnimationManifest";

        /// <summary>Collects the host-API types used by a reader's installed interactions. API namespace only.</summary>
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

        internal static bool TryResolveApiTypes(ManualLogSource log, string notLoadedLogKey, string notLoadedLine,
            out ApiTypes types, out string reason)
        {
            // Each lookup goes through TypeLookup, which caches hits but not misses, so a call
            // after the assembly loads can succeed where an earlier one failed.
            types = new ApiTypes
            {
                Api = TypeLookup.Find(ApiNamespace + "LCInteractionAnimationAPI"),
                PackDefinition = TypeLookup.Find(ApiNamespace + "InteractionAnimationPackDefinition"),
                InteractionDefinition = TypeLookup.Find(ApiNamespace + "InteractionAnimationDefinition"),
                PresentationKind = TypeLookup.Find(ApiNamespace + "InteractionAnimationPresentationKind"),
                Request = TypeLookup.Find(ApiNamespace + "InteractionAnimationRequest"),
                Handle = TypeLookup.Find(ApiNamespace + "InteractionAnimationHandle"),
                StopReason = TypeLookup.Find(ApiNamespace + "InteractionAnimationStopReason")
            };
            // All seven types must resolve; a partial set is discarded rather than returned.
            if (types.Api != null && types.PackDefinition != null && types.InteractionDefinition != null
                && types.PresentationKind != null && types.Request != null && types.Handle != null
                && types.StopReason != null)
            {
                reason = string.Empty;
                return true;
            }

            types = null;
            // Checked only on failure. A loaded assembly with missing types returns its own reason
            // without logging, while an absent assembly gets the not-loaded reason and line.
            if (IsInteractionsAssemblyLoaded())
            {
                reason = "required_api_types_missing"; // installed Interactions surface is unusable.
                return false;
            }

            reason = NotLoadedReason;
            // The not-loaded line is logged once per session for the caller's key, so repeated
            // probes under the same key stay quiet.
            if (LogGate.Once(notLoadedLogKey, LogScope.Session))
                log?.LogInfo(notLoadedLine);
            return false;
        }

        // First package folder containing the file wins; a missing file returns the preferred folder for actionable diagnostics.
        internal static string ResolvePackageFile(IEnumerable<string> folders, string fileName)
        {
            string fallback = null;
            foreach (string folder in folders)
            {
                // Blank entries are skipped entirely and never become the fallback.
                if (string.IsNullOrWhiteSpace(folder))
                    continue;
                string candidate = Path.Combine(folder, fileName);
                if (File.Exists(candidate))
                    return candidate;
                // Example: folders ["", A, B] with the file only in B return B's path, and with
                // the file in none of them return A's path. A list with only blank entries gives
                // null.
                if (fallback == null)
                    fallback = candidate;
            }

            return fallback;
        }

        // Interactions may load after adapters, so this hooks assembly load instead of retaining partial API surfaces.
        internal static void RunWhenInteractionsLoads(Action callback)
        {
            if (callback == null) return;
            lock (HookGate)
            {
                // Registering an equal delegate again is ignored, so one callback is never queued
                // twice.
                if (LoadCallbacks.Contains(callback)) return;
                // The AssemblyLoad handler is attached once, on the first registration. It and the
                // queued callbacks stay in place afterwards, so every later matching load runs all
                // of them again. An assembly that loaded before registration triggers nothing.
                if (LoadCallbacks.Count == 0) AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                LoadCallbacks.Add(callback);
            }
        }

        /// <summary>
        /// Guards LoadCallbacks between registration and the load handler, which copies the list
        /// under this lock.
        /// </summary>
        private static readonly object HookGate = new object();
        private static readonly List<Action> LoadCallbacks = new List<Action>();

        // Bounded manifest reader snapshots exact public body and optional viewmodel selectors before a visual choice.
        internal sealed class ManifestFields
        {
            internal string InteractionId;
            internal string BundleInternalName;
            internal BodyFields Body;
            internal LocalViewmodelFields LocalViewmodel;

            internal sealed class BodyFields
            {
                /// <summary>
                /// Reads false when the parsed value is missing or not a bool.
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

        internal static bool TryReadManifest(string json, out ManifestFields manifest, out string reason)
        {
            manifest = null;
            Type manifestType = TypeLookup.Find(ManifestTypeName);
            // The ?. skips the whole GetMethod call, argument building included, when the manifest
            // type is not found. Only a TryParse with exactly (string, out manifest, out string)
            // qualifies; any other shape reads as missing.
            MethodInfo tryParse = manifestType?.GetMethod(
                "TryParse",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string), manifestType.MakeByRefType(), typeof(string).MakeByRefType() },
                null);
            if (tryParse == null)
            {
                reason = "manifest_parser_missing";
                return false;
            }

            // Reflection writes the out arguments back into this array: slot 1 receives the parsed
            // model and slot 2 the parser's error text.
            object[] parameters = { json, null, null };
            try
            {
                if (!(bool)tryParse.Invoke(null, parameters))
                {
                    // A false result without error text yields an empty reason.
                    reason = parameters[2] as string ?? string.Empty;
                    return false;
                }

                // If the parser reports success but leaves a null model, ReadField's GetType
                // throws and the catch turns that into a manifest_read_exception reason.
                object manifestModel = parameters[1];
                // ReadField records only the first missing field, so the reason names one field
                // even when several are absent; every read still runs before the check.
                string missingField = null;
                // A null body or localViewmodel leaves that section null. If the field itself does
                // not exist, missingField is set and the read fails at the check below.
                object body = ReadField(manifestModel, "body", ref missingField);
                object localViewmodel = ReadField(manifestModel, "localViewmodel", ref missingField);
                ManifestFields fields = new ManifestFields
                {
                    InteractionId = ReadField(manifestModel, "interactionId", ref missingField) as string,
                    BundleInternalName = ReadField(manifestModel, "bundleInternalName", ref missingField) as string,
                    Body = body == null ? null : new ManifestFields.BodyFields
                    {
                        Enabled = ReadField(body, "enabled", ref missingField) is bool enabled && enabled,
                        BundleFileName = ReadField(body, "bundleFileName", ref missingField) as string,
                        ControllerAssetName = ReadField(body, "controllerAssetName", ref missingField) as string
                    },
                    LocalViewmodel = localViewmodel == null ? null : new ManifestFields.LocalViewmodelFields
                    {
                        BundleFileName = ReadField(localViewmodel, "bundleFileName", ref missingField) as string,
                        PrefabAssetName = ReadField(localViewmodel, "prefabAssetName", ref missingField) as string,
                        ControllerAssetName = ReadField(localViewmodel, "controllerAssetName", ref missingField) as string
                    }
                };
                if (missingField != null)
                {
                    reason = "manifest_field_missing:" + missingField;
                    return false;
                }

                manifest = fields;
                reason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null // TargetInvocationException hides parser type/message.
                    ? ex.InnerException : ex;
                manifest = null;
                reason = "manifest_read_exception:" + inner.GetType().Name + ": " + inner.Message;
                return false;
            }
        }

        private static object ReadField(object owner, string fieldName, ref string missing)
        {
            Type ownerType = owner.GetType();
            // Only public instance fields are read, so a property with the same name counts as
            // missing.
            FieldInfo field = ownerType.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);
            if (field != null) return field.GetValue(owner);
            // The recorded name is the runtime type's short name, a dot and the field name.
            if (missing == null) missing = ownerType.Name + "." + fieldName;
            return null;
        }

        private static bool IsInteractionsAssemblyLoaded()
        {
            // Scans every currently loaded assembly by name.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (IsInteractionsAssembly(loaded))
                    return true;
            }

            return false;
        }

        private static bool IsInteractionsAssembly(Assembly assembly)
        {
            // A null assembly or name reads as not matching instead of throwing.
            string assemblyName = assembly?.GetName()?.Name;
            return assemblyName != null
                   && assemblyName.IndexOf(AssemblyNameFragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (!IsInteractionsAssembly(args?.LoadedAssembly)) return;
            Action[] callbacks;
            // The list is copied under the lock and the callbacks run outside it, so a callback
            // that registers another does not alter the array being run. An exception from one
            // callback stops the ones after it in this pass.
            lock (HookGate) callbacks = LoadCallbacks.ToArray();
            for (int i = 0; i < callbacks.Length; i++) callbacks[i]();
        }
    }
}
