using Fenvavik.Core.Formatting;

namespace Fenvavik.Core.Personalization;

/// <summary>
/// A named option setting, for the style cards' "Style:" picker.
/// </summary>
/// <remarks>
/// <see cref="Identify"/> reports no preset whenever the switches stop matching one of these,
/// so customising a card one click deeper is never more work.
/// </remarks>
public sealed record StylePreset(string Id, string Name, string Blurb)
{
    /// <summary>
    /// These ids are stored by StarterProfiles as plain strings, so renaming one breaks the starter
    /// build.
    /// </summary>
    public const string Neutral = "neutral";
    public const string Code = "code";
    public const string Chat = "chat";
    public const string Email = "email";
    public const string Verbatim = "verbatim";

    public static IReadOnlyList<StylePreset> All { get; } =
    [
        new(Neutral, "Neutral", "Fenvavik's standard cleanup — sentence case, full stops."),
        new(Code, "Code & terminal", "Casing left alone, no trailing full stop, digits and symbols."),
        new(Chat, "Chat", "Sentence case, no full stop at the end, emoji kept."),
        new(Email, "Email & docs", "Greeting, paragraphs and sign-off on their own lines."),
        new(Verbatim, "Verbatim", "Every word you said, fillers included.")
    ];

    /// <summary>
    /// An unknown id, including Neutral, gives the default style, so Neutral is whatever
    /// FormattingStyle's defaults are.
    /// </summary>
    public FormattingStyle Build() => Id switch
    {
        Code => new FormattingStyle
        {
            Capitalization = Capitalization.AsSpoken,
            Punctuation = Punctuation.Minimal,
            CodeMode = true,
            NumbersAsDigits = true,
            SpokenSymbols = true
        },
        Chat => new FormattingStyle
        {
            Capitalization = Capitalization.Sentence,
            Punctuation = Punctuation.Minimal,
            KeepEmoji = true
        },
        Email => new FormattingStyle
        {
            Capitalization = Capitalization.Sentence,
            Punctuation = Punctuation.Full,
            SpokenCommands = true,
            EmailShape = true
        },
        Verbatim => new FormattingStyle
        {
            Capitalization = Capitalization.AsSpoken,
            Punctuation = Punctuation.Full,
            RemoveFillers = false
        },
        _ => new FormattingStyle()
    };

    /// <summary>The preset these switches are an exact copy of, or <c>null</c> when they are customised.</summary>
    public static string? Identify(FormattingStyle style)
    {
        // Checked in list order; if two presets built equal switches the earlier id would be
        // reported.
        foreach (StylePreset preset in All)
        {
            // Builds a fresh style per preset on every call; cheap for five entries.
            if (Equal(preset.Build(), style))
                return preset.Id;
        }
        return null;
    }

    /// <summary>
    /// Only these switches decide identity; a switch added to FormattingStyle but not here would be
    /// ignored when recognising a preset.
    /// </summary>
    public static bool Equal(FormattingStyle a, FormattingStyle b) =>
        a.Capitalization == b.Capitalization &&
        a.Punctuation == b.Punctuation &&
        a.KeepEmoji == b.KeepEmoji &&
        a.RemoveFillers == b.RemoveFillers &&
        a.CodeMode == b.CodeMode &&
        a.SpokenCommands == b.SpokenCommands &&
        a.EmailShape == b.EmailShape &&
        a.NumbersAsDigits == b.NumbersAsDigits &&
        a.SpokenSymbols == b.SpokenSymbols;
}
