namespace Fenvavik.Core.Personalization;

/// <summary>
/// The shelves profiles are filed under on the style page.
/// </summary>
/// <remarks>
/// Presentation only. Which profile wins is still position in the list. The categories
/// exist so thirty styles can be picked between without reading all of them.
/// </remarks>
public static class StyleShelf
{
    /// <summary>
    /// Where each executable is filed by default, so a tool installed on this machine lands
    /// under the right heading instead of wherever list order happens to leave it.
    /// </summary>
    /// <remarks>
    /// Filing only. The card still matches by executable and nothing else.
    /// An executable missing here is not an error: it shows under <see cref="StyleCategory.Other"/>.
    /// </remarks>
    private static readonly Dictionary<string, StyleCategory> Known = Build();

    private static Dictionary<string, StyleCategory> Build()
    {
        // Keys are already folded by Normalize, so ordinal comparison is enough.
        Dictionary<string, StyleCategory> map = new(StringComparer.Ordinal);
        // A later call for the same folded name overwrites an earlier one, so the last category
        // listed wins.
        void Add(StyleCategory category, params string[] executables)
        {
            foreach (string executable in executables)
            {
                // Names that fold to nothing are skipped rather than stored under a null key.
                if (TargetContext.Normalize(executable) is { } process)
                    map[process] = category;
            }
        }

        // Terminals and shells are filed with editors because both get the code style.
        Add(
            StyleCategory.Code,
            "Code.exe",
            "Code - Insiders.exe",
            "VSCodium.exe",
            "Cursor.exe",
            "windsurf.exe",
            "devenv.exe",
            "Zed.exe",
            "sublime_text.exe",
            "notepad++.exe",
            "gvim.exe",
            "nvim.exe",
            "emacs.exe",
            "fleet.exe",
            "idea64.exe",
            "pycharm64.exe",
            "webstorm64.exe",
            "rider64.exe",
            "clion64.exe",
            "goland64.exe",
            "phpstorm64.exe",
            "rubymine64.exe",
            "datagrip64.exe",
            "studio64.exe",
            "WindowsTerminal.exe",
            "wt.exe",
            "powershell.exe",
            "pwsh.exe",
            "cmd.exe",
            "conhost.exe",
            "mintty.exe",
            "ConEmu64.exe",
            "alacritty.exe",
            "wezterm-gui.exe",
            "Hyper.exe",
            "putty.exe",
            "ubuntu.exe",
            "warp.exe",
            "Tabby.exe",
            "GitHubDesktop.exe",
            "TortoiseGitProc.exe",
            "sourcetree.exe",
            "postman.exe");

        // Chat and AI apps used at work land here rather than under Social.
        Add(
            StyleCategory.Work,
            "slack.exe",
            "Teams.exe",
            "ms-teams.exe",
            "OUTLOOK.EXE",
            "olk.exe",
            "thunderbird.exe",
            "WINWORD.EXE",
            "EXCEL.EXE",
            "POWERPNT.EXE",
            "Notion.exe",
            "Linear.exe",
            "Figma.exe",
            "Zoom.exe",
            "Zoom.us.exe",
            "ChatGPT.exe",
            "Claude.exe",
            "Asana.exe",
            "Jira.exe",
            "Confluence.exe",
            "Salesforce.exe",
            "HubSpot.exe",
            "Webex.exe",
            "GoogleChat.exe");

        Add(
            StyleCategory.Social,
            "Discord.exe",
            "DiscordPTB.exe",
            "DiscordCanary.exe",
            "WhatsApp.exe",
            "WhatsApp.Root.exe",
            "Telegram.exe",
            "Signal.exe",
            "Messenger.exe",
            "Skype.exe",
            "LINE.exe",
            "Viber.exe",
            "Element.exe",
            "Instagram.exe");

        // Plain editors such as Notepad count as notes, not code.
        Add(
            StyleCategory.Personal,
            "notepad.exe",
            "wordpad.exe",
            "ONENOTE.EXE",
            "Obsidian.exe",
            "logseq.exe",
            "Joplin.exe",
            "StandardNotes.exe",
            "Evernote.exe",
            "Typora.exe",
            "Todoist.exe",
            "TickTick.exe",
            "AnyType.exe",
            "Bear.exe",
            "Craft.exe");

        // Built once at type initialisation and never modified, so concurrent reads need no lock.
        return map;
    }

    /// <summary>The shelves in reading order.</summary>
    public static IReadOnlyList<StyleCategory> All { get; } =
    [
        StyleCategory.Social,
        StyleCategory.Work,
        StyleCategory.Code,
        StyleCategory.Personal,
        StyleCategory.Other
    ];

    /// <summary>The heading a shelf is drawn under.</summary>
    public static string Label(StyleCategory category) => category switch
    {
        StyleCategory.Social => "Messages",
        StyleCategory.Work => "Work",
        StyleCategory.Code => "Code",
        StyleCategory.Personal => "Notes",
        _ => "Other"
    };

    /// <summary>
    /// Where an executable is filed by default. A profile may name a category explicitly,
    /// so this is only ever a fallback, never an override.
    /// </summary>
    public static StyleCategory Guess(string? executable)
    {
        // Folded the same way as the keys, so "CODE", "code" and "Code.exe" all find the Code
        // shelf.
        string? process = TargetContext.Normalize(executable);
        return process is not null && Known.TryGetValue(process, out StyleCategory category)
            ? category
            : StyleCategory.Other;
    }
}
