using System.Runtime.InteropServices;
using System.Text;

namespace Fenvavik.Platform;

/// <summary>
/// Applications that currently have a visible top-level window:
/// the same set the alt-tab switcher shows, named by executable.
/// </summary>
/// <remarks>
/// Built for the per-app position memory, whose natural place for
/// the candidate list is the app itself rather than a name typed by
/// hand. It is one enumeration per call rather than a standing poll:
/// the set changes whenever a window opens or closes, and a periodic
/// poll would keep running while Fenvavik waits.
/// </remarks>
public static class RunningApps
{
    /// <summary>
    /// Enumerates the top-level windows directly rather than
    /// listing processes.
    /// </summary>
    /// <remarks>
    /// A process is "running" if it has any window at all, and most
    /// Windows processes have a hidden window somewhere: message-only
    /// windows, IME helpers, tray bridges. EnumWindows with the
    /// filters below gives the set the alt-tab switcher would show,
    /// which is what the picker is for. Programs that are running but
    /// minimised to the tray stay hidden from it, which is the trade.
    /// </remarks>
    public static IReadOnlyList<Entry> WithWindows()
    {
        // Keyed by executable name, ignoring case, so two copies of one program in different
        // folders collapse to the first path found.
        var found = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var seenPids = new HashSet<uint>();
        // Fenvavik's own windows are left out, so the picker never offers the app itself.
        var ours = (uint)Environment.ProcessId;
        try
        {
            Native.EnumWindows((hwnd, _) =>
            {
                try
                {
                    if (!Native.IsWindowVisible(hwnd)) return true;
                    // Owned windows are dialogs and floating panels;
                    // the switcher's list is top-level.
                    if (Native.GetWindow(hwnd, Native.GW_OWNER) != IntPtr.Zero) return true;
                    // A tool window is one the shell keeps out of the
                    // switcher on purpose, so it is out of ours too.
                    if ((Native.GetWindowLongW(hwnd, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) != 0) return true;
                    // Untitled windows are helpers rather than programs.
                    if (Native.GetWindowTextLengthW(hwnd) == 0) return true;
                    // A pid of 0 means the window went away before the lookup.
                    Native.GetWindowThreadProcessId(hwnd, out var pid);
                    if (pid == 0 || pid == ours) return true;
                    // A program with several windows is walked once,
                    // under its first.
                    if (!seenPids.Add(pid)) return true;
                    var path = PathOf(pid);
                    if (path is null) return true;
                    var exe = Path.GetFileName(path);
                    // A UWP app's windows belong to the shared
                    // ApplicationFrameHost container, so the walk
                    // names it rather than the program.
                    if (exe.Length > 0) found.TryAdd(exe, new Entry(exe, path));
                }
                catch { /* one wedged window must not sink the list */ }
                // Returning true keeps the enumeration going; false would stop it at this window.
                return true;
            }, IntPtr.Zero);
        }
        catch
        {
            // A failure of the enumeration itself discards any partial result rather than showing
            // half a list.
            return [];
        }

        // Sorted by name so the picker's order does not depend on the order the windows were
        // visited.
        return found.Values.OrderBy(e => e.Executable, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string? PathOf(uint pid)
    {
        if (pid == 0) return null;
        // Limited query access is enough for the image name, and it opens more processes than full
        // query access would.
        var handle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null; // elevated or gone
        try
        {
            // The size is passed in as the capacity in characters. A path longer than 1024
            // characters fails the query, and that program is skipped.
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return Native.QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? buffer.ToString() : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Reached only after a successful open, so every opened handle is closed once.
            Native.CloseHandle(handle);
        }
    }

    /// <summary>One running program: its executable name and where it lives.</summary>
    public readonly record struct Entry(string Executable, string Path);
}
