/*
 * Declares the data-free SkipLocalsInit marker for constructors, methods, properties, events,
 * types or modules, telling the compiler to skip zero-initializing locals.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Event | AttributeTargets.Method |
                    AttributeTargets.Module | AttributeTargets.Property |
                    AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct,
                    Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class SkipLocalsInitAttribute : Attribute
    {
    }
}
