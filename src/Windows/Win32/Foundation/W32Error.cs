namespace Windows.Win32.Foundation
{
    /// <summary>
    /// Win32 error codes returned by the ETW functions.
    /// </summary>
    internal static class W32Error
    {
        internal const uint ERROR_SUCCESS = 0;
    }
}
