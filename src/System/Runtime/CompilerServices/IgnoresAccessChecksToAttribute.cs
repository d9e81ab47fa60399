/*
 * Declares an assembly-level attribute, allowed several times, whose constructor takes an assembly
 * name and stores nothing.
 */
using System;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    public IgnoresAccessChecksToAttribute(string assemblyName) { }
}
