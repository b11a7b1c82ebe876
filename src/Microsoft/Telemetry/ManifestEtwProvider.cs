using System;
using System.Diagnostics.Tracing;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.System.Diagnostics.Etw;
using Windows.Win32.Foundation;

namespace Microsoft.Telemetry;

/// <summary>
/// Provides support for controlling event outputs for applications that implement the event tracing mechanism.
/// </summary>
public sealed class ManifestEtwProvider : IDisposable
{
    /// <summary>
    /// Wraps the registration handle and the enabled state. Events are written through the native
    /// EventWriteTransfer call using this handle, not through the provider's own write methods.
    /// </summary>
    private readonly EventProvider provider;

    /// <summary>
    /// Initializes an instance of the <see cref="ManifestEtwProvider"/> class.
    /// </summary>
    /// <param name="providerId">The provider ID.</param>
    /// <exception cref="Exception">
    /// An error occurred trying to register the provider.
    /// <br/>-or-<br/>
    /// The event provider is already registered.
    /// </exception>
    public ManifestEtwProvider(in Guid providerId)
    {
        this.provider = new EventProvider(providerId);
    }

    /// <summary>
    /// Gets a value that indicates whether the event provider is enabled.
    /// </summary>
    public bool IsEnabled
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => this.provider.IsEnabled;
    }

    /// <summary>
    /// Gets the level of the event provider.
    /// </summary>
    public EventLevel Level
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => this.provider.Level;
    }

    /// <summary>
    /// Writes an event.
    /// </summary>
    /// <param name="channel">The mapped channel value.</param>
    /// <param name="level">A level value.</param>
    /// <param name="opcode">An operation code value.</param>
    /// <param name="task">A task value.</param>
    /// <param name="keyword">One or more predefined keyword values.</param>
    /// <param name="arg0Length">The <paramref name="arg0"/> length.</param>
    /// <param name="arg0">The first argument.</param>
    /// <param name="arg1">The second argument.</param>
    /// <param name="arg2Length">The <paramref name="arg2"/> length.</param>
    /// <param name="arg2">The third argument.</param>
    /// <param name="arg3Length">The <paramref name="arg3"/> length.</param>
    /// <param name="arg3">The fourth argument.</param>
    /// <param name="activityId">A unique ID for the related activity being performed.</param>
    /// <param name="parentActivityId">A unique ID for the parent activity.</param>
    /// <returns>A value that indicates success or failure.</returns>
    public unsafe uint WriteEvent
    (
        byte channel,
        EventLevel level,
        EventOpcode opcode,
        EventTask task,
        ulong keyword,
        uint arg0Length,
        ushort* arg0,
        uint arg1,
        uint arg2Length,
        ushort* arg2,
        uint arg3Length,
        ushort* arg3,
        Guid? activityId = default,
        Guid? parentActivityId = default)
    {
        // A zero handle means registration did not succeed or has ended. Writing is skipped, and
        // the call reports success so callers need not tell this case apart from a disabled event.
        if (this.provider.RegistrationHandle == 0UL)
        {
            return W32Error.ERROR_SUCCESS;
        }

        // The task value doubles as the event id in this overload. For example, task 12 produces
        // event id 12 and task 12.
        CreateEventDescriptor((ushort)task, channel, (WINEVENT_LEVEL)level, (WINEVENT_OPCODE)opcode, task, keyword, out var eventDescriptor);

        // Checking the full descriptor (level, keyword and channel) before building any payload
        // keeps disabled events down to this one test and no native write.
        if (!this.provider.IsEventEnabled(eventDescriptor))
        {
            return W32Error.ERROR_SUCCESS;
        }

        const int eventDataCount = 5;
        // Slot 0 is reserved and is filled in EventWriteTransfer with an empty descriptor. Payload
        // fields therefore start at index 1, so the count is the number of arguments plus one.
        Span<EVENT_DATA_DESCRIPTOR> eventData = stackalloc EVENT_DATA_DESCRIPTOR[eventDataCount];

        // String lengths are given in UTF-16 code units and are turned into bytes here. For
        // example, 5 characters become 10 bytes. No terminator is added, so the length alone marks
        // where the text ends.
        PInvoke.EventDataDescCreate(out eventData[1], arg0, arg0Length * sizeof(ushort));
        // The address of the by-value parameter is valid only during this call. That is fine,
        // because the native write reads the data before returning.
        PInvoke.EventDataDescCreate(out eventData[2], &arg1, sizeof(uint));
        PInvoke.EventDataDescCreate(out eventData[3], arg2, arg2Length * sizeof(ushort));
        PInvoke.EventDataDescCreate(out eventData[4], arg3, arg3Length * sizeof(ushort));

        // Activity IDs pass through unchanged. When they are null, the native call applies its own
        // defaults.
        return EventWriteTransfer(eventDescriptor, activityId, parentActivityId, eventData);
    }

    /// <summary>
    /// Writes an event.
    /// </summary>
    /// <param name="channel">The mapped channel value.</param>
    /// <param name="level">A level value.</param>
    /// <param name="opcode">An operation code value.</param>
    /// <param name="task">A task value.</param>
    /// <param name="keyword">One or more predefined keyword values.</param>
    /// <param name="arg0">The first argument.</param>
    /// <param name="arg1Length">The <paramref name="arg1"/> length.</param>
    /// <param name="arg1">The second argument.</param>
    /// <param name="arg2">The third argument.</param>
    /// <param name="arg3Length">The <paramref name="arg3"/> length.</param>
    /// <param name="arg3">The fourth argument.</param>
    /// <param name="arg4Length">The <paramref name="arg4"/> length.</param>
    /// <param name="arg4">The fifth argument.</param>
    /// <param name="activityId">A unique ID for the related activity being performed.</param>
    /// <param name="parentActivityId">A unique ID for the parent activity.</param>
    /// <returns>A value that indicates success or failure.</returns>
    public unsafe uint WriteEvent
    (
        byte channel,
        EventLevel level,
        EventOpcode opcode,
        EventTask task,
        ulong keyword,
        int arg0,
        uint arg1Length,
        ushort* arg1,
        uint arg2,
        uint arg3Length,
        ushort* arg3,
        uint arg4Length,
        ushort* arg4,
        Guid? activityId = default,
        Guid? parentActivityId = default)
    {
        if (this.provider.RegistrationHandle == 0UL)
        {
            return W32Error.ERROR_SUCCESS;
        }

        CreateEventDescriptor((ushort)task, channel, (WINEVENT_LEVEL)level, (WINEVENT_OPCODE)opcode, task, keyword, out var eventDescriptor);

        if (!this.provider.IsEventEnabled(eventDescriptor))
        {
            return W32Error.ERROR_SUCCESS;
        }

        // This overload takes one more argument than the first, so it needs six slots: reserved
        // slot 0 plus five fields.
        const int eventDataCount = 6;
        Span<EVENT_DATA_DESCRIPTOR> eventData = stackalloc EVENT_DATA_DESCRIPTOR[eventDataCount];

        PInvoke.EventDataDescCreate(out eventData[1], arg1, arg1Length * sizeof(ushort));
        PInvoke.EventDataDescCreate(out eventData[2], &arg2, sizeof(uint));
        PInvoke.EventDataDescCreate(out eventData[3], arg3, arg3Length * sizeof(ushort));
        PInvoke.EventDataDescCreate(out eventData[4], arg4, arg4Length * sizeof(ushort));
        // The int that comes first in the parameter list is written as the last payload field. The
        // field order must match the event manifest, not the parameter order.
        PInvoke.EventDataDescCreate(out eventData[5], &arg0, sizeof(int));

        return EventWriteTransfer(eventDescriptor, activityId, parentActivityId, eventData);
    }

    /// <summary>
    /// Writes an event.
    /// </summary>
    /// <param name="channel">The mapped channel value.</param>
    /// <param name="level">A level value.</param>
    /// <param name="opcode">An operation code value.</param>
    /// <param name="task">A task value.</param>
    /// <param name="keyword">One or more predefined keyword values.</param>
    /// <param name="arg0Length">The <paramref name="arg0"/> length.</param>
    /// <param name="arg0">The first argument.</param>
    /// <param name="arg1Length">The <paramref name="arg1"/> length.</param>
    /// <param name="arg1">The second argument.</param>
    /// <param name="arg2">The third argument.</param>
    /// <param name="arg3Length">The <paramref name="arg3"/> length.</param>
    /// <param name="arg3">The fourth argument.</param>
    /// <param name="arg4Length">The <paramref name="arg4"/> length.</param>
    /// <param name="arg4">The fifth argument.</param>
    /// <param name="activityId">A unique ID for the related activity being performed.</param>
    /// <param name="parentActivityId">A unique ID for the parent activity.</param>
    /// <returns>A value that indicates success or failure.</returns>
    public unsafe uint WriteEvent
    (
        byte channel,
        EventLevel level,
        EventOpcode opcode,
        EventTask task,
        ulong keyword,
        uint arg0Length,
        ushort* arg0,
        uint arg1Length,
        ushort* arg1,
        uint arg2,
        uint arg3Length,
        ushort* arg3,
        uint arg4Length,
        ushort* arg4,
        Guid? activityId = default,
        Guid? parentActivityId = default)
    {
        if (this.provider.RegistrationHandle == 0UL)
        {
            return W32Error.ERROR_SUCCESS;
        }

        CreateEventDescriptor((ushort)task, channel, (WINEVENT_LEVEL)level, (WINEVENT_OPCODE)opcode, task, keyword, out var eventDescriptor);

        if (!this.provider.IsEventEnabled(eventDescriptor))
        {
            return W32Error.ERROR_SUCCESS;
        }

        const int eventDataCount = 6;
        Span<EVENT_DATA_DESCRIPTOR> eventData = stackalloc EVENT_DATA_DESCRIPTOR[eventDataCount];

        PInvoke.EventDataDescCreate(out eventData[1], arg1, arg1Length * sizeof(ushort));
        PInvoke.EventDataDescCreate(out eventData[2], &arg2, sizeof(uint));
        PInvoke.EventDataDescCreate(out eventData[3], arg3, arg3Length * sizeof(ushort));
        PInvoke.EventDataDescCreate(out eventData[4], arg4, arg4Length * sizeof(ushort));
        // The first string argument goes last, after the other four fields. This matches the field
        // order the manifest defines for this event.
        PInvoke.EventDataDescCreate(out eventData[5], arg0, arg0Length * sizeof(ushort));

        return EventWriteTransfer(eventDescriptor, activityId, parentActivityId, eventData);
    }

    /// <summary>
    /// Writes an event.
    /// </summary>
    /// <param name="id">The event ID.</param>
    /// <param name="channel">The mapped channel value.</param>
    /// <param name="level">A level value.</param>
    /// <param name="opcode">An operation code value.</param>
    /// <param name="task">A task value.</param>
    /// <param name="keyword">One or more predefined keyword values.</param>
    /// <param name="arg0Length">The <paramref name="arg0"/> length.</param>
    /// <param name="arg0">The first argument.</param>
    /// <param name="arg1Length">The <paramref name="arg1"/> length.</param>
    /// <param name="arg1">The second argument.</param>
    /// <param name="arg2">The third argument.</param>
    /// <param name="arg3Length">The <paramref name="arg3"/> length.</param>
    /// <param name="arg3">The fourth argument.</param>
    /// <param name="arg4">The fifth argument.</param>
    /// <param name="activityId">A unique ID for the related activity being performed.</param>
    /// <param name="parentActivityId">A unique ID for the parent activity.</param>
    /// <returns>A value that indicates success or failure.</returns>
    public unsafe uint WriteEvent
    (
        ushort id,
        byte channel,
        EventLevel level,
        EventOpcode opcode,
        EventTask task,
        ulong keyword,
        uint arg0Length,
        ushort* arg0,
        uint arg1Length,
        byte* arg1,
        int arg2,
        uint arg3Length,
        byte* arg3,
        uint arg4,
        Guid? activityId = default,
        Guid? parentActivityId = default)
    {
        if (this.provider.RegistrationHandle == 0UL)
        {
            return W32Error.ERROR_SUCCESS;
        }

        // Unlike the other overloads, this one takes an explicit event id, so the id and the task
        // can differ.
        CreateEventDescriptor(id, channel, (WINEVENT_LEVEL)level, (WINEVENT_OPCODE)opcode, task, keyword, out var eventDescriptor);

        if (!this.provider.IsEventEnabled(eventDescriptor))
        {
            return W32Error.ERROR_SUCCESS;
        }

        const int eventDataCount = 6;
        Span<EVENT_DATA_DESCRIPTOR> eventData = stackalloc EVENT_DATA_DESCRIPTOR[eventDataCount];

        PInvoke.EventDataDescCreate(out eventData[1], arg0, arg0Length * sizeof(ushort));
        // Byte-pointer arguments are already measured in bytes, so their lengths are used
        // unscaled. Only the ushort strings are multiplied by two.
        PInvoke.EventDataDescCreate(out eventData[2], arg1, arg1Length);
        PInvoke.EventDataDescCreate(out eventData[3], &arg2, sizeof(int));
        PInvoke.EventDataDescCreate(out eventData[4], arg3, arg3Length);
        PInvoke.EventDataDescCreate(out eventData[5], &arg4, sizeof(uint));

        return EventWriteTransfer(eventDescriptor, activityId, parentActivityId, eventData);
    }

    /// <summary>
    /// Releases all resources that are used by the current instance.
    /// </summary>
    public void Dispose()
        => this.provider?.Dispose();

    /// <summary>
    /// Version is always 0, so every event written here must be defined as version 0 in the
    /// manifest.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CreateEventDescriptor(ushort id, byte channel, WINEVENT_LEVEL level, WINEVENT_OPCODE opcode, EventTask task, ulong keyword, out EVENT_DESCRIPTOR eventDescriptor)
    {
        eventDescriptor.Id = id;
        eventDescriptor.Version = 0;
        eventDescriptor.Channel = channel;
        eventDescriptor.Level = (byte)level;
        eventDescriptor.Opcode = (byte)opcode;
        // The task is narrowed to 16 bits, the width of the descriptor field. Larger values are
        // truncated.
        eventDescriptor.Task = (ushort)task;
        eventDescriptor.Keyword = keyword;
    }

    private unsafe uint EventWriteTransfer(in EVENT_DESCRIPTOR descriptor, Guid? activityId, Guid? relatedActivityId, Span<EVENT_DATA_DESCRIPTOR> eventData)
    {
        // Fills the reserved first slot with a zero-length descriptor. Every WriteEvent overload
        // leaves index 0 empty so that this write is needed.
        PInvoke.EventDataDescCreate(out eventData[0], null, 0);

        // The unsigned handle is reinterpreted as a signed value for the native handle type
        // without changing its bits.
        return PInvoke.EventWriteTransfer(new REGHANDLE((long)this.provider.RegistrationHandle), descriptor, activityId, relatedActivityId, eventData);
    }
}
