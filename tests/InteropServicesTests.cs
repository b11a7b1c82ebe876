/*
 * Pins down how StringMarshal treats the terminator for wide strings and for code page 1252
 * strings, and how FileTime splits a file time into two 32-bit halves.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Telemetry.InteropServices;

namespace Microsoft.Telemetry.Tests;

public class InteropServicesTests
{
    [Fact]
    public void WideStringsCountTheirTerminator()
    {
        // The span holds only the characters, while the pinnable-reference forms count the
        // terminator. "ab" gives 3, and null or empty input gives a reference to the terminator
        // with length 1.
        Assert.Equal(new ushort[] { 'a', 'b' }, StringMarshal.GetNotNullWStringSpan("ab").ToArray());
        Assert.True(StringMarshal.GetNotNullWStringSpan(null!).IsEmpty);

        Assert.Equal('a', StringMarshal.GetNotNullWStringPinnableReferenceAndLength("ab".AsSpan(), out var length));
        Assert.Equal(3u, length);
        Assert.Equal(0, StringMarshal.GetNotNullWStringPinnableReferenceAndLength(ReadOnlySpan<char>.Empty, out length));
        Assert.Equal(1u, length);

        Assert.Equal('a', StringMarshal.GetNotNullWStringPinnableReferenceAndLength("ab", out length));
        Assert.Equal(3u, length);
        Assert.Equal(0, StringMarshal.GetNotNullWStringPinnableReferenceAndLength((string)null!, out length));
        Assert.Equal(1u, length);
    }

    [Fact]
    public void AnsiStringsUseCodePage1252()
    {
        // Code page 1252 is not available in .NET until this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        ref var text = ref StringMarshal.GetNotNullAnsiStringPinnableReferenceAndLength("café", out var length, out var rented);
        Assert.Equal(5u, length);
        // é is the single byte e9 in code page 1252, and the terminator brings the length to 5.
        Assert.Equal("636166e900", Etw.Hex(MemoryMarshal.CreateReadOnlySpan(ref text, 5)));
        // The call rents its buffer even for null input, and the caller must return it.
        ArrayPool<byte>.Shared.Return(rented);

        Assert.Equal(0, StringMarshal.GetNotNullAnsiStringPinnableReferenceAndLength(null!, out length, out rented));
        Assert.Equal(1u, length);
        ArrayPool<byte>.Shared.Return(rented);
    }

    [Fact]
    public void FileTimeHoldsTheFileTimeInItsHalves()
    {
        var dateTime = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        FileTime fileTime = dateTime;

        // Shifting the high half up 32 bits and ORing in the low half rebuilds the value
        // ToFileTime gives.
        Assert.Equal(dateTime.ToFileTime(), (long)((ulong)fileTime.DwHighDateTime << 32 | fileTime.DwLowDateTime));
    }
}
