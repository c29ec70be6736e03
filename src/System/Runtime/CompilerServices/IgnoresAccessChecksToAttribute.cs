/*
 * Declares the attribute so the assembly can name assemblies whose access checks the runtime
 * ignores.
 */
namespace System.Runtime.CompilerServices {
    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : System.Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
