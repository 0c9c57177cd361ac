using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenvavik.Core;
using Fenvavik.Platform;
using Microsoft.Win32;

namespace Fenvavik.App;

/// <summary>
/// Fenvavik for Windows' first walkthrough, shown once before anyone has said a word.
///
/// The goal is one spoken sentence in any app, not a tour of the screen. Five steps, one idea
/// each:
///
/// ─ Microphone   say anything; the level meter moves if Fenvavik is being heard
/// ─ Talk key     speak once, and the words land right here in the box
/// ─ Notes        say a thought, grab it from anywhere in Windows
/// ─ Tray         Fenvavik never owns a window; this is where it lives
/// ─ Done         the sign-in offer
///
/// Every step is skippable. Nothing here is required.
/// </summary>
public partial class WelcomeWindow : Window
{
    private enum Step { Mic, Key, Notes, Tray, Done }

    // Where the meter goes from "quiet" to "talking"; anything above this is reported as voice —
    // a low bar means a new user sees movement rather than blank while Fenvavik listens to them
    // for the first time.
    private const double VoiceThreshold = 0.12;

    // How long to wait before the page says something is wrong rather than "Listening…".
    private static readonly TimeSpan PatienceForSilence = TimeSpan.FromSeconds(9);

    private readonly AppSettings settings;
    private readonly DictationService service;
    private readonly AccountManager account;
    private readonly DictationGate gate;
    private readonly TelemetryService? telemetry;
    private readonly ShortcutRecorder recorder;

    // The same toggle the Notes page answers to, so the practice step and the tray agree about
    // which note is the live one.
    private readonly Action captureNote;

    /// <summary>
    /// The default value is Mic.
    /// </summary>
    private Step step;

    /// <summary>True while the combo boxes are filled in from a saved choice — so that doesn't
    /// read as the user picking something and do it again.</summary>
    private bool populating;

    // The meter's source of truth — published from the audio thread, read by the renderer.
    private volatile float published;   // 0..1, raw
    /// <summary>
    /// Only read and written on the UI thread inside OnRendering and SizeLevelFill.
    /// </summary>
    private double shown;               // what's on the bar: eased toward the reading
    private bool metering;
    /// <summary>Whether the monitor opened, so each frame reports the real state of the device.</summary>
    private bool micOpen;
    private bool heardVoice;
    private DateTime meterOpenedAt;

    // Whether the practice text box is currently listening (spans button clicks).
    private bool capturing;

    public WelcomeWindow(
        AppSettings settings,
        DictationService service,
        AccountManager account,
        DictationGate gate,
        TelemetryService? telemetry = null,
        Action<KeyObserver>? recordShortcut = null,
        Action? captureNote = null)
    {
        this.settings = settings;
        this.service = service;
        this.account = account;
        this.gate = gate;
        this.telemetry = telemetry;
        // A no-op when none is supplied, so the capture button is always safe to invoke.
        this.captureNote = captureNote ?? (() => { });

        InitializeComponent();

        recorder = new ShortcutRecorder(recordShortcut)
        {
            // Each row refuses the shortcut the OTHER one already uses — this window's
            // KeyStatus / NoteStatus messages, not the tray's live banner.
            Taken  = Other,
            TakenMessage = slot => slot == HotkeySlot.Talk
                ? "That one is already the note key"
                : "That one is already the talk key",
        };
        recorder.Says  += RecorderSays;
        recorder.Chose += RecorderChose;
        recorder.Ended += ShowBindings;

        // Without a way to record, both buttons stay disabled for the whole walkthrough.
        RebindButton.IsEnabled = recorder.CanRecord;
        NoteBindButton.IsEnabled = recorder.CanRecord;

        // The speech model readies about a second in, usually before this page is open — say so
        // when it lands, so the practice step isn't mysteriously dead.
        EventHandler ready = (_, _) => Dispatcher.BeginInvoke(ShowKeyStatus);
        service.Ready += ready;

        // A note finishing somewhere — here, the tray, or our own capture button.
        EventHandler<Note> noted = (_, _) => Dispatcher.BeginInvoke(NoteLanded);
        service.NoteCaptured += noted;

        // The capture loop publishes the level; the renderer picks it up on the next frame.
        Action<float> level = value => published = value;
        service.LevelChanged += level;

        // The service outlives this window, so its handlers go with the window.
        Closed += (_, _) => { service.Ready -= ready; service.NoteCaptured -= noted; service.LevelChanged -= level; };

        // A practice step that lost focus can't hear its own key — cancel rather than leaving
        // the recorder silently waiting.
        Deactivated += (_, _) => recorder.Cancel();

        Show(Step.Mic);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        Rounded.Apply(handle);

        // WPF auto-discovers the icon for the caption bar and nothing else, so the taskbar
        // entry needs telling; without this Windows derives a grouping key from the window's
        // class and title and the entry either vanishes or shows a generic icon.
        TaskbarIdentity.Apply(handle, "Fenvavik");
    }

