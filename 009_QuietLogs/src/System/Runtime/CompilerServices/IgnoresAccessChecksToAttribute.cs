/*
 * Defines an assembly attribute, usable several times, naming assemblies whose access checks the
 * runtime skips.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true )]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute( string assemblyName )
        {
        }
    }
}
