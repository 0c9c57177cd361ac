using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// One message for "what are we doing right now".
///
/// The slot is carried because the wording depends on which one is pressed. Failure states carry
/// recovery wording for the exact failed slot.
/// </summary>
public readonly record struct StatusEvent(
    AppState State,
    string? Detail = null,
    HotkeySlot Slot = default,
    string? RecoveryText = null);
