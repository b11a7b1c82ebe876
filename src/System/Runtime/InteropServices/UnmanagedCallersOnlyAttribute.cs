/*
 * Declares the UnmanagedCallersOnly attribute with settable CallConvs and EntryPoint fields; its
 * Conditional attribute keeps its uses in metadata only when MULTI_TARGETING_SUPPORT_ATTRIBUTES is
 * defined.
 */
namespace System.Runtime.InteropServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [System.Diagnostics.Conditional("MULTI_TARGETING_SUPPORT_ATTRIBUTES")]
    internal sealed class UnmanagedCallersOnlyAttribute : Attribute
    {
        public UnmanagedCallersOnlyAttribute() { }
        public Type[]? CallConvs;
        public string? EntryPoint;
    }
}
