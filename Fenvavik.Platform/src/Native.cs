using System.Runtime.InteropServices;
using System.Text;

namespace Fenvavik.Platform;

/// <summary>
/// The user32, kernel32 and advapi32 declarations the keyboard hook, the focus inspector and the
/// window walk are written against, and the input and pointer calls the senders share. A call
/// only one of the other classes makes stays private to it.
/// </summary>
public static class Native
{
    /// <summary>
    /// Stamped into dwExtraInfo of every input we send, so the keyboard hook can tell our own
    /// paste and typing from the operator's keys and let them pass.
    /// </summary>
    public const nint InjectionSignature = 0x46564E56; // "FVNV"

    /// <summary>
    /// A low-level hook sees keys for the whole desktop and is called on the thread that installed
    /// it, so that thread has to keep pumping messages.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// Only HC_ACTION carries a key to inspect; a negative code must go straight to CallNextHookEx
    /// untouched.
    /// </summary>
    public const int HC_ACTION = 0;

    public const uint WM_KEYDOWN = 0x0100;
    public const uint WM_KEYUP = 0x0101;
    /// <summary>
    /// The SYS variants come while Alt is held or for F10, so a key test has to accept them
    /// alongside the plain pair.
    /// </summary>
    public const uint WM_SYSKEYDOWN = 0x0104;
    public const uint WM_SYSKEYUP = 0x0105;

    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;

    public const uint GW_OWNER = 4;
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x00000080;

    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint TOKEN_QUERY = 0x0008;

    /// <summary>TOKEN_INFORMATION_CLASS value that yields a TOKEN_MANDATORY_LABEL.</summary>
    public const int TokenIntegrityLevel = 25;

    /// <summary>
    /// Integrity levels order by RID, Medium below High below System; input sent to a window of a
    /// higher level than the sender's is blocked.
    /// </summary>
    public const uint SECURITY_MANDATORY_LOW_RID = 0x1000;
    public const uint SECURITY_MANDATORY_MEDIUM_RID = 0x2000;
    public const uint SECURITY_MANDATORY_MEDIUM_PLUS_RID = 0x2100;
    public const uint SECURITY_MANDATORY_HIGH_RID = 0x3000;
    public const uint SECURITY_MANDATORY_SYSTEM_RID = 0x4000;
    public const uint SECURITY_MANDATORY_PROTECTED_PROCESS_RID = 0x5000;

    public const uint INPUT_MOUSE = 0;
    public const uint INPUT_KEYBOARD = 1;

    /// <summary>
    /// Windows holds only a native pointer to this delegate, so the instance passed to
    /// SetWindowsHookExW must be kept referenced while the hook is installed, or it can be
    /// collected.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        /// <summary>
        /// Pointer-sized, so the struct is 24 bytes on 64-bit; keys we sent carry
        /// InjectionSignature here.
        /// </summary>
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;GUITHREADINFO&gt;() before the call, or
        /// GetGUIThreadInfo fails.
        /// </summary>
        public int cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public RECT rcCaret;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// INPUT with its union: the mouse arm is the widest, so it sets the size SendInput checks
    /// against cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        /// <summary>
        /// Both arms start at offset 0, so cbSize for SendInput has to be
        /// Marshal.SizeOf&lt;INPUT&gt;(), never the size of KEYBDINPUT.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nuint dwExtraInfo;
    }

    /// <summary>
    /// Returns 0 on failure, and SetLastError lets Marshal.GetLastWin32Error give the reason.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, nint hmod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandleW(string? lpModuleName);

    /// <summary>
    /// A negative result (high bit set) means the key is down at the moment of the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Returns how many inputs went in; fewer than cInputs means input was blocked, as it is toward
    /// a higher-integrity window.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO pgui);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hWnd, uint uCmd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern int GetWindowLongW(nint hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern int GetWindowTextLengthW(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowTextW(nint hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetClassNameW(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    /// <summary>
    /// The limited right can open elevated processes that a full query right cannot; 0 means
    /// failure, and a real handle must go to CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    /// <summary>
    /// lpdwSize goes in as the buffer's capacity and comes back as the characters written, without
    /// the terminator.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageNameW(nint hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// A pseudo-handle that needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    /// <summary>
    /// With a buffer too small it fails, and returnLength then gives the size needed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass,
        nint tokenInformation, int tokenInformationLength, out int returnLength);

    /// <summary>
    /// Returns a pointer to the count byte, not the count; the integrity RID is the last
    /// sub-authority, at count minus one.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern nint GetSidSubAuthorityCount(nint pSid);

    [DllImport("advapi32.dll")]
    public static extern nint GetSidSubAuthority(nint pSid, uint nSubAuthority);

    /// <summary>The window's title, or "" when it has none or is gone.</summary>
    public static string WindowText(nint hwnd)
    {
        if (hwnd == 0) return "";
        // The length excludes the terminator, which the buffer needs room for.
        var length = GetWindowTextLengthW(hwnd);
        // A window destroyed since the handle was taken also gives 0 here.
        if (length <= 0) return "";
        var buffer = new StringBuilder(length + 1);
        // The title can change between the two calls; the copy stops at nMaxCount minus one
        // characters and stays terminated.
        return GetWindowTextW(hwnd, buffer, buffer.Capacity) > 0 ? buffer.ToString() : "";
    }

    /// <summary>The window's class name, or "" when the window is gone.</summary>
    public static string ClassName(nint hwnd)
    {
        // 256 characters is the longest class name Windows registers.
        var buffer = new StringBuilder(256);
        return GetClassNameW(hwnd, buffer, buffer.Capacity) > 0 ? buffer.ToString() : "";
    }
}
