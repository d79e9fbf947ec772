/*
 * Resolves types by full or assembly-qualified name, first with Type.GetType and then by asking
 * each loaded assembly in turn for the first match. Find reads the cache under a lock, resolves
 * outside it, and writes any hit back under the lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelleTec.Interop
{
    // Cache assembly-qualified and per-assembly type lookups; loaded package assemblies are stable, but misses are not cached because optional deps may arrive later.
    internal static class TypeLookup
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Type> Found = new Dictionary<string, Type>(StringComparer.Ordinal);

        internal static Type Find(string fullName)
        {
            // Null, empty or whitespace names return null before any lookup.
            if (string.IsNullOrWhiteSpace(fullName)) return null;
            lock (Gate)
            {
                if (Found.TryGetValue(fullName, out Type cached)) return cached;
            }

            // Type.GetType handles assembly-qualified names, but for a bare namespace-qualified
            // name it searches only the calling assembly and the core library; the fallback covers
            // the other loaded assemblies.
            Type resolved = Type.GetType(fullName, throwOnError: false) ?? FindInLoadedAssemblies(fullName);
            if (resolved != null)
            {
                // Resolution runs outside the lock, so two callers may resolve the same name at
                // once; the later write overwrites the entry.
                lock (Gate) Found[fullName] = resolved;
            }

            return resolved;
        }

        private static Type FindInLoadedAssemblies(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // Assemblies are tried in GetAssemblies order, and the first one that defines the name
            // wins.
            foreach (Assembly assembly in assemblies)
            {
                // An exception from one assembly is swallowed, so the scan continues with the
                // rest.
                try
                {
                    Type type = assembly.GetType(fullName, throwOnError: false);
                    if (type != null) return type;
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
