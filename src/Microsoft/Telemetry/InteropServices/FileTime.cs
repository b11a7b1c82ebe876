/*
 * Splits a DateTime's Windows file time into the two 32-bit halves of a FILETIME, so it can be
 * passed by pointer as an event field.
 */
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.Telemetry.InteropServices
{
    public readonly struct FileTime
    {
        public readonly uint DwLowDateTime;
        public readonly uint DwHighDateTime;

        public FileTime(DateTime dateTime)
        {
            DwLowDateTime = DwHighDateTime = default;
            // Both fields are zeroed first so the struct is fully assigned before the 64-bit value
            // is written across them.
            Unsafe.WriteUnaligned(ref Unsafe.As<uint, byte>(ref DwLowDateTime), dateTime.ToFileTime());
        }

        public static implicit operator FileTime(DateTime dateTime)
        {
            return new FileTime(dateTime);
        }
    }
}
