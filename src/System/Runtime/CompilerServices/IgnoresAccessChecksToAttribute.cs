/*
 * Declares the assembly-level attribute the runtime reads to skip visibility checks toward a named
 * assembly. The name is read from metadata, so the constructor stores nothing.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
