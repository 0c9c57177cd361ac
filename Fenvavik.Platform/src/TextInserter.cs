using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Fenvavik.Platform;

/// <summary>How text goes into the focused app.</summary>
public enum InsertMethod
{
    /// <summary>Through the clipboard and Ctrl+V: fast, and whole at once.</summary>
    Paste,

    /// <summary>As typed characters: for the apps that refuse a paste.</summary>
    TypeOut,
}

/// <summary>What one insert cost, and why it failed; a null Error means the input was sent.</summary>
public readonly record struct InsertResult(double Ms, string? Error);

/// <summary>
/// Puts text into whatever has the keyboard, by synthesised input.
/// </summary>
/// <remarks>
/// Called from the dictation worker and from pool threads, none of them STA, so the clipboard is
/// reached through the raw Win32 calls, which any thread may make. A paste borrows the clipboard:
/// what the user had there is saved first and put back once the target has had time to read the
/// text. Every input we send carries <see cref="Native.InjectionSignature"/>, so the push-to-talk
/// hook lets it through.
/// </remarks>
public sealed class TextInserter : IDisposable
{
    /// <summary>Time for the target to read the clipboard after Ctrl+V before it is put back.</summary>
    private const int RestoreAfterMs = 1000;

    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const ushort VK_RETURN = 0x0D;
    private const ushort VK_V = 0x56;

    private readonly object gate = new();
    private readonly Timer restoreTimer;

    /// <summary>The user's clipboard, format by format, while a restore is pending.</summary>
    private List<(uint Format, byte[] Data)>? saved;

    /// <summary>The clipboard's sequence number right after our text went on it.</summary>
    private uint ourSequence;

    private bool disposed;

    public TextInserter()
    {
        restoreTimer = new Timer(_ => FlushPendingRestore());
    }

    public InsertResult Insert(string text, InsertMethod method)
    {
        var sw = Stopwatch.StartNew();
        lock (gate)
        {
            var error = method == InsertMethod.TypeOut ? TypeOut(text) : Paste(text);
            return new InsertResult(sw.Elapsed.TotalMilliseconds, error);
        }
    }

    /// <summary>
    /// Puts the user's clipboard back now rather than when the timer fires. Nothing is put back
    /// when someone has copied since our paste: theirs is newer than what we saved.
    /// </summary>
    public void FlushPendingRestore()
    {
        lock (gate)
        {
            if (!disposed)
                restoreTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (saved is not { } items)
                return;
            saved = null;

            if (GetClipboardSequenceNumber() != ourSequence || !OpenClipboardPatiently())
                return;
            try
            {
                EmptyClipboard();
                foreach (var (format, data) in items)
                    Put(format, data);
            }
            finally
            {
                CloseClipboard();
            }
        }
    }

    private string? Paste(string text)
    {
        if (!OpenClipboardPatiently())
            return "the clipboard is held by another app";
        try
        {
            // A restore still pending means the clipboard holds our last text, and the user's
            // own is already saved, unless they have copied something since.
            if (saved is null || GetClipboardSequenceNumber() != ourSequence)
                saved = Snapshot();
            var chars = new byte[(text.Length + 1) * sizeof(char)];
            System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, chars, 0);
            if (!EmptyClipboard() || !Put(CF_UNICODETEXT, chars))
                return $"could not put the text on the clipboard (error {Marshal.GetLastWin32Error()})";
        }
        finally
        {
            CloseClipboard();
        }
        ourSequence = GetClipboardSequenceNumber();

