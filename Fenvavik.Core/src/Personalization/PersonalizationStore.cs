using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenvavik.Core.Formatting;

namespace Fenvavik.Core.Personalization;

/// <remarks>
/// Message-level locking: every public method takes <c>gate</c> for its whole body, and the
/// matchers hand out copies rather than the live records. The set is small and read on paste
/// only, so there is nothing to gain from anything cleverer; what matters is that a paste can
/// never observe a profile list mid-edit.
/// </remarks>
public sealed class PersonalizationStore
{
    /// <summary>
    /// Held behind gate; every read and every write of the list happens inside the lock.
    /// </summary>
    private readonly List<FormattingProfile> profiles;
    private readonly object gate = new();
    /// <summary>
    /// Once true it stays true and is persisted, so deleting a starter does not bring it back on
    /// the next launch.
    /// </summary>
    private bool seededStarters;
    /// <summary>
    /// Set when the file was there but could not be read: the first write copies it aside to
    /// styles.json.bak before replacing it, so the user's styles in it are never lost.
    /// </summary>
    private bool keepUnreadFile;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static string FilePath => Storage.PathTo("styles.json");

    /// <summary>Raised after every change that should be persisted. Ordinary notification.</summary>
    public event Action? Changed;

    private PersonalizationStore(List<FormattingProfile> profiles, bool seededStarters)
    {
        this.profiles = profiles;
        this.seededStarters = seededStarters;
    }

    /// <summary>Load persisted styles. <paramref name="isOnThisPc"/> gates the starter seeding.</summary>
    /// <param name="isOnThisPc">
    /// One existence probe, not a locator: on a PC without VS Code there is nothing VS Code
    /// specific to apply, so installing the profile is work that buys nothing.
    /// </param>
    public static PersonalizationStore Load(Func<string, bool>? isOnThisPc = null)
    {
        bool unread = false;
        try
        {
            if (File.Exists(FilePath))
            {
                Document? document = JsonSerializer.Deserialize<Document>(File.ReadAllText(FilePath));
                if (document is not null)
                {
                    // Profiles with no executable are dropped on load because nothing could ever
                    // match them and seeding dereferences the executable.
                    PersonalizationStore loaded = new(document.Profiles.Where(p => p.Match.IsSpecified).ToList(), document.SeededStarters);
                    // A file written before seeding finished still gets the starters, but only
                    // those not already claimed by a user's own profile.
                    if (!document.SeededStarters)
                        loaded.SeedStarters(isOnThisPc);
                    return loaded;
                }
            }
        }
        catch
        {
            // A damaged file never cost the user their last dictation; their styles are kept aside.
            unread = true;
        }

        // Reached on a missing file, a null document or any read or parse failure; the damaged
        // file is copied aside, then overwritten, by the Persist inside seeding.
        PersonalizationStore created = new(new List<FormattingProfile>(), seededStarters: false) { keepUnreadFile = unread };
        created.SeedStarters(isOnThisPc);
        return created;
    }

    private void SeedStarters(Func<string, bool>? isOnThisPc)
    {
        lock (gate)
        {
            foreach (FormattingProfile starter in Starters(isOnThisPc))
            {
                // A starter is skipped when any existing profile, enabled or not, already matches
                // its executable, so a user's edit is never duplicated.
                if (!profiles.Any(p => p.Match.Matches(new TargetContext(starter.Match.Executable!))))
                    profiles.Add(starter);
            }
            // Set and persisted even when every starter was skipped, so seeding runs at most once
            // per file.
            seededStarters = true;
            Persist();
        }
    }

    /// <summary>
    /// A null probe means seed everything; otherwise each starter's executable is asked about
    /// individually.
    /// </summary>
    private static IEnumerable<FormattingProfile> Starters(Func<string, bool>? isOnThisPc) =>
        isOnThisPc is null
            ? StarterProfiles.Build()
            : StarterProfiles.Build().Where(s => isOnThisPc(s.Match.Executable!));

    /// <summary>A point-in-time copy of the list, for rendering. Copies for the reason above.</summary>
    public IReadOnlyList<FormattingProfile> Snapshot()
    {
        lock (gate)
            return profiles.Select(p => p.Copy()).ToArray();
    }

    /// <summary>The style to apply for this target, or <c>null</c> when nothing claims it.</summary>
    /// <remarks>
    /// The first enabled profile that matches, in list order — including a user's own ahead of
    /// the starters, which is the whole point of ordering them. An empty target is no match,
    /// because that only happens when there is no focused window and therefore nowhere to paste.
    /// </remarks>
    public FormattingStyle? StyleFor(TargetContext context)
    {
        // Checked before taking the lock so a paste with no focused window never waits on an edit.
        if (!context.IsKnown)
            return null;

        lock (gate)
        {
            foreach (FormattingProfile profile in profiles)
            {
                // Returns a copy so a caller changing the style cannot alter the stored profile
                // outside the lock.
                if (profile.IsEnabled && profile.Match.Matches(context))
                    return profile.Style.Copy();
            }
            return null;
        }
    }

    /// <summary>The matching profile itself, for the settings surface. Like <see cref="StyleFor"/> but not gated on being enabled.</summary>
    public FormattingProfile? ProfileFor(TargetContext context)
    {
        if (!context.IsKnown)
            return null;

        lock (gate)
        {
            foreach (FormattingProfile profile in profiles)
            {
                // Disabled profiles count here, so the settings surface shows the card that claims
                // the app even when it is switched off.
                if (profile.Match.Matches(context))
                    return profile.Copy();
            }
            return null;
        }
    }