    // ── Steps ──────────────────────────────────────────────────────────────

    private void Show(Step next)
    {
        // Metering is torn down only when leaving the microphone step. The constructor's first
        // Show(Step.Mic) runs while step is still its default, Mic, so nothing is stopped there.
        if (step == Step.Mic && next != Step.Mic) StopMetering();
        recorder.Cancel();
        step = next;
        Reached(next);

        StepMic.Visibility = Visible(next == Step.Mic);
        StepKey.Visibility = Visible(next == Step.Key);
        StepNotes.Visibility = Visible(next == Step.Notes);
        StepTray.Visibility = Visible(next == Step.Tray);
        StepDone.Visibility = Visible(next == Step.Done);

        // Fills every dot up to and including the current step. This relies on Dots holding
        // exactly one Ellipse per Step value.
        for (var i = 0; i < Dots.Children.Count; i++)
            ((System.Windows.Shapes.Ellipse)Dots.Children[i]).Fill =
                Brushes(i <= (int)next ? "Forest" : "Hairline");

        // Back does nothing on the first step, and offering it there would be a trap.
        BackButton.Visibility = Visible(next != Step.Mic);
        SkipButton.Visibility = Visible(next != Step.Done);
        NextButton.Content = next == Step.Done ? "Start dictating" : "Continue";

        switch (next)
        {
            case Step.Mic: EnterMic(); break;
            case Step.Key: EnterKey(); break;
            case Step.Notes: EnterNotes(); break;
            case Step.Done: EnterDone(); break;
        }
    }

    /// <summary>
    /// Stamp how far a person has got — why a first-run abandonment happened is not reconstructible
    /// from an event count alone.
    /// </summary>
    private void Reached(Step next)
    {
        // The step's position plus one: Mic is 1 and Done is 5. This numbering relies on the enum
        // order matching the walkthrough order.
        var stepNumber = (int)next + 1;
        telemetry?.NoteWalkthrough(stepNumber);

        // And remember it across launches: a person who quits on step 2 gets pointed back there,
        // not dropped at step 1 to face the checklist again.
        if (settings.WalkthroughStep >= stepNumber) return;
        // Only ever raised, so going Back does not lower the saved progress.
        settings.WalkthroughStep = stepNumber;
        settings.Save();
    }

    private void NextClicked(object sender, RoutedEventArgs e)
    {
        if (step == Step.Done) { Close(); return; }
        // Done is the last value and is handled above, so this cast never goes past the end of the
        // enum.
        Show((Step)((int)step + 1));
    }

    private void BackClicked(object sender, RoutedEventArgs e)
    {
        // Back is hidden on this step, but the handler guards anyway, so the cast below can't go
        // below Mic.
        if (step == Step.Mic) return;
        Show((Step)((int)step - 1));
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // CompositionTarget.Rendering is static, so a handler still attached would keep this
        // closed window alive and the monitor stream open.
        StopMetering();
        recorder.Cancel();
        base.OnClosed(e);
    }

    // ── Step: microphone ───────────────────────────────────────────────────

    private void EnterMic()
    {
        // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag makes MicChanged
        // ignore that, so restoring the saved choice doesn't save it again or restart the meter.
        populating = true;
        var options = new List<Option> { new("", "System default") };
        try
        {
            options.AddRange(Recorder.InputDevices().Select(d => new Option(d.Id, d.Name)));
        }
        catch
        {
            // No audio stack at all — the selector stays with the default, and the status line
            // below says there's nothing to hear anyway.
        }
        MicCombo.ItemsSource = options;

        var wanted = settings.MicrophoneId ?? "";
        // A saved device that is no longer present falls back to the "System default" entry rather
        // than to no selection.
        MicCombo.SelectedItem = options.FirstOrDefault(m => m.Value == wanted) ?? options[0];
        populating = false;

        StartMetering();
    }

