// Polyfills for compiler-emitted attributes the LibreHardwareMonitor assembly references,
// so it loads on the .NET Framework runtime.
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : System.Attribute
    {
        public readonly int Version;

        /// <summary>
        /// An int constructor is all that is needed for the attribute to be instantiated when it
        /// appears on a referencing module.
        /// </summary>
        public RefSafetyRulesAttribute(int version) { this.Version = version; }
    }
}
