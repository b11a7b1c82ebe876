using Microsoft.Telemetry.InteropServices;
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.System.Diagnostics.Etw;

namespace Microsoft.Telemetry
{
    // From documentation (EVENT_DESCRIPTOR):
    //
    // The semantics of the Version field are for you to define; typically, it is used to version the content of the manifest-based event. 
    // The Version field can be useful to a controller in matching an event to a particular XML definition.
    // Microsoft uses versioning only for classes of events that have evolved over time. Very few events need to be versioned. 
    // Because version 0 is the default value, it is recommended that you avoid using version 0.
    //
    // Our usage: We don't use this value, set it to zero.

    // From documentation (EVENT_DESCRIPTOR):
    // 
    // The semantics of the Level field are not defined by the producer of the events; 
    // the controller that enables the provider determines the semantics of the Level field.
    //
    // Our usage: We use same level semantics as defined by Microsoft.

    // From documentation (EVENT_DESCRIPTOR):
    //
    // The semantics of the Opcode field are for you to define. 
    // For information about predefined values see the predefined event opcodes in manifest-based events.
    //
    // Callers may set the OpCode field to values in the range 11 through 239. Windows reserves all other opcode values.
    // Opcode values in the range 11 through 239 may overlap with opcodes that are pre-defined in the .man file, 
    // but have different meanings. Controllers that extract the name of an opcode by searching the .man file might 
    // return an incorrect opcode name.
    //
    // Our usage: We use same opcode semantics as defined by Windows. When we need something else, we use the range
    // 11 through 239 as advised in the documentation.

