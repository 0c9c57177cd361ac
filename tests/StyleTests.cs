using Fenvavik.Core;
using Fenvavik.Core.Personalization;

namespace Fenvavik.Tests;

public class StyleTests
{
    [Fact]
    public void TheTargetAppsProfileGivesTheStyle()
    {
        using var data = new TempData();
        var styles = PersonalizationStore.Load();
        // An app's profile supplies the style; one with no profile, or an unknown target, gets
        // none.
        Assert.Equal(StylePreset.Code, StylePreset.Identify(styles.StyleFor(new TargetContext("CODE"))!));
        Assert.Equal(StylePreset.Chat, StylePreset.Identify(styles.StyleFor(new TargetContext("slack.exe"))!));
        Assert.Null(styles.StyleFor(new TargetContext("notepad.exe")));
        Assert.Null(styles.StyleFor(TargetContext.Unknown));
    }

    [Fact]
    public void ADisabledProfileIsSkipped()
    {
        using var data = new TempData();
        var styles = PersonalizationStore.Load();
        var starter = styles.ProfileFor(new TargetContext("Code.exe"))!;
        styles.Add(new FormattingProfile
        {
            Match = new ProfileMatch { Executable = "code" },
            Style = new StylePreset(StylePreset.Verbatim, "", "").Build(),
        });
        // StyleFor passes over the disabled starter to the added profile, while ProfileFor still
        // returns the starter.
        styles.SetEnabled(starter.Id, false);

        var again = PersonalizationStore.Load();
        Assert.Equal(StylePreset.Verbatim, StylePreset.Identify(again.StyleFor(new TargetContext("Code.exe"))!));
        Assert.Equal(starter.Id, again.ProfileFor(new TargetContext("Code.exe"))!.Id);
    }

    [Fact]
    public void PresetsRoundTripAndACustomisedStyleIsNone()
    {
        foreach (var preset in StylePreset.All)
            Assert.Equal(preset.Id, StylePreset.Identify(preset.Build()));

        var custom = StylePreset.All[0].Build();
        // Changing one setting is enough to match no preset.
        custom.SpokenCommands = !custom.SpokenCommands;
        Assert.Null(StylePreset.Identify(custom));
    }

    /// <summary>
    /// Names are trimmed and matched regardless of case or the .exe ending; anything unknown, or
    /// null, falls under Other.
    /// </summary>
    [Theory]
    [InlineData("CODE", StyleCategory.Code)]
    [InlineData(" Code.exe ", StyleCategory.Code)]
    [InlineData("slack.exe", StyleCategory.Work)]
    [InlineData("Discord.exe", StyleCategory.Social)]
    [InlineData("notepad.exe", StyleCategory.Personal)]
    [InlineData("unheard-of.exe", StyleCategory.Other)]
    [InlineData(null, StyleCategory.Other)]
    public void AnExecutableIsFiledOnItsShelf(string? executable, StyleCategory shelf) =>
        Assert.Equal(shelf, StyleShelf.Guess(executable));

    [Fact]
    public void StartersAreSeededOnceAndOnlyForAppsOnThisPc()
    {
        using var data = new TempData();
        // The predicate decides which executables are on this PC; only Slack is, so only its
        // starter is seeded.
        var styles = PersonalizationStore.Load(exe => exe == "slack.exe");
        var slack = Assert.Single(styles.Snapshot());
        // IsClaimed also matches the display name, and exceptId leaves that profile itself out.
        Assert.True(styles.IsClaimed("Slack"));
        Assert.False(styles.IsClaimed("slack.exe", exceptId: slack.Id));

        styles.Remove(slack.Id);
        // Loading again after a removal does not reseed, since starters are seeded only once.
        Assert.Empty(PersonalizationStore.Load().Snapshot());

        styles.RestoreStarters(exe => exe == "slack.exe");
        Assert.Single(PersonalizationStore.Load().Snapshot());

        // A corrupt file is kept as styles.json.bak, and every starter is seeded again because
        // Load is given no predicate here.
        File.WriteAllText(Storage.PathTo("styles.json"), "{ not json");
        Assert.Equal(StarterProfiles.Build().Count, PersonalizationStore.Load().Snapshot().Count);
        Assert.Equal("{ not json", File.ReadAllText(Storage.PathTo("styles.json.bak")));
    }
}
