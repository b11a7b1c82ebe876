namespace System.Runtime.Versioning
{
    /// <summary>Records the platform that the project targeted.</summary>
    /// <remarks>
    /// SupportedOSPlatformAttribute are cumulative. Representing the sum of
    /// platforms and versions supported at that particular time.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Constructor |
                    AttributeTargets.Enum | AttributeTargets.Event | AttributeTargets.Field |
                    AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Module |
                    AttributeTargets.Property | AttributeTargets.Struct,
                    AllowMultiple = true, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [System.Diagnostics.Conditional("MULTI_TARGETING_SUPPORT_ATTRIBUTES")]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the <see cref="SupportedOSPlatformAttribute" /> class.</summary>
        /// <param name="platformName">
        /// <para>The OS platform name the project supports.</para>
        /// <para>
        /// Platform name is a validated list that includes: android, android31.0,
        /// freebsd, ios, iossimulator, linux, macos, maccatalyst, tvos, tvossimulator,
        /// watchos, watchossimulator, and windows.
        /// </para>
        /// <para>Version is represented by [0-9]+\.[0-9]+ so 9.* is not supported but 9.0 is.</para>
        /// <para>"7.0", "7.4abc", "7.4.5" are unsupported.</para>
        /// <para>When number contains 3 parts for example 8.1.1 version wild card can not be used "8.*"</para>
        /// <para>The version is reported to analysis tools and available for inspection in the assembly metadata.</para>
        /// </param>
        public SupportedOSPlatformAttribute(string platformName)
        {
        }
    }
}