        var error = Send(
            Key(Native.VK_CONTROL, 0, 0),
            Key(VK_V, 0, 0),
            Key(VK_V, 0, KEYEVENTF_KEYUP),
            Key(Native.VK_CONTROL, 0, KEYEVENTF_KEYUP));
        restoreTimer.Change(RestoreAfterMs, Timeout.Infinite);
        return error;
    }

    /// <summary>
    /// One Unicode keystroke per UTF-16 unit, sent in a single SendInput so the operator's own
    /// keys cannot land in the middle. A line break goes as Enter, which edit controls take where
    /// they ignore a typed line-feed character.
    /// </summary>
    private static string? TypeOut(string text)
    {
        var inputs = new List<Native.INPUT>(text.Length * 2);
        foreach (var c in text)
        {
            if (c == '\r')
                continue;

            if (c == '\n')
            {
                inputs.Add(Key(VK_RETURN, 0, 0));
                inputs.Add(Key(VK_RETURN, 0, KEYEVENTF_KEYUP));
                continue;
            }

            inputs.Add(Key(0, c, KEYEVENTF_UNICODE));
            inputs.Add(Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
        }

        return inputs.Count == 0 ? null : Send([.. inputs]);
    }

    private static Native.INPUT Key(ushort vk, ushort scan, uint flags) => new()
    {
        type = Native.INPUT_KEYBOARD,
        u = new Native.InputUnion
        {
            ki = new Native.KEYBDINPUT
            {
                wVk = vk,
                wScan = scan,
                dwFlags = flags,
                dwExtraInfo = (nuint)Native.InjectionSignature,
            },
        },
    };

    /// <summary>
    /// SendInput reports how many inputs went in; fewer than sent means Windows refused them,
    /// typically to a window of higher integrity.
    /// </summary>
    private static string? Send(params Native.INPUT[] inputs)
    {
        var sent = Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.INPUT>());
        return sent == inputs.Length
            ? null
            : $"input was refused ({sent} of {inputs.Length} sent, error {Marshal.GetLastWin32Error()})";
    }

    /// <summary>
    /// Another app (a clipboard manager, most often) may hold the clipboard for a moment.
    /// </summary>
    private static bool OpenClipboardPatiently()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // No owner window: every format is rendered at once, so nothing needs one to ask.
            if (OpenClipboard(0))
                return true;
            Thread.Sleep(20);
        }
        return false;
    }

    /// <summary>
    /// Copies every format held as plain memory. Bitmaps, palettes and metafiles are GDI handles
    /// rather than memory and are left out; a copied picture still comes back through its DIB,
    /// from which Windows makes the bitmap again.
    /// </summary>
    private static List<(uint Format, byte[] Data)> Snapshot()
    {
        var items = new List<(uint Format, byte[] Data)>();
        for (var format = EnumClipboardFormats(0); format != 0; format = EnumClipboardFormats(format))
        {
            if (format is 2 or 3 or 9 or 14 or 0x80 or 0x82 or 0x83 or 0x8E or (>= 0x200 and <= 0x3FF))
                continue;

            var handle = GetClipboardData(format);
            if (handle == 0)
                continue;

            var size = (int)GlobalSize(handle);
            var source = GlobalLock(handle);
            if (source == 0)
                continue;
            try
            {
                var data = new byte[size];
                Marshal.Copy(source, data, 0, size);
                items.Add((format, data));
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
        return items;
    }

    /// <summary>
    /// Hands a copy of <paramref name="data"/> to the clipboard, which owns it from then on; the
    /// memory is freed here only when the clipboard refuses it. The clipboard must be open.
    /// </summary>
    private static bool Put(uint format, byte[] data)
    {
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)Math.Max(data.Length, 1));
        if (handle == 0)
            return false;

        var target = GlobalLock(handle);
        if (target == 0)
        {
            GlobalFree(handle);
            return false;
        }
        Marshal.Copy(data, 0, target, data.Length);
        GlobalUnlock(handle);

        if (SetClipboardData(format, handle) != 0)
            return true;

        GlobalFree(handle);
        return false;
    }

    public void Dispose()
    {
        // The user's clipboard goes back before the timer that would have restored it is gone.
        FlushPendingRestore();
        lock (gate)
        {
            disposed = true;
            restoreTimer.Dispose();
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint GlobalSize(nint hMem);
}
