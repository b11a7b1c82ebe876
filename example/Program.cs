/*
 * Registers one provider of each kind, prints whether a session has enabled each of them, then
 * writes one event through each. The TraceLogging event is built only when IsEnabledFor says the
 * provider wants it. A TraceEventBuilder describes the fields, and an ExtensionDataBuilder owns
 * the bytes the fields point to. The manifest event skips any builder and passes pinned wide
 * strings straight to WriteEvent.
 */
using System.Diagnostics.Tracing;
using Microsoft.Telemetry;
using Microsoft.Telemetry.InteropServices;

var traceLoggingProviderId = new Guid("6f1d3e2a-8b4c-4d5e-9f60-718293a4b5c6");
var groupId = new Guid("0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d");
var manifestProviderId = new Guid("c3b2a190-8f7e-4d6c-b5a4-938271605f4e");

using var traceLoggingProvider = new TraceEventEtwProvider(traceLoggingProviderId, "Example.TraceLogging", groupId);
using var manifestProvider = new ManifestEtwProvider(manifestProviderId);

// IsEnabled reads false unless a session has enabled the provider by the time it is read.
Console.WriteLine($"TraceLogging provider enabled: {traceLoggingProvider.IsEnabled}");
Console.WriteLine($"Manifest provider enabled: {manifestProvider.IsEnabled}");

unsafe
{
    var builder = TraceEventBuilder.Create(1, EventChannel.None, EventLevel.Informational, EventOpcode.Info, EventTask.None, EventKeywords.None);
    var data = ExtensionDataBuilder.Create();
    // The builder records only pointers into data, so data must outlive EventWriteTransfer. Both
    // are disposed in finally, after the write has run.
    try
    {
        if (builder.IsEnabledFor(traceLoggingProvider))
        {
            builder.AppendEventTagAndName(EventTags.None, "OrderPlaced"u8);

            data.AppendWString("books", out var category, out var categoryLength);
            builder.AppendWStringKeyValuePair(category, categoryLength, "Category"u8);
            data.AppendInt32(3, out var quantity);
            builder.AppendInt32KeyValuePair(quantity, "Quantity"u8);

            var items = PackedStructArrayBuilder.Create();
            items.AppendWString(StringMarshal.GetNotNullWStringSpan("novel"));
            items.AppendInt32(2);
            items.AppendWString(StringMarshal.GetNotNullWStringSpan("atlas"));
            items.AppendInt32(1);
            // DangerousWriteElementCountAndGetArray writes the element count, 2 for the two title
            // and count records, in front of them. data takes the pooled array and returns it to
            // the pool when it is disposed.
            data.AppendPooledByteArray(items.DangerousWriteElementCountAndGetArray(2, out var itemsSize), out var itemsBuffer);

            // The field descriptions follow in the order each record's values were appended: a
            // wide string, then an Int32.
            builder.AppendPackedStructArray("Items"u8, 2);
            builder.AppendWStringPackedStructFieldInfo("Title"u8);
            builder.AppendInt32PackedStructFieldInfo("Count"u8);
            builder.AppendPackedStructBuffer(itemsBuffer, itemsSize);

            Console.WriteLine($"TraceLogging write: {builder.EventWriteTransfer(traceLoggingProvider, Guid.NewGuid(), null)}");
        }
    }
    finally
    {
        data.Dispose();
        builder.Dispose();
    }

    // Each length counts the terminating null, so "alice" gives 6. fixed keeps the strings in
    // place while the write reads them.
    fixed (ushort* user = &StringMarshal.GetNotNullWStringPinnableReferenceAndLength("alice", out var userLength))
    fixed (ushort* action = &StringMarshal.GetNotNullWStringPinnableReferenceAndLength("login", out var actionLength))
    fixed (ushort* source = &StringMarshal.GetNotNullWStringPinnableReferenceAndLength("console", out var sourceLength))
    {
        var result = manifestProvider.WriteEvent(0, EventLevel.Informational, EventOpcode.Info, (EventTask)7, 0, userLength, user, 200, actionLength, action, sourceLength, source);
        Console.WriteLine($"Manifest write: {result}");
    }
}
