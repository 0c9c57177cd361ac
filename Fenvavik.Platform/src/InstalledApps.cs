using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace Fenvavik.Platform;

/// <summary>Applications the user does not have to hunt down.</summary>
/// <remarks>
/// <para>
/// In store preferences the icons were always on screen and entering one was a single tap, because every program that can take
/// dictation had its own store icon. Here the dictated program is whatever happens to be in the foreground, so dictating into
/// Notepad means closing Fenvavik down and looking for Notepad through the shell. Found 2026-06-25, on hardware.
/// </para>
/// <para>
/// So we build the same list of our own, from the three places a Windows program announces itself:
/// the Start menu, the <c>App Paths</c> registry branch, and the Store package database. Toolkit programs answer the first two.
/// A Store application answers neither - its shortcuts point at the package, not at the executable - which is why
/// <see cref="FromPackages"/> exists. On Firefox the Store build is the whole difference between a list of fourteen and six hundred.
/// </para>
/// </remarks>
public static class InstalledApps
{
    private const ushort ImageSubsystemWindowsGui = 2;
    private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    private const uint SLGP_RAWPATH = 4u;
    private const int STGM_READ = 0;

    /// <summary>A program on this computer.</summary>
    public readonly record struct Entry(string Executable, string Path, bool Dictatable, string? Logo = null);

    private readonly record struct Candidate(string Executable, string Path, bool Plain, string? Logo = null);

    /// <summary>
    /// Whether <paramref name="path"/> is linked as a graphical program rather than as a console program - the system's own answer,
    /// from the executable's header.
    /// </summary>
    /// <remarks>
    /// 2026-07-15: console is the overwhelmingly likeliest reason a program is absent (WSL, WinGet links, build tools), so
    /// the table says plainly when that is what happened rather than leaving the user to guess. An executable that cannot be
    /// read defaults to "graphical": guessing "console" wrongly would mislead someone into <em>adding</em> their own program,
    /// which is the opposite of what is wanted.
    /// </remarks>
    private static bool HasGuiSubsystem(string path)
    {
        // FileShare.ReadWrite | Delete lets the header be read while the program is running or
        // being replaced. Only 512 bytes are buffered because just a few fields near the start are
        // read.
        try
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 512, FileOptions.SequentialScan);

            using BinaryReader image = new BinaryReader(stream);
            // Reads are little-endian, so the two bytes "MZ" come back as 0x5A4D.
            if (image.ReadUInt16() != 0x5A4D) return false;                // MZ; does not mean an executable on its own

            stream.Seek(0x3C, SeekOrigin.Begin);                           // lfanew
            int header = image.ReadInt32();
            // The check requires 96 bytes after the header offset. The last read ends at header +
            // 92 + 2 = 94, so any offset that passes lets every later read stay inside the file.
            if (header <= 0 || header > stream.Length - 96) return false;

            stream.Seek(header, SeekOrigin.Begin);
            if (image.ReadUInt32() != 0x00004550) return false;            // PE\0\0

