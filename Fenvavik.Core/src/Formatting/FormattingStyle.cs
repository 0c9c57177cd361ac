namespace Fenvavik.Core.Formatting;


/// <summary>
/// The writing style the client asked for. <see cref="CodeMode"/> and <see cref="EmailShape"/>
/// name the register the text is dictated into.
/// </summary>
public sealed class FormattingStyle
{
    /// <summary>
    /// Defaults to the first enum member, which is not shown here.
    /// </summary>
    public Capitalization Capitalization { get; set; }
    public Punctuation Punctuation { get; set; }

    /// <summary>Drop fillers ("um", "uh", "erm") and collapse phrases said twice in a row. Default on.</summary>
    public bool RemoveFillers { get; set; } = true;

    /// <summary>Keep emoji the user dictated. Default on; when off, emoji are stripped.</summary>
    public bool KeepEmoji { get; set; } = true;

    /// <summary>Dictating into code: sentence casing is left out.</summary>
    public bool CodeMode { get; set; }

    /// <summary>Spoken "new line" and "new paragraph" commands become line breaks.</summary>
    public bool SpokenCommands { get; set; }

    /// <summary>Spoken number runs become digits through the NeMo engine.</summary>
    public bool NumbersAsDigits { get; set; }

    /// <summary>Shape the text as an email: the greeting on its own line, paragraphs before
    /// sentences that signal a new point, and the sign-off on lines of its own. Default off,
    /// because it restructures the user's own words.</summary>
    public bool EmailShape { get; set; }

    /// <summary>With number conversion on, spoken symbol words ("colon", "slash", "dot") become
    /// symbols too.</summary>
    public bool SpokenSymbols { get; set; }

    /// <summary>
    /// Returns a new instance on each read, so callers can change it without affecting one another.
    /// </summary>
    public static FormattingStyle Default => new();

    /// <summary>
    /// A shallow copy. All the members are value types, so the copy is fully independent.
    /// </summary>
    public FormattingStyle Copy() => (FormattingStyle)MemberwiseClone();
}
