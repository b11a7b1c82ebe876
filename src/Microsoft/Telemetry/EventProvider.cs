using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.Etw;

namespace Microsoft.Telemetry;

/// <summary>
/// A type representing an ETW event provider, which can be used to create new ETW event sources.
/// A managed application can create an arbitrary number of providers (normally one per activity id).
/// </summary>
internal sealed class EventProvider : IDisposable
{
    /// <summary>
    /// A cached delegate for the internal callback, which we can reuse across all providers.
    /// </summary>
    private static readonly unsafe PENABLECALLBACK EnableCallbackWrapper = new PENABLECALLBACK(EventTracingCallback);

    /// <summary>
    /// The current event provider ID.
    /// </summary>
    private readonly Guid id;

    /// <summary>
    /// The handle for this provider, used when recording new events.
    /// </summary>
    private ulong registrationHandle;

    /// <summary>
    /// The keywords bitmask of which at least one must match for an event to be enabled.
    /// </summary>
    private ulong matchAnyKeyword;

    /// <summary>
    /// The keywords bitmask of which all must match for an event to be enabled.
    /// </summary>
    private ulong matchAllKeyword;

    /// <summary>
    /// A weak reference for this provider instance, used as callback context for ETW operations.
    /// This is necessary because the Windows APIs have a global callback with a context parameter, so we
    /// need this to keep track of which callback is being invoked. We use a weak ref to avoid the overhead
    /// of keeping the provider alive.
    /// </summary>
    private GCHandle handle;

    /// <summary>
    /// Indicates whether or not the current instance is currently enabled and listening for events.
    /// This value is only ever updated within the unsafe callback invoked by the native APIs.
    /// </summary>
    private bool isEnabled;

    /// <summary>
    /// Tracks the current event level.
    /// This is not an actual <see cref="EventLevel"/>, but the raw value provided in the unsafe callback.
    /// This value is constantly checked when recording new events, so we retain its full range to be more accurate.
    /// </summary>
    private int eventLevel;

    /// <summary>
    /// Initializes a new instance of the <see cref="EventProvider"/> class.
    /// </summary>
    /// <param name="id">The ID of the current provider.</param>
    public unsafe EventProvider(Guid id)
    {
        this.id = id;
        // A weak handle lets the native callback find this provider without keeping it alive; it
        // is freed in TryUnregister, or here if registration fails.
        this.handle = GCHandle.Alloc(this, GCHandleType.Weak);
        // If registration fails, the registration handle stays 0 and IsEnabled stays false.
        if (PInvoke.EventRegister(id, (void*)Marshal.GetFunctionPointerForDelegate(EnableCallbackWrapper), (void*)GCHandle.ToIntPtr(this.handle), out this.registrationHandle) != W32Error.ERROR_SUCCESS)
        {
            this.handle.Free();
        }
    }

    /// <summary>
    /// Finalizes an instance of the <see cref="EventProvider"/> class.
    /// </summary>
    ~EventProvider() => TryUnregister();

    /// <summary>
    /// Gets the registration handle for the current provider (0 if not registered, or once unregistered).
    /// </summary>
    public ulong RegistrationHandle
    {
        // Read atomically because TryUnregister may clear the handle on another thread, including
        // the finalizer thread.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (ulong)Interlocked.Read(ref Unsafe.As<ulong, long>(ref this.registrationHandle));
    }

    /// <summary>
    /// Gets a value indicating whether or not the current provider is being actively listened to.
    /// </summary>
    public bool IsEnabled
    {
        // Both are checked so that an unregistered provider reports disabled even if the last
        // callback enabled it.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Volatile.Read(ref this.isEnabled) && this.RegistrationHandle != 0;
    }

