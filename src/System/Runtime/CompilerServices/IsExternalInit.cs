namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler needs this type to emit <see langword="init"/> accessors on a target framework
    /// that does not ship it.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class IsExternalInit
    {
    }
}
