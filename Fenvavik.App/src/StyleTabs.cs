/*
 * Maps each Dictation Style tab to the style category it edits and back, and supplies each tab's
 * label, banner text, sample sentence, mock surface name and card list. The five category tabs map
 * one-to-one onto categories, and Everywhere has none. StyleCardSpec describes one choosable card,
 * and its identity is its shape: capitalization, punctuation and code mode. Holds compares a built
 * style against an existing one to decide highlighting. Write copies the shape onto the existing
 * style rather than replacing it.
 */
namespace Fenvavik.App;

using Fenvavik.Core.Formatting;
using Fenvavik.Core.Personalization;

/// <summary>
/// The tabs the Dictation Style window shows. The category ladder has no Everywhere
/// level, so the last tab holds every app no category claims.
/// </summary>
internal enum StyleTab
{
    Messages,
    Work,
    Code,
    Notes,
    Other,
    Everywhere,
}

/// <summary>View data behind the Dictation Style window.</summary>
internal static class StyleTabs
{
    /// <summary>The shelf a tab rides on; <see langword="null"/> means Everywhere else.</summary>
    internal static StyleCategory? Shelf(StyleTab tab) => tab switch
    {
        StyleTab.Messages => StyleCategory.Social,
        StyleTab.Work => StyleCategory.Work,
        StyleTab.Code => StyleCategory.Code,
        StyleTab.Notes => StyleCategory.Personal,
        StyleTab.Other => StyleCategory.Other,
        _ => null,
    };

    /// <summary>
    /// Reverses Shelf for the five category tabs; any other category value also lands on Other, so
    /// this never returns Everywhere.
    /// </summary>
    internal static StyleTab For(StyleCategory category) => category switch
    {
        StyleCategory.Social => StyleTab.Messages,
        StyleCategory.Work => StyleTab.Work,
        StyleCategory.Code => StyleTab.Code,
        StyleCategory.Personal => StyleTab.Notes,
        _ => StyleTab.Other,
    };

    /// <summary>
    /// Tabs with a shelf take their label from StyleShelf; only a tab without one, such as
    /// Everywhere, gets the fixed text.
    /// </summary>
    internal static string Label(StyleTab tab)
        => Shelf(tab) is StyleCategory category ? StyleShelf.Label(category) : "Everywhere else";

    /// <summary>The banner title.</summary>
    internal static string BannerTitle(StyleTab tab) => tab switch
    {
        StyleTab.Messages => "This style applies in your messengers",
        StyleTab.Work => "This style applies where you work",
        StyleTab.Code => "This style applies in editors and terminals",
        StyleTab.Notes => "This style applies in your notes",
        StyleTab.Other => "This style applies in the apps you added",
        _ => "The rule everything above is an exception to",
    };

    /// <summary>
    /// Only Code and Everywhere get their own line; the remaining four tabs share the text about
    /// setting every app.
    /// </summary>
    internal static string BannerDetail(StyleTab tab) => tab switch
    {
        StyleTab.Code => "Casing stays yours — Fenvavik never re-cases an identifier.",
        StyleTab.Everywhere => "Used in any app that doesn’t have a style of its own.",
        _ => "Picking a card sets every app below at once.",
    };

    /// <summary>The one sentence every card redresses.</summary>
    internal static string Source(StyleTab tab) => tab switch
    {
        StyleTab.Messages => "Hey, are you free for lunch tomorrow? Let's do 12 if that works for you.",
        StyleTab.Work => "Pushed the fix to staging. It should be ready for you before standup.",
        StyleTab.Code => "npm run build and then check the output.",
        StyleTab.Notes => "Buy oat milk. Book the dentist for Tuesday.",
        StyleTab.Other => "Sending this over now. Let me know what you think.",
        _ => "Thanks for sending that over. I'll take a look this afternoon.",
    };

    /// <summary>What the mock stands for.</summary>
    internal static string Surface(StyleTab tab) => tab switch
    {
        StyleTab.Messages => "Bubble",
        StyleTab.Work => "Message",
        StyleTab.Code => "Terminal",
        StyleTab.Notes => "Note",
        _ => "Field",
    };

