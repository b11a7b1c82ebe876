/*
 * Checks how TraceEventEtwProvider follows the session. Registration sends the provider traits,
 * and IsEnabled and Level track each enable or disable. Dispose stops the provider from hearing
 * later changes. IsEnabledFor applies the session's level and keyword rules. As the calls show,
 * Etw.EnableProvider takes the provider id, an enable state, a level and two keyword values.
 */
using System.Diagnostics.Tracing;

namespace Microsoft.Telemetry.Tests;

public class TraceEventEtwProviderTests
{
    [Fact]
    public void RegisteringSendsTraitsAndStateFollowsTheSession()
    {
        var id = Guid.NewGuid();
        var group = Guid.NewGuid();
        var provider = new TraceEventEtwProvider(id, "P", group);

        // Registration alone logs one traits line ending with the group id, yet leaves the
        // provider disabled.
        Assert.Equal($"{id} traits=17005000130001{Etw.Hex(group.ToByteArray())}", Assert.Single(Etw.Lines(id)));
        Assert.False(provider.IsEnabled);

        Etw.EnableProvider(id, 1, 4, 0, 0);
        Assert.True(provider.IsEnabled);
        Assert.Equal(EventLevel.Informational, provider.Level);

        // Disabling resets Level to LogAlways.
        Etw.EnableProvider(id, 0, 0, 0, 0);
        Assert.False(provider.IsEnabled);
        Assert.Equal(EventLevel.LogAlways, provider.Level);

        Etw.EnableProvider(id, 1, 4, 0, 0);
        // Disposed while enabled, the provider reports IsEnabled as false at once.
        provider.Dispose();
        Assert.False(provider.IsEnabled);
        // A registration left behind would be called back here with a freed handle.
        Etw.EnableProvider(id, 1, 5, 0, 0);
        Assert.False(provider.IsEnabled);
    }

    [Fact]
    public unsafe void ProviderEnabledByEtwSessionWritesOneLine()
    {
        // This provider reads as enabled at Warning as soon as it is constructed, with no
        // EnableProvider call.
        using var provider = new TraceEventEtwProvider(Etw.SessionProviderId, "S", Guid.Empty);
        Assert.True(provider.IsEnabled);
        Assert.Equal(EventLevel.Warning, provider.Level);

        var activity = Guid.NewGuid();
        var builder = TraceEventBuilder.Create(1, EventChannel.None, EventLevel.Warning, EventOpcode.Info, EventTask.None, EventKeywords.None);
        var data = ExtensionDataBuilder.Create();
        try
        {
            builder.AppendEventTagAndName(EventTags.None, "E"u8);
            data.AppendInt32(7, out var value);
            builder.AppendInt32KeyValuePair(value, "v"u8);
            Assert.Equal(0u, builder.EventWriteTransfer(provider, activity, null));
        }
        finally
        {
            data.Dispose();
            builder.Dispose();
        }

        // The Single filter picks this event by its fresh activity id from whatever else that
        // provider has logged.
        var line = Assert.Single(Etw.Lines(Etw.SessionProviderId), line => line.Contains($"activity={activity}"));
        // The metadata size is 8: 2 for the size, 1 for the tag, 2 for "E\0" and 3 for v.
        Assert.EndsWith(" data=2:1700530013000100000000000000000000000000000000,1:0800004500760007,0:07000000", line);
    }

    [Fact]
    public void EnableRulesFollowLevelAndKeywords()
    {
        var id = Guid.NewGuid();
        using var provider = new TraceEventEtwProvider(id, "R", Guid.Empty);
        // No session has enabled the provider yet, so even Critical is off.
        Assert.False(IsEnabledFor(provider, EventLevel.Critical, 0));

        Etw.EnableProvider(id, 1, 3, 0, 0);
        // Level 3 admits Warning (3) but not Informational (4).
        Assert.True(IsEnabledFor(provider, EventLevel.Warning, 0));
        Assert.False(IsEnabledFor(provider, EventLevel.Informational, 0));

        Etw.EnableProvider(id, 1, 0, 0, 0);
        // Level 0 admits every level, Verbose included.
        Assert.True(IsEnabledFor(provider, EventLevel.Verbose, 0));

        Etw.EnableProvider(id, 1, 255, 0, 0);
        // Level 255 is reported as LogAlways and still admits Verbose.
        Assert.Equal(EventLevel.LogAlways, provider.Level);
        Assert.True(IsEnabledFor(provider, EventLevel.Verbose, 0));

        Etw.EnableProvider(id, 1, 4, 0x3, 0x2);
        // With 0x3 and 0x2 set, an event with no keywords passes, and 0x2 passes because it is in
        // both values. 0x1 fails because it lacks the required 0x2 bit, and 0x4 fails because it
        // lies outside 0x3.
        Assert.True(IsEnabledFor(provider, EventLevel.Informational, 0));
        Assert.True(IsEnabledFor(provider, EventLevel.Informational, 0x2));
        Assert.False(IsEnabledFor(provider, EventLevel.Informational, 0x1));
        Assert.False(IsEnabledFor(provider, EventLevel.Informational, 0x4));

        // Capture state leaves level and keywords as they were.
        Etw.EnableProvider(id, 2, 1, 0, 0);
        Assert.True(provider.IsEnabled);
        Assert.Equal(EventLevel.Informational, provider.Level);
        Assert.True(IsEnabledFor(provider, EventLevel.Informational, 0x2));

        Etw.EnableProvider(id, 0, 0, 0, 0);
        Assert.False(IsEnabledFor(provider, EventLevel.Critical, 0));
    }

    /// <summary>
    /// Builds a throwaway descriptor just to ask the provider, and disposes it even if the query
    /// throws.
    /// </summary>
    private static bool IsEnabledFor(TraceEventEtwProvider provider, EventLevel level, long keywords)
    {
        var builder = TraceEventBuilder.Create(1, EventChannel.None, level, EventOpcode.Info, EventTask.None, (EventKeywords)keywords);
        try
        {
            return builder.IsEnabledFor(provider);
        }
        finally
        {
            builder.Dispose();
        }
    }
}
