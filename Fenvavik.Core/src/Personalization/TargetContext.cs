namespace Fenvavik.Core.Personalization;

/// <summary>
/// Where the words are going, identified by the executable of the focused window.
/// </summary>
public readonly record struct TargetContext(string Process)
{
    /// <summary>Nothing could be identified — no focused window, or no process behind it.</summary>
    public static TargetContext Unknown => default;

    /// <summary>True when <see cref="Process"/> came from a real focused window.</summary>
    public bool IsKnown => !string.IsNullOrWhiteSpace(Process);

    /// <summary>
    /// The comparison form of an executable name: no <c>.exe</c>, trimmed, lower-cased.
    /// </summary>
    /// <remarks>
    /// One place decides how every executable spelling is folded, because the match and the
    /// duplicate check have to agree.
    /// </remarks>
    public static string? Normalize(string? process)
    {
        // Null, empty and whitespace-only names all fold to null, never to an empty string.
        if (string.IsNullOrWhiteSpace(process))
            return null;

        // Trimmed before the suffix check so "Code.exe " still loses its suffix.
        string value = process.Trim();
        if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            value = value[..^4];
        // Trimmed again because "Code .exe" leaves a trailing space once the suffix is cut; ".exe"
        // alone folds to null.
        value = value.Trim();
        return value.Length == 0 ? null : value.ToLowerInvariant();
    }

    /// <summary>
    /// What the user actually typed, reduced to the real executable name.
    /// </summary>
    /// <remarks>
    /// Surrounding quotes are dropped and pasted full paths are reduced to their file name;
    /// <c>.exe</c> is appended to a bare name, because every executable in the catalogue is
    /// recorded with it.
    /// </remarks>
    public static string? ExecutableFromUserInput(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Quotes inside surrounding spaces are stripped only after the outer trim.
        string value = input.Trim().Trim('"');
        // Both slash kinds are accepted, so "C:\Apps\Code.exe" and "C:/Apps/Code.exe" both give
        // "Code.exe".
        int slash = value.LastIndexOfAny(['\\', '/']);
        if (slash >= 0)
            value = value[(slash + 1)..];
        value = value.Trim();

        // A path ending in a slash leaves nothing and is rejected.
        if (value.Length == 0)
            return null;

        // Case is kept as typed; folding happens later in Normalize.
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? value
            : value + ".exe";
    }

    /// <summary>
    /// An executable rendered for a human: no <c>.exe</c>, first letter up.
    /// </summary>
    /// <remarks>
    /// Display only — matching is case-insensitive, so nothing is broken by the capital.
    /// </remarks>
    public static string DisplayName(string? process)
    {
        // "?" is treated the same as no name at all.
        if (string.IsNullOrWhiteSpace(process) || process == "?")
            return "Unknown app";

        string value = process.Trim();
        if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            value = value[..^4];
        if (value.Length == 0)
            return "Unknown app";

        // Only a lowercase first letter is raised: "slack.exe" shows as "Slack", while
        // "WINWORD.EXE" stays "WINWORD".
        return char.IsLower(value[0])
            ? char.ToUpperInvariant(value[0]) + value[1..]
            : value;
    }
}
