using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace Fenvavik.Platform;

/// <summary>
/// Who holds the keyboard when the shortcut fires, in the terms that matter for pasting.
///
/// The two questions are different and must not be conflated:
///   1. Is there a focused control at all — Win32 or UIA answers this.
///   2. Is that control a text target — only knowledge of the control type answers this.
/// </summary>
public static class FocusInspector
{
    // Control types that hold plain editable text.
    private static readonly HashSet<string> EditableTypes = new()
    {
        "Edit", "Document", "ComboBox",
    };

    // Control types that never are a text target, even when a window pretends otherwise.
    private static readonly HashSet<string> NonTextTypes = new()
    {
        "Button", "CheckBox", "RadioButton", "Slider", "MenuItem", "TabItem", "Hyperlink",
        "ListItem", "TreeItem", "Spinner", "ScrollBar", "SplitButton", "Window", "TitleBar",
        "MenuBar", "ToolBar", "Tree", "Image",
    };

    /// <summary>
    /// Reads the foreground window, its focused child and both integrity levels through Win32
    /// first, so the report always has those even when UIA is off or silent; the UIA part is
    /// bounded by uiaTimeoutMs.
    /// </summary>
    public static FocusReport Inspect(bool useUia, int uiaTimeoutMs)
    {
        var win32Sw = Stopwatch.StartNew();
        var hwnd = Native.GetForegroundWindow();
        // A zero thread id means there is no foreground window or it is gone, and pid is then 0
        // too, which the helpers below turn into "?" and Unknown.
        var tid = Native.GetWindowThreadProcessId(hwnd, out var pid);

        var windowTitle = Native.WindowText(hwnd);
        var appName = ProcessName(pid);

        var focusClass = "";
        if (tid != 0)
        {
            // cbSize must be set before the call or GetGUIThreadInfo refuses the structure.
            var info = new Native.GUITHREADINFO { cbSize = Marshal.SizeOf<Native.GUITHREADINFO>() };
            if (Native.GetGUIThreadInfo(tid, ref info) && info.hwndFocus != IntPtr.Zero)
            {
                focusClass = Native.ClassName(info.hwndFocus);
            }
        }
        // Win32Ms covers only the Win32 reads above, not the integrity queries that follow.
        win32Sw.Stop();

        var targetIntegrity = IntegrityOf(pid);
        var ourIntegrity = OurIntegrity();

        if (!useUia)
        {
            return new FocusReport
            {
                AppName = appName,
                Pid = pid,
                WindowTitle = windowTitle,
                ForegroundWindow = hwnd,
                FocusClass = focusClass,
                Win32Ms = win32Sw.Elapsed.TotalMilliseconds,
                Target = Target.Unknown,
                TargetIntegrity = targetIntegrity,
                OurIntegrity = ourIntegrity,
            };
        }

        var uiaSw = Stopwatch.StartNew();
        // The UIA query runs off this thread so a hung target cannot hold Inspect past the
        // timeout; a late task is left to finish on its own and its result is discarded.
        var uiaTask = Task.Run<UiaResult>(InspectViaUia);
        var answered = uiaTask.Wait(uiaTimeoutMs);
        uiaSw.Stop();

        // A timeout is reported as an error result, which Classify always maps to Target.Unknown.
        var uia = answered ? uiaTask.Result : new UiaResult { Error = $"no answer in {uiaTimeoutMs} ms" };

        var target = Classify(uia);

        return new FocusReport
        {
            AppName = appName,
            Pid = pid,
            WindowTitle = windowTitle,
            ForegroundWindow = hwnd,
            FocusClass = focusClass,
            Win32Ms = win32Sw.Elapsed.TotalMilliseconds,

            UiaControlType = uia.ControlType,
            UiaName = uia.Name,
            UiaFramework = uia.Framework,
            UiaIsPassword = uia.IsPassword,
            HasValuePattern = uia.HasValuePattern,
            HasTextPattern = uia.HasTextPattern,
            ValueIsReadOnly = uia.ValueIsReadOnly,
            UiaError = uia.Error,
            UiaMs = uiaSw.Elapsed.TotalMilliseconds,

            Target = target,

            TargetIntegrity = targetIntegrity,
            OurIntegrity = ourIntegrity,

            Element = uia.Element,

            ValueBefore = uia.Value,
        };
    }

