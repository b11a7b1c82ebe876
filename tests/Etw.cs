using System.Runtime.InteropServices;

namespace Microsoft.Telemetry.Tests;

/// <summary>
/// Reaches the ETW stand-in in stubs/advapi32: its session control and the lines it logs.
/// </summary>
internal static class Etw
{
    /// <summary>The session guid that the test command's ETW_SESSION enables at level 3.</summary>
    public static readonly Guid SessionProviderId = new("3f8a1c52-6d4e-4b7a-9c21-5e0f7d8b2a64");

    [DllImport("ADVAPI32.dll")]
    public static extern void EnableProvider(in Guid providerId, uint controlCode, byte level, ulong matchAnyKeyword, ulong matchAllKeyword);

    /// <summary>The logged lines of one provider.</summary>
    public static string[] Lines(Guid providerId)
    {
        var path = Environment.GetEnvironmentVariable("ETW_LOG") ?? throw new InvalidOperationException("ETW_LOG is not set.");
        return File.Exists(path) ? File.ReadAllLines(path).Where(line => line.StartsWith(providerId.ToString() + " ")).ToArray() : [];
    }

    /// <summary>The one event line of a provider, split into its descriptor part and its data descriptors.</summary>
    public static (string Descriptor, string[] Data) Event(Guid providerId)
    {
        var line = Assert.Single(Lines(providerId), line => line.Contains(" id="));
        var data = line.IndexOf(" data=");
        return (line[(providerId.ToString().Length + 1)..data], line[(data + 6)..].Split(','));
    }

    public static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    public static unsafe string Hex<T>(T value) where T : unmanaged => Hex(new ReadOnlySpan<byte>(&value, sizeof(T)));
}
