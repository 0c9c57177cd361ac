using System.Globalization;
using System.Runtime.InteropServices;

namespace Fenvavik.Platform;

/// <summary>
/// One shortcut: a virtual key plus zero or more modifiers. The unit
/// the settings window records, validates, shows, and persists.
/// </summary>
/// <remarks>
/// <para>Stored in the document as lower-case names joined by
/// <c>+</c> (<c>ctrl+rctrl</c>, <c>alt+apps</c>, …). Parsing stays
/// here, in one place, so nothing downstream has to look.</para>
///
/// <para>The whole shortcut is the unit of validation:
/// <see cref="Problem"/> explains why a binding is refused without
/// rejecting the document, so <see cref="ParseOrDefault"/> can fold a
/// bad shortcut back to <see cref="Default"/> while the file keeps its
/// value for the next time the window opens.</para>
/// </remarks>
public readonly record struct Shortcut
{
    /// <summary>The side-specific modifier keys, which carry no
    /// modifier mask of their own.</summary>
    private static readonly HashSet<uint> ModifierOnly =
    [
        0xA0, 0xA1, // left/right shift
        0xA2, 0xA3, // left/right control
        0xA4, 0xA5, // left/right alt
        0x5B, 0x5C, // left/right win
    ];

    /// <summary>
    /// Keys worth binding by themselves even unmodified. Restricted
    /// to keys no application reads as ordinary input — the lock
    /// toggles, Pause, the context-menu key, the upper function row —
    /// so a bare key one can type by accident is still the thing that
    /// gets refused.
    /// </summary>
    private static readonly HashSet<uint> BindableAlone =
    [
        ..ModifierOnly,
        0x14,           // VK_CAPITAL
        0x90,           // VK_NUMLOCK
        0x91,           // VK_SCROLL
        0x13,           // VK_PAUSE
        0x5D,           // VK_APPS — the menu key
        0x7C, 0x7D, 0x7E, 0x7F, 0x80, 0x81, // VK_F13 .. VK_F18
        0x82, 0x83, 0x84, 0x85, 0x86, 0x87, // VK_F19 .. VK_F24
    ];

    public Shortcut(uint vk, Mods modifiers = Mods.None)
    {
        Vk = vk;
        // A side-specific modifier keeps no mask. For example, new Shortcut(0xA3, Mods.Ctrl)
        // equals Default, and its Spec is just "rctrl".
        Modifiers = ModifierOnly.Contains(vk) ? Mods.None : modifiers;
    }

    /// <summary>Virtual key. See <see cref="ByVk"/> for the set.</summary>
    public uint Vk { get; }

    /// <summary>Modifier mask (see <see cref="Mods"/>).</summary>
    public Mods Modifiers { get; }

    /// <summary>
    /// The shipped default: Right Ctrl alone.
    /// </summary>
    public static Shortcut Default => new(0xA3);

    /// <summary>Whether <see cref="Vk"/> is one of the side-specific
    /// modifier keys (<see cref="ModifierOnly"/>). Such a key is
    /// bindable by itself and never carries a modifier mask.</summary>
    public bool IsModifierOnly => ModifierOnly.Contains(Vk);

    /// <summary>
    /// Why this shortcut cannot be bound, or <c>null</c> if it can.
    /// A key alone must be one nobody types by accident; any other
    /// key needs a modifier.
    /// </summary>
    public string? Problem
    {
        get
        {
            // Vk 0 is the default struct, meaning nothing has been recorded yet.
            if (Vk == 0) return "Press a key";
            // Esc is refused outright, with or without modifiers.
            if (Vk == 0x1B) return "Esc is needed elsewhere";
            // Once a modifier is present, any key other than Esc is accepted; Shift+A passes.
            if (IsModifierOnly || Modifiers != Mods.None || BindableAlone.Contains(Vk))
                return null;
            return "Add Ctrl, Alt, Shift or Win";
        }
    }

    /// <summary>
    /// The shortcut as it appears in the document:
    /// <c>ctrl+shift+rctrl</c>, <c>alt+apps</c>. The same
    /// names <see cref="TryParse"/> reads, so a round trip through
    /// the file is the identity. Distinct from <see cref="Label"/>,
    /// which is prettified for message text.
    /// </summary>
    public string Spec
    {
        get
        {
            var b = new System.Text.StringBuilder();
            // Modifiers are always written in the order win, ctrl, alt, shift, whatever order was
            // parsed. So "shift+ctrl+a" comes back as "ctrl+shift+a".
            if (Modifiers.HasFlag(Mods.Win)) b.Append("win+");
            if (Modifiers.HasFlag(Mods.Ctrl)) b.Append("ctrl+");
            if (Modifiers.HasFlag(Mods.Alt)) b.Append("alt+");
            if (Modifiers.HasFlag(Mods.Shift)) b.Append("shift+");
            // A key without a name is written as "key" plus at least two lower-case hex digits,
            // e.g. 0xE7 becomes "keye7". TryParse reads that form back.
            b.Append(ByVk.TryGetValue(Vk, out var name) ? name.Spec : $"key{Vk:x2}");
            return b.ToString();
        }
    }

    /// <summary>
    /// The shortcut as it appears to the user: <c>Ctrl + Shift + Right
    /// Ctrl</c>, <c>Alt + Menu</c>. Enough to say what to press
    /// without forcing the user to learn the spec vocabulary.
    /// </summary>
    public string Label
    {
        get
        {
            var parts = new List<string>(5);
            if (Modifiers.HasFlag(Mods.Win)) parts.Add("Win");
            if (Modifiers.HasFlag(Mods.Ctrl)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(Mods.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(Mods.Shift)) parts.Add("Shift");
            parts.Add(ByVk.TryGetValue(Vk, out var name) ? name.Label : $"Key {Vk:X2}");
            return string.Join(" + ", parts);
        }
    }

    public override string ToString() => Label;

    /// <summary>Parse the spec form. Unknown names are refused rather
    /// than dropped, so a typo in the document cannot silently produce
    /// a different shortcut than the one written.</summary>
    public static bool TryParse(string? spec, out Shortcut shortcut)
    {
        shortcut = default;
        if (string.IsNullOrWhiteSpace(spec)) return false;

        var mods = Mods.None;
        uint vk = 0;
        // Empty pieces are dropped, so "ctrl++a" reads as "ctrl+a". A repeated modifier just sets
        // its bit again.
        foreach (var raw in spec.Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = raw.Trim();
            // Modifier names are matched in lower case; key names go through ByName, which ignores
            // case anyway.
            switch (t.ToLowerInvariant())
            {
                case "ctrl" or "control":
                    mods |= Mods.Ctrl;
                    break;
                case "alt":
                    mods |= Mods.Alt;
                    break;
                case "shift":
                    mods |= Mods.Shift;
                    break;
                case "win" or "meta" or "cmd":
                    mods |= Mods.Win;
                    break;
                default:
                    // A second key name fails the whole parse; "a+b" is refused rather than
                    // keeping one of the keys.
                    if (vk != 0) return false; // second non-modifier keeps refusing.
                    if (ByName.TryGetValue(t, out var n))
                    {
                        vk = n;
                        break;
                    }
                    // Numeric fallback: the keyNN form Spec writes
                    // for keys without a name.
                    if (t.StartsWith("key", StringComparison.OrdinalIgnoreCase)
                        && uint.TryParse(
                            t[3..],
                            NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture,
                            out var v))
                    {
                        vk = v;
                        break;
                    }
                    return false;
            }
        }
        // Modifiers with no key, such as "ctrl+shift", do not form a shortcut.
        if (vk == 0) return false;
        shortcut = new Shortcut(vk, mods);
        return true;
    }

    /// <summary>Parse; refuses the user back to <see cref="Default"/>
    /// rather than to no-key, so a document hand-edited into garbage
    /// still reports something useful.</summary>
    public static Shortcut ParseOrDefault(string? spec)
    {
        // A spec that parses but has a Problem also falls back. For example, "a" yields Default.
        if (TryParse(spec, out var s) && s.Problem is null) return s;
        return Default;
    }

    /// <summary>
    /// The spec name and the user-facing label for every key the
    /// settings window can capture. Shared so <see cref="Spec"/>,
    /// <see cref="TryParse"/>, and <see cref="Label"/> cannot drift
    /// apart. Built from a literal list of named VKs and generic
    /// loops (<c>0x70 + 0</c> through <c>0x70 + 23</c> becomes
    /// <c>f1</c> .. <c>f24</c>).
    /// </summary>
    private static readonly Dictionary<uint, (string Spec, string Label)> ByVk = BuildByVk();

    /// <summary>Spec name back to virtual key: the inverse of
    /// <see cref="ByVk"/>.</summary>
    private static readonly Dictionary<string, uint> ByName = BuildByName();

    private static Dictionary<uint, (string Spec, string Label)> BuildByVk()
    {
        var map = new Dictionary<uint, (string Spec, string Label)>
        {
            // Side-specific modifier keys.
            [0xA2] = ("lctrl", "Left Ctrl"),
            [0xA3] = ("rctrl", "Right Ctrl"),
            [0xA4] = ("lalt", "Left Alt"),
            [0xA5] = ("ralt", "Right Alt"),
            [0xA0] = ("lshift", "Left Shift"),
            [0xA1] = ("rshift", "Right Shift"),
            [0x5B] = ("lwin", "Left Win"),
            [0x5C] = ("rwin", "Right Win"),

            // Lock, navigation and edit keys.
            [0x14] = ("capslock", "Caps Lock"),
            [0x90] = ("numlock", "Num Lock"),
            [0x91] = ("scrolllock", "Scroll Lock"),
            [0x13] = ("pause", "Pause"),
            [0x5D] = ("apps", "Menu"),
            [0x20] = ("space", "Space"),
            [0x09] = ("tab", "Tab"),
            [0x0D] = ("enter", "Enter"),
            [0x08] = ("backspace", "Backspace"),
            [0x1B] = ("escape", "Esc"),
            [0x2E] = ("delete", "Delete"),
            [0x2D] = ("insert", "Insert"),
            [0x24] = ("home", "Home"),
            [0x23] = ("end", "End"),
            [0x21] = ("pageup", "Page Up"),
            [0x22] = ("pagedown", "Page Down"),
            [0x2C] = ("printscreen", "Print Screen"),
            [0x25] = ("left", "←"),
            [0x26] = ("up", "↑"),
            [0x27] = ("right", "→"),
            [0x28] = ("down", "↓"),
        };

        // Letters: lower-case spec, upper-case label.
        for (uint vk = 'A'; vk <= 'Z'; vk++)
        {
            // Letter and digit VKs equal the ASCII codes of their upper-case characters. Adding 32
            // gives the lower-case spec, so 0x41 becomes ("a", "A").
            map[vk] = (((char)(vk + ('a' - 'A'))).ToString(), ((char)vk).ToString());
        }
        for (uint vk = '0'; vk <= '9'; vk++)
            map[vk] = (((char)vk).ToString(), ((char)vk).ToString());

        // F1..F24: 0x70 + 0..23 in evenly-stepped Win32 constants.
        for (uint i = 0; i < 24; i++)
        {
            // 0x70 + 23 = 0x87, which is F24.
            map[0x70 + i] = ($"f{i + 1}", $"F{i + 1}");
        }
        // Numpad digits.
        for (uint i = 0; i < 10; i++)
        {
            // 0x60 to 0x69 map to num0 to num9.
            map[0x60 + i] = ($"num{i}", $"Numpad {i}");
        }
        // Numpad operators.
        map[0x6A] = ("num_multiply", "Numpad *");
        map[0x6B] = ("num_add", "Numpad +");
        // The label uses a minus sign character, while the spec name stays ASCII.
        map[0x6D] = ("num_subtract", "Numpad −");
        map[0x6E] = ("num_decimal", "Numpad .");
        map[0x6F] = ("num_divide", "Numpad /");

        // Punctuation keys: named by VK, labelled with the glyph the
        // active layout gives them.
        foreach (var (vk, spec) in new (uint Vk, string Spec)[]
        {
            (0xBA, "oem_1"),
            (0xBB, "oem_plus"),
            (0xBC, "oem_comma"),
            (0xBD, "oem_minus"),
            (0xBE, "oem_period"),
            (0xBF, "oem_2"),
            (0xC0, "oem_3"),
            (0xDB, "oem_4"),
            (0xDC, "oem_5"),
            (0xDD, "oem_6"),
            (0xDE, "oem_7"),
            (0xE2, "oem_102"),
        })
        {
            // The glyph is read once, when the type initializes. A later layout switch does not
            // relabel the key, and a key with no glyph shows its spec name.
            map[vk] = (spec, Glyph(vk) ?? spec);
        }

        return map;
    }

    /// <summary>
    /// Built from <see cref="ByVk"/> inverse, case-insensitive, so
    /// every name <see cref="Spec"/> writes parses back to its VK.
    /// </summary>
    private static Dictionary<string, uint> BuildByName()
    {
        var map = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        foreach (var (vk, name) in ByVk)
            map[name.Spec] = vk;
        return map;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    private const uint MAPVK_VK_TO_CHAR = 2;

    /// <summary>
    /// The character the key produces unshifted in the active
    /// keyboard layout, upper-cased, or <c>null</c> if it produces
    /// none or a control character.
    /// </summary>
    private static string? Glyph(uint vk)
    {
        // The mask drops the high bit that marks a dead key, so a dead key still labels with its
        // base character.
        var c = MapVirtualKeyW(vk, MAPVK_VK_TO_CHAR) & 0x7FFF;
        // A return of 0, meaning no mapping, falls under the control-character test.
        if (c < 0x20 || c == 0x7F) return null; // No glyph, or a control char.
        // Upper-cased so that a letter a layout puts on a punctuation key reads like the A–Z
        // labels.
        return ((char)c).ToString().ToUpperInvariant();
    }
}
