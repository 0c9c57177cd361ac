namespace Fenvavik.Platform;

/// <summary>
/// What a shortcut is for. Talk comes first, so a default slot is plain dictation.
/// </summary>
public enum HotkeySlot
{
    Talk,
    Note,
}

/// <summary>
/// Modifier mask of a shortcut. Either side's key sets the same bit, so a mask cannot tell
/// left from right.
/// </summary>
[Flags]
public enum Mods
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}

/// <summary>
/// One down or up of a bound slot. Stamp is a Stopwatch timestamp, so queueing and latency can
/// be measured against it; FromUi marks a press made from the app's own window, which always
/// toggles because no key will come up to end it.
/// </summary>
public readonly record struct KeyEvent(HotkeySlot Slot, bool Down, long Stamp, bool FromUi);

/// <summary>
/// Sees every key while a shortcut is being recorded, instead of the bindings.
/// </summary>
public delegate void KeyObserver(uint vk, bool down, Mods mods);
