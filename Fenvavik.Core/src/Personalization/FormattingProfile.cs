using System.Text.Json.Serialization;
using Fenvavik.Core.Formatting;

namespace Fenvavik.Core.Personalization;

/// <summary>The single criterion a profile can be matched on: which app receives the text.</summary>
public sealed class ProfileMatch
{
    public string? Executable { get; set; }

    /// <summary>
    /// An executable name that normalises to null counts as unset, so the profile matches nothing.
    /// </summary>
    [JsonIgnore]
    public bool IsSpecified => TargetContext.Normalize(Executable) is not null;

    public bool Matches(TargetContext context)
    {
        var wanted = TargetContext.Normalize(Executable);
        // A profile with no executable never matches, rather than matching every app.
        if (wanted is null) return false;

        var actual = TargetContext.Normalize(context.Process);
        // A context whose process normalises to null never matches, even against another value
        // that also normalises to null.
        return actual is not null && wanted == actual;
    }

    public ProfileMatch Copy() => new() { Executable = Executable };
}

public sealed class FormattingProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public StyleCategory? Category { get; set; }

    private ProfileMatch match = new();
    /// <summary>
    /// Assigning null, for example from JSON, is replaced with an empty value, so Match and Style
    /// are never null.
    /// </summary>
    public ProfileMatch Match { get => match; set => match = value ?? new ProfileMatch(); }

    private FormattingStyle style = new();
    public FormattingStyle Style { get => style; set => style = value ?? new FormattingStyle(); }

    [JsonIgnore]
    public StyleCategory Shelf => Category ?? StyleShelf.Guess(Match.Executable);

    /// <summary>Name first; otherwise the matched app's display name.</summary>
    [JsonIgnore]
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? TargetContext.DisplayName(Match.Executable) : Name.Trim();

    [JsonIgnore]
    public string Summary => Describe(Style);

    public FormattingProfile Copy() => new()
    {
        Id = Id,
        Name = Name,
        IsEnabled = IsEnabled,
        Category = Category,
        Match = Match.Copy(),
        Style = Style.Copy(),
    };

    /// <summary><c>ToString</c> for a whole style, used where space is tight.</summary>
    public static string Describe(FormattingStyle style) =>
        string.Join(" · ", DescribeParts(style));

    /// <summary>The style's capitalisation plus each notable choice, one label each.
    /// Structured rather than joined, so a wide window can show each as its own chip;
    /// <see cref="Describe"/> stays for places that have to flatten everything to one line.
    /// Categories rather than exact words, so this never dramatises a micro-difference — one
    /// profile may keep "uh" where another removes it, and that still reads as simply filler.</summary>
    public static IReadOnlyList<string> DescribeParts(FormattingStyle style)
    {
        // Capitalisation is always the first label; any value not listed, including a new one,
        // reads as "Sentence case".
        var parts = new List<string>
        {
            style.Capitalization switch
            {
                Capitalization.Lowercase => "lowercase",
                Capitalization.AsSpoken => "As spoken",
                _ => "Sentence case",
            },
        };

        if (style.Punctuation == Punctuation.Minimal) parts.Add("minimal punctuation");
        // "digits & symbols" appears only when NumbersAsDigits is set; SpokenSymbols on its own
        // adds no label.
        if (style.NumbersAsDigits) parts.Add(style.SpokenSymbols ? "digits & symbols" : "digits");
        if (style.EmailShape) parts.Add("email layout");
        if (style.SpokenCommands) parts.Add("“new line” commands");
        // The emoji and filler labels report departures from keeping emoji and removing fillers,
        // so those settings add nothing when they are at that default.
        if (!style.KeepEmoji) parts.Add("no emoji");
        if (!style.RemoveFillers) parts.Add("keeps fillers");
        if (style.CodeMode) parts.Add("code mode");

        return parts;
    }
}