    public ref struct TraceEventBuilder
    {
        /// <summary>
        /// Both buffers are rented from the shared ArrayPool and must be handed back through
        /// Dispose; after a grow, these fields point at the new array and the old one has already
        /// been returned.
        /// </summary>
        private byte[] metadataBuffer;
        private byte[] descriptorsBuffer;

        /// <summary>
        /// The spans always cover the whole array, which may be longer than what was asked for, so
        /// a bounds check must compare against the span length and never against a requested size.
        /// </summary>
        private Span<byte> metadataSpan;
        private Span<byte> descriptorsSpan;

        /// <summary>
        /// Bytes of metadata written so far. The first two bytes are kept for the total size, which
        /// is only filled in when the event is written.
        /// </summary>
        private int metadataOffset;
        /// <summary>
        /// Starts past two descriptor slots that are kept for the provider traits and the event
        /// metadata, and moves up by one descriptor per appended field or packed struct buffer.
        /// </summary>
        private int descriptorsOffset;

        private EVENT_DESCRIPTOR eventDescriptor;

        /// <summary>
        /// Rents both buffers and fills the event descriptor. The caller owns the result and must
        /// call Dispose, even when the event is never written, or the pooled arrays are not
        /// returned.
        /// </summary>
        public static unsafe TraceEventBuilder Create(ushort id, EventChannel channel, EventLevel level, EventOpcode opcode, EventTask task, EventKeywords keywords)
        {
            // Rough estimate for metadata buffer size: sum of
            // * Event name in UTF-8
            // * Tags = 3 bytes
            // * Sentinel = 1 byte
            // * Count = 1 byte
            // * For each field:
            //   * Length of the null terminated field name string
            //   * WString Type = 1 byte
            var estimatedMetadataBufferSize = 1024;

            var estimatedDescriptorBufferSize = 1024;

            var builder = default(TraceEventBuilder);
            builder.metadataSpan = builder.metadataBuffer = ArrayPool<byte>.Shared.Rent(estimatedMetadataBufferSize);
            builder.descriptorsSpan = builder.descriptorsBuffer = ArrayPool<byte>.Shared.Rent(estimatedDescriptorBufferSize);
            builder.metadataOffset = 0;
            // Slot 0 is later set to the provider traits and slot 1 to the metadata, so appended
            // field data always starts at slot 2.
            builder.descriptorsOffset = sizeof(EVENT_DATA_DESCRIPTOR) * 2; // Two times for consumer controlled buffer and cannot and __must not__ be filled by us.

            CreateEventDescriptor(id, (byte)channel, (WINEVENT_LEVEL)level, (WINEVENT_OPCODE)opcode, (ushort)task, (ulong)keywords, out builder.eventDescriptor);

            return builder;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void CreateEventDescriptor(ushort id, byte channel, WINEVENT_LEVEL level, WINEVENT_OPCODE opcode, ushort task, ulong keyword, out EVENT_DESCRIPTOR eventDescriptor)
        {
            eventDescriptor.Id = id;
            // Version stays 0 for every event, as the file header says.
            eventDescriptor.Version = 0;
            eventDescriptor.Channel = channel;
            eventDescriptor.Level = (byte)level;
            eventDescriptor.Opcode = (byte)opcode;
            eventDescriptor.Task = task;
            eventDescriptor.Keyword = keyword;
        }

        /// <summary>
        /// Asks the registered provider whether a session wants this event's level and keywords, so
        /// that callers can skip building the fields.
        /// </summary>
        public readonly bool IsEnabledFor(TraceEventEtwProvider provider)
        {
            return provider.EventProvider.IsEventEnabled(eventDescriptor);
        }

        /// <summary>
        /// The minimal amount of Event calls required to log an event is to
        /// 1. add event tags and event name: <see cref="AppendEventTagAndName(EventTags, ReadOnlySpan{byte})"/>
        /// 2. call <see cref="EventWriteTransfer(TraceEventEtwProvider, Guid?, Guid?)"/>
        /// </summary>
        /// <param name="eventTags">
        /// Tags that modify the semantics of the Event. (Microsoft::Diagnostics::Tracing tags)
        /// Only the lower 28 bits are supported.
        /// </param>
        /// <param name="eventNameUtf8">
        /// UTF-8 encoded name of the event.
        /// Specify a unique name each different events. 
        /// </param>
        public void AppendEventTagAndName(EventTags eventTags, scoped ReadOnlySpan<byte> eventNameUtf8)
        {
            // The event tag follows the 2 bytes size field of the metadata
            const int eventTagStart = 2;

            // Event tag, 1, 2 or 4 bytes: Microsoft::Diagnostics::Tracing EventTag
            var eventTag = (uint)eventTags;
            // The tag bits can only lie in bits 0 to 27. The smallest encoding that holds every
            // set bit is chosen: 1 byte for bits 21 to 27, 2 bytes when bits 14 to 20 are also
            // used, and 4 bytes otherwise.
            var writtenEventTagLength = 0u;
            // Zero tags also take this branch and write a single 0 byte.
            if ((eventTag & 0x0FE00000u) == eventTag)
            {
                // Case 1, 1 byte tag
                const uint eventTagSize = sizeof(byte);
                writtenEventTagLength = eventTagSize;
                ref var spaceForEventTag = ref MemoryMarshal.GetReference(metadataSpan);
                ref var spaceForEventTagStart = ref Unsafe.Add(ref spaceForEventTag, eventTagStart);
                // Example: a tag of 0x00200000 is shifted down to 0x01 and written as one byte.
                var oneByteTag = (byte)((eventTag & 0x0FE00000u) >> 21);
                Unsafe.WriteUnaligned(ref spaceForEventTagStart, oneByteTag);
            }
            else if ((eventTag & 0x0FFFC000u) == eventTag)
            {
                // Case 2, 2 bytes tag (high bit set) 
                const uint eventTagSize = sizeof(byte) * 2;
                writtenEventTagLength = eventTagSize;
                ref var spaceForEventTag = ref MemoryMarshal.GetReference(metadataSpan);
                ref var spaceForEventTagStart = ref Unsafe.Add(ref spaceForEventTag, eventTagStart);
                // The low byte holds bits 21 to 27 with 0x80 set to mark that another byte
                // follows. Bits 14 to 20 are shifted into the second byte's low seven bits.
                var twoByteTag = (ushort)(0x80u | (eventTag & 0x0FE00000u) >> 21 | (eventTag & 0x001FC000u) >> 6);

                Unsafe.WriteUnaligned(ref spaceForEventTagStart, twoByteTag);
            }
            else if ((eventTag & 0x0FFFFFFFu) == eventTag)
            {
                // Case 3, 4 bytes tag (high bit set, extension bit set
                const uint eventTagSize = sizeof(byte) * 4;
                writtenEventTagLength = eventTagSize;
                ref var spaceForEventTag = ref MemoryMarshal.GetReference(metadataSpan);
                ref var spaceForEventTagStart = ref Unsafe.Add(ref spaceForEventTag, eventTagStart);
                // Each of the four bytes carries 7 tag bits, highest group first. Bit 7 is set in
                // the first three bytes so a reader keeps going, and is clear in the last byte.
                var fourByteTag = (
                    0x00808080u
                    | (eventTag & 0x0FE00000u) >> 21 
                    | (eventTag & 0x001FC000u) >> 6
                    | (eventTag & 0x00003F80u) << 9 
                    | (eventTag & 0x0000007Fu) << 24
                );

                Unsafe.WriteUnaligned(ref spaceForEventTagStart, fourByteTag);
            } 
            else
            {
                // Any tag bit in 28 to 31 lands here. The helper returns a uint only so that this
                // branch can assign it; it always throws.
                writtenEventTagLength = ThrowArgumentOutOfRangeExceptionForEventTags(eventTag);
            }

            // This call assumes the metadata is empty: it skips the two size bytes plus the tag
            // bytes. The tag is written without a capacity check, which relies on the rented
            // metadata buffer being at least 6 bytes long.
            metadataOffset += eventTagStart + (int)writtenEventTagLength;

            AppendMetadataTextAsUtf8(eventNameUtf8);

            static uint ThrowArgumentOutOfRangeExceptionForEventTags(uint eventTag)
            {
                throw new ArgumentOutOfRangeException(nameof(eventTag), String.Format("The event tag 0x{0:X8} is invalid.", eventTag));
            }
        }

        /// <summary>
        /// Length counts UTF-16 code units, null terminator included, so the descriptor covers
        /// length * 2 bytes. Example: "ab" plus its terminator gives 3 units and 6 bytes.
        /// </summary>
        public unsafe void AppendWStringKeyValuePair(ushort* value, uint length, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(1);
            AppendDescriptor(value, length * 2u);
        }

        public unsafe void AppendInt32KeyValuePair(int* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(7);
            AppendDescriptor(value, sizeof(int));
        }

        public unsafe void AppendInt8KeyValuePair(sbyte* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(3);
            AppendDescriptor(value, sizeof(sbyte));
        }

        public unsafe void AppendUInt8KeyValuePair(byte* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(4);
            AppendDescriptor(value, sizeof(byte));
        }

        public unsafe void AppendInt16KeyValuePair(short* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(5);
            AppendDescriptor(value, sizeof(short));
        }

        public unsafe void AppendUInt16KeyValuePair(ushort* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(6);
            AppendDescriptor(value, sizeof(ushort));
        }

        public unsafe void AppendUInt32KeyValuePair(uint* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(8);
            AppendDescriptor(value, sizeof(uint));
        }

        public unsafe void AppendInt64KeyValuePair(long* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(9);
            AppendDescriptor(value, sizeof(long));
        }

        public unsafe void AppendUInt64KeyValuePair(ulong* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(10);
            AppendDescriptor(value, sizeof(ulong));
        }

        public unsafe void AppendFloatKeyValuePair(float* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(11);
            AppendDescriptor(value, sizeof(float));
        }

        public unsafe void AppendDoubleKeyValuePair(double* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(12);
            AppendDescriptor(value, sizeof(double));
        }

        public unsafe void AppendBoolKeyValuePair(bool* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            // 132 has the high bit set, so another byte follows, and here that byte is 3. The
            // value is sent as a 1-byte bool.
            AppendMetadataByte(132);
            AppendMetadataByte(3);
            AppendDescriptor(value, sizeof(bool));
        }

        public unsafe void AppendGuidKeyValuePair(Guid* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(15);
            AppendDescriptor(value, (uint)sizeof(Guid));
        }

        public unsafe void AppendFileTimeKeyValuePair(FileTime* value, scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(17);
            AppendDescriptor(value, (uint)sizeof(FileTime));
        }

        /// <summary>
        ///  TraceLogging provider-side metadata.
        /// </summary>
        /// <param name="nameUtf8">Name of the Group parameter in UTF-8.</param>
        /// <param name="count">
        /// Count of nested parameters following the Group parameter definition.
        /// Use <see cref="AppendWStringPackedStructFieldInfo(ReadOnlySpan{byte})"/> &hellip; to add corresponding nested parameters.
        /// </param>
        public void AppendParametersGroup(scoped ReadOnlySpan<byte> nameUtf8, byte count)
        {
            // The next count fields that are appended are nested under this name. The count is not
            // checked against the fields that actually follow.
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(152);
            AppendMetadataByte(count);
        }

        /// <summary>
        ///  TraceLogging provider-side metadata.
        /// </summary>
        /// <param name="nameUtf8">Name of this PackedStruct array</param>
        /// <param name="count">
        /// Count of PackedStructs in this array.
        /// Use <see cref="AppendPackedStructBuffer(void*, uint)"/> to add corresponding descriptors/data.
        ///
        /// The description of the PackedStructs will be drawn from the first descriptor that follows the array definition so additional
        /// instances of this type of PackedStruct will be only serialize their data into the serialized descriptor array.
        /// </param>
        public void AppendPackedStructArray(scoped ReadOnlySpan<byte> nameUtf8, byte count)
        {
            // No descriptor is added here: each record's data comes later as one
            // AppendPackedStructBuffer call, using the field layout that follows this definition.
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(216);
            AppendMetadataByte(count);
        }

        #region Append PackedStruct Field

        /// <summary>
        /// These field-info methods write metadata only. The values are supplied together as a raw
        /// buffer through AppendPackedStructBuffer, so their layout must match the order and types
        /// declared here.
        /// </summary>
        public void AppendWStringPackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(22);
        }

        public void AppendInt32PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(7);
        }

