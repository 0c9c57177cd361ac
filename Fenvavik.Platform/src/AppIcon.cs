using System.Runtime.InteropServices;

namespace Fenvavik.Platform;

/// <summary>
/// A program's own icon, read from its executable as an icon handle that the caller turns into
/// an image and then gives back through <see cref="Destroy"/>.
/// </summary>
public static class AppIcon
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconExW(string lpszFile, int nIconIndex, out nint phiconLarge, nint phiconSmall, uint nIcons);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// The large form of the executable's first icon, or 0 when it has none, so the caller can
    /// fall back to the program's logo rather than show the generic program icon.
    /// </summary>
    public static nint Load(string exePath)
    {
        // Only the large icon is asked for; the count answered is how many were extracted.
        return ExtractIconExW(exePath, 0, out var large, 0, 1) > 0 ? large : 0;
    }

    public static void Destroy(nint hicon)
    {
        if (hicon != 0)
            DestroyIcon(hicon);
    }
}
