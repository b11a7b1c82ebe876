using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Telemetry.InteropServices;

namespace Microsoft.Telemetry;

/// <summary>
/// Supports the efficient building of a packed struct array.
/// </summary>
public ref struct PackedStructArrayBuilder
{
    /// <summary>
    /// The pooled array stays owned by this builder until it is either handed out by
    /// DangerousWriteElementCountAndGetArray or returned to the pool by Dispose.
    /// </summary>
    private byte[] buffer;
    /// <summary>
    /// This span views the buffer and is what all writes go through. After a grow it must be
    /// replaced together with the buffer.
    /// </summary>
    private Span<byte> span;
    /// <summary>
    /// The next write position, which also equals the number of bytes used so far.
    /// </summary>
    private int offset;

    /// <summary>
    /// Creates a new packed struct array builder.
    /// </summary>
    /// <returns>The <see cref="PackedStructArrayBuilder"/>.</returns>
    public static PackedStructArrayBuilder Create()
    {
        var builder = default(PackedStructArrayBuilder);

        // The rented array may be larger than 1024 bytes. The span covers all of it, so growing
        // happens only once that full length is used up.
        builder.span = builder.buffer = ArrayPool<byte>.Shared.Rent(1024);

        // The first two bytes are held for the ushort element count, which is written only when
        // the buffer is taken.
        builder.offset = 2;

        return builder;
    }

    /// <summary>
    /// Appends a length-prefixed <see cref="ushort"/> string to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendWString(scoped ReadOnlySpan<ushort> value)
    {
        // The string is prefixed with its byte length stored as a ushort. Strings over 32767
        // characters wrap that prefix and produce a wrong length.
        var numberOfBytes = value.Length * 2;
        // Space is needed for the 2-byte prefix plus the data. For example, "abc" takes 2 + 6 = 8
        // bytes.
        var requiredSize = 2 + numberOfBytes;

        if (this.offset + requiredSize > this.span.Length)
        {
            this.GrowBuffer(requiredSize);
        }

        // References are taken only after any grow, so they point into the current buffer.
        ref var writeLocation = ref Unsafe.Add(ref MemoryMarshal.GetReference(this.span), this.offset);
        // For an empty span this reference is never read, because the copy length is zero.
        ref var valueBytes = ref Unsafe.As<ushort, byte>(ref MemoryMarshal.GetReference(value));

        // Writes are unaligned because values are tightly packed at arbitrary offsets.
        Unsafe.WriteUnaligned(ref writeLocation, (ushort)numberOfBytes);
        Unsafe.CopyBlockUnaligned(ref Unsafe.Add(ref writeLocation, 2), ref valueBytes, (uint)numberOfBytes);

        this.offset += requiredSize;
    }

    /// <summary>
    /// Appends an <see cref="sbyte"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendInt8(sbyte value)
        => this.Append(value);

    /// <summary>
    /// Appends a <see cref="byte"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendUInt8(byte value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="short"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendInt16(short value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="ushort"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendUInt16(ushort value)
         => this.Append(value);

    /// <summary>
    /// Appends an <see cref="int"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendInt32(int value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="uint"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendUInt32(uint value)
         => this.Append(value);

    /// <summary>
    /// Appends an <see cref="long"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendInt64(long value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="ulong"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendUInt64(ulong value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="float"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendFloat(float value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="double"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendDouble(double value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="bool"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendBool(bool value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="Guid"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendGuid(Guid value)
         => this.Append(value);

    /// <summary>
    /// Appends a <see cref="FileTime"/> to the packed struct array.
    /// </summary>
    /// <param name="value">The value.</param>
    public void AppendFileTime(FileTime value)
         => this.Append(value);

    /// <summary>
    /// Writes the raw in-memory bytes of the value with no padding. A bool takes one byte, and a
    /// Guid takes 16 in its native field layout.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe void Append<T>(T value)
        where T : unmanaged
    {
        var requiredSize = sizeof(T);

        if (this.offset + requiredSize > this.span.Length)
        {
            this.GrowBuffer(requiredSize);
        }

        Unsafe.WriteUnaligned(ref Unsafe.Add(ref MemoryMarshal.GetReference(this.span), this.offset), value);

        this.offset += requiredSize;
    }

    /// <summary>
    /// Gets a <see cref="ReadOnlySpan{T}"/> that contains the packed struct array.
    /// </summary>
    /// <remarks>
    /// Once this method is called, additional attempts
    /// at using this builder are undefined. The resulting
    /// span must be copied before calling other methods
    /// on this builder.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [UnscopedRef]
    public readonly ReadOnlySpan<byte> DangerousWriteElementCountAndGetBuffer(int numberOfElements, out uint sizeInBytes)
    {
        // The count is truncated to 16 bits, so it must stay below 65536. The returned span points
        // into pooled memory that Dispose gives back.
        Unsafe.WriteUnaligned(ref MemoryMarshal.GetReference(this.span), (ushort)numberOfElements);

        sizeInBytes = (uint)this.offset;

        return this.span.Slice(start: 0, length: this.offset);
    }

    /// <summary>
    /// Gets a byte array that contains the packed struct array.
    /// </summary>
    /// <remarks>
    /// Once this method is called, additional attempts
    /// at using this builder are undefined.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte[] DangerousWriteElementCountAndGetArray(int numberOfElements, out uint sizeInBytes)
    {
        // The array may be longer than sizeInBytes, so only the first sizeInBytes bytes are valid.
        Unsafe.WriteUnaligned(ref MemoryMarshal.GetReference(this.span), (ushort)numberOfElements);

        sizeInBytes = (uint)this.offset;

        var result = this.buffer;

        // Clearing the builder hands ownership of the array to the caller, so a later Dispose call
        // will not return it to the pool.
        this = default;

        return result;
    }

    /// <summary>
    /// Kept out of line so the frequent append path stays small when inlined.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowBuffer(int requestedSize)
        => TraceEventBuilder.GrowBuffer(requestedSize, this.offset, ref this.buffer, out this.span);

    /// <summary>
    /// Releases all resources that are used by the current instance.
    /// </summary>
    public void Dispose()
    {
        var result = this.buffer;

        // The builder is reset before the array is returned, so a second Dispose call is harmless.
        this = default;

        if (result != null)
        {
            ArrayPool<byte>.Shared.Return(result);
        }
    }
}
