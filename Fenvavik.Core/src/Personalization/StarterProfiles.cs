namespace Fenvavik.Core.Personalization;

/// <summary>
/// The styles a fresh install starts with, and the pool restore draws from.
/// </summary>
/// <remarks>
/// Styles are chosen per target app, so a fresh install that made every app look identical
/// would be a setting with no effect at all. These are on by default — to regain a single
/// uniform look, switch them off or delete them.
/// </remarks>
public static class StarterProfiles
{
    /// <summary>
    /// Builds fresh instances on each call, so a store can add them to its list without sharing
    /// records between seeding and restore.
    /// </summary>
    public static IReadOnlyList<FormattingProfile> Build() =>
    [
        Profile("VS Code", "Code.exe", "code", StyleCategory.Code),
        Profile("Cursor", "Cursor.exe", "code", StyleCategory.Code),
        Profile("Visual Studio", "devenv.exe", "code", StyleCategory.Code),
        Profile("Windows Terminal", "WindowsTerminal.exe", "code", StyleCategory.Code),
        Profile("PowerShell", "powershell.exe", "code", StyleCategory.Code),
        Profile("Slack", "slack.exe", "chat", StyleCategory.Work),
        Profile("Discord", "Discord.exe", "chat", StyleCategory.Social),
        Profile("WhatsApp", "WhatsApp.Root.exe", "chat", StyleCategory.Social),
        Profile("Outlook", "OUTLOOK.EXE", "email", StyleCategory.Work),
        Profile("Word", "WINWORD.EXE", "email", StyleCategory.Work)
    ];

    /// <summary>
    /// First throws if a preset id here is not in StylePreset.All.
    /// </summary>
    private static FormattingProfile Profile(string name, string executable, string presetId, StyleCategory category) => new()
    {
        Name = name,
        Category = category,
        Match = new ProfileMatch { Executable = executable },
        Style = StylePreset.All.First(p => p.Id == presetId).Build()
    };
}