    /// <summary>
    /// Gets the <see cref="EventLevel"/> value currently specified for this instance.
    /// </summary>
    public EventLevel Level
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (EventLevel)Volatile.Read(ref this.eventLevel);
    }

    /// <summary>
    /// Gets the current provider ID.
    /// </summary>
    public Guid ID
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => this.id;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Unregisters right away rather than waiting for the finalizer.
        this.TryUnregister();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Checks whether an event with the specified descriptor is enabled.
    /// </summary>
    /// <param name="eventDescriptor">The descriptor of the event to check.</param>
    /// <returns>Whether or not an event with the specified descriptor is enabled.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsEventEnabled(in EVENT_DESCRIPTOR eventDescriptor)
    {
        // A provider that no session enables takes no event. Once enabled, a level of 0 means any
        // level is accepted, so every event level passes.
        var currentEventLevel = (byte)Volatile.Read(ref this.eventLevel);

        if (this.IsEnabled &&
           (eventDescriptor.Level <= currentEventLevel ||
           currentEventLevel == 0))
        {
            var currentMatchAnyKeyword = Volatile.Read(ref this.matchAnyKeyword);
            var currentMatchAllKeyword = Volatile.Read(ref this.matchAllKeyword);

            // An event with no keywords always passes; otherwise at least one of its keywords must
            // be in the match-any mask and every match-all bit must be set.
            return eventDescriptor.Keyword == 0 ||
                  ((eventDescriptor.Keyword & currentMatchAnyKeyword) != 0 &&
                   (eventDescriptor.Keyword & currentMatchAllKeyword) == currentMatchAllKeyword);
        }

        return false;
    }

    /// <summary>
    /// Unregisters the current provider, if its registration handle is valid.
    /// </summary>
    private void TryUnregister()
    {
        // The exchange ensures only one caller unregisters and frees the weak handle, even when
        // Dispose and the finalizer race.
        ulong handle = (ulong)Interlocked.Exchange(ref Unsafe.As<ulong, long>(ref this.registrationHandle), 0L);

        if (handle != 0)
        {
            PInvoke.EventUnregister(new REGHANDLE((long)handle));

            this.handle.Free();
        }
    }

    /// <summary>
    /// Logic to handle when IsEnabled state (i.e. session state) changes.
    /// </summary>
    /// <param name="sourceId">The source id for the current event.</param>
    /// <param name="isEnabled">Indicates whether the current event is enabled.</param>
    /// <param name="level">The level of the event that was requested.</param>
    /// <param name="matchAnyKeyword">The bitmask of keywords the controller enabled for this session.</param>
    /// <param name="matchAllKeyword">The keywords value to use to match arguments.</param>
    /// <param name="filterData">The filter data parameter.</param>
    /// <param name="callbackContext">The optional user-provided callback context.</param>
    private static unsafe void EventTracingCallback(
        Guid* sourceId,
        ENABLECALLBACK_ENABLED_STATE isEnabled,
        byte level,
        ulong matchAnyKeyword,
        ulong matchAllKeyword,
        EVENT_FILTER_DESCRIPTOR* filterData,
        void* callbackContext)
    {
        // The target is null once the provider has been collected, so late callbacks are ignored.
        if (GCHandle.FromIntPtr((IntPtr)callbackContext).Target is not EventProvider provider)
        {
            return;
        }

        if (isEnabled == ENABLECALLBACK_ENABLED_STATE.EVENT_CONTROL_CODE_ENABLE_PROVIDER)
        {
            Volatile.Write(ref provider.matchAnyKeyword, matchAnyKeyword);
            Volatile.Write(ref provider.matchAllKeyword, matchAllKeyword);
            Volatile.Write(ref provider.isEnabled, true);
            // Level 255 is stored as 0, which IsEventEnabled treats as accepting all levels.
            Volatile.Write(ref provider.eventLevel, level is 255 ? 0 : level);
        }
        else if (isEnabled == ENABLECALLBACK_ENABLED_STATE.EVENT_CONTROL_CODE_DISABLE_PROVIDER)
        {
            // Other control codes, such as capture state, leave the stored state as it is.
            Volatile.Write(ref provider.matchAnyKeyword, 0);
            Volatile.Write(ref provider.matchAllKeyword, 0);
            Volatile.Write(ref provider.isEnabled, false);
            Volatile.Write(ref provider.eventLevel, 0);
        }
    }

    /// <summary>
    /// Logs an ETW return status with an error maybe.
    /// </summary>
    /// <param name="returnCode">The ETW return status.</param>
    /// <param name="lineNumber">The invoking source line number.</param>
    /// <param name="filePath">The invoking source file path.</param>
    /// <param name="memberName">The invoking method name.</param>
    [Conditional("DEBUG")]
    private static void LogErrorReturnCode(uint returnCode, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "")
    {
    }
}