    /// <summary>
    /// The raw UIA answer before classification; Error set means every other field is left at its
    /// default.
    /// </summary>
    private sealed class UiaResult
    {
        public string? ControlType { get; set; }
        public string? Name { get; set; }
        public string? Framework { get; set; }
        public bool IsPassword { get; set; }
        public bool HasValuePattern { get; set; }
        public bool HasTextPattern { get; set; }
        public bool ValueIsReadOnly { get; set; }
        public string? Value { get; set; }
        public string? Error { get; set; }
        public AutomationElement? Element { get; set; }
    }

    /// <summary>
    /// Unknown is the only value with a null Path, so IsKnown tells a named process from a refused
    /// or missing one.
    /// </summary>
    public readonly record struct ForegroundApp(string Name, string? Path)
    {
        public bool IsKnown => Path is not null;
        public static readonly ForegroundApp Unknown = new("?", null);
    }

    /// <summary>
    /// The application of the window that has the keyboard.
    /// </summary>
    public static ForegroundApp Foreground()
    {
        return AppOf(Native.GetForegroundWindow());
    }

    /// <summary>
    /// The process that owns <paramref name="hwnd"/>, by name and by path, or
    /// <see cref="ForegroundApp.Unknown"/>.
    /// </summary>
    public static ForegroundApp AppOf(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return ForegroundApp.Unknown;
        }

        Native.GetWindowThreadProcessId(hwnd, out var pid);
        var path = ProcessPath(pid);