    private void StartMetering()
    {
        // Each open of the monitor starts from silence and restarts the patience clock. A device
        // switch therefore gets its own nine seconds before the warning appears.
        published = 0;
        shown = 0;
        heardVoice = false;
        meterOpenedAt = DateTime.UtcNow;

        var open = micOpen = service.StartMonitoring(settings.MicrophoneId);

        // StartMetering runs again on every microphone change. This flag keeps OnRendering
        // attached to the static Rendering event exactly once, so it never fires twice per frame.
        if (!metering)
        {
            metering = true;
            CompositionTarget.Rendering += OnRendering;
        }

        ShowMicStatus(open);
    }

    private void StopMetering()
    {
        if (!metering) return;
        metering = false;
        CompositionTarget.Rendering -= OnRendering;
        service.StopMonitoring();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // What the bar actually shows: rise quickly toward a louder reading, fall back slowly.
        var level = published;

        // Sticky for this metering session. One loud frame is enough, and only StartMetering
        // clears it again.
        if (level >= VoiceThreshold) heardVoice = true;

        // Asymmetric easing, for example. Rising from 0 toward a reading of 0.5 gives 0.325 on the
        // first frame. Falling from 0.5 toward 0 gives 0.4, so a spoken word fades over several
        // frames.
        shown = level > shown
            ? shown * 0.35 + level * 0.65   // rise: arrive promptly, ease into it
            : shown * 0.80 + level * 0.20;  // fall: leave the word on screen

        SizeLevelFill();
        // Each frame refreshes the status so it moves to "heard" or the silence warning without a
        // timer.
        ShowMicStatus(micOpen);
    }

    private void SizeLevelFill()
    {
        var width = LevelTrack.ActualWidth;
        if (width <= 0) return;

        var target = width * Math.Clamp(shown, 0.0, 1.0);
        // For example, on a 400-pixel track a shown value of 0.01 is 4 pixels, so the bar draws
        // nothing at all.
        LevelFill.Width = target < 6 ? 0 : target;   // a sliver of a round rect is still confusing
    }

    private void LevelTrackResized(object sender, SizeChangedEventArgs e) => SizeLevelFill();

