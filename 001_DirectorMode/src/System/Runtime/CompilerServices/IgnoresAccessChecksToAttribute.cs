/*
 * Declares an assembly-level attribute naming another assembly whose non-public members this
 * assembly may access.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : global::System.Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
