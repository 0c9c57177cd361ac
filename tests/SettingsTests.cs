/*
 * Exercises AppSettings loading and saving inside a TempData folder, so each test reads and writes
 * its own settings.json. The tests expect Load to fall back to defaults on a missing, corrupt or
 * literal null file, and to report through LoadedFromDisk whether a file was used. Load also
 * clamps MaxDictationSeconds into the range from ShortestDictation to LongestDictation. Save
 * writes enums by name and raises Changed even when the write fails.
 */
using Fenvavik.Core;

namespace Fenvavik.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsPersistAndClampAndSurviveACorruptFile()
    {
        using var data = new TempData();
        var settings = AppSettings.Load();
        Assert.False(settings.LoadedFromDisk);
        settings.Hotkey = "f8";
        // 9999 is above LongestDictation, so the reload below expects the value brought down to
        // that bound.
        settings.MaxDictationSeconds = 9999;
        settings.Save();

        var again = AppSettings.Load();
        Assert.True(again.LoadedFromDisk);
        Assert.Equal("f8", again.Hotkey);
        Assert.Equal(AppSettings.LongestDictation, again.MaxDictationSeconds);

        // Overwrites the good file with broken JSON. Load is expected to return defaults,
        // including the rctrl hotkey, with LoadedFromDisk false and no exception.
        File.WriteAllText(Storage.PathTo("settings.json"), "{ not json");
        var fresh = AppSettings.Load();
        Assert.False(fresh.LoadedFromDisk);
        Assert.Equal("rctrl", fresh.Hotkey);
    }

    [Theory]
    [InlineData("toggle", true)]
    [InlineData("TOGGLE", true)]
    [InlineData("hold", false)]
    [InlineData("toggel", false)]
    [InlineData(null, false)]
    public void OnlyToggleInAnyCasingTapsToToggle(string? mode, bool taps)
    {
        // The null row feeds null into TalkMode and NotesTalkMode. Both TapToToggle properties
        // must then read false without throwing.
        Assert.Equal(taps, new AppSettings { TalkMode = mode! }.TapToToggle);
        Assert.Equal(taps, new AppSettings { NotesTalkMode = mode! }.NotesTapToToggle);
    }

    [Theory]
    [InlineData("{ \"MaxDictationSeconds\": 5 }", AppSettings.ShortestDictation)]
    [InlineData("{ \"MaxDictationSeconds\": 9999 }", AppSettings.LongestDictation)]
    public void AHandEditedFileIsClampedOnLoad(string json, int kept)
    {
        using var data = new TempData();
        // The folder is created first because these tests write the file directly instead of
        // through Save.
        Directory.CreateDirectory(Storage.Dir);
        File.WriteAllText(Storage.PathTo("settings.json"), json);
        var loaded = AppSettings.Load();
        Assert.True(loaded.LoadedFromDisk);
        Assert.Equal(kept, loaded.MaxDictationSeconds);
    }

    [Fact]
    public void ALiteralNullFileGivesDefaultsAndANullStyleGivesTheDefaultStyle()
    {
        using var data = new TempData();
        Directory.CreateDirectory(Storage.Dir);
        File.WriteAllText(Storage.PathTo("settings.json"), "null");
        var fresh = AppSettings.Load();
        Assert.False(fresh.LoadedFromDisk);

        // A file with Formatting set to null still counts as loaded from disk, and the test
        // expects the default style back, with RemoveFillers on.
        File.WriteAllText(Storage.PathTo("settings.json"), "{ \"Formatting\": null }");
        var loaded = AppSettings.Load();
        Assert.True(loaded.LoadedFromDisk);
        Assert.True(loaded.Formatting.RemoveFillers);
    }

    [Fact]
    public void TheStyleIsSavedWithItsEnumsByName()
    {
        using var data = new TempData();
        var settings = AppSettings.Load();
        settings.Formatting.Capitalization = Fenvavik.Core.Formatting.Capitalization.Lowercase;
        settings.Save();

        // The saved text must hold the enum name in quotes, not its number, and loading must map
        // that name back to the same value.
        Assert.Contains("\"Lowercase\"", File.ReadAllText(Storage.PathTo("settings.json")));
        var again = AppSettings.Load();
        Assert.Equal(Fenvavik.Core.Formatting.Capitalization.Lowercase, again.Formatting.Capitalization);
    }

    [Fact]
    public void ChangedIsRaisedAfterSavingEvenWhenTheWriteFails()
    {
        using var data = new TempData();
        var settings = new AppSettings();
        var raised = 0;
        settings.Changed += () => raised++;
        settings.Save();
        Assert.Equal(1, raised);

        File.Delete(Storage.PathTo("settings.json"));
        // A folder now sits where settings.json goes, so the second Save cannot write the file.
        // Changed is still expected to fire, bringing the count to 2.
        Directory.CreateDirectory(Storage.PathTo("settings.json"));
        settings.Save();
        Assert.Equal(2, raised);
    }
}