        public void AppendInt8PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(3);
        }

        public void AppendUInt8PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(4);
        }

        public void AppendInt16PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(5);
        }

        public void AppendUInt16PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(6);
        }

        public void AppendUInt32PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(8);
        }

        public void AppendInt64PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(9);
        }

        public void AppendUInt64PackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(10);
        }

        public void AppendFloatPackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(11);
        }

        public void AppendDoublePackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(12);
        }

        public void AppendBoolPackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(132);
            AppendMetadataByte(3);
        }

        public void AppendGuidPackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(15);
        }

        public void AppendFileTimePackedStructFieldInfo(scoped ReadOnlySpan<byte> nameUtf8)
        {
            AppendMetadataTextAsUtf8(nameUtf8);
            AppendMetadataByte(17);
        }
        #endregion

        public unsafe void AppendPackedStructBuffer(void* data, uint size)
        {
            AppendDescriptor(data, size);
        }

        /// <summary>
        /// The traits array and the metadata are pinned for the whole native call, because the
        /// descriptors hold raw addresses into them. Returns the Win32 error code; 0 means success.
        /// </summary>
        public readonly unsafe uint EventWriteTransfer(TraceEventEtwProvider provider, Guid? activityId, Guid? relatedActivityId)
        {
            fixed (byte* pTraits = provider.Traits)
            {
                // Calling this writes the final metadata size into its first two bytes. It must
                // run before the descriptors are built, because descriptor 1 reads that size back.
                fixed (byte* pMetadata = &DangerousGetEventMetadataInfo().GetPinnableReference())
                {
                    // EventWriteTransfer uses this buffer, _must not_ go out of scope before EventWriteTransfer has finished!
                    var eventDataDescriptors = DangerousGetEventDataDescriptors(pTraits, pMetadata);

                    // uint Err = EventWrite:
                    // This function returns ERROR_SUCCESS if the event is written successfully, or an error code if an error occurs.
                    // The provider implementation of the DD_EventOperations::WriteEvent function determines error codes.
                    return PInvoke.EventWriteTransfer(new REGHANDLE((long)provider.EventProvider.RegistrationHandle), eventDescriptor, activityId, relatedActivityId, eventDataDescriptors);
                }
            }
        }

        /// <summary>
        /// The fields are copied out and the struct is reset before the arrays go back to the pool,
        /// so that later calls on this builder fail on empty spans instead of writing into arrays
        /// that someone else has rented. A second call finds nulls and does nothing.
        /// </summary>
        public void Dispose()
        {
            // Pass references to byte arrays to the builder
            var cachedMetadataBuffer = metadataBuffer;
            var cachedDescriptorsBuffer = descriptorsBuffer;

            // Clear all fields in the builder, preventing other users from reaching the byte arrays
            this = default;

            // Return byte arrays to the allocator
            if (cachedMetadataBuffer is not null)
            {
                ArrayPool<byte>.Shared.Return(cachedMetadataBuffer);
            }

            if (cachedDescriptorsBuffer is not null)
            {
                ArrayPool<byte>.Shared.Return(cachedDescriptorsBuffer);
            }
        }

        [SuppressMessage("Compiler", "CA1822:Mark members as static")]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [UnscopedRef]
        private readonly ReadOnlySpan<byte> DangerousGetEventMetadataInfo()
        {
            // Update size field of finished metadata buffer
            ref var spaceForMetadataSize = ref MemoryMarshal.GetReference(metadataSpan);
            // The size is stored as a ushort, so metadata beyond 65535 bytes would wrap around.
            Unsafe.WriteUnaligned(ref spaceForMetadataSize, (ushort)metadataOffset);

            return metadataSpan.Slice(0, metadataOffset);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [UnscopedRef]
        private readonly unsafe Span<EVENT_DATA_DESCRIPTOR> DangerousGetEventDataDescriptors(byte* traitsData, byte* metadata)
        {
            // Every slot up to descriptorsOffset is covered, including the two kept at the front,
            // which are filled in below.
            var descriptors = MemoryMarshal.Cast<byte, EVENT_DATA_DESCRIPTOR>(descriptorsSpan.Slice(0, descriptorsOffset));

            descriptors[0].Ptr = (ulong)traitsData;
            // The size is read from the ushort at the start of each blob. This requires the traits
            // buffer and the metadata both to begin with their own total length.
            descriptors[0].Size = *(ushort*)traitsData;
            // Reserved marks how this data is used: 2 marks the provider traits and 1 marks the
            // event metadata, while the field descriptors keep the value given by
            // EventDataDescCreate.
            descriptors[0].Anonymous.Reserved = 2;

            descriptors[1].Ptr = (ulong)metadata;
            descriptors[1].Size = *(ushort*)metadata;
            descriptors[1].Anonymous.Reserved = 1;

            return descriptors;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AppendMetadataTextAsUtf8(scoped ReadOnlySpan<byte> textUtf8)
        {
            // Example: the name "id" takes 3 bytes, because of the trailing 0 byte.
            var textWithNullLength = textUtf8.Length + 1;

            if (metadataOffset + textWithNullLength > metadataSpan.Length)
            {
                GrowMetadataBuffer(textWithNullLength);
            }

            // The copy goes into metadataBuffer, which is safe only because GrowBuffer always
            // keeps the array and the span pointing at the same storage.
            textUtf8.CopyTo(metadataBuffer.AsSpan(metadataOffset));
            metadataSpan[metadataOffset + textUtf8.Length] = 0; // Null-terminator
            metadataOffset += textWithNullLength;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void AppendMetadataByte(byte value)
        {
            if (metadataOffset + 1 > metadataSpan.Length)
            {
                GrowMetadataBuffer(1);
            }

            metadataSpan[metadataOffset++] = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private unsafe void AppendDescriptor(void* data, uint size)
        {
            if (descriptorsOffset + sizeof(EVENT_DATA_DESCRIPTOR) > descriptorsSpan.Length)
            {
                GrowDescriptorsBuffer(sizeof(EVENT_DATA_DESCRIPTOR));
            }

            // The descriptor is written in place into the byte buffer, with no alignment
            // requirement on the offset.
            PInvoke.EventDataDescCreate(out Unsafe.As<byte, EVENT_DATA_DESCRIPTOR>(ref descriptorsSpan[descriptorsOffset]), data, size);
            descriptorsOffset += sizeof(EVENT_DATA_DESCRIPTOR);
        }

        /// <summary>
        /// Growing is kept out of line so that the inlined append paths stay small.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GrowMetadataBuffer(int requestedSize)
        {
            GrowBuffer(requestedSize, metadataOffset, ref metadataBuffer, out metadataSpan);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GrowDescriptorsBuffer(int requestedSize)
        {
            GrowBuffer(requestedSize, descriptorsOffset, ref descriptorsBuffer, out descriptorsSpan);
        }

        /// <summary>
        /// Copies the first offset bytes into a larger rented array, then returns the old one. Any
        /// span that was taken from the old buffer is stale after this call.
        /// </summary>
        internal static void GrowBuffer(int requestedSize, int offset, scoped ref byte[] buffer, out Span<byte> span)
        {
            // ArrayPool guarantees that the returned buffer at least has the requested size.
            // In some cases the array comes from a bucket of even bigger arrays.
            // This means we can request a buffer of a certain size, don't use the whole array
            // and still fail because the actual array is bigger than expected and overflows our fields!
            var requiredSize = (int)Math.Min(
                Math.Max( // No point renting an array that's too small
                    Math.Max( // No point renting an array of the same size
                        (uint)(offset + requestedSize),
                        Math.Min((uint)(buffer.Length * 2), 0x3FFFFFDF)), // Assume a smaller size of the returned buffer than Int32.MaxValue
                    256),
                Int32.MaxValue);

            var largerBuffer = ArrayPool<byte>.Shared.Rent(requiredSize);
            // Only the bytes written so far are copied; the rest of the new array holds whatever
            // was left in the pool.
            buffer.AsSpan(0, offset).CopyTo(largerBuffer);

            var originalBuffer = buffer;
            span = buffer = largerBuffer;

            if (originalBuffer is not null)
            {
                ArrayPool<byte>.Shared.Return(originalBuffer);
            }
        }
    }
}
