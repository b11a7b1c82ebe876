/*
 * Checks TraceEventBuilder end to end. The cases cover descriptor fields, the metadata that names
 * and types each field, and payload bytes for every value kind. They also cover the tag encoding
 * and its limit, parameter groups, packed struct arrays, and an event too large for small buffers.
 * Etw.Event reads back one logged event as a descriptor line and a list of data items. The item
 * tagged 2 carries the provider traits and the item tagged 1 the metadata. Each item tagged 0
 * carries one payload value, in append order.
 */
using System.Diagnostics.Tracing;
using Microsoft.Telemetry.InteropServices;

namespace Microsoft.Telemetry.Tests;

public class TraceEventBuilderTests
{
    [Fact]
    public unsafe void EventCarriesDescriptorMetadataAndEveryFieldKind()
    {
        var id = Guid.NewGuid();
        // ulong.MaxValue enables every keyword, so the event's 0x10 keyword passes.
        Etw.EnableProvider(id, 1, 0, ulong.MaxValue, 0);
        using var provider = new TraceEventEtwProvider(id, "P", Guid.Empty);
        var guid = Guid.NewGuid();
        var activity = Guid.NewGuid();

        var builder = TraceEventBuilder.Create(12, EventChannel.Operational, EventLevel.Warning, EventOpcode.Start, (EventTask)34, (EventKeywords)0x10);
        var data = ExtensionDataBuilder.Create();
        try
        {
            builder.AppendEventTagAndName(EventTags.None, "E"u8);
            // Each value is copied into data, and only its pointer, plus a length for strings,
            // goes to the builder under a one-letter name.
            data.AppendWString("hi", out var text, out var textLength);
            builder.AppendWStringKeyValuePair(text, textLength, "a"u8);
            data.AppendInt8(-2, out var int8);
            builder.AppendInt8KeyValuePair(int8, "b"u8);
            data.AppendUInt8(200, out var uint8);
            builder.AppendUInt8KeyValuePair(uint8, "c"u8);
            data.AppendInt16(-3, out var int16);
            builder.AppendInt16KeyValuePair(int16, "d"u8);
            data.AppendUInt16(0x1234, out var uint16);
            builder.AppendUInt16KeyValuePair(uint16, "e"u8);
            data.AppendInt32(0x01020304, out var int32);
            builder.AppendInt32KeyValuePair(int32, "f"u8);
            data.AppendUInt32(0xA0B0C0D0, out var uint32);
            builder.AppendUInt32KeyValuePair(uint32, "g"u8);
            data.AppendInt64(-1, out var int64);
            builder.AppendInt64KeyValuePair(int64, "h"u8);
            data.AppendUInt64(0x0102030405060708, out var uint64);
            builder.AppendUInt64KeyValuePair(uint64, "i"u8);
            data.AppendFloat(1.5f, out var single);
            builder.AppendFloatKeyValuePair(single, "j"u8);
            data.AppendDouble(2.0, out var dbl);
            builder.AppendDoubleKeyValuePair(dbl, "k"u8);
            data.AppendBool(true, out var boolean);
            builder.AppendBoolKeyValuePair(boolean, "l"u8);
            data.AppendGuid(guid, out var guidValue);
            builder.AppendGuidKeyValuePair(guidValue, "m"u8);
            data.AppendFileTime(DateTime.FromFileTimeUtc(0x0102030405060708), out var fileTime);
            builder.AppendFileTimeKeyValuePair(fileTime, "n"u8);

            Assert.True(builder.IsEnabledFor(provider));
            Assert.Equal(0u, builder.EventWriteTransfer(provider, activity, null));
        }
        finally
        {
            data.Dispose();
            builder.Dispose();
        }

        var (descriptor, values) = Etw.Event(id);
        // In System.Diagnostics.Tracing, Operational is channel 17, Warning is level 3 and Start
        // is opcode 1.
        Assert.Equal($"id=12 version=0 channel=17 level=3 opcode=1 task=34 keyword=0x10 activity={activity} related=-", descriptor);
        // The traits item matches the one sent at registration with an empty group. The metadata
        // size is 0x30: 5 bytes for the size, the tag and "E\0", then three bytes per field except
        // l, which takes four, so 5 + 13*3 + 4 = 48. Payload values are little-endian: -2 is fe,
        // -3 is fdff, 1.5f is 0000c03f, and the wide string keeps its terminator.
        Assert.Equal(
            [
                "2:17005000130001" + new string('0', 32),
                "1:300000" + "4500" + "610001620003630004640005650006660007670008680009" + "69000a6a000b6b000c6c0084036d000f6e0011",
                "0:680069000000", "0:fe", "0:c8", "0:fdff", "0:3412", "0:04030201", "0:d0c0b0a0", "0:ffffffffffffffff",
                "0:0807060504030201", "0:0000c03f", "0:0000000000000040", "0:01", "0:" + Etw.Hex(guid.ToByteArray()), "0:0807060504030201",
            ],
            values);
    }

    /// <summary>
    /// The tag is written in 7-bit groups from bit 27 down, with trailing zero groups dropped and
    /// the top bit set on every byte but the last. 0x00200000 has only the top group, 1, giving 01.
    /// 0x00204000 adds 1 from bits 20 to 14, giving 81 01. 0x1 needs all four groups, giving 80 80
    /// 80 01.
    /// </summary>
    [Theory]
    [InlineData(0x00200000u, "01")]
    [InlineData(0x00204000u, "8101")]
    [InlineData(0x00000001u, "80808001")]
    public void EventTagTakesTheSmallestEncoding(uint tag, string expected)
    {
        var id = Guid.NewGuid();
        Etw.EnableProvider(id, 1, 0, 0, 0);
        using var provider = new TraceEventEtwProvider(id, "P", Guid.Empty);
        var builder = TraceEventBuilder.Create(1, EventChannel.None, EventLevel.Informational, EventOpcode.Info, EventTask.None, EventKeywords.None);
        try
        {
            builder.AppendEventTagAndName((EventTags)tag, "E"u8);
            builder.EventWriteTransfer(provider, null, null);
        }
        finally
        {
            builder.Dispose();
        }

        // [6..] skips the "1:" prefix and the 2-byte size, leaving the tag bytes followed by
        // "E\0".
        Assert.Equal(expected + "4500", Etw.Event(id).Data[1][6..]);
    }