        // A process that cannot be opened or named gives Unknown rather than a name without a
        // path.
        return path is null ? ForegroundApp.Unknown : new(Path.GetFileName(path), path);
    }

    /// <summary>
    /// The process name of <paramref name="pid"/> — the file name of its executable, or "?".
    /// </summary>
    private static string ProcessName(uint pid) =>
        ProcessPath(pid) is { } path ? Path.GetFileName(path) : "?";

    /// <summary>
    /// The full process-image path, or <c>null</c> when the process refuses to be named.
    /// </summary>
    /// <remarks>
    /// <c>PROCESS_QUERY_LIMITED_INFORMATION</c> (0x1000) is what reaches an elevated process
    /// while we are not elevated.
    /// </remarks>
    private static string? ProcessPath(uint pid)
    {
        if (pid == 0)
        {
            return null;
        }

        var handle = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // QueryFullProcessImageNameW takes the capacity in characters and writes back the
            // length used; a path longer than 1024 characters makes it fail and gives null.
            var sb = new System.Text.StringBuilder(1024);
            var size = sb.Capacity;

            return Native.QueryFullProcessImageNameW(handle, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally
        {
            // The handle is closed on every path after a successful open, including when the query
            // fails.
            Native.CloseHandle(handle);
        }
    }

    private static Integrity OurIntegrity()
    {
        return Native.OpenProcessToken(Native.GetCurrentProcess(),
            Native.TOKEN_QUERY, out var token)
            ? IntegrityFromToken(token)
            : Integrity.Unknown;
    }

    /// <summary>
    /// The integrity of another process — or <see cref="Integrity.Unknown"/> when we
    /// cannot ask.
    /// </summary>
    private static Integrity IntegrityOf(uint pid)
    {
        if (pid == 0)
        {
            return Integrity.Unknown;
        }

        var process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero)
        {
            return Integrity.Unknown;
        }

        try
        {
            return Native.OpenProcessToken(process, Native.TOKEN_QUERY, out var token)
                ? IntegrityFromToken(token)
                : Integrity.Unknown;
        }
        finally
        {
            Native.CloseHandle(process);
        }
    }

    private static Integrity IntegrityFromToken(nint token)
    {
        try
        {
            // The first call is expected to fail with the required size, hence the
            // conventional pair of calls.
            Native.GetTokenInformation(token, Native.TokenIntegrityLevel, IntPtr.Zero, 0, out var size);
            // A size of zero or less means the first call did not report a buffer size, so there
            // is nothing to allocate.
            if (size <= 0)
            {
                return Integrity.Unknown;
            }

            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!Native.GetTokenInformation(token, Native.TokenIntegrityLevel, buffer, size, out _))
                {
                    return Integrity.Unknown;
                }

                // TOKEN_MANDATORY_LABEL begins with the label's SID pointer; the last
                // sub-authority of a mandatory-label SID is the level itself.
                var sid = Marshal.ReadIntPtr(buffer);
                // The count byte sits at the pointer GetSidSubAuthorityCount returns; zero
                // sub-authorities leave no level to read.
                var count = Marshal.ReadByte(Native.GetSidSubAuthorityCount(sid));
                if (count == 0)
                {
                    return Integrity.Unknown;
                }

                // Each arm takes the range from its bound up to the next, e.g. a level anywhere
                // from the medium RID up to just below medium-plus counts as Medium.
                var rid = (uint)Marshal.ReadInt32(Native.GetSidSubAuthority(sid, (uint)(count - 1)));
                return rid switch
                {
                    < Native.SECURITY_MANDATORY_LOW_RID => Integrity.Untrusted,
                    < Native.SECURITY_MANDATORY_MEDIUM_RID => Integrity.Low,
                    < Native.SECURITY_MANDATORY_MEDIUM_PLUS_RID => Integrity.Medium,
                    < Native.SECURITY_MANDATORY_HIGH_RID => Integrity.MediumPlus,
                    < Native.SECURITY_MANDATORY_SYSTEM_RID => Integrity.High,
                    < Native.SECURITY_MANDATORY_PROTECTED_PROCESS_RID => Integrity.System,
                    _ => Integrity.Protected,
                };
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            // The token was opened by the caller and is closed here in every case, so callers must
            // not close it themselves.
            Native.CloseHandle(token);
        }
    }

    private static UiaResult InspectViaUia()
    {
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element is null)
            {
                return new UiaResult { Error = "nothing focused" };
            }

            var uia = new UiaResult
            {
                Element = element,
                ControlType = element.Current.ControlType?.ProgrammaticName?.Split('.').Last(),
                Name = Truncate(element.Current.Name, 40),
                Framework = element.Current.FrameworkId,
                IsPassword = element.Current.IsPassword,
            };

            // Nothing more is read from a password box.
            if (uia.IsPassword)
            {
                // The password flag is still set, but no pattern, value or text is read.
                return uia;
            }

            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
                && pattern is ValuePattern valuePattern)
            {
                uia.HasValuePattern = true;
                uia.ValueIsReadOnly = valuePattern.Current.IsReadOnly;
                uia.Value = valuePattern.Current.Value;
            }

            uia.HasTextPattern = element.TryGetCurrentPattern(TextPattern.Pattern, out _);

            // Text-pattern content is used only when the value pattern gave nothing, so an empty
            // value string is kept as it is.
            uia.Value ??= ReadText(element);

            return uia;
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept; the message is dropped.
            return new UiaResult { Error = ex.GetType().Name };
        }
    }

    /// <summary>
    /// Whether the element at the given screen point is an editable text target of another process.
    ///
    /// <para>Every failure path here returns false.</para>
    /// </summary>
    public static bool EditableAt(double screenX, double screenY, int timeoutMs)
    {
        var task = Task.Run(() =>
        {
            try
            {
                var element = AutomationElement.FromPoint(new System.Windows.Point(screenX, screenY));
                if (element is null)
                {
                    return false;
                }

                // An element of our own process is never the target.
                if (element.Current.ProcessId == Environment.ProcessId)
                {
                    return false;
                }

                return ClassifyLightly(element) == Target.Editable;
            }
            catch
            {
                return false;
            }
        });

        // A timeout counts as false like any other failure; Result is read only after Wait
        // returned true, so it never blocks.
        return task.Wait(timeoutMs) && task.Result;
    }

    public static bool FocusedIsPassword(int timeoutMs)
    {
        // UIA has no timeout of its own here, so the call is bounded.
        var task = Task.Run(() =>
        {
            try
            {
                var element = AutomationElement.FocusedElement;
                return element is not null && element.Current.IsPassword;
            }
            catch
            {
                return false;
            }
        });

        // A timeout yields false, so a password box that answers slowly reads as not a password.
        return task.Wait(timeoutMs) && task.Result;
    }

    /// <summary>
    /// The focused element's target kind, or <see cref="Target.Unknown"/> on any failure.
    /// </summary>
    public static Target FocusedTarget(int timeoutMs)
    {
        var task = Task.Run(() =>
        {
            try
            {
                var element = AutomationElement.FocusedElement;
                return element is null ? Target.Unknown : ClassifyLightly(element);
            }
            catch
            {
                return Target.Unknown;
            }
        });

        return task.Wait(timeoutMs) ? task.Result : Target.Unknown;
    }

    /// <summary>
    /// Same test as Classify but without name, framework or value, so it stays cheap enough to call
    /// per pointer position or per check.
    /// </summary>
    private static Target ClassifyLightly(AutomationElement element)
    {
        var uia = new UiaResult
        {
            ControlType = element.Current.ControlType?.ProgrammaticName?.Split('.').Last(),
            IsPassword = element.Current.IsPassword,
        };

        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
            && pattern is ValuePattern valuePattern)
        {
            uia.HasValuePattern = true;
            uia.ValueIsReadOnly = valuePattern.Current.IsReadOnly;
        }

        uia.HasTextPattern = element.TryGetCurrentPattern(TextPattern.Pattern, out _);

        return Classify(uia);
    }

    /// <summary>
    /// Whether <paramref name="element"/> still owns the keyboard — and <c>null</c> when
    /// the question could not be answered in time.
    /// </summary>
    public static bool? IsStillFocused(AutomationElement element, int timeoutMs)
    {
        if (element is null)
        {
            return null;
        }

        var task = Task.Run(() =>
        {
            try
            {
                var focused = AutomationElement.FocusedElement;

                // Compare matches the same underlying UI element, not the same managed wrapper, so
                // a fresh FocusedElement still equals the kept one.
                return focused is not null && Automation.Compare(element, focused);
            }
            catch
            {
                // A UIA failure answers false, while only a timeout answers null.
                return false;
            }
        });

        return task.Wait(timeoutMs) ? task.Result : null;
    }

    public static string? ReadValue(AutomationElement? element, int timeoutMs)
    {
        if (element is null)
        {
            return null;
        }

        var task = Task.Run(() =>
        {
            try
            {
                if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var p) && p is ValuePattern valuePattern)
                {
                    return valuePattern.Current.Value;
                }

                // No value pattern: fall back to the full text of the document range.
                return ReadText(element);
            }
            catch
            {
                return null;
            }
        });

        // Null covers no element, a timeout, a failure and a control with neither pattern alike.
        return task.Wait(timeoutMs) ? task.Result : null;
    }

    private static string? ReadText(AutomationElement element)
    {
        try
        {
            return element.TryGetCurrentPattern(TextPattern.Pattern, out var p) && p is TextPattern tp
                ? tp.DocumentRange.GetText(64_000)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Order matters: a read-only Edit or Document still counts as Editable through a text pattern,
    /// and NonTextTypes is checked only after every editable sign has failed.
    /// </summary>
    private static Target Classify(UiaResult uia)
    {
        if (uia.Error is not null)
        {
            return Target.Unknown;
        }

        if (uia.ControlType is not null && EditableTypes.Contains(uia.ControlType) && !uia.ValueIsReadOnly)
        {
            return Target.Editable;
        }

        // Any text pattern counts, even on a control type listed in NonTextTypes.
        if (uia.HasTextPattern)
        {
            return Target.Editable;
        }

        if (uia.HasValuePattern && !uia.ValueIsReadOnly)
        {
            return Target.Editable;
        }

        if (uia.ControlType is not null && NonTextTypes.Contains(uia.ControlType))
        {
            return Target.NoEditable;
        }

        return Target.Unknown;
    }

    /// <summary>
    /// Null and empty pass through unchanged; a cut string is max characters plus one ellipsis
    /// character.
    /// </summary>
    private static string? Truncate(string? s, int max)
        => string.IsNullOrEmpty(s) ? s : s.Length <= max ? s : s[..max] + "…";
}
