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
        settings.MaxDictationSeconds = 9999;
        settings.Save();

        var again = AppSettings.Load();
        Assert.True(again.LoadedFromDisk);
        Assert.Equal("f8", again.Hotkey);
        Assert.Equal(AppSettings.LongestDictation, again.MaxDictationSeconds);

        File.WriteAllText(Storage.PathTo("settings.json"), "{ not json");
        var fresh = AppSettings.Load();
        Assert.False(fresh.LoadedFromDisk);
        Assert.Equal("rctrl", fresh.Hotkey);
    }
}
