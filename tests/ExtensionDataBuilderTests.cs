/*
 * Checks three things. Pointers that ExtensionDataBuilder hands out stay readable while the
 * collector compacts the heap. A pooled array it takes goes back to ArrayPool on Dispose.
 * PackedStructArrayBuilder keeps its earlier contents as it grows.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Microsoft.Telemetry.Tests;

public class ExtensionDataBuilderTests
{
    [Fact]
    public unsafe void ValuesStayReadableAcrossCompactingCollections()
    {
        var data = ExtensionDataBuilder.Create();
        try
        {
            data.AppendInt32(42, out var value);
            data.AppendInt64(-7, out var other);
            // Each round fills the heap with garbage and forces a blocking, compacting gen-2
            // collection. It then allocates 0xEE-filled arrays, so a value kept in movable memory
            // would be read from a moved or overwritten spot.
            for (var round = 0; round < 5; round++)
            {
                Allocate(0);
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                Allocate(0xEE);
                Assert.Equal(42, *value);
                Assert.Equal(-7, *other);
            }
        }
        finally
        {
            data.Dispose();
        }

        // NoInlining keeps the arrays local to this call, so they are unreachable once it returns.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Allocate(byte fill)
        {
            var arrays = new byte[20_000][];
            for (var i = 0; i < arrays.Length; i++)
            {
                arrays[i] = new byte[100];
                arrays[i].AsSpan().Fill(fill);
            }

            GC.KeepAlive(arrays);
        }
    }

    [Fact]
    public unsafe void PooledByteArrayGoesBackToThePoolOnDispose()
    {
        var array = ArrayPool<byte>.Shared.Rent(3000);
        var data = ExtensionDataBuilder.Create();
        data.AppendPooledByteArray(array, out _);
        data.Dispose();

        // The shared pool hands the array just returned to the next rent of that size on this
        // thread. Getting the same instance back shows that Dispose returned it.
        Assert.Same(array, ArrayPool<byte>.Shared.Rent(3000));
    }

    [Fact]
    public void PackedStructArrayGrowsAndKeepsItsContents()
    {
        var records = PackedStructArrayBuilder.Create();
        try
        {
            for (var i = 0; i < 300; i++)
            {
                records.AppendInt32(i);
            }

            var buffer = records.DangerousWriteElementCountAndGetBuffer(300, out var size);
            // 300 Int32 values take 1200 bytes after the 2-byte count, 1202 in all. Element i
            // starts at byte 2 + 4i.
            Assert.Equal(2u + 300 * 4, size);
            Assert.Equal(300, BitConverter.ToUInt16(buffer));
            for (var i = 0; i < 300; i++)
            {
                Assert.Equal(i, BitConverter.ToInt32(buffer[(2 + i * 4)..]));
            }
        }
        finally
        {
            records.Dispose();
        }
    }
}
