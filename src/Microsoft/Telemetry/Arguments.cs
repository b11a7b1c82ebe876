using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using Microsoft.Telemetry.InteropServices;

namespace Microsoft.Telemetry;

/// <summary>
/// A helper class to verify method arguments.
/// </summary>
internal static class Arguments
{
    /// <summary>
    /// Asserts that a given <see langword="string"/> not <see langword="null"/> and has a specific length.
    /// </summary>
    /// <param name="message">The input string.</param>
    /// <param name="expectedLength">The expected length for <paramref name="message"/>.</param>
    /// <param name="parameterName">The name of the input parameter being checked.</param>
    [Conditional("DEBUG")]
    public static unsafe void ValidateNullTerminatedString(ushort* message, uint expectedLength, [CallerArgumentExpression("message")] string? parameterName = null)
    {
        // These checks run only in DEBUG builds, so release callers must pass a valid pointer and
        // length.
        if (message == null)
        {
            throw new ArgumentNullException(parameterName, "The input text can't be null.");
        }

        if (expectedLength == 0U)
        {
            throw new ArgumentException("The length of an input not-null string can't be 0.", parameterName);
        }

        // Scans up to the first zero with no bound, so the text must be zero-terminated or the
        // read runs past its end.
        int messageLength = new ReadOnlySpan<ushort>(message, int.MaxValue).IndexOf<ushort>(0);

        // The expected length includes the terminator, so "ab" must be given as 3.
        if (expectedLength != (uint)messageLength + 1)
        {
            throw new ArgumentException("String length does not match given length.", parameterName);
        }
    }

    /// <summary>
    /// Same checks as above, for single-byte text.
    /// </summary>
    [Conditional("DEBUG")]
    public static unsafe void ValidateNullTerminatedString(byte* message, uint expectedLength, [CallerArgumentExpression("message")] string? parameterName = null)
    {
        if (message == null)
        {
            throw new ArgumentNullException(parameterName, "The input text can't be null.");
        }

        if (expectedLength == 0U)
        {
            throw new ArgumentException("The length of an input not-null string can't be 0.", parameterName);
        }

        int messageLength = new ReadOnlySpan<byte>(message, int.MaxValue).IndexOf<byte>(0);

        if (expectedLength != (uint)messageLength + 1)
        {
            throw new ArgumentException("String length does not match given length.", parameterName);
        }
    }
}
