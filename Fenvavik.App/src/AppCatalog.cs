using System.Windows.Media;
using Fenvavik.Core;
using Fenvavik.Core.Personalization;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// What can be dictated into, gathered once and then ordered for a query.
///
/// History comes first because it is what you dictate into all day. Then the programs that are
/// open right now, then everything installed. What you already use outranks what you might.
/// </summary>
internal sealed class AppCatalog
{
    public IReadOnlyList<Entry> Entries { get; }

    private readonly Dictionary<string, Entry> byExecutable = new(StringComparer.Ordinal);

    private AppCatalog(params List<Entry>[] tiers)
    {
        var all = new List<Entry>(tiers.Sum(t => t.Count));
        var indexOf = new Dictionary<string, int>(StringComparer.Ordinal);

        // Tiers are walked in the order given, so the first tier to name an executable decides its
        // position and tier; later tiers can only fill its missing path or logo.
        foreach (var entry in tiers.SelectMany(t => t))
        {
            var key = TargetContext.Normalize(entry.Executable);
            if (key == null) continue;

            if (byExecutable.TryAdd(key, entry))
            {
                indexOf[key] = all.Count;
                all.Add(entry);
                continue;
            }

            var existing = byExecutable[key];
            // A later duplicate with no path and no logo has nothing to add, unless the existing
            // entry has a path and this one brings a logo.
            if (existing.Path == null && entry.Path == null && entry.Logo == null)
                continue;

            if (existing.Path != null && existing.Logo != null)
                continue;   // both halves of the evidence already present

            // Filling a gap: an earlier tier knew the program but not its path or logo.
            var completed = existing with
            {
                Path = existing.Path ?? entry.Path,
                Logo = existing.Logo ?? entry.Logo,
            };

            // Records compare by value, so an unchanged merge skips the writes; when it differs,
            // the map and the list are updated together so Find and Entries agree.
            if (completed != existing)
            {
                byExecutable[key] = completed;
                // indexOf keeps the first slot, so a completed entry replaces the original in
                // place instead of moving to the later tier's position.
                all[indexOf[key]] = completed;
            }
        }

        Entries = all;
    }

    public static AppCatalog Build(HistoryStore? history)
    {
        var recent = new List<Entry>();
        try
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Newest records come first after Reverse, so with duplicates the most recent record's
            // path is the one kept.
            foreach (var record in (history?.Entries() ?? Array.Empty<DictationRecord>()).Reverse())
            {
                var key = TargetContext.Normalize(record.AppName);
                // Records whose app name is "?" are skipped even when they normalize to a key.
                if (key == null || record.AppName == "?")
                    continue;
                if (!seen.Add(key))
                    continue;

                recent.Add(new Entry(record.AppName, record.AppPath, AppTier.Recent));
            }
        }
        catch { /* history is a convenience here; it must not take the settings window down with it */ }

        List<Entry> open;
        try
        {
            open = RunningApps.WithWindows()
                .Select(a => new Entry(a.Executable, a.Path, AppTier.Open))
                .ToList();
        }
        catch { open = new List<Entry>(); }

        var ours = new List<Entry>();
        var rest = new List<Entry>();
        try
        {
            foreach (var app in InstalledApps.All())
                (app.Dictatable ? ours : rest).Add(new Entry(app.Executable, app.Path,
                    app.Dictatable ? AppTier.Installed : AppTier.Other, app.Logo));
        }
        catch { /* registry is read best-effort; an empty list is still a working picker */ }

        // This order is the priority order: recent, then open, then dictatable installs, then the
        // rest.
        return new AppCatalog(recent, open, ours, rest);
    }

    /// <param name="query">Empty shows everything except the other programs. Otherwise each row is
    /// matched on its display name and its executable; the other programs are searched only when
    /// nothing else matches.</param>
    public IReadOnlyList<Entry> Search(string query)
    {
        // A null or all-whitespace query counts as empty.
        var q = query?.Trim() ?? "";
        if (q.Length == 0)
        {
            return [.. Entries.Where(e => e.Tier != AppTier.Other)];
        }

        var programs = Ranked(Entries.Where(e => e.Tier != AppTier.Other), q);
        // Other programs are searched only when no other tier matches, so they never mix with
        // ranked programs in one result.
        return programs.Count > 0 ? programs
            : Ranked(Entries.Where(e => e.Tier == AppTier.Other), q);
    }

    /// <summary>Matches ordered by tier, then by how well they match, then by name.</summary>
    private static List<Entry> Ranked(IEnumerable<Entry> source, string query)
    {
        return [.. source
            .Select(entry => (entry, score: Rank(entry, query)))
            .Where(x => x.score >= 0)
            .OrderBy(x => x.entry.Tier)
            .ThenBy(x => x.score)
            .ThenBy(x => x.entry.Display, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.entry)];
    }

    /// <summary>
    /// Lower is better: display prefix 0, executable prefix 1, display substring 2, executable
    /// substring 3, no match -1. With query "cod", display "Code" scores 0.
    /// </summary>
    private static int Rank(Entry entry, string query) =>
        entry.Display.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 0
        : entry.Executable.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1
        : entry.Display.Contains(query, StringComparison.OrdinalIgnoreCase) ? 2
        : entry.Executable.Contains(query, StringComparison.OrdinalIgnoreCase) ? 3
        : -1;

    /// <summary>Null when nothing known for this executable — which means "not in this list", not "gone".</summary>
    public Entry? Find(string? executable)
    {
        var key = TargetContext.Normalize(executable);
        return key != null && byExecutable.TryGetValue(key, out var entry) ? entry : null;
    }

    public string? PathFor(string? executable) => Find(executable)?.Path;

    public bool Has(string? executable)
    {
        // No known path means false, even if the executable is in the catalog.
        var path = PathFor(executable);
        if (path == null) return false;
        try { return File.Exists(path); }
        catch { return true; }  // cannot prove it moved, so do not claim it did
    }

    public ImageSource? IconFor(string? executable) => Find(executable)?.Icon;

    internal sealed record Entry(string Executable, string? Path, AppTier Tier, string? Logo = null)
    {
        public string Display => TargetContext.DisplayName(Executable);

        /// <summary>
        /// When the display name only differs by case from the executable, the label shows the
        /// executable alone; otherwise "Name  ·  exe".
        /// </summary>
        public string Label => Display.Equals(Executable, StringComparison.OrdinalIgnoreCase)
            ? Executable
            : Display + "  ·  " + Executable;

        public ImageSource? Icon => AppIcons.For(Path, Logo);

        /// <summary>
        /// This string is the grouping key in the chooser, so each tier becomes one labelled
        /// section.
        /// </summary>
        public string Group => Tier switch
        {
            AppTier.Recent   => "DICTATED INTO",
            AppTier.Open     => "OPEN NOW",
            AppTier.Installed => "ON THIS PC",
            _                => "OTHER PROGRAMS",
        };
    }
}
