#nullable enable

using System.Diagnostics.CodeAnalysis;

#pragma warning disable CA1019

namespace Microsoft.Telemetry;

/// <summary>
/// Attribute to indicate about a generated telemetry event class.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class GeneratedTelemetryEventsAttribute : Attribute
{
    /// <summary>
    /// The full name of the assembly that generated this code.
    /// </summary>
    public string? SourceAssemblyName { get; [param: DisallowNull] init; }
}
