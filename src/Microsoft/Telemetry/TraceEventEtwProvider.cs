/*
 * Registers an ETW provider under a given id, then attaches a traits blob that names the provider
 * and its group so TraceLogging consumers can resolve it. The blob is kept in Traits because each
 * event written through TraceEventBuilder pins it and points its first data descriptor at it.
 * Enablement state and level are read directly from the wrapped EventProvider.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Windows.Win32;
using Windows.Win32.System.Diagnostics.Etw;

namespace Microsoft.Telemetry
{
    public sealed partial class TraceEventEtwProvider : IDisposable
    {
        internal EventProvider EventProvider { get; }
        internal Guid GroupId { get; }
        internal string Name { get; }
        internal byte[] Traits { get; }

        public unsafe TraceEventEtwProvider(in Guid providerId, string name, in Guid groupId)
        {
            EventProvider = new EventProvider(providerId);
            Name = name;
            GroupId = groupId;
            Traits = SetupTraitsBuffer(name, in groupId);

            fixed (byte* pTraits = Traits)
            {
                // Registration has to happen first, because the handle tells ETW which provider
                // receives these traits.
                PInvoke.EventSetInformation(new REGHANDLE((long)EventProvider.RegistrationHandle), EVENT_INFO_CLASS.EventProviderSetTraits, pTraits, (uint)Traits.Length);
            }
        }

        /// <summary>
        /// Builds the provider traits blob: a UINT16 total size, the name in UTF-8 ending in a zero
        /// byte, then the provider group trait (UINT16 trait size, UINT8 type 1 and the group id).
        /// </summary>
        private static byte[] SetupTraitsBuffer(string name, in Guid groupId)
        {
            const ushort groupTraitSize = sizeof(ushort) + sizeof(byte) + 16;
            // For name "App": 2 size bytes + 3 name bytes + 1 zero byte = 6, and with the 19-byte
            // group trait the array is 25 bytes.
            var traitOffset = sizeof(ushort) + Encoding.UTF8.GetByteCount(name) + 1;
            var traits = new byte[traitOffset + groupTraitSize];

            Unsafe.WriteUnaligned(ref traits[0], (ushort)traits.Length);
            Encoding.UTF8.GetBytes(name, 0, name.Length, traits, sizeof(ushort));
            Unsafe.WriteUnaligned(ref traits[traitOffset], groupTraitSize);
            traits[traitOffset + sizeof(ushort)] = 1;
            // ToByteArray yields the 16 bytes that the trait size constant assumes.
            groupId.ToByteArray().CopyTo(traits, traitOffset + sizeof(ushort) + sizeof(byte));

            return traits;
        }

        public bool IsEnabled
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return EventProvider.IsEnabled;
            }
        }

        public System.Diagnostics.Tracing.EventLevel Level
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return EventProvider.Level;
            }
        }

        public void Dispose()
        {
            EventProvider?.Dispose();
        }
    }
}
