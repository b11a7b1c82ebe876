/*
 * Declares an attribute that names a compiler feature a target needs; it may repeat, and
 * IsOptional defaults to false until set.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class CompilerFeatureRequiredAttribute : Attribute
    {
        // https://github.com/dotnet/roslyn/blob/main/docs/features/required-members.md#updating-a-compiled-libraryapi
        public const string RefStructs = nameof(RefStructs);
        /// <summary>
        /// nameof makes each constant's value equal its own name, such as RequiredMembers.
        /// </summary>
        public const string RequiredMembers = nameof(RequiredMembers);

        public CompilerFeatureRequiredAttribute(string featureName)
        {
            this.FeatureName = featureName;
        }

        public string FeatureName { get; }
        public bool IsOptional { get; set; }
    }
}
