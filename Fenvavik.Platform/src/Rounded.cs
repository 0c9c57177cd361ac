using System.Runtime.InteropServices;

namespace Fenvavik.Platform;

/// <summary>
/// DWM window corner rounding.
/// </summary>
/// <remarks>
/// Borderless windows on Windows 11 have square corners unless DWM
/// is told otherwise. Every app on the desk is rounded, and these
/// panels are the ones a user is looking at next to them.
///
/// An older system ignores the call: nothing to round them with.
/// </remarks>
public static class Rounded
{
    /// <summary>Windows 11.</summary>
    private const int DwmwaWindowCornerPreference = 33;

    /// <summary>DWMWCP_ROUND.</summary>
    private const int DwmwcpRound = 2;

    /// <summary>
    /// The HRESULT is dropped: an unknown attribute on an older system fails quietly, and nothing
    /// depends on the result.
    /// </summary>
    [DllImport("dwmapi.dll", SetLastError = false)]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Asks DWM to round the corners. Effective on Windows 11; ignored
    /// where the attribute is unknown.
    /// </summary>
    public static void Apply(nint hwnd)
    {
        // A zero handle returns before any call is made.
        if (hwnd == IntPtr.Zero) return;
        try
        {
            // A local is needed because the value goes by reference, and its size must be the 4
            // bytes of an int.
            var preference = DwmwcpRound;
            DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref preference, sizeof(int));
        }
        catch
        {
            // Cosmetic: an older system has no such call to make.
        }
    }
}