            // The Subsystem field sits 68 bytes into the optional header for both 32-bit and
            // 64-bit images, so one offset serves both. Skip the 4-byte signature and the 20-byte
            // file header first: header + 92.
            stream.Seek(header + 4 + 20 + 68, SeekOrigin.Begin);           // FileHeader (20) then Subsystem in the optional header
            return image.ReadUInt16() == ImageSubsystemWindowsGui;
        }
        catch { return true; }                                             // cannot be read is left to the old behaviour, not reported
    }

    /// <summary>The executable name of this very program, so it is never offered back as a place to dictate into.</summary>
    private static string? OwnExecutable()
    {
        try { return Path.GetFileName(Environment.ProcessPath); }
        catch { return null; }
    }

    /// <summary>
    /// ExecutionAndPublication means Scan runs at most once, even when Prewarm's task and All race
    /// each other. Any exception Scan throws is cached by Lazy and rethrown by every later All.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Entry>> index = new(Scan, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Words that mark a program a person was not meant to be dictating into.
    /// </summary>
    /// <remarks>
    /// The first cut matched the whole name, and a list of four hundred was two hundred of these: the third-party shell extensions and
    /// converters that <c>App Paths</c> collects wholesale, and the uninstallers and updaters the Start menu carries beside the Start menu
    /// entry - being named exactly like their own application - which let a duplicate through. Fragments rather than exact names, so
    /// <c>uninst000</c>, <c>elevation_helper</c> and <c>vcredist_x64</c> go with the rest; <c>setup</c> and <c>update</c> are safe that way
    /// because nothing a person wants here is called that. 2026-07-14 on the buildsite, once the running program was already listed.
    /// </remarks>
    private static readonly string[] NoiseFragments =
    [
        "unins", "install", "setup", "update", "upgrade", "crash", "repair", "cleanup", "diagnos",
        "elevate", "helper", "service", "daemon", "redist", "server", "shellext", "webview",
    ];

    /// <summary>Programs that exist to carry a script or answer a request, never to be used directly.</summary>
    private static readonly HashSet<string> NoiseNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "pythonw.exe", "javaw.exe", "wscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "msiexec.exe",
        "dllhost.exe", "werfault.exe", "control.exe", "psr.exe", "tabtip.exe", "wabmig.exe", "gethelp.exe",
    };

    /// <summary>Fragments that mark a program as living where servicing lives, not where people do.</summary>
    private static readonly string[] NoisePathFragments =
    [
        @"\windows\winsxs\", @"\windows\installer\", @"\windows\softwaredistribution\",
    ];

    /// <summary>Shortcut folders that are not the answer to "what is installed".</summary>
    private static readonly string[] NoiseFolders =
    [
        @"\administrative tools\", @"\windows administrative tools\", @"\windows tools\",
        @"\system tools\", @"\accessibility\", @"\maintenance\", @"\windows powershell\",
    ];

    /// <summary>This program's own executable name, or <c>null</c> where there is none to exclude.</summary>
    private static readonly string? Ourselves = OwnExecutable();

    private static readonly Guid ShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

    /// <summary>Everything currently available to dictate into, once. Never re-scanned: installing a program means restarting, which the note already says is when new installs take.</summary>
    public static IReadOnlyList<Entry> All() => index.Value;

    /// <summary>
    /// Builds the list before anyone opens the word-provider menu.
    /// </summary>
    /// <remarks>
    /// Nothing displays first. The listing belongs behind the menu's "All applications..." entry, but the scan is worth starting early
    /// because this program restarts - a changed colour scheme is part of its user interface - and every restart started rebuilding a
    /// list the user never asked to see. 2026-07-15 saw further restarts sitting behind the dialog for that reason.
    /// </remarks>
    public static void Prewarm()
    {
        if (index.IsValueCreated) return;                                  // settings restarts the whole program, so an empty list may arrive again
        // The catch only covers scheduling the task. A failure inside Scan stays inside the task
        // and resurfaces from the next All through the Lazy.
        try { Task.Run(() => index.Value); }                               // best effort: a failure here must not fail something that did not ask
        catch { }
    }

    private static List<Entry> Scan()
    {
        // Keyed by executable name alone, case-insensitively, so the same program found under the
        // Start menu, a package and App Paths becomes one row. Sources are read in a fixed order
        // (Start menu, then packages, then App Paths), and the first one seen keeps its path and
        // logo.
        Dictionary<string, Candidate> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (Candidate candidate in FromStartMenu().Concat(FromPackages()).Concat(FromAppPaths()))
        {
            if (seen.TryGetValue(candidate.Executable, out var kept))
            {
                // A later sighting can only raise Plain to true, never lower it, and it still
                // keeps the first path. An executable that passes the noise filter in any one
                // source is therefore offered, even if another source's shortcut sat in a
                // servicing folder.
                if (candidate.Plain && !kept.Plain) seen[candidate.Executable] = kept with { Plain = true };   // plain registration first wins
                continue;
            }
            seen.Add(candidate.Executable, candidate);
        }

        // 2026-07-15: conveniently but wrongly, console programs were left out of the list altogether - WSL, which carries the
        // voice stack, having opened the matter. The user reaches such a program by pressing its global hotkey on purpose, so
        // the reason it is absent has to be shown rather than guessed at: it is drawn greyed, and says why.
        return [.. seen.Values.Select(c => new Entry(c.Executable, c.Path, c.Plain && HasGuiSubsystem(c.Path), c.Logo)).OrderBy(e => e.Executable, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Whether a candidate is a program a person is likely to be looking for, rather than servicing.</summary>
    private static bool LooksLikeAnApp(string executable, string path, string? shortcut)
    {
        // Ourselves is null when the process path cannot be read, and then nothing is excluded on
        // this ground.
        if (Ourselves is not null && executable.Equals(Ourselves, StringComparison.OrdinalIgnoreCase)) return false;
        if (NoiseNames.Contains(executable)) return false;

        string name = executable.ToLowerInvariant();
        foreach (string fragment in NoiseFragments)
        {
            // Both sides are lower-cased here, so an ordinal Contains acts as a case-insensitive
            // fragment match. The fragment lists must stay lower-case for this to hold.
            if (name.Contains(fragment, StringComparison.Ordinal)) return false;
        }

        string where = path.ToLowerInvariant();
        foreach (string fragment in NoisePathFragments)
        {
            if (where.Contains(fragment, StringComparison.Ordinal)) return false;
        }

        if (shortcut is not null)
        {
            string link = shortcut.ToLowerInvariant();
            foreach (string folder in NoiseFolders)
            {
                // Shortcut folder names are matched only for Start menu candidates; the other
                // sources pass null.
                if (link.Contains(folder, StringComparison.Ordinal)) return false;
            }
        }
        return true;
    }

    /// <summary><c>HKLM\...\App Paths</c>, in both registry views and as this user, each key named after the executable it registers.</summary>
    private static IEnumerable<Candidate> FromAppPaths()
    {
        // This is how a program registers itself with Windows in the ordinary way: its executable and the path to it.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64),
                                              (RegistryHive.LocalMachine, RegistryView.Registry32),
                                              (RegistryHive.CurrentUser, RegistryView.Registry64) })
        {
            RegistryKey? root = null;
            // OpenBaseKey with an explicit view reaches the 64-bit and 32-bit copies of the HKLM
            // branch whatever this process's bitness. A missing or unreadable branch is skipped.
            try { root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(AppPathsKey); }
            catch { }
            if (root is null) continue;

            using (root)
            {
                foreach (string executable in Names(root))
                {
                    if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;   // the default branch carries non-executable registrations too

                    string? raw = null;
                    // The key's default value holds the executable's path. A key that vanishes or
                    // denies access between listing and opening is skipped.
                    try { using RegistryKey? key = root.OpenSubKey(executable); raw = key?.GetValue(null) as string; }
                    catch { continue; }

                    string? path = Normalize(raw);
                    if (path is not null) yield return new(executable, path, LooksLikeAnApp(executable, path, null));
                }
            }
        }
    }

    private static string[] Names(RegistryKey key)
    {
        // If the subkeys cannot be listed, an empty list is returned, so a source just contributes
        // nothing.
        try { return key.GetSubKeyNames(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Applications installed as Store packages, which a Start menu record does not exist for and which answer neither App Paths nor DisplayIcon.
    /// </summary>
    /// <remarks>
    /// The package database is under the hive that is loaded at logon rather than <c>HKEY_LOCAL_MACHINE</c>, so <c>HKEY_CLASSES_ROOT</c> -
    /// the route the code above still uses for the toolkit programs - does not reach it: there it is presence in <c>AppModel\Repository\Packages</c>
    /// that decides, not a name under <c>MrtCache</c>. Each package carries <c>AppxManifest.xml</c>, which names its entry points and the square
    /// logo an <c>.exe</c> never holds. 2026-07-14: a vendor guide says each program in Windows has an application frame; a Store program has
    /// a package-relative <c>VisualElements</c> logo, not necessarily an installed <c>AppUserModelId</c>. Found on the buildsite, where
    /// Firefox and Thunderbird were not there.
    /// </remarks>
    private static IEnumerable<Candidate> FromPackages()
    {
        RegistryKey? root = null;
        try { root = Registry.CurrentUser.OpenSubKey(PackagesKey); }
        catch { }
        if (root is null) yield break;

        using (root)
        {
            foreach (string name in Names(root))
            {
                string? folder = null;
                // PackageRootFolder is where the package is installed. Packages without it are
                // skipped rather than guessed at.
                try { using RegistryKey? key = root.OpenSubKey(name); folder = key?.GetValue("PackageRootFolder") as string; }
                catch { continue; }
                if (string.IsNullOrWhiteSpace(folder)) continue;

                // FromManifest returns a finished list, so a broken manifest yields nothing
                // without stopping the other packages.
                foreach (Candidate candidate in FromManifest(folder)) yield return candidate;
            }
        }
    }

    private static List<Candidate> FromManifest(string folder)
    {
        List<Candidate> found = [];
        XDocument manifest;
        try { manifest = XDocument.Load(Path.Combine(folder, "AppxManifest.xml")); }
        catch { return found; }

        // Elements are matched by local name only, so the manifest's namespace version does not
        // matter.
        foreach (XElement application in manifest.Descendants().Where(e => e.Name.LocalName == "Application"))
        {
            string? executable = (string?)application.Attribute("Executable");
            if (executable is null || HiddenFromAppList(application)) continue;
            string? path;
            // Executable is relative to the package folder. Normalize drops it unless the file
            // actually exists.
            try { path = Normalize(Path.Combine(folder, executable)); }
            catch { continue; }
            if (path is null) continue;
            string name = Path.GetFileName(path);
            found.Add(new(name, path, LooksLikeAnApp(name, path, null), LogoFile(folder, application)));
        }
        return found;
    }

    /// <summary>
    /// The package's best square logo for this program, when its visual element names one.
    /// </summary>
    /// <remarks>
    /// 2026-07-15: App Paths and the Start menu had no icons at all for modern programs - a Start-menu shortcut is a plain
    /// file-type icon there - so the manifest is the only place the picture lives. The scale qualifiers are preferred over
    /// <c>targetsize-askedsize</c> (the system picks one size per device), and where several sizes exist the largest wins,
    /// because this image is drawn small and shrinking is what looks good. <c>_altform-unplated</c> - the same image with the
    /// plate removed - is deliberately not preferred: this program draws its own tile behind every picture, so the plate is
    /// wanted. Contrast variants are passed over too, since they exist for users who asked Windows for high contrast.
    /// </remarks>
    private static string? LogoFile(string folder, XElement application)
    {
        // Only the first VisualElements carrying a non-blank Square44x44Logo is used. The value is
        // a package-relative path whose real files carry qualifiers before the extension.
        string? logo = application.Elements().Where(e => e.Name.LocalName == "VisualElements").Select(e => (string?)e.Attribute("Square44x44Logo")).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (logo is null) return null;

        string directory, stem;
        try
        {
            string full = Path.Combine(folder, logo);
            directory = Path.GetDirectoryName(full) ?? folder;
            stem = Path.GetFileNameWithoutExtension(full);
            // An empty stem would turn the search into "*.png" and pick up every image in the
            // folder.
            if (stem.Length == 0) return null;
        }
        catch { return null; }              // a logo path read from package data is still treated as untrusted, like every other path in this method

        string[] files;
        // The wildcard keeps every qualified variant of the stem, such as stem.scale-100.png and
        // stem.targetsize-48.png, and nothing with another stem.
        try { files = Directory.GetFiles(directory, stem + "*.png"); }
        catch { return null; }              // a directory that does not exist means no picture, not a crash

        string? best = null;
        int bestSize = int.MinValue;
        foreach (string file in files)
        {
            // The stem is a prefix of every file the wildcard matched, so slicing it off is in
            // range. For example, "Square44x44Logo.scale-200" leaves ".scale-200".
            string rest = Path.GetFileNameWithoutExtension(file)[stem.Length..];
            if (rest.Contains("_altform", StringComparison.OrdinalIgnoreCase) || rest.Contains("_contrast", StringComparison.OrdinalIgnoreCase)) continue;

            // The size is in pixels at which this file would be drawn. "targetsize-48" gives 48.
            // "scale-200" gives 44 * 200 / 100 = 88, scaled from the 44x44 base. A file with
            // neither qualifier counts as 0, so it is chosen only when nothing qualified exists.
            int size = Qualifier(rest, "targetsize-") is { } target ? target
                : Qualifier(rest, "scale-") is { } scale ? 44 * scale / 100
                : 0;
            // The comparison is strict, so on equal sizes the first file Directory.GetFiles
            // returned stays.
            if (size > bestSize) { bestSize = size; best = file; }
        }
        return best;
    }

    private static int? Qualifier(string qualifier, string prefix)
    {
        // The prefix can sit anywhere in the qualifier string. Only the run of ASCII digits right
        // after it counts: "scale-150_contrast" gives 150, and "scale-" followed by no digit gives
        // null.
        int at = qualifier.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        string rest = qualifier[(at + prefix.Length)..];
        int digits = 0;
        while (digits < rest.Length && char.IsAsciiDigit(rest[digits])) digits++;
        // TryParse also turns a digit run too long for an int into null rather than an overflow.
        return digits > 0 && int.TryParse(rest[..digits], out int value) ? value : null;
    }

    /// <summary>A Store application with no window of its own is not one a person would be looking for, and most of the entries a desktop-bridge application carries are exactly that.</summary>
    private static bool HiddenFromAppList(XElement application)
        => application.Elements().Any(e => e.Name.LocalName == "VisualElements" && string.Equals((string?)e.Attribute("AppListEntry"), "none", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Programs named by a Start menu shortcut.
    /// </summary>
    /// <remarks>
    /// Here rather than by asking each executable for its name, because resolving <see cref="FileSystemInfo.LinkTarget"/>
    /// touches the filesystem once per shortcut and the Start menu has seven hundred. 2026-07-14.
    /// </remarks>
    private static IEnumerable<Candidate> FromStartMenu()
    {
        // All-users programs come before this user's own. Within each, shortcuts follow the order
        // Directory.GetFiles returns.
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs })
        {
            string root;
            try { root = Environment.GetFolderPath(folder); }
            catch { continue; }
            if (string.IsNullOrEmpty(root)) continue;

            string[] shortcuts;
            try { shortcuts = Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories); }
            catch { continue; }

            foreach (string shortcut in shortcuts)
            {
                (string? raw, string? arguments) = ShortcutTarget(shortcut);
                // Shortcuts to documents, folders or URLs have no .exe target and are skipped.
                if (raw is null || !raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                string? path = Normalize(raw);
                if (path is null) continue;
                (string executable, string resolved) = ResolveSquirrel(path, arguments);
                yield return new(executable, resolved, LooksLikeAnApp(executable, resolved, shortcut));
            }
        }
    }

    /// <summary>
    /// Squirrel programs shortcut to "Update.exe --processStart NAME", which is not what the program will be called when its window shows up.
    /// </summary>
    /// <remarks>
    /// 2026-07-14: a Start-menu entry naming a program answers nothing when that program is its Update.exe launcher -
    /// and the user's own program is one, so the menu saw it and was still short of it, which is the whole second-menu-item
    /// question. Operating System manuals say the application executable and display name identify the window, so the part to trust is
    /// the name Update.exe is asked to start, not the name the launcher comes under. Two places to look for it: next to it in
    /// <c>current</c>, and in each <c>app-&lt;version&gt;</c> folder when the directory is there rather than merely promised.
    /// </remarks>
    private static (string Executable, string Path) ResolveSquirrel(string path, string? arguments)
    {
        string name = Path.GetFileName(path);
        if (!name.Equals("Update.exe", StringComparison.OrdinalIgnoreCase) || ProcessStartArgument(arguments) is not { } app)
            return (name, path);

        string? directory = Path.GetDirectoryName(path);
        if (directory is null) return (app, path);

        // The "current" folder is tried first. After it come the app-* folders in descending name
        // order, so the first existing file decides the path.
        List<string> candidates = [Path.Combine(directory, "current", app)];
        try
        {
            candidates.AddRange(Directory.GetDirectories(directory, "app-*")
                .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase).Select(d => Path.Combine(d, app)));
        }
        catch { }

        foreach (string candidate in candidates)
        {
            try { if (File.Exists(candidate)) return (app, candidate); }
            catch { }
        }
        // The executable name becomes the requested app even when no file was found, so it can
        // merge with a package or App Paths entry of the same name.
        return (app, path);     // the name the user asked for is still the honest thing to show, even with nothing here to launch
    }

    private static string? ProcessStartArgument(string? arguments)
    {
        // An empty or missing argument string means this is not a launcher call.
        if (string.IsNullOrWhiteSpace(arguments)) return null;
        // The switch name is matched case-insensitively. Without it, an Update.exe shortcut keeps
        // its own name.
        if (arguments.IndexOf("processstart", StringComparison.OrdinalIgnoreCase) < 0) return null;
        // Splitting on space, '=' and quote covers both --processStart App.exe and
        // --processStart="App.exe". The first token ending in .exe is taken as the started
        // program's name.
        foreach (string token in arguments.Split(new[] { ' ', '=', '"' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return Path.GetFileName(token.Trim());
        }
        return null;
    }

    /// <summary>Through the shell's own COM object, because nothing in the base library reads a shortcut.</summary>
    private static (string? Executable, string? Arguments) ShortcutTarget(string shortcutPath)
    {
        object? instance = null;
        try
        {
            Type? type = Type.GetTypeFromCLSID(ShellLinkClsid);
            if (type is null) return (null, null);
            instance = Activator.CreateInstance(type);
            // One COM object implements both interfaces. If either cast fails, the shortcut cannot
            // be read, and it is skipped like an unreadable one.
            if (instance is not IPersistFile persist || instance is not IShellLinkW link) return (null, null);
            persist.Load(shortcutPath, STGM_READ);

            var path = new StringBuilder(1024);
            // SLGP_RAWPATH returns the target with environment variables unexpanded, such as
            // %ProgramFiles%. Normalize expands them afterwards.
            link.GetPath(path, path.Capacity, IntPtr.Zero, SLGP_RAWPATH);
            string? value = path.ToString();
            if (string.IsNullOrWhiteSpace(value)) return (null, null);

            string? arguments = null;
            try
            {
                // The builder is reused for the arguments. A failure here leaves arguments null,
                // but the target path already read is still returned.
                path.Clear();
                path.EnsureCapacity(1024);
                link.GetArguments(path, path.Capacity);
                arguments = path.ToString();
            }
            catch { }
            return (value, arguments);
        }
        catch { return (null, null); }                                      // a shortcut nobody can read is not this feature's problem to crash over
        finally
        {
            // Every COM object created here is released, whether the method returned early or
            // threw.
            if (instance is not null && Marshal.IsComObject(instance))
            {
                try { Marshal.FinalReleaseComObject(instance); }           // this method is called seven hundred times per scan, and leaking a COM reference each time is the kind of thing that only shows as a machine that slows down afterwards. 2026-07-14
                catch { }
            }
        }
    }

    /// <summary>Expands environment variables, strips <c>App Paths</c>' habit of wrapping values in quotes, and keeps only executables that exist.</summary>
    private static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            // Quotes are trimmed only at the ends, after whitespace. The expanded path must name
            // an existing file, or null is returned.
            string expanded = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
            return File.Exists(expanded) ? expanded : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Same slot-order rule: all six methods stay declared so Load lands on its own vtable entry,
    /// even though only Load is called.
    /// </summary>
    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid classId);
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, int mode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string fileName, [MarshalAs(UnmanagedType.Bool)] bool remember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string fileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string fileName);
    }

    /// <summary>
    /// COM binds these methods by slot order, not by name. The declarations must keep the
    /// interface's exact order from the first slot, and only the leading slots up to GetArguments
    /// are declared.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
    }
}
