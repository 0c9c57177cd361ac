using System.Runtime.InteropServices;

namespace Fenvavik.Platform;

/// <summary>
/// Names the process for Windows.
/// </summary>
/// <remarks>
/// Taskbar grouping and jump lists key off the AppUserModelID, and
/// without one Windows derives the identity from the executable
/// path: the window shows as a generic ".NET Host" rather than the
/// app.
///
/// The other half of the ID is the shortcut that carries it, which
/// is wanted anyway for notification banners and the start menu.
/// </remarks>
public static class AppIdentity
{
    /// <summary>
    /// The identifier the process claims for its windows, taskbar
    /// buttons and banners.
    /// </summary>
    public const string Id = "Fenvavik.App";

    /// <summary>
    /// The HRESULT is discarded: a refused ID leaves the default grouping, which is the same
    /// outcome as the catch.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = false)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string appId);

    /// <summary>
    /// TaskbarIdentity reads this ID back for each window, so Claim must run before Apply for a
    /// window to carry it.
    /// </summary>
    public static void Claim()
    {
        try
        {
            // Before any window exists: the grouping is decided when
            // the first one is created.
            SetCurrentProcessExplicitAppUserModelID(Id);
        }
        catch
        {
            // Grouping is cosmetic; no reason to fail startup over it.
        }
    }
}
