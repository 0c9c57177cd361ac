using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvavik.Core;

/// <summary>
/// Persisted user preferences, stored as JSON under the app data folder.
/// Saving is explicit (<see cref="Save"/>) so the settings UI can edit freely.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Resolved through Storage on every access rather than cached, so it follows whatever folder
    /// Storage reports at the time.
    /// </summary>
    private static string FilePath => Storage.PathTo("settings.json");
    private static readonly JsonSerializerOptions Options =
        new() { WriteIndented = true };

    /// <summary>
    /// The shortest and longest a recording may run, in seconds.
    /// </summary>
    public const int ShortestDictation = 15;
    /// <summary>
    /// MaxDictationSeconds is clamped into this range on every set, including during
    /// deserialization, so a hand-edited 5 or 9999 in the file loads as 15 or 600.
    /// </summary>
    public const int LongestDictation = 600;

    public string Hotkey { get; set; } = "rctrl";
    public string TalkMode { get; set; } = "hold"; // hold | toggle
    /// <summary>
    /// Any value other than "toggle" in any casing, including null or a typo, behaves as hold.
    /// </summary>
    [JsonIgnore] public bool TapToToggle => string.Equals(TalkMode, "toggle", System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null is written to and read back from the JSON as-is; only a non-null value arms the second
    /// hotkey.
    /// </summary>
    public string NotesHotkey { get; set; } = null; // null = no side hotkey
    public string NotesTalkMode { get; set; } = "hold";
    [JsonIgnore] public bool NotesTapToToggle =>
        string.Equals(NotesTalkMode, "toggle", System.StringComparison.OrdinalIgnoreCase);
    private int maxDictationSeconds = 300; // 5 minutes default
    public bool RaiseInputLevel { get; set; } = true;
    public int MaxDictationSeconds
    {
        get => maxDictationSeconds;
        // Clamp, not reject: 700 becomes 600 and 0 becomes 15, so the stored value is always
        // inside the allowed range.
        set => maxDictationSeconds =
            System.Math.Clamp(value, ShortestDictation, LongestDictation);
    }
    public string MicrophoneId { get; set; } = null; // null = system default
    /// <summary>
    /// Whether voice processing is switched on while recording. Off by default.
    /// </summary>
    public bool VoiceProcessing { get; set; } = false;

    public string InsertMethod { get; set; } = "clipboard"; // "clipboard" | "type"
    public bool SaveHistory { get; set; } = false;

    /// <summary>
    /// Whether raw captures are kept beside each history entry. Only true while
    /// history itself is on, and only while <see cref="DictationTrace.IsEnabled"/>.
    /// </summary>
    [JsonIgnore]
    public bool KeepRawCaptures => DictationTrace.IsEnabled && SaveHistory;

    // Formatting style. Lives here so the one `Save()` persists it too, nested
    // under "formatting" in the JSON. A null assignment falls back to the
    // default style.
    public Formatting.FormattingStyle Formatting
    {
        get => formatting;
        // Keeps Formatting non-null even when the JSON holds "formatting": null, so readers never
        // need a null check.
        set => formatting = value ?? new Formatting.FormattingStyle();
    }
    private Formatting.FormattingStyle formatting = new();

    /// <summary>How many welcome screens have been shown.</summary>
    public int WalkthroughSeen { get; set; }
    /// <summary>Which welcome-step sub-panel the user was last on, so reopening resumes it.</summary>
    public int WalkthroughStep { get; set; }
    /// <summary>Whether the dismissible "finish setting up" card is closed.</summary>
    public bool SetupCardDismissed { get; set; }

    /// <summary>
    /// True when <see cref="Load"/> found a settings file rather than handing back
    /// defaults.
    /// </summary>
    [JsonIgnore]
    public bool LoadedFromDisk { get; private set; }

    // Raised after every save so dependants react.
    public event System.Action Changed;

    /// <summary>
    /// Never throws: a missing file, unreadable file, malformed JSON or a literal "null" all give
    /// fresh defaults with LoadedFromDisk false.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                if (loaded != null)
                {
                    // Set after deserializing because the property is JsonIgnore and has a private
                    // setter; nothing in the file can set it.
                    loaded.LoadedFromDisk = true;
                    return loaded;
                }
            }
        }
        catch { /* fall through to defaults rather than block startup */ }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the folder first so the first save on a new machine does not fail on a
            // missing directory.
            Directory.CreateDirectory(Storage.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch { /* a failed save shouldn't crash the running app */ }
        // Raised even when the write failed, so listeners see the in-memory values, which may then
        // differ from disk.
        Changed?.Invoke();
    }
}
