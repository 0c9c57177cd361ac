using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Fenvavik.Core;
using static Fenvavik.Platform.Native;

namespace Fenvavik.Platform;

/// <summary>
/// The low-level keyboard hook. It maps each bound key to a slot, swallows the
/// bound keys, and emits down/up transitions; it knows nothing about modes.
/// </summary>
public sealed class PushToTalkHook : IDisposable
{
    public readonly record struct Binding(Shortcut Shortcut, HotkeySlot Slot);

    private readonly BlockingCollection<KeyEvent> queue;
    private readonly Binding[] bindings;
    private readonly bool swallow;
    private readonly LowLevelKeyboardProc callback;
    private nint handle;

    /// <summary>Slots currently down, so only the first press becomes an event.</summary>
    private readonly HashSet<HotkeySlot> down = [];

    public PushToTalkHook(IReadOnlyList<Binding> bindings, bool swallow,
        BlockingCollection<KeyEvent> queue)
    {
        foreach (var (shortcut, _) in bindings)
        {
            var problem = shortcut.Problem;
            if (problem is not null)
                throw new ArgumentException($"unusable shortcut '{shortcut.Spec}' — {problem}");
        }

        // Two bindings on the same shortcut would leave the second unreachable, because the hook
        // returns on the first match; the check is pairwise and quadratic, fine for a handful of
        // bindings.
        for (var i = 0; i < bindings.Count; i++)
            for (var j = i + 1; j < bindings.Count; j++)
                if (bindings[i].Shortcut == bindings[j].Shortcut)
                    throw new ArgumentException(
                        $"'{bindings[i].Shortcut.Spec}' is bound to both {bindings[i].Slot} and {bindings[j].Slot}");

        // Copied, so later changes to the caller's list cannot alter what the hook matches.
        this.bindings = [.. bindings];

        // Held here for the life of the hook: rooting the delegate is what keeps the
        // native callback alive.
        callback = HookProc;
        this.swallow = swallow;
        this.queue = queue;
    }

    public IReadOnlyList<Binding> Bindings => bindings;

    /// <summary>The shortcut bound to a slot, for the flows that display it.</summary>
    public Shortcut? For(HotkeySlot slot)
    {
        foreach (var (shortcut, bound) in bindings)
            if (bound == slot)
                return shortcut;

        return null;
    }

    public string? LabelFor(HotkeySlot slot) => For(slot)?.Label;

    /// <summary>
    /// Hands every key to an observer instead of the bindings. Setting it releases
    /// whatever slots are held first, so a slot can never be left stuck down,
    /// which would silently suppress a key from then on.
    /// </summary>
    public KeyObserver? Recorder
    {
        get => recorder;
        set
        {
            // Each held slot gets a synthetic release carrying the current time, so consumers see
            // every down paired with an up before the observer takes over.
            foreach (var slot in down)
                queue.Add(new KeyEvent(slot, false, Stopwatch.GetTimestamp(), false));
            down.Clear();

            recorder = value;
        }
    }

    private KeyObserver? recorder;

    public void Install()
    {
        handle = SetWindowsHookExW(WH_KEYBOARD_LL, callback, GetModuleHandleW(null), 0);
        if (handle == 0)
            throw new InvalidOperationException($"SetWindowsHookEx failed (error {Marshal.GetLastWin32Error()})");
    }

    private static Mods Held()
    {
        // The high bit of GetAsyncKeyState means the key is down now; the low bit only reports a
        // press since the last call and is ignored.
        bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

        var mods = Mods.None;
        if (IsDown(VK_CONTROL)) mods |= Mods.Ctrl;
        if (IsDown(VK_MENU)) mods |= Mods.Alt;
        if (IsDown(VK_SHIFT)) mods |= Mods.Shift;
        // Either Windows key counts as Win, so a shortcut cannot tell left from right.
        if (IsDown(VK_LWIN) || IsDown(VK_RWIN)) mods |= Mods.Win;

        return mods;
    }

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        nint Pass() => CallNextHookEx(handle, nCode, wParam, lParam);
        // With swallowing off, a bound key still produces events but also reaches the focused
        // application.
        nint Eat() => swallow ? new nint(1) : Pass();

        // A negative or non-action code must go straight to the next hook without touching lParam.
        if (nCode != HC_ACTION)
            return Pass();

        var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);

        // Our own SendInput comes back through here; passing it is what stops a
        // paste from fighting the operator's hand.
        if (info.dwExtraInfo == (nuint)InjectionSignature)
            return Pass();

        var down = (uint)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
        var up = (uint)wParam is WM_KEYUP or WM_SYSKEYUP;

        // While the settings window is listening, the keys belong to it, and the
        // bindings must see none of them.
        if (recorder is { } observer)
        {
            if (down || up)
                observer(info.vkCode, down, Held());

            return Pass();
        }

        // Other messages carry no transition and are passed untouched.
        if (!down && !up)
            return Pass();

        foreach (var (shortcut, slot) in bindings)
        {
            // Several bindings may share a key with different modifiers, so a mismatch keeps
            // searching rather than passing.
            if (info.vkCode != shortcut.Vk)
                continue;

            if (down)
            {
                // An autorepeat is swallowed along with its first press: the commit
                // key does not reach the focused application twice.
                if (this.down.Contains(slot))
                    return Eat();

                // A two-part shortcut fires only while exactly its modifiers are
                // held; a modifier-only one fires on the bare key.
                // Exact, so ctrl+alt+d cannot start the ctrl+alt binding.
                if (shortcut.IsModifierOnly || Held() == shortcut.Modifiers)
                {
                    this.down.Add(slot);
                    queue.Add(new KeyEvent(slot, true, Stopwatch.GetTimestamp(), false));
                    return Eat();
                }
            }
            else if (this.down.Remove(slot))
            {
                // The release is always paired with the down, whatever keys are held
                // at that moment — otherwise a modifier released first leaves us
                // recording with nothing to stop it.
                queue.Add(new KeyEvent(slot, false, Stopwatch.GetTimestamp(), false));
                return Eat();
            }
        }

        // A bound key pressed with the wrong modifiers falls through here and reaches the
        // application unchanged.
        return Pass();
    }

    public void Dispose()
    {
        // Safe to call twice, or before Install.
        if (handle == 0)
            return;

        UnhookWindowsHookEx(handle);
        handle = 0;
    }
}
