using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenvavik.Core;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// The Shortcuts page: the talk key, how it behaves (hold or tap), how long a talk may run, and the
/// optional note key with its own hold-or-tap choice.
///
/// What it turns into, by setting:
/// - Activation rows: <see cref="AppSettings.TalkMode"/> / <see cref="AppSettings.NotesTalkMode"/>.
/// - TALK LENGTH: <see cref="AppSettings.MaxDictationSeconds"/>.
/// - KEY: <see cref="AppSettings.Hotkey"/> / <see cref="AppSettings.NotesHotkey"/>, as Shortcuts.
///
/// Both keys share one recorder (<see cref="ShortcutRecorder"/>), so starting one recording ends
/// another; the recorded key is saved as soon as it is chosen. A recording is cancelled when this
/// view is hidden or its window loses focus.
/// </summary>
public partial class ShortcutsPage : UserControl, IRefreshable
{
    // Segoe Fluent Icons, what Windows settings pages use: E765 keyboard, E70F pencil, E710 an add
    // mark, E711 a cross, E7BA a warning triangle.
    private const string Keyboard = "\uE765";
    private const string Pencil = "\uE70F";
    private const string Add = "\uE710";
    private const string Cross = "\uE711";
    private const string Warning = "\uE7BA";

    /// <summary>The offered maximum-talk-length stops, in seconds.</summary>
    private static readonly int[] LengthChoices = [30, 60, 120, 180, 300, 600];

    /// <summary>A maximum-talk-length stop: its value in seconds, and its plain-language label.</summary>
    private sealed record LengthOption(int Value, string Label);

    private readonly AppSettings settings;
    private readonly ShortcutRecorder recorder;

    /// <summary>True while <see cref="Refresh"/> fills the controls from the settings, so they do not save.</summary>
    private bool populating;
    private bool watchingWindow;

    /// <param name="settings">The talk shortcut and how it listens live here.</param>
    /// <param name="record">
    /// Hands the recorder's key listener to the window for key capture. The page never sees the
    /// window, so the shell supplies this.
    /// </param>
    public ShortcutsPage(AppSettings settings, Action<KeyObserver?>? record = null)
    {
        this.settings = settings;

        InitializeComponent();

        recorder = new ShortcutRecorder(record)
        {
            Taken = Other,
            TakenMessage = slot => slot == HotkeySlot.Talk ? "Already used by Capture note" : "Already used by Talk",
        };
        recorder.Says += Prompt;
        recorder.Chose += Commit;
        recorder.Ended += () => { ShowBinding(); ShowNoteBinding(); };

        // Where there is nothing to listen on, recording simply never starts.
        EditButton.IsEnabled = recorder.CanRecord;

        // A recording would otherwise outlive the page.
        IsVisibleChanged += (_, _) => { if (!IsVisible) recorder.Cancel(); };

        // A recording left open would otherwise wait for a key in the background.
        Loaded += (_, _) =>
        {
            // Loaded can fire again each time the page is re-attached; the flag keeps the
            // Deactivated handler from being added once per load.
            if (watchingWindow || Window.GetWindow(this) is not { } window) return;

            watchingWindow = true;
            window.Deactivated += (_, _) => recorder.Cancel();
        };

        Refresh();
    }

    #region Settings reconcile

    /// <summary>
    /// Updates the controls from the settings the user is looking at.
    /// </summary>
    /// <remarks>
    /// The settings can change without this page, so this is re-run whenever the page is shown.
    /// </remarks>
    public void Refresh()
    {
        // A recording in progress would be stale; settle everything from the settings.
        recorder.Cancel();

        // Setting the radio buttons and the combo raises their Checked and SelectionChanged
        // handlers; while this is true those handlers return before saving, so filling the page
        // never writes the settings back.
        populating = true;

        if (settings.TapToToggle)
            ToggleOption.IsChecked = true;
        else
            HoldOption.IsChecked = true;

        if (settings.NotesTapToToggle)
            NoteToggleOption.IsChecked = true;
        else
            NoteHoldOption.IsChecked = true;

        ShowLength();

        populating = false;

        ShowBinding();
        ShowNoteBinding();
    }

    private void ActivationChanged(object sender, RoutedEventArgs e)
    {
        if (populating) return;

        settings.TalkMode = ToggleOption.IsChecked == true ? "toggle" : "hold";
        settings.Save();

        // The captions say what the chosen activation makes of the key.
        ShowBinding();
    }

    #endregion

    #region Talk length

    private void ShowLength()
    {
        var seconds = settings.MaxDictationSeconds;
        // A stored length that is not one of the stops is added in order rather than dropped, so
        // the combo can still select it and refreshing never rewrites it. For example, 90 gives
        // 30, 60, 90, 120, 180, 300, 600.
        var choices = LengthChoices.Contains(seconds) ? LengthChoices : LengthChoices.Append(seconds).Order().ToArray();

        LengthCombo.ItemsSource = choices.Select(s => new LengthOption(s, LengthLabel(s))).ToList();
        LengthCombo.SelectedValue = seconds;
    }

    /// <summary>
    /// Whole minutes read as minutes and anything else as minutes and seconds: 45 is "45 seconds",
    /// 60 is "1 minute", 180 is "3 minutes", 90 is "1 min 30 s".
    /// </summary>
    private static string LengthLabel(int seconds) =>
        seconds < 60 ? $"{seconds} seconds" :
        seconds == 60 ? "1 minute" :
        seconds % 60 == 0 ? $"{seconds / 60} minutes" :
        $"{seconds / 60} min {seconds % 60} s";

    private void LengthChanged(object sender, SelectionChangedEventArgs e)
    {
        // Replacing ItemsSource also raises SelectionChanged, and a cleared selection leaves
        // SelectedValue null, which is skipped here.
        if (populating || LengthCombo.SelectedValue is not int seconds) return;

        settings.MaxDictationSeconds = seconds;
        settings.Save();
    }

