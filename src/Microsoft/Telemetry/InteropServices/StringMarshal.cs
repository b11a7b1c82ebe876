/*
 * Returns a reference to the first UTF-16 or Windows-1252 code unit of a string, together with a
 * length that counts a trailing zero terminator, so callers can pin it and pass pointer and size
 * to native APIs. Null or empty input falls back to String.Empty, whose in-memory terminator gives
 * a zero string one unit long. The ANSI path encodes into a pooled array that is handed to the
 * caller, who must return it to ArrayPool<byte>.Shared.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Telemetry.InteropServices
{
    public static unsafe class StringMarshal
    {
        /// <summary>
        /// Created lazily on the first ANSI conversion and reused afterwards.
        /// </summary>
        private static Encoding windows1252Encoding;

        /// <summary>
        /// Use <see cref="GetNotNullWStringPinnableReferenceAndLength(ReadOnlySpan{char}, out uint)"/> instead, if you pass in validated non-null/empty spans.
        /// </summary>
        public static ReadOnlySpan<ushort> GetNotNullWStringSpan(string text)
        {
            var realOrFallbackText = text ?? String.Empty;
            var realOrFallbackSpan = realOrFallbackText.AsSpan();

            // Reinterprets the chars as ushorts without copying; null text yields an empty span.
            return MemoryMarshal.Cast<char, ushort>(realOrFallbackSpan);
        }

        public static ref ushort GetNotNullWStringPinnableReferenceAndLength(ReadOnlySpan<char> span, out uint length)
        {
            if (span.IsEmpty)
            {
                length = 1; // Null terminator (0x00, 0x00)

                var fallbackSpan = String.Empty.AsSpan();
                return ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(fallbackSpan));
            }
            else
            {
                // For "ab" this gives 3: two chars plus the terminator.
                length = (uint)span.Length + 1;
                return ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(span));
            }
        }

        public static ref ushort GetNotNullWStringPinnableReferenceAndLength(string text, out uint length)
        {
            if (text is null)
            {
                length = 1; // Null terminator (0x00, 0x00)

                var fallbackSpan = String.Empty.AsSpan();
                return ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(fallbackSpan));
            }
            else
            {
                length = (uint)text.Length + 1;
                var textSpan = text.AsSpan();
                return ref Unsafe.As<char, ushort>(ref MemoryMarshal.GetReference(textSpan));
            }
        }

        public static ref byte GetNotNullAnsiStringPinnableReferenceAndLength(string text, out uint length, out byte[] rentedArray)
        {
            if (text is null)
            {
                length = 1;
                rentedArray = ArrayPool<byte>.Shared.Rent(0);

                var fallbackSpan = String.Empty.AsSpan();
                return ref Unsafe.As<char, byte>(ref MemoryMarshal.GetReference(fallbackSpan));
            }
            else
            {
                windows1252Encoding ??= Encoding.GetEncoding(1252);

                // One extra byte holds the zero; the pool may hand back a larger array.
                rentedArray = ArrayPool<byte>.Shared.Rent(text.Length + 1);

                fixed (char* pText = text)
                fixed (byte* pRentedArray = rentedArray)
                {
                    // Windows-1252 encodes one byte per char, so text.Length bytes fill exactly
                    // the space before the terminator.
                    windows1252Encoding.GetBytes(pText, text.Length, pRentedArray, text.Length);
                    pRentedArray[text.Length] = 0; // Null-termination
                }

                length = (uint)text.Length + 1;
                return ref MemoryMarshal.GetReference(rentedArray.AsSpan());
            }
        }
    }
}
