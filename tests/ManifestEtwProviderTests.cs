/*
 * Checks that each ManifestEtwProvider.WriteEvent overload logs its strings and integers in an
 * order fixed by that overload. Also checks that nothing is written while the provider is disabled
 * or while the event's level or keywords are filtered out.
 */
using System.Diagnostics.Tracing;

namespace Microsoft.Telemetry.Tests;

public class ManifestEtwProviderTests
{
    /// <summary>
    /// Expected payload items for "ab", "cde" and "fg", as UTF-16 little-endian with no terminator,
    /// because the lengths passed count characters only.
    /// </summary>
    private const string A = "0:61006200", B = "0:630064006500", C = "0:66006700";

    [Fact]
    public unsafe void EachOverloadLogsItsFieldsInItsOwnOrder()
    {
        var id = Guid.NewGuid();
        using var provider = new ManifestEtwProvider(id);
        Etw.EnableProvider(id, 1, 4, 0, 0);
        Assert.True(provider.IsEnabled);
        Assert.Equal(EventLevel.Informational, provider.Level);

        var activity = Guid.NewGuid();
        var related = Guid.NewGuid();
        fixed (char* a = "ab", b = "cde", c = "fg")
        fixed (byte* bytes = "xyz"u8)
        {
            ushort* pa = (ushort*)a, pb = (ushort*)b, pc = (ushort*)c;
            // This overload takes activity and related ids. The expected line shows both, and an
            // event id equal to the task, 5.
            Assert.Equal(0u, provider.WriteEvent(16, EventLevel.Error, EventOpcode.Stop, (EventTask)5, 0, 2, pa, 0x11u, 3, pb, 2, pc, activity, related));
            // The leading -1 is logged last, as ffffffff, after the strings and 0x22.
            Assert.Equal(0u, provider.WriteEvent(0, EventLevel.Informational, EventOpcode.Info, (EventTask)6, 0, -1, 2, pa, 0x22u, 3, pb, 2, pc));
            // The logged order is cde, 0x33, fg, then both copies of ab, which is not the argument
            // order.
            Assert.Equal(0u, provider.WriteEvent(0, EventLevel.Informational, EventOpcode.Info, (EventTask)7, 0, 2, pa, 3, pb, 0x33u, 2, pc, 2, pa));
            // This overload takes the event id, 40, explicitly. The byte lengths 3 and 1 log xyz
            // and then x.
            Assert.Equal(0u, provider.WriteEvent(40, 0, EventLevel.Informational, EventOpcode.Info, (EventTask)8, 0, 3, pb, 3, bytes, -2, 1, bytes, 0x44u));
        }

        var lines = Etw.Lines(id);
        Assert.Equal(4, lines.Length);
        Assert.Equal($"{id} id=5 version=0 channel=16 level=2 opcode=2 task=5 keyword=0x0 activity={activity} related={related} data=0:,{A},0:11000000,{B},{C}", lines[0]);
        Assert.EndsWith(" task=6 keyword=0x0 activity=- related=- data=0:," + $"{A},0:22000000,{B},{C},0:ffffffff", lines[1]);
        Assert.EndsWith(" data=0:," + $"{B},0:33000000,{C},{A},{A}", lines[2]);
        Assert.Contains("id=40 ", lines[3]);
        Assert.EndsWith(" task=8 keyword=0x0 activity=- related=- data=0:," + $"{B},0:78797a,0:feffffff,0:78,0:44000000", lines[3]);
    }

    [Fact]
    public unsafe void DisabledOrFilteredEventsAreNotWritten()
    {
        var id = Guid.NewGuid();
        using var provider = new ManifestEtwProvider(id);
        fixed (char* a = "ab")
        {
            var pa = (ushort*)a;
            // Before any session enables the provider, the call still returns 0 but writes
            // nothing.
            Assert.Equal(0u, provider.WriteEvent(0, EventLevel.Error, EventOpcode.Info, (EventTask)1, 0, 2, pa, 1u, 2, pa, 2, pa));

            // The provider is enabled at level 2 with keyword 0x1. The Warning event fails the
            // level check, and keyword 0x2 is not among those enabled.
            Etw.EnableProvider(id, 1, 2, 0x1, 0);
            Assert.Equal(0u, provider.WriteEvent(0, EventLevel.Warning, EventOpcode.Info, (EventTask)1, 0, 2, pa, 1u, 2, pa, 2, pa));
            Assert.Equal(0u, provider.WriteEvent(0, EventLevel.Error, EventOpcode.Info, (EventTask)1, 0x2, 2, pa, 1u, 2, pa, 2, pa));
        }

        Assert.Empty(Etw.Lines(id));
    }
}