    private void ShowMicStatus(bool open)
    {
        if (!open)
        {
            MicStatus.Text = "No microphone Fenvavik can use. Plug one in, or let Windows apps use it.";
            MicStatus.Foreground = Brushes("Signal");
            MicFixButton.Visibility = Visibility.Visible;
            return;
        }

        if (heardVoice)
        {
            MicStatus.Text = "That's you — Fenvavik can hear it.";
            MicStatus.Foreground = Brushes("ForestBright");
            MicFixButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Only after PatienceForSilence, 9 seconds, without a frame at or above VoiceThreshold
        // does the status turn to the warning and show the settings button.
        var slowToHear = DateTime.UtcNow - meterOpenedAt > PatienceForSilence;
        MicStatus.Text = slowToHear
            ? "Nothing yet. The mic may be muted, or Windows may be blocking access for apps."
            : "Listening… say anything.";
        MicStatus.Foreground = Brushes(slowToHear ? "AmberInk" : "Muted");
        MicFixButton.Visibility = Visible(slowToHear);
    }

    private void MicChanged(object sender, SelectionChangedEventArgs e)
    {
        if (populating || MicCombo.SelectedItem is not Option chosen) return;

        // Saved the moment it's chosen, not at the end — a user who backs out should not lose it.
        settings.MicrophoneId = chosen.Value.Length == 0 ? null : chosen.Value;
        settings.Save();

        // The monitor is holding the old device open; restart it on the new one rather than
        // leaving a second stream running for the rest of the walkthrough.
        StopMetering();
        // Reopens on the newly saved MicrophoneId and resets heardVoice for the new device.
        StartMetering();
    }

    private void OpenMicPrivacyClicked(object sender, RoutedEventArgs e)
        => Browse("ms-settings:privacy-microphone");

    // ── Step: talk key ─────────────────────────────────────────────────────

    private void EnterKey()
    {
        // Setting IsChecked raises Checked, which would save TalkMode and rebuild the labels while
        // still loading.
        populating = true;
        if (settings.TapToToggle) TapOption.IsChecked = true;
        else HoldOption.IsChecked = true;
        populating = false;

        ShowBindings();
        ShowKeyStatus();
    }

    private void ShowBindings()
    {
        KeyCap.Text = Shortcut.ParseOrDefault(settings.Hotkey).Label;
        KeyLead.Text = settings.TapToToggle
            ? "Tap it once to start, say something, then tap again. The text lands wherever your cursor is — here, for now."
            : "Hold it down, say something, then let go. The text lands wherever your cursor is — here, for now.";

        RebindButton.Content = recorder.IsRecording ? "Cancel" : "Change key";

        // A notes shortcut counts as set only when it parses and reports no Problem. Otherwise the
        // caption offers to set one.
        var notes = Shortcut.TryParse(settings.NotesHotkey, out var note) && note.Problem is null;
        NoteBindButton.Content = recorder.IsRecording
            ? "Cancel"
            : notes ? "Change shortcut" : "Set a shortcut";
        NoteShortcutCaption.Text = notes
            ? $"{note.Label} captures a note from anywhere in Windows."
            : "Fenvavik ships without one, so it can't take a shortcut away from you. Capture note is in the tray whenever you want it.";

        // While a recording is in progress, the recorder's own messages keep the status line.
        if (!recorder.IsRecording) ShowKeyStatus();
    }

    private void ShowKeyStatus()
    {
        // Only while this step is up — the note step's own messages share these labels, and
        // neither should overwrite the other when the model finishes or the shortcut lands.
        if (step != Step.Key || recorder.IsRecording) return;

        if (!service.ModelReady)
        {
            // Disable rather than hide, so a user who gets here early sees there IS a practice
            // step and why it's waiting — not a missing control they assume is broken.
            PracticeBox.IsEnabled = false;
            KeyStatus.Text = "Getting ready — Fenvavik is loading the speech model. One moment.";
            KeyStatus.Foreground = Brushes("Muted");
            return;
        }

        PracticeBox.IsEnabled = true;

        if (PracticeBox.Text.Length > 0)
        {
            KeyStatus.Text = "That works in any app — your browser, Slack, Word, a terminal. The pill at the bottom of the screen says what Fenvavik is doing.";
            KeyStatus.Foreground = Brushes("ForestBright");
            return;
        }

        KeyStatus.Text = settings.TapToToggle
            ? "Click in the box, then tap your key and speak."
            : "Click in the box, then hold your key and speak.";
        KeyStatus.Foreground = Brushes("Muted");
        // Focus goes to the box so that text from the talk key lands here.
        PracticeBox.Focus();
    }

    private void PracticeChanged(object sender, TextChangedEventArgs e) => ShowKeyStatus();

    private void ActivationChanged(object sender, RoutedEventArgs e)
    {
        if (populating) return;
        settings.TalkMode = TapOption.IsChecked == true ? "toggle" : "hold";
        settings.Save();
        ShowBindings();
    }

    private void RebindClicked(object sender, RoutedEventArgs e)
    {
        recorder.Start(HotkeySlot.Talk);
        // The label follows whether recording actually began, not just the click.
        RebindButton.Content = recorder.IsRecording ? "Cancel" : "Change key";
    }

    // ── Step: notes ────────────────────────────────────────────────────────

    private void EnterNotes()
    {
        // Reset the toggle's visual state without involving the live pipeline: this step's own
        // button click is the only thing driving dictation, and entering the step shouldn't
        // start, stop, or even reflect anything confusing until the user has actually pressed it.
        capturing = false;
        CaptureButton.Content = "Capture a note";
        NoteStatus.Text = "Press it, say a thought, then press it again.";
        NoteStatus.Foreground = Brushes("Muted");
        ShowBindings();
    }

    private void CaptureClicked(object sender, RoutedEventArgs e)
    {
        // The same door the tray's Capture note and the Notes page use — so this note is owned by
        // the tray's live pill like every other, and can't mix its words into a dictation
        // somewhere else, or be stolen by it.
        captureNote();

        // This window's idea of the toggle flips locally. NoteLanded resets it when the service
        // reports a finished note.
        capturing = !capturing;
        CaptureButton.Content = capturing ? "Stop and save" : "Capture a note";

        if (!capturing) return; // the pill is reporting the save; NoteStatus updates on NoteCaptured
        NoteStatus.Text = "Listening — say your note, then press the button again.";
        NoteStatus.Foreground = Brushes("AmberInk");
    }

    private void NoteLanded()
    {
        // NoteCaptured also fires for notes taken from the tray or a shortcut. Those notes change
        // this step's text only while it is showing.
        if (step != Step.Notes) return;

        capturing = false;
        CaptureButton.Content = "Capture a note";
        NoteStatus.Text = "Saved. It's on the shelf floating above your windows — drag it into any text field when you need it.";
        NoteStatus.Foreground = Brushes("ForestBright");

        // Hand over after the promise is kept, not before.
        NoteShortcutOffer.Visibility = Visibility.Visible;
    }

    private void NoteBindClicked(object sender, RoutedEventArgs e)
    {
        recorder.Start(HotkeySlot.Note);
        NoteBindButton.Content = recorder.IsRecording ? "Cancel" : "Set a shortcut";

        if (recorder.IsRecording)
        {
            NoteStatus.Text = "Press a key combination…";
            NoteStatus.Foreground = Brushes("AmberInk");
        }
    }

    /// <summary>The shortcut that is not being captured right now — what makes each slot say no
    /// to the other's.</summary>
    private Shortcut? Other(HotkeySlot slot) => slot == HotkeySlot.Note
        ? Shortcut.ParseOrDefault(settings.Hotkey)
        : Shortcut.TryParse(settings.NotesHotkey, out var n) && n.Problem is null ? n : null;

    private void RecorderSays(string message, bool warning)
    {
        // The slot's own line, so the note bar never reports somebody setting the talk key.
        var line = recorder.Slot == HotkeySlot.Talk ? KeyStatus : NoteStatus;
        line.Text = message;
        line.Foreground = Brushes(warning ? "Signal" : "AmberInk");
    }

    private void RecorderChose(Shortcut shortcut)
    {
        // The slot decides which setting receives the shortcut. Other() is what stops one slot
        // from taking the other's key.
        if (recorder.Slot == HotkeySlot.Talk) settings.Hotkey = shortcut.Spec;
        else settings.NotesHotkey = shortcut.Spec;
        settings.Save();
        ShowBindings();

        // For the talk slot, ShowBindings above already refreshed KeyStatus.
        if (recorder.Slot != HotkeySlot.Note) return;
        NoteStatus.Text = $"{shortcut.Label} now captures a note from anywhere.";
        NoteStatus.Foreground = Brushes("ForestBright");
    }

    // ── Step: done ─────────────────────────────────────────────────────────

    private void EnterDone()
    {
        var key = Shortcut.ParseOrDefault(settings.Hotkey).Label;
        DoneLead.Text = settings.TapToToggle
            ? $"Put your cursor anywhere, tap {key}, and talk. Fenvavik is in the tray whenever you need it."
            : $"Put your cursor anywhere, hold {key}, and talk. Fenvavik is in the tray whenever you need it.";

        // Offered once a person knows the app works.
        SignInCard.Visibility = Visibility.Visible;
        // A signed-in user sees the card without a button, so it confirms rather than asks.
        if (gate.IsSignedIn)
        {
            SignInTitle.Text = "You're signed in";
            SignInBody.Text =
                "Your word count follows your account, so the same one works on another machine. " +
                "What you actually dictate still never leaves this PC.";
            SignInButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            SignInButton.Visibility = Visibility.Visible;
            SignInTitle.Text = "One thing before you go";
            SignInBody.Text =
                $"You have {gate.TrialWordLimit:n0} free words on this PC. Signing in is free, " +
                "takes a moment in your browser, and gives you " +
                (gate.WeeklyWordLimit >= 100_000_000
                    ? "unlimited words while Fenvavik for Windows is in beta."
                    : $"{gate.WeeklyWordLimit:n0} words a week.");
        }
    }

    private void SignInClicked(object sender, RoutedEventArgs e)
        => Browse(account.BeginSignIn().ToString());

    // ── Helpers ────────────────────────────────────────────────────────────

    private static Visibility Visible(bool yes) => yes ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Look a theme brush up from this window's resources.</summary>
    private System.Windows.Media.Brush Brushes(string key) => (System.Windows.Media.Brush)FindResource(key);

    private static void Browse(string url)
    {
        // UseShellExecute lets the shell resolve https and ms-settings URIs. Without it, .NET
        // tries to start the string as an executable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser handler registered — nothing to do on a first launch */ }
    }

    private sealed record Option(string Value, string Label);
}
