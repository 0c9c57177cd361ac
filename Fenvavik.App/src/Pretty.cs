namespace Fenvavik.App;

/// <summary>
/// Human names for things the app records in technical words, such as an executable
/// name for an app — fine for the database, never for the person reading the window.
/// </summary>
internal static class Pretty
{
    /// <summary>
    /// A readable app name from an executable path or name: the extension is dropped, and
    /// a name starting in lowercase is capitalised.
    /// </summary>
    public static string AppName(string? image, string unknown = "Unknown app")
    {
        // "?" is treated the same as a missing name.
        if (string.IsNullOrWhiteSpace(image) || image == "?") return unknown;
        var name = Path.GetFileNameWithoutExtension(image);
        if (name.Length == 0) return unknown;
        // Only the first character is changed, e.g. "notepad.exe" becomes "Notepad" while
        // "WINWORD" is left as is.
        return char.IsLower(name[0]) ? char.ToUpperInvariant(name[0]) + name[1..] : name;
    }

    /// <summary>Up to four names, then "X, Y and 3 more" — glanceable at any width.</summary>
    public static string List(IEnumerable<string> names, int most = 4)
    {
        var all = names.ToList();
        if (all.Count == 0) return "";
        if (all.Count == 1) return all[0];
        // With most = 4, six names give "A, B, C, D and 2 more"; three give "A, B and C".
        return all.Count > most
            ? $"{string.Join(", ", all.Take(most))} and {all.Count - most} more"
            : $"{string.Join(", ", all.Take(all.Count - 1))} and {all[^1]}";
    }

    /// <summary>"2:14 PM" today / "Yesterday 9:02 AM" / "Mon 9:02 AM" within a week /
    /// "May 3, 9:02 AM" for older.</summary>
    public static string When(DateTime utc)
    {
        var local = utc.ToLocalTime();
        var today = DateTime.Now.Date;
        var date = local.Date;
        var time = local.ToString("h:mm tt");
        if (date == today) return time;
        if (date == today.AddDays(-1)) return $"Yesterday {time}";
        // Strictly under seven days, so the same weekday last week falls to the dated form instead
        // of being ambiguous.
        if ((today - date).TotalDays < 7) return $"{local:ddd} {time}";
        return local.ToString("MMM d, h:mm tt");
    }
}