    #endregion

    #region Key

    /// <summary>
    /// Shows the talk key's current binding: its glyph, readout, captions and the edit tile's text.
    /// </summary>
    private void ShowBinding()
    {
        var shortcut = Shortcut.ParseOrDefault(settings.Hotkey);

        HotkeyGlyph.Text = Keyboard;
        HotkeyGlyph.Foreground = Brushes("Muted");
        HotkeyReadout.Text = shortcut.Label;
        HotkeyReadout.Foreground = Brushes("InkSoft");
        HotkeyCaption.Text = settings.TapToToggle
            ? "Tap this to start dictating, anywhere in Windows."
            : "Hold this to dictate, anywhere in Windows.";
        LengthCaption.Text = settings.TapToToggle
            ? "If you never tap again, Fenvavik stops after this and types what it heard."
            : "If the key is still held after this, Fenvavik stops and types what it heard.";

        EditGlyph.Text = Pencil;
        EditLabel.Text = "Edit shortcut";
    }

    /// <summary>
    /// Shows the note key's own current binding: its glyph, readout, caption, and the edit tile's
    /// text and glyph; hides its removal tile and activation choice while it is unset.
    /// </summary>
    private void ShowNoteBinding()
    {
        // A note key that is missing, does not parse, or parses with a Problem all count as unset,
        // so the page offers to set it rather than showing a broken binding.
        var bound = Shortcut.TryParse(settings.NotesHotkey, out var shortcut) && shortcut.Problem is null;

        NoteGlyph.Text = Keyboard;
        NoteGlyph.Foreground = Brushes("Muted");
        NoteReadout.Text = bound ? shortcut.Label : "Not set";
        NoteReadout.Foreground = Brushes(bound ? "InkSoft" : "Muted");
        NoteCaption.Text = !bound
            ? "Optional — “Capture note” in the tray does the same thing."
            : settings.NotesTapToToggle
                ? "Tap this to start a note, anywhere in Windows."
                : "Hold this to record a note, anywhere in Windows.";

        NoteEditGlyph.Text = bound ? Pencil : Add;
        NoteEditLabel.Text = bound ? "Edit shortcut" : "Set shortcut";
        NoteClearButton.Visibility = bound ? Visibility.Visible : Visibility.Collapsed;

        // Nothing to decide until a note key exists; setting one reveals the section.
        var decided = bound ? Visibility.Visible : Visibility.Collapsed;
        NoteActivation.Visibility = decided;
        NoteActivationRule.Visibility = decided;
    }

    private void EditClicked(object sender, RoutedEventArgs e) => StartRecording(HotkeySlot.Talk);

    private void NoteEditClicked(object sender, RoutedEventArgs e) => StartRecording(HotkeySlot.Note);

    /// <summary>
    /// Start may decline, for example where CanRecord is false; the tile turns into Cancel only
    /// once a recording is under way.
    /// </summary>
    private void StartRecording(HotkeySlot slot)
    {
        recorder.Start(slot);

        if (!recorder.IsRecording) return;

        if (slot == HotkeySlot.Talk)
        {
            EditGlyph.Text = Cross;
            EditLabel.Text = "Cancel";
        }
        else
        {
            NoteEditGlyph.Text = Cross;
            NoteEditLabel.Text = "Cancel";
        }
    }

    private void NoteClearClicked(object sender, RoutedEventArgs e)
    {
        // A recording in progress could otherwise commit a key to the slot just emptied.
        recorder.Cancel();

        settings.NotesHotkey = null;
        settings.Save();
        ShowNoteBinding();
    }

    private void NoteActivationChanged(object sender, RoutedEventArgs e)
    {
        if (populating) return;

        settings.NotesTalkMode = NoteToggleOption.IsChecked == true ? "toggle" : "hold";
        settings.Save();

        ShowNoteBinding();
    }

    private void Commit(Shortcut shortcut)
    {
        // The recorder's Slot decides which setting receives the key, so it must still hold the
        // slot that started this recording when Chose fires.
        if (recorder.Slot == HotkeySlot.Talk) settings.Hotkey = shortcut.Spec;
        else settings.NotesHotkey = shortcut.Spec;
        settings.Save();

        ShowBinding();
        ShowNoteBinding();
    }

    /// <summary>The shortcut the other slot holds, so one key cannot be bound to both.</summary>
    private Shortcut? Other(HotkeySlot slot)
    {
        // The talk key is read with a default, so it is always offered as taken; the note key is
        // offered only when it parses without a Problem, and null leaves the talk slot free.
        if (slot == HotkeySlot.Note) return Shortcut.ParseOrDefault(settings.Hotkey);

        return Shortcut.TryParse(settings.NotesHotkey, out var shortcut) && shortcut.Problem is null ? shortcut : null;
    }
    #endregion

    #region Recording

    private void Prompt(string message, bool warning)
    {
        // A prompt goes to whichever slot is recording; the other slot's readout is left as it is.
        var glyph = recorder.Slot == HotkeySlot.Talk ? HotkeyGlyph : NoteGlyph;
        var readout = recorder.Slot == HotkeySlot.Talk ? HotkeyReadout : NoteReadout;

        glyph.Text = warning ? Warning : Keyboard;
        glyph.Foreground = Brushes(warning ? "Signal" : "AmberInk");
        readout.Text = message;
        readout.Foreground = Brushes(warning ? "Signal" : "AmberInk");
    }

    /// <summary>
    /// FindResource throws when the key is not found in the resources this page can reach.
    /// </summary>
    private Brush Brushes(string key) => (Brush)FindResource(key);
    #endregion
}
