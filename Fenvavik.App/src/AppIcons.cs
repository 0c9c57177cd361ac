using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenvavik.Platform;
using Drawing = System.Drawing;

namespace Fenvavik.App;

/// <summary>
/// A program's own icon, shared by every dictation log row.
///
/// Every row resolves the same file through the same cache, so an icon is
/// extracted once per program per run.
/// </summary>
internal static class AppIcons
{
    private const int LogoSize = 64;

    /// <summary>
    /// Null results are cached too, so a program with no icon is not retried on every row. The
    /// lookup ignores case.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The executable's own icon when there is one, otherwise its logo image.</summary>
    public static ImageSource? For(string? exePath, string? logoPath = null)
    {
        // The executable path is the key when present, so one program keeps one icon whether or
        // not a logo is also passed.
        var key = string.IsNullOrWhiteSpace(exePath) ? logoPath : exePath;
        if (string.IsNullOrWhiteSpace(key)) return null;
        if (cache.TryGetValue(key, out var cached)) return cached;

        var icon = Read(exePath) ?? Decode(logoPath);
        cache[key] = icon;
        return icon;
    }

    private static ImageSource? Decode(string? logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(logoPath);
            // Decoding at 64 pixels wide keeps large logo assets from being held at full size in
            // memory.
            bitmap.DecodePixelWidth = LogoSize;
            // OnLoad reads the file during EndInit so the file is not held open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Frozen images can be shared across rows and used from other threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }  // a missing or mangled asset must not blank out the whole row
    }

    private static ImageSource? Read(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return null;

        var hicon = AppIcon.Load(exePath);
        // A zero handle means no icon was found; the caller then falls back to the logo.
        if (hicon == IntPtr.Zero) return null;

        try
        {
            var bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                hicon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
        finally { AppIcon.Destroy(hicon); }  // the handle is unmanaged; WPF copies the pixels
    }
}
