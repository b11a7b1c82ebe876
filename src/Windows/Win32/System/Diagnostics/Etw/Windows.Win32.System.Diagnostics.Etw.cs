/*
 * Declares the ETW enums, structs and callback signature that the telemetry code passes to native
 * calls, with field order and widths that mirror the Win32 layouts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Etw
{
    internal enum WINEVENT_LEVEL : byte
    {
        LOG_ALWAYS = 0,
        CRITICAL = 1,
        ERROR = 2,
        WARNING = 3,
        INFO = 4,
        VERBOSE = 5,
    }

    internal enum WINEVENT_OPCODE : byte
    {
        OPCODE_INFO = 0,
        OPCODE_START = 1,
        OPCODE_STOP = 2,
        OPCODE_DC_START = 3,
        OPCODE_DC_STOP = 4,
        OPCODE_EXTENSION = 5,
        OPCODE_REPLY = 6,
        OPCODE_RESUME = 7,
        OPCODE_SUSPEND = 8,
        OPCODE_SEND = 9,
        /// <summary>
        /// This value lies outside the 11–239 range left for caller-defined opcodes.
        /// </summary>
        OPCODE_RECEIVE = 240,
    }

    internal enum ENABLECALLBACK_ENABLED_STATE : uint
    {
        EVENT_CONTROL_CODE_DISABLE_PROVIDER = 0,
        EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1,
    }

    internal enum EVENT_INFO_CLASS
    {
        /// <summary>
        /// Passed by the provider to EventSetInformation when it registers its traits blob.
        /// </summary>
        EventProviderSetTraits = 2,
    }

    /// <summary>Win32 EVENT_DESCRIPTOR, 16 bytes.</summary>
    internal struct EVENT_DESCRIPTOR
    {
        internal ushort Id;
        internal byte Version;
        internal byte Channel;
        internal byte Level;
        internal byte Opcode;
        internal ushort Task;
        /// <summary>
        /// The 2+1+1+1+1+2 bytes before it place Keyword at offset 8, keeping it 8-byte aligned.
        /// </summary>
        internal ulong Keyword;
    }

    /// <summary>Win32 EVENT_DATA_DESCRIPTOR, 16 bytes.</summary>
    internal struct EVENT_DATA_DESCRIPTOR
    {
        /// <summary>
        /// A 64-bit field on every platform, so pointers are widened to ulong before being stored.
        /// </summary>
        internal ulong Ptr;
        internal uint Size;
        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            /// <summary>
            /// The builder stores 2 here for the traits descriptor and 1 for the metadata
            /// descriptor.
            /// </summary>
            [FieldOffset(0)]
            internal uint Reserved;
        }
    }

    /// <summary>Win32 EVENT_FILTER_DESCRIPTOR.</summary>
    internal struct EVENT_FILTER_DESCRIPTOR
    {
        internal ulong Ptr;
        internal uint Size;
        internal uint Type;
    }

    /// <summary>
    /// Signature of the enable callback; isEnabled tells enable from disable, and the pointer
    /// arguments are marked optional.
    /// </summary>
    [SuppressMessage("Interoperability", "CA1401:P/Invokes should not be visible")]
    [SuppressMessage("Interoperability", "CA1414:Mark Boolean P/Invoke arguments with MarshalAs")]
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal unsafe delegate void PENABLECALLBACK([In, Optional] Guid* sourceId, ENABLECALLBACK_ENABLED_STATE isEnabled, byte level, ulong matchAnyKeyword, ulong matchAllKeyword, [In, Optional] EVENT_FILTER_DESCRIPTOR* filterData, [Optional] void* callbackContext);
}
