namespace Fenvavik.Core.Formatting;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke bindings for the native text-processing engine. When the library is missing,
/// <see cref="Version"/> is null and <see cref="DeterministicFormatter.NumberConversionAvailable"/>
/// is false.
///
/// The string <c>nemo_normalize_sentence</c> returns belongs to the library, which frees it
/// through nemo_free_string. It is never freed any other way, and never twice.
/// </summary>
static class NemoTextProcessing
{
    private const string Lib = "text_processing_rs";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr nemo_normalize_sentence([MarshalAs(UnmanagedType.LPUTF8Str)] string input);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern void nemo_free_string(IntPtr s);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr nemo_version();

    /// <summary>
    /// Lazy probes the library once per process. The result, including a failed load, is cached and
    /// never retried.
    /// </summary>
    static readonly Lazy<string?> ProbedVersion = new(Probe);

    /// <summary>True when the native library loads and answers <c>nemo_version</c>.</summary>
    public static bool Available => ProbedVersion.Value is not null;

    /// <summary>The engine's own version string, or null if it isn't loaded.</summary>
    public static string? Version => ProbedVersion.Value;

    private static string? Probe()
    {
        try
        {
            IntPtr p = nemo_version();
            // The version pointer is not passed to nemo_free_string, so it is read without being
            // freed.
            return p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (BadImageFormatException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Normalizes one sentence. The input comes back unchanged in three cases: the engine is
    /// missing, it returns nothing, or the call throws.
    /// </summary>
    public static string NormalizeSentence(string input)
    {
        if (!Available)
        {
            return input;
        }

        // Starts at zero, so the finally block frees only a pointer the engine actually returned.
        IntPtr p = IntPtr.Zero;
        try
        {
            p = nemo_normalize_sentence(input);
            if (p == IntPtr.Zero)
            {
                return input;
            }
            // The string is copied into managed memory before finally frees the native buffer.
            return Marshal.PtrToStringUTF8(p) ?? input;
        }
        catch (Exception)
        {
            // Any exception from the call is swallowed, and the original text is returned.
            return input;
        }
        finally
        {
            if (p != IntPtr.Zero)
            {
                nemo_free_string(p);
            }
        }
    }
}