    /// <summary>
    /// The Code tab leads with the Code card and drops VeryCasual; every other tab offers Formal,
    /// Casual, VeryCasual in that order.
    /// </summary>
    internal static IReadOnlyList<StyleCardSpec> Cards(StyleTab tab)
        => tab == StyleTab.Code
            ? [StyleCardSpec.Code, StyleCardSpec.Casual, StyleCardSpec.Formal]
            : [StyleCardSpec.Formal, StyleCardSpec.Casual, StyleCardSpec.VeryCasual];

    internal static IReadOnlyList<StyleTab> All { get; } =
        [StyleTab.Messages, StyleTab.Work, StyleTab.Code, StyleTab.Notes, StyleTab.Other, StyleTab.Everywhere];
}

/// <summary>One choosable style. its shape is its identity: two cards with the same shape are one.</summary>
internal sealed class StyleCardSpec
{
    internal required string Id { get; init; }
    internal required string Name { get; init; }
    internal required string Rule { get; init; }
    /// <summary>
    /// Invoked on every Holds and Write call; Formal, Casual and VeryCasual return a new
    /// FormattingStyle each time, so those cards share no instance.
    /// </summary>
    internal required Func<FormattingStyle> Build { get; init; }

    /// <summary>
    /// Only three fields decide a match; RemoveFillers, NumbersAsDigits and the other flags are
    /// ignored, so a style with digits on still matches Formal when its shape equals the defaults.
    /// </summary>
    internal static bool SameShape(FormattingStyle a, FormattingStyle b)
        => a.Capitalization == b.Capitalization && a.Punctuation == b.Punctuation && a.CodeMode == b.CodeMode;

    /// <summary>Highlighting asks this; choosing writes the whole style through <see cref="Write"/>.</summary>
    internal bool Holds(FormattingStyle other) => SameShape(Build(), other);

    /// <summary>
    /// Copies the card's shape onto <paramref name="target"/>; a code card also turns
    /// on digits and spoken symbols.
    /// </summary>
    internal void Write(FormattingStyle target)
    {
        // Only the three shape fields are taken from the built style; every other flag on target
        // keeps its current value.
        var built = Build();
        target.Capitalization = built.Capitalization;
        target.Punctuation = built.Punctuation;
        target.CodeMode = built.CodeMode;

        // A non-code card leaves NumbersAsDigits and SpokenSymbols as they are, so switching away
        // from Code does not turn them off.
        if (built.CodeMode)
        {
            target.NumbersAsDigits = true;
            target.SpokenSymbols = true;
        }
    }

    /// <summary>
    /// Formal is exactly FormattingStyle's defaults, so a change to those defaults changes this
    /// card and what Holds matches against it.
    /// </summary>
    internal static readonly StyleCardSpec Formal = new()
    {
        Id = "formal", Name = "Formal", Rule = "Capitals · full stop at the end",
        Build = static () => new FormattingStyle(),
    };

    /// <summary>
    /// Differs from the defaults only in punctuation.
    /// </summary>
    internal static readonly StyleCardSpec Casual = new()
    {
        Id = "casual", Name = "Casual", Rule = "Capitals · no full stop",
        Build = static () => new FormattingStyle { Punctuation = Punctuation.Minimal },
    };

    internal static readonly StyleCardSpec VeryCasual = new()
    {
        Id = "veryCasual", Name = "very casual", Rule = "no capitals · no full stop",
        Build = static () => new FormattingStyle
        {
            Capitalization = Capitalization.Lowercase,
            Punctuation = Punctuation.Minimal,
        },
    };

    /// <summary>
    /// Each Build call searches StylePreset.All for the first preset whose Id is "code"; First
    /// throws InvalidOperationException if none exists, which would surface from Holds and Write.
    /// </summary>
    internal static readonly StyleCardSpec Code = new()
    {
        Id = "code", Name = "Code", Rule = "Casing as spoken · code mode",
        Build = static () => StylePreset.All.First(p => p.Id is "code").Build(),
    };
}