    [Fact]
    public void EventTagAboveBit27Throws()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
        {
            var builder = TraceEventBuilder.Create(1, EventChannel.None, EventLevel.Informational, EventOpcode.Info, EventTask.None, EventKeywords.None);
            try
            {
                builder.AppendEventTagAndName((EventTags)0x10000000, "E"u8);
            }
            finally
            {
                builder.Dispose();
            }
        });
    }

    [Fact]
    public unsafe void GroupAndPackedStructArrayAreDescribedAndPacked()
    {
        var id = Guid.NewGuid();
        Etw.EnableProvider(id, 1, 0, 0, 0);
        using var provider = new TraceEventEtwProvider(id, "P", Guid.Empty);
        var builder = TraceEventBuilder.Create(1, EventChannel.None, EventLevel.Informational, EventOpcode.Info, EventTask.None, EventKeywords.None);
        var data = ExtensionDataBuilder.Create();
        var records = PackedStructArrayBuilder.Create();
        try
        {
            builder.AppendEventTagAndName(EventTags.None, "E"u8);
            // The count 1 matches the one field, x, appended after the group.
            builder.AppendParametersGroup("g"u8, 1);
            data.AppendInt32(9, out var value);
            builder.AppendInt32KeyValuePair(value, "x"u8);

            records.AppendWString(StringMarshal.GetNotNullWStringSpan("ab"));
            records.AppendInt32(5);
            records.AppendWString(StringMarshal.GetNotNullWStringSpan("c"));
            records.AppendInt32(6);
            // The element count 2 written here counts records, each a wide string then an Int32,
            // matching the field descriptions that follow.
            data.AppendPooledByteArray(records.DangerousWriteElementCountAndGetArray(2, out var size), out var buffer);
            builder.AppendPackedStructArray("s"u8, 2);
            builder.AppendWStringPackedStructFieldInfo("n"u8);
            builder.AppendInt32PackedStructFieldInfo("v"u8);
            builder.AppendPackedStructBuffer(buffer, size);
            builder.EventWriteTransfer(provider, null, null);
        }
        finally
        {
            records.Dispose();
            data.Dispose();
            builder.Dispose();
        }

        var values = Etw.Event(id).Data;
        // The metadata size is 0x16 = 22: 2 for the size, 1 for the tag, 2 for "E\0", then 4 for
        // g, 3 for x, 4 for s, 3 for n and 3 for v. The group and the array add no payload item of
        // their own.
        Assert.Equal("1:1600" + "00" + "4500" + "67009801" + "780007" + "7300d802" + "6e0016" + "760007", values[1]);
        // Packed wide strings carry a 2-byte byte length and no terminator: 0400 then ab, 0200
        // then c, each followed by its Int32.
        Assert.Equal(["0:09000000", "0:0200" + "0400610062000500000002006300" + "06000000"], values[2..]);
    }

    [Fact]
    public unsafe void EventWithManyFieldsGrowsItsBuffersAndLogsWhole()
    {
        var id = Guid.NewGuid();
        Etw.EnableProvider(id, 1, 0, 0, 0);
        using var provider = new TraceEventEtwProvider(id, "P", Guid.Empty);
        var builder = TraceEventBuilder.Create(1, EventChannel.None, EventLevel.Informational, EventOpcode.Info, EventTask.None, EventKeywords.None);
        var data = ExtensionDataBuilder.Create();
        try
        {
            builder.AppendEventTagAndName(EventTags.None, "E"u8);
            for (var i = 0; i < 180; i++)
            {
                // D3 keeps every name four bytes long, so each field adds a constant 6 metadata
                // bytes: four for the name, one terminator and one type byte.
                var name = System.Text.Encoding.UTF8.GetBytes($"f{i:D3}");
                if (i % 4 == 0)
                {
                    data.AppendWString($"s{i}", out var text, out var length);
                    builder.AppendWStringKeyValuePair(text, length, name);
                }
                else
                {
                    data.AppendInt64(i, out var value);
                    builder.AppendInt64KeyValuePair(value, name);
                }
            }

            Assert.Equal(0u, builder.EventWriteTransfer(provider, null, null));
        }
        finally
        {
            data.Dispose();
            builder.Dispose();
        }

        var values = Etw.Event(id).Data;
        // The traits and metadata items, plus one payload item per field: 2 + 180.
        Assert.Equal(182, values.Length);
        // The size prefix is 2 + 1 + 2 + 180 * 6 = 1085. "00" is the tag for EventTags.None,
        // followed by "E\0" and the first fields f000 and f001.
        Assert.StartsWith("1:" + Etw.Hex((ushort)(2 + 1 + 2 + 180 * 6)) + "00450066303030000166303031000966", values[1]);
        for (var i = 0; i < 180; i++)
        {
            // Wide string payloads include the terminator, so the expected bytes are built from
            // the text plus "\0".
            var expected = i % 4 == 0 ? Etw.Hex(System.Text.Encoding.Unicode.GetBytes($"s{i}\0")) : Etw.Hex((long)i);
            Assert.Equal("0:" + expected, values[i + 2]);
        }
    }
}
