using System;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// Records one keyboard combination, so the shortcut a slot acts on can be remapped.
///
/// Hotkeys are looked for in the raw-key stream rather than registered as system hotkeys.
/// </summary>
public sealed class ShortcutRecorder
{
    private const uint VkEscape     = 0x1B;
    private const uint VkLeftWin    = 0x5B;
    private const uint VkRightWin   = 0x5C;
    private const uint VkLeftShift  = 0xA0;
    private const uint VkRightAlt   = 0xA5;

    private Action<KeyObserver>? record;
    /// <summary>
    /// The modifier pressed most recently with nothing pressed since; 0 means none pending.
    /// </summary>
    private uint pendingModifier;

    /// <param name="record">The service's hook for observing every physical key press.</param>
    public ShortcutRecorder(Action<KeyObserver> record) => this.record = record;

    /// <summary>Whether a service is attached. Without one there is nothing to observe the keys with.</summary>
    public bool CanRecord => record != null;

    public bool IsRecording { get; private set; }

    /// <summary>Which slot is waiting for a combination, whichever path the recording started from.</summary>
    public HotkeySlot Slot { get; private set; }

    /// <summary>What each slot currently acts on, so a combination already in use is refused.</summary>
    public Func<HotkeySlot, Shortcut?>? Taken { get; set; }

    /// <summary>The explanation for refusing a combination that is already in use,
    /// in the caller's own words.</summary>
    public Func<HotkeySlot, string>? TakenMessage { get; set; }

    /// <summary>Prompts for the recording box: what to do, and when the last attempt did not count.</summary>
    public event Action<string, bool>? Says;

    /// <summary>Raised once per recording, with what was pressed.</summary>
    public event Action<Shortcut>? Chose;

    /// <summary>Raised when recording ends without a combination — cancelled or lost elsewhere.</summary>
    public event Action? Ended;

    /// <param name="slot">Which slot will take the combination that gets pressed.</param>
    public void Start(HotkeySlot slot)
    {
        if (IsRecording)
        {
            // Captured before Cancel, which keeps Slot but raises Ended, so a second click on the
            // same slot just stops.
            var earlier = Slot;
            Cancel();
            if (earlier == slot) return;   // clicked the same one again: stop recording
        }
        // With no service attached, a click still cancels an earlier recording but never starts a
        // new one.
        if (record == null) return;

        Slot = slot;
        IsRecording      = true;
        pendingModifier  = 0;
        Says?.Invoke("Press a key combination…", false);
        // The service now sends every physical key to Observed until Stop passes null.
        record(Observed);
    }

    public void Cancel()
    {
        if (!IsRecording) return;
        Stop();
        Ended?.Invoke();
    }

    private void Stop()
    {
        IsRecording     = false;
        pendingModifier = 0;
        record?.Invoke(null);
    }

    private void Observed(uint vk, bool down, Mods mods)
    {
        if (!IsRecording) return;

        if (!down)
        {
            // A lone modifier counts as a combination only when it is released having been
            // held on its own, without chording another key.
            if (vk != 0 && vk == pendingModifier)
                Commit(new Shortcut(vk, Mods.None));
            return;
        }

        // Escape always cancels and can never be recorded as a shortcut.
        if (vk == VkEscape) { Cancel(); return; }

        if (IsModifier(vk))
        {
            pendingModifier = vk;
            return;
        }

        // A non-modifier press ends any lone-modifier candidate, whether or not it is accepted.
        pendingModifier = 0;
        var candidate = new Shortcut(vk, mods);
        // A rejected combination keeps recording open so the user can simply try another.
        if (candidate.Problem is { } problem) { Says?.Invoke(problem, true); return; }
        Commit(candidate);
    }

    private void Commit(Shortcut shortcut)
    {
        // Only the combination the slot's Taken callback returns is compared; a null result never
        // matches a real shortcut.
        if (Taken?.Invoke(Slot) == shortcut)
        {
            // Recording stays open, so the same box can be used again straight away.
            Says?.Invoke(TakenMessage?.Invoke(Slot) ?? "Already used by another shortcut", true);
            return;
        }
        // Stopped before Chose is raised, so a handler that starts another recording finds this
        // one already closed.
        Stop();
        Chose?.Invoke(shortcut);
    }

    /// <summary>Whether a key is on its own a modifier rather than a key that can carry chords.</summary>
    private static bool IsModifier(uint vk) => vk is VkLeftWin or VkRightWin or (>= VkLeftShift and <= VkRightAlt);
}