    /// <summary>
    /// True when some profile other than <paramref name="exceptId"/> already names this
    /// executable. Case and <c>.exe</c> folding goes through <see cref="ProfileMatch"/>, so a
    /// profile matched as <c>code</c> still collides with one matched as <c>Code.exe</c>.
    /// </summary>
    public bool IsClaimed(string executable, string? exceptId = null)
    {
        TargetContext context = new(executable);
        // A blank name claims nothing, so the caller's own check has to reject it.
        if (!context.IsKnown)
            return false;

        lock (gate)
            return profiles.Any(p => p.Id != exceptId && p.Match.Matches(context));
    }

    /// <summary>Append a profile. The caller --- the settings window --- owns the validation; this just stores.</summary>
    public void Add(FormattingProfile profile) =>
        Mutate(list => list.Add(profile.Copy()));

    /// <summary>Replace a profile by id, keeping its position. An unknown id is appended rather than lost.</summary>
    public void Update(FormattingProfile profile) =>
        Mutate(list =>
        {
            // Matched by id with ordinal equality; a null id on both sides would also match.
            int index = list.FindIndex(p => p.Id == profile.Id);
            if (index >= 0)
                list[index] = profile.Copy();
            else
                list.Add(profile.Copy());
        });

    public void Remove(string id) =>
        Mutate(list => list.RemoveAll(p => p.Id == id));

    /// <summary>Remove several profiles by id, in one persisted change instead of one per profile.</summary>
    public void Remove(IEnumerable<string> ids)
    {
        // Materialised first so a lazy sequence is enumerated once and lookups are constant time.
        HashSet<string> wanted = new(ids, StringComparer.Ordinal);
        // An empty set returns without persisting or raising Changed.
        if (wanted.Count == 0)
            return;
        // Raises Changed even when no id was found.
        Mutate(list => list.RemoveAll(p => wanted.Contains(p.Id)));
    }

    public void SetEnabled(string id, bool enabled) =>
        Mutate(list =>
        {
            FormattingProfile? profile = list.FirstOrDefault(p => p.Id == id);
            if (profile is not null)
                profile.IsEnabled = enabled;
        });

    /// <summary>
    /// File a profile under a shelf. Existing styles keep the target they were given; the
    /// shelf only says where the card draws, so moving one never changes what it matches.
    /// </summary>
    public void SetCategory(string id, StyleCategory category) =>
        Mutate(list =>
        {
            FormattingProfile? profile = list.FirstOrDefault(p => p.Id == id);
            if (profile is not null)
                profile.Category = category;
        });

    /// <summary>
    /// Apply one edit to the style of each named profile, in a single persisted change.
    /// This is how a whole shelf is formatted at once.
    /// </summary>
    public void UpdateStyles(IEnumerable<string> ids, Action<FormattingStyle> change)
    {
        HashSet<string> wanted = new(ids, StringComparer.Ordinal);
        // Nothing to edit, so no write and no notification.
        if (wanted.Count == 0)
            return;
        Mutate(list =>
        {
            foreach (FormattingProfile profile in list)
            {
                if (wanted.Contains(profile.Id))
                    change(profile.Style);
            }
        });
    }

    /// <summary>Move a profile one place up or down. Order is matching precedence: first match wins.</summary>
    public void Move(string id, bool up) =>
        Mutate(list =>
        {
            int index = list.FindIndex(p => p.Id == id);
            if (index < 0)
                return;
            int target = up ? index - 1 : index + 1;
            // Moving the first up or the last down is a silent no-op but still persists and
            // notifies.
            if (target < 0 || target >= list.Count)
                return;
            (list[index], list[target]) = (list[target], list[index]);
        });

    /// <summary>Put back any starter profile whose match has gone, leaving edited ones alone.</summary>
    public void RestoreStarters(Func<string, bool>? isOnThisPc = null) =>
        Mutate(list =>
        {
            foreach (FormattingProfile starter in Starters(isOnThisPc))
            {
                // Uses the same claim rule as first seeding, so an edited or disabled starter
                // keeps its place and only a deleted one returns, at the end of the list.
                if (!list.Any(p => p.Match.Matches(new TargetContext(starter.Match.Executable!))))
                    list.Add(starter);
            }
        });

    private void Mutate(Action<List<FormattingProfile>> change)
    {
        lock (gate)
        {
            change(profiles);
            // Written inside the lock so two edits cannot interleave their file writes out of
            // order.
            Persist();
        }
        // Raised outside the lock so a handler may call Snapshot or StyleFor without deadlocking.
        Changed?.Invoke();
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Storage.Dir);
            Document document = new()
            {
                SeededStarters = seededStarters,
                Profiles = profiles
            };
            // A failed copy skips the write, so the unread file stays until a later change copies it.
            if (keepUnreadFile) { File.Copy(FilePath, FilePath + ".bak", overwrite: true); keepUnreadFile = false; }
            // A failed write leaves memory and disk apart until the next successful change.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(document, Options));
        }
        catch
        {
            // Persisting styles is never worth losing a dictation over.
        }
    }

    private sealed class Document
    {
        /// <summary>
        /// Written on every save but not read on load.
        /// </summary>
        public int Version { get; set; } = 1;
        public bool SeededStarters { get; set; }
        public List<FormattingProfile> Profiles { get; set; } = new();
    }
}
