#nullable enable

using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Microsoft.Telemetry.InteropServices;

namespace Microsoft.Telemetry;

#pragma warning disable CA1034 // Nested types should not be visible
/// <summary>
/// Stack-only builder that pins event field values so native code can read them by address; Dispose
/// must run to free the pins and return rented arrays.
/// </summary>
public ref struct ExtensionDataBuilder
#pragma warning restore CA1034 // Nested types should not be visible
{
    /// <summary>
    /// Cached <see cref="GCHandle"/> array used to initialize all the instances of the <see cref="ExtensionDataBuilder"/> type.
    /// </summary>
    private GCHandle[]? handleBuffer;

    /// <summary>
    /// Cached data buffer with custom blittable values to use.
    /// </summary>
    private byte[]? dataBuffer;

    /// <summary>
    /// Tracks a set of arrays being rented so that they can be appended to the pinned values if needed.
    /// </summary>
    private DataBufferNode? dataBufferNode;

    /// <summary>
    /// Tracks a set of pooled arrays being rented so that they can be appended to the pinned values if needed.
    /// </summary>
    private PooledDataBufferNode? pooledDataBufferNode;

    /// <summary>
    /// The slice from the current <see cref="GCHandle"/> array currently in use.
    /// </summary>
    private Span<GCHandle> handleSpan;

    /// <summary>
    /// The slice from the current data buffer currently in use.
    /// </summary>
    private Span<byte> dataSpan;

    /// <summary>
    /// The offset into <see cref="handleSpan"/> where to write the next <see cref="GCHandle"/> value, if any.
    /// </summary>
    private int handleOffset;

    /// <summary>
    /// The offset into <see cref="dataSpan"/> where to write the next data value, if any.
    /// </summary>
    private int dataOffset;

    /// <summary>
    /// Creates a new <see cref="ExtensionDataBuilder"/> instance with the specified state.
    /// </summary>
    /// <returns>An <see cref="ExtensionDataBuilder"/> instance ready to use.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ExtensionDataBuilder Create()
    {
        // Every field is assigned below, so no default initialization is needed.
        ExtensionDataBuilder dataBuilder;

        // Pool arrays can be larger than asked for, so the spans cover the whole rented length and
        // not just 32 or 1024.
        dataBuilder.handleSpan = dataBuilder.handleBuffer = ArrayPool<GCHandle>.Shared.Rent(32);
        dataBuilder.dataSpan = dataBuilder.dataBuffer = ArrayPool<byte>.Shared.Rent(1024);
        dataBuilder.dataBufferNode = null;
        dataBuilder.pooledDataBufferNode = null;
        dataBuilder.handleOffset = 0;
        dataBuilder.dataOffset = 0;

        // The first handle in the array we just rented will be used to track the handle array itself.
        // This is necessary to remove the overhead of checking wether or not we've created at least
        // one handle during the custom dispose. It also allows us to also exclude the initial buffer
        // array from the set of tracked handles used for length purposes.
        dataBuilder.AppendPinnableObject(dataBuilder.handleBuffer);

        // The first data buffer is pinned like the ones rented later, so the addresses handed out
        // for its values stay fixed until Dispose.
        dataBuilder.AppendPinnableObject(dataBuilder.dataBuffer);

        return dataBuilder;
    }

    /// <summary>
    /// Appends a <see langword="string"/> to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    /// <param name="length">The length of the resulting mapped value in <see cref="char"/> elements.</param>
    public unsafe void AppendWString(string value, out ushort* address, out uint length)
    {
        // A null string is written as an empty string, which still holds its terminating zero.
        value ??= "";

        AppendPinnableObject(value);

        // The pointer stays valid only because the string was pinned just above and stays pinned
        // until Dispose.
        address = (ushort*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(value.AsSpan()));
        // The length counts the terminating zero, so "abc" gives 4.
        length = (uint)(value.Length + 1);
    }

    /// <summary>
    /// Appends a <see langword="sbyte"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendInt8(sbyte value, out sbyte* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see langword="byte"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendUInt8(byte value, out byte* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see langword="short"/> to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendInt16(short value, out short* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see langword="ushort"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendUInt16(ushort value, out ushort* address) => AppendPinnableData(value, out address);


    /// <summary>
    /// Appends a <see langword="int"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendInt32(int value, out int* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see langword="uint"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendUInt32(uint value, out uint* address) => AppendPinnableData(value, out address);


    /// <summary>
    /// Appends a <see langword="long"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendInt64(long value, out long* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see langword="ulong"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendUInt64(ulong value, out ulong* address) => AppendPinnableData(value, out address);


    /// <summary>
    /// Appends a <see langword="float"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendFloat(float value, out float* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see langword="double"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendDouble(double value, out double* address) => AppendPinnableData(value, out address);


    /// <summary>
    /// Appends a <see langword="bool"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendBool(bool value, out bool* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see cref="Guid"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendGuid(Guid value, out Guid* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see cref="FileTime"/> value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendFileTime(FileTime value, out FileTime* address) => AppendPinnableData(value, out address);

    /// <summary>
    /// Appends a <see langword="byte"/>[] value to the data being tracked by the current instance.
    /// The input array is pooled and will be returned to the pool automatically when allocated data is released.
    /// The caller should never modify the array contents after it's passed to this method, or the effect of doing
    /// so is undefined.
    /// </summary>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    public unsafe void AppendPooledByteArray(byte[] value, out byte* address)
    {
        AppendPinnableObject(value);

        this.pooledDataBufferNode = new PooledDataBufferNode { DataBuffer = value, NextNode = this.pooledDataBufferNode };

        address = (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(value.AsSpan()));
    }

    /// <summary>
    /// Appends a custom blittable value to the data being tracked by the current instance.
    /// </summary>
    /// <typeparam name="T">The type of value to append.</typeparam>
    /// <param name="value">The value to append.</param>
    /// <param name="address">The resulting mapped address for the input value.</param>
    private unsafe void AppendPinnableData<T>(T value, out T* address)
        where T : unmanaged
    {
        // Values are packed one after another with no padding, which is why the write below is
        // unaligned.
        int dataSize = sizeof(T);

        // If the current buffer can't fit the new readonly span, rent a new one
        if (this.dataOffset + dataSize > this.dataSpan.Length)
        {
            // The full buffer is saved on the list before being replaced, so Dispose can still
            // return it while its pinned values stay readable.
            var oldBufferNode = new DataBufferNode { DataBuffer = this.dataBuffer!, NextNode = this.dataBufferNode };
            var newBuffer = ArrayPool<byte>.Shared.Rent(1024);

            // Ensure new array is protected
            this.AppendPinnableObject(newBuffer);

            // Track the new buffer and set it as the current one
            this.dataSpan = this.dataBuffer = newBuffer;
            // The rest of the old buffer is left empty; a value never spans two buffers.
            this.dataOffset = 0;
            this.dataBufferNode = oldBufferNode;
        }

        // The data buffer was pinned when it was added, so this address stays fixed until Dispose.
        ref byte r0 = ref MemoryMarshal.GetReference(this.dataSpan);
        ref byte r1 = ref Unsafe.Add(ref r0, this.dataOffset);

        Unsafe.WriteUnaligned(ref r1, value);

        address = (T*)Unsafe.AsPointer(ref r1);

        this.dataOffset += dataSize;
    }

    /// <summary>
    /// Appends a custom pinnable value to the data being tracked by the current instance.
    /// </summary>
    /// <param name="objectToPin">The pinnable object to keep alive.</param>
    private void AppendPinnableObject(object objectToPin)
    {
        // Make the handle buffer longer, if needed
        if (this.handleOffset >= this.handleSpan.Length)
        {
            // New capacity is the greater of one more than needed, twice the old length (capped at
            // the largest array length) and 256; for example 32 grows to 256 and 256 to 512.
            int minSize = (int)Math.Min(Math.Max(Math.Max((uint)this.handleOffset + 1, Math.Min((uint)this.handleBuffer!.Length * 2, 0x3fffffdfu /* Array.MaxOfLength */)), 256), int.MaxValue);
            var newBuffer = ArrayPool<GCHandle>.Shared.Rent(minSize);

            // Copy the existing handles to the new buffer
            this.handleSpan.CopyTo(newBuffer);

            // The old array is itself pinned by the first handle, and that handle is copied into
            // the new array, so it stays pinned after it goes back to the pool.
            var oldBuffer = this.handleBuffer;

            this.handleSpan = this.handleBuffer = newBuffer!;

            ArrayPool<GCHandle>.Shared.Return(oldBuffer!);
        }

        // Pinning fails for objects holding references; only strings and arrays of unmanaged
        // values are passed here.
        var handle = GCHandle.Alloc(objectToPin, GCHandleType.Pinned);

        this.handleSpan[this.handleOffset++] = handle;
    }

    /// <summary>
    /// Disposes all the pinned objects and releases the arrays being used.
    /// </summary>
    public void Dispose()
    {
        // The fields are copied and the instance reset first, so a second Dispose finds null
        // arrays and frees nothing twice.
        var handleBuffer = this.handleBuffer;
        int handleOffset = this.handleOffset;
        var dataBuffer = this.dataBuffer;
        var dataBufferNode = this.dataBufferNode;
        var pooledDataBufferNode = this.pooledDataBufferNode;

        this = default;

        if (handleBuffer is not null)
        {
            // Only the first handleOffset slots hold handles; the rest of the rented array may
            // hold stale values.
            var handles = handleBuffer.AsSpan(0, handleOffset);

            // Free all handles
            foreach (var handle in handles)
            {
                // The first handle pins the handle array itself, so freeing it here still leaves
                // the array usable until it is returned just below.
                handle.Free();
            }

            // Return the handles array
            ArrayPool<GCHandle>.Shared.Return(handleBuffer);
        }

        // Return the current data buffer
        if (dataBuffer is not null)
        {
            ArrayPool<byte>.Shared.Return(dataBuffer);
        }

        // Return all the extra data buffers
        while (dataBufferNode is not null)
        {
            ArrayPool<byte>.Shared.Return(dataBufferNode.DataBuffer);

            dataBufferNode = dataBufferNode.NextNode;
        }

        // Return all the extra pooled data buffers
        while (pooledDataBufferNode is not null)
        {
            ArrayPool<byte>.Shared.Return(pooledDataBufferNode.DataBuffer);

            pooledDataBufferNode = pooledDataBufferNode.NextNode;
        }
    }

    /// <summary>
    /// A node in a linked list of buffers of data being rented.
    /// </summary>
    private sealed class DataBufferNode
    {
        /// <summary>
        /// The buffer being rented.
        /// </summary>
        public required byte[] DataBuffer { get; init; }

        /// <summary>
        /// The next rented buffer, if any.
        /// </summary>
        public DataBufferNode? NextNode { get; init; }
    }

    /// <summary>
    /// A node in a linked list of pooled buffers of data being rented.
    /// </summary>
    private sealed class PooledDataBufferNode
    {
        /// <summary>
        /// The buffer being rented.
        /// </summary>
        public required byte[] DataBuffer { get; init; }

        /// <summary>
        /// The next rented buffer, if any.
        /// </summary>
        public PooledDataBufferNode? NextNode { get; init; }
    }
}
