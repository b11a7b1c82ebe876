namespace System.Runtime.CompilerServices
{
    // https://github.com/dotnet/roslyn/blob/main/docs/features/required-members.md#updating-a-compiled-libraryapi
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class RequiredMemberAttribute : Attribute
    {
    }
}
