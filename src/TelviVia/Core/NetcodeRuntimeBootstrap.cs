/*
 * Finds every static method in an assembly that carries Unity's RuntimeInitializeOnLoadMethod
 * attribute and invokes it, so that its networking setup runs when the assembly is loaded by hand.
 * A static set records each assembly whose pass finished, and repeat calls for that assembly
 * return at once. A pass that throws leaves the assembly unrecorded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace TelviVia.Core
{
    internal static class NetcodeRuntimeBootstrap
    {
        internal static void Initialize(ManualLogSource log, Assembly assembly,
            bool requireInitializers = true)
        {
            if (assembly == null) throw new ArgumentNullException("assembly");
            if (Initialized.Contains(assembly)) return;

            int invoked = 0;
            foreach (Type type in assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.GetCustomAttributes(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute), false).Length == 0) continue;
                    // The call passes no arguments, so an initializer that takes parameters stops
                    // the whole pass with an error instead of being skipped.
                    if (method.GetParameters().Length != 0) throw new InvalidOperationException("Runtime initializer " + type.FullName + "." + method.Name + " must be parameterless.");
                    try { method.Invoke(null, null); }
                    catch (TargetInvocationException e)
                    {
                        // Reflection wraps the initializer's own exception, so the wrapper is
                        // unwrapped to keep the real cause as the inner exception.
                        throw new InvalidOperationException("Runtime initializer " + type.FullName + "." + method.Name + " failed.", e.InnerException ?? e);
                    }
                    invoked++;
                }
            }

            // When initializers are required, finding none is an error thrown before the assembly
            // is recorded, so a later call scans it again.
            if (invoked == 0 & requireInitializers)
                throw new InvalidOperationException("No NetcodePatcher runtime initializers were found in " + assembly.GetName().Name + ". Build and deploy the Release-patched assembly.");

            Initialized.Add(assembly);
            log?.LogInfo("Initialized " + invoked + " NetcodePatcher runtime initializer(s) in " + assembly.GetName().Name + ".");
        }

        private static readonly HashSet<Assembly> Initialized = new HashSet<Assembly>();
    }
}
