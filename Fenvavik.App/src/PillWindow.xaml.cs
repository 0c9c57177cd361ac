/*
 * Drives a click-through, non-activating status pill from StatusEvent notifications. Apply hops
 * onto the dispatcher, and ApplyOnUi bumps a generation counter, then routes the live states
 * (recording, transcribing, pasting) to Live and Idle to Settle. Live shows an animated glyph and
 * subscribes to the per-frame rendering clock. Settle stops that clock and turns the event's
 * Detail, or whether the last live phase was Pasting, into a short Beat that a timer later
 * conceals. Reveal and Conceal animate opacity and scale unless Motion.Reduced is set. A failed
 * paste that carries recovery text opens a RecoveryWindow placed beside the pill, and any later
 * live phase dismisses it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// The floating Fenvavik indicator — a bottom-center pill that never takes keyboard focus,
/// so what you are typing into stays put. It shows what Fenvavik is doing and, briefly, what
/// it did: saved, nothing heard, not pasted, or blocked — each with its own word for you.
///
/// Nothing in this window touches the clipboard.
/// </summary>
public partial class PillWindow : Window
{
    /// <summary>
    /// Recording, Transcribing and Pasting are the live phases that OnRendering animates. Done and
    /// Empty are the brief outcomes shown by Beat, and Hidden in lastLive means no live phase is
    /// current.
    /// </summary>
    private enum Phase { Hidden, Recording, Transcribing, Pasting, Done, Empty }

    /// <summary>Sits on the bottom edge of the working area, above the taskbar.</summary>
    private const double BottomMargin = 24;

    /// <summary>
    /// Recording-dot fills: NoteAccent when the event's slot is HotkeySlot.Note, TalkAccent
    /// otherwise. Both are frozen, so the static instances are immutable and shareable.
    /// </summary>
    private static readonly Brush TalkAccent = Frozen(255, 90, 82);
    private static readonly Brush NoteAccent = Frozen(255, 179, 92);

    /// <summary>
    /// Last live phase shown. OnRendering chooses its animation by it, and Settle reads it to tell
    /// whether the dictation reached Pasting before resetting it to Hidden.
    /// </summary>
    private Phase lastLive = Phase.Hidden;
    /// <summary>
    /// True while OnRendering is attached to CompositionTarget.Rendering. SetRendering checks it so
    /// the handler is never added twice and never removed when absent.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Set only by live events and kept through Idle, so Settle can word an empty result for a note
    /// differently from one for dictation.
    /// </summary>
    private bool noteMode;
    /// <summary>
    /// Incremented on every applied event. A Conceal fade captures it and only hides the window if
    /// no newer event arrived while the fade ran.
    /// </summary>
    private int generation;
    /// <summary>
    /// Timer that ends the current Beat. CancelHide stops and drops it, so a tick from an older
    /// beat cannot conceal a newer phase.
    /// </summary>
    private DispatcherTimer? hideTimer;
    /// <summary>
    /// Created lazily on the first failed paste with recovery text, then reused; it is closed
    /// together with this window.
    /// </summary>
    private RecoveryWindow? recovery;
    /// <summary>
    /// Start empty so they are never null. The constructor fills them with five bar scales animated
    /// while recording and three dots animated while transcribing or pasting.
    /// </summary>
    private ScaleTransform[] bars = [];
    private UIElement[] dots = [];

    public PillWindow()
    {
        InitializeComponent();
        bars = [Bar0S, Bar1S, Bar2S, Bar3S, Bar4S];
        dots = [Dot0, Dot1, Dot2];
    }

    /// <summary>Create the native window handle ahead of time so the first dictation's Apply
    /// is never the one that pays for creating this window.</summary>
    public void PrimeHandle()
    {
        // Showing and hiding at once also runs OnSourceInitialized, so the extended styles are
        // already applied before the first real Reveal.
        Show();
        Hide();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x20L;   // clicks fall through to what is beneath
    private const long WS_EX_TOOLWINDOW = 0x80L;    // never in taskbar
    private const long WS_EX_NOACTIVATE = 0x08000000L; // never takes focus

    protected override void OnSourceInitialized(System.EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Runs once the native handle exists. It ORs the three styles into the extended styles WPF
        // already set, keeping every existing bit.
        long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        ex |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT;
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new nint(ex));
    }

    // -- State ------------------------------------------------------------

    public void Apply(StatusEvent e)
    {
        // Marshals first so all window mutation (generation, measurements, timers) happens
        // on the UI thread.
        _ = Dispatcher.BeginInvoke(() => ApplyOnUi(e));
    }

    private void ApplyOnUi(StatusEvent e)
    {
        // Bumped before anything else, so a Conceal fade still running from an earlier event finds
        // a newer generation and leaves visibility alone.
        generation++;

        // Only live states update the slot and dot colour. Idle keeps the previous noteMode, so
        // Settle can still tell a note from dictation.
        if (e.State is AppState.Recording or AppState.Transcribing or AppState.Pasting)
        {
            noteMode = e.Slot == HotkeySlot.Note;
            RecDot.Fill = noteMode ? NoteAccent : TalkAccent;
        }

        // Any other state value changes nothing beyond the generation bump.
        switch (e.State)
        {
            case AppState.Recording:
                Live(Phase.Recording, noteMode ? "Recording note" : "Recording");
                break;
            case AppState.Transcribing:
                Live(Phase.Transcribing, "Transcribing");
                break;
            case AppState.Pasting:
                Live(Phase.Pasting, "Pasting");
                break;
            case AppState.Idle:
                Settle(e);
                break;
        }
    }

    private void Live(Phase phase, string label)
    {
        // A new live phase dismisses any leftover recovery window and cancels a pending hide, so
        // the previous dictation's beat cannot conceal this one.
        recovery?.Dismiss();
        CancelHide();
        lastLive = phase;
        ShowGlyph(phase);
        Label.Text = label;
        // Repeated calls across Recording, Transcribing and Pasting leave a single handler
        // attached.
        SetRendering(true);
        Reveal();
    }

    private void Settle(StatusEvent e)
    {
        // Whether the dictation had reached the paste step.
        var pasted = lastLive == Phase.Pasting;
        // Reset before the switch, so a later Idle that follows no new live phase counts as not
        // pasted.
        lastLive = Phase.Hidden;
        SetRendering(false);

        // Known Detail strings each pick an outcome. Any other value, including null, falls to
        // default: a dictation that reached Pasting shows Pasted, and one that stopped earlier
        // (for example Recording then Idle) conceals at once.
        switch (e.Detail)
        {
            case "noted":
                Beat(Phase.Done, "Note saved");
                break;
            case "empty":
                Beat(Phase.Empty, noteMode ? "Nothing to save" : "Didn’t catch that");
                break;
            case "password":
                Beat(Phase.Empty, "Password field — skipped");
                break;
            case "paste-failed":
                Beat(Phase.Empty, "Wasn’t pasted");
                // The pill shows its beat either way; the recovery window opens only when there is
                // non-blank text to offer.
                if (!string.IsNullOrWhiteSpace(e.RecoveryText))
                {
                    // The recovery window lets the transcript be copied without activating Fenvavik.
                    recovery ??= new RecoveryWindow();
                    // RecoveryAnchor gives the pill's on-screen rectangle so the recovery window
                    // can sit beside it.
                    recovery.ShowTranscript(e.RecoveryText, RecoveryAnchor());
                }
                break;
            case "mic-failed":
                Beat(Phase.Empty, "Microphone unavailable");
                break;
            case "locked-trial":
                Beat(Phase.Empty, "Free words used up");
                break;
            case "locked-week":
                Beat(Phase.Empty, "Weekly limit reached");
                break;
            default:
                if (pasted) Beat(Phase.Done, "Pasted");
                else Conceal();
                break;
        }
    }

    /// <summary>What just happened, in plain words, before the pill goes back down.</summary>
    private void Beat(Phase phase, string label)
    {
        // Cancels any earlier timer first so only one hide is ever pending.
        CancelHide();
        ShowGlyph(phase);
        Label.Text = label;
        Reveal();
        // Done beats last 1200 ms and Empty beats 1600 ms, so problem messages stay on screen
        // longer.
        hideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(phase == Phase.Done ? 1200 : 1600)
        };
        // The tick stops the timer before concealing, so it fires only once.
        hideTimer.Tick += (_, _) => { CancelHide(); Conceal(); };
        hideTimer.Start();
    }

    private void ShowGlyph(Phase phase)
    {
        // Exactly one glyph is visible per live or outcome phase; Hidden collapses all four.
        RecordingGlyph.Visibility = phase == Phase.Recording ? Visibility.Visible : Visibility.Collapsed;
        WorkingGlyph.Visibility = phase is Phase.Transcribing or Phase.Pasting ? Visibility.Visible : Visibility.Collapsed;
        DoneGlyph.Visibility = phase == Phase.Done ? Visibility.Visible : Visibility.Collapsed;
        EmptyGlyph.Visibility = phase == Phase.Empty ? Visibility.Visible : Visibility.Collapsed;
    }

    // -- Motion -----------------------------------------------------------

    private void Reveal()
    {
        // Position is only recomputed when coming from hidden, so an already visible pill does not
        // move between phases.
        if (Visibility != Visibility.Visible)
        {
            PositionBottomCenter();
            Visibility = Visibility.Visible;
        }

        // With Motion.Reduced set, running animations are cleared and the pill jumps straight to
        // full opacity and scale.
        if (Motion.Reduced)
        {
            Settled(1, 1);
            return;
        }

        // With no From value, each animation starts from the current value, so interrupting a fade
        // turns it around smoothly into a 190 ms ease-out to opacity 1 and scale 1.
        var t = TimeSpan.FromMilliseconds(190);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        Pill.BeginAnimation(OpacityProperty, new DoubleAnimation(1, t) { EasingFunction = ease });
        PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, t) { EasingFunction = ease });
        PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, t) { EasingFunction = ease });
    }

    private void Conceal()
    {
        var token = generation; // superseded by a new dictation → the fade must not hide it
        // Reduced motion sets the end values and hides immediately, with no fade and no generation
        // check.
        if (Motion.Reduced)
        {
            Settled(0, 0.96);
            Visibility = Visibility.Hidden;
            return;
        }

        var t = TimeSpan.FromMilliseconds(160);
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        var fade = new DoubleAnimation(0, t) { EasingFunction = ease };
        // Only the opacity fade hides the window, and only if generation is unchanged. For
        // example, the fade captures 7, a Recording event makes it 8, the fade completes, and the
        // pill stays visible while Reveal animates it back.
        fade.Completed += (_, _) => { if (token == generation) Visibility = Visibility.Hidden; };
        Pill.BeginAnimation(OpacityProperty, fade);
        PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, t) { EasingFunction = ease });
        PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, t) { EasingFunction = ease });
    }

    /// <summary>
    /// Used by the reduced-motion paths of Reveal and Conceal to set opacity and scale directly.
    /// </summary>
    private void Settled(double opacity, double scale)
    {
        // Clear any running animation so the static values actually hold.
        Pill.BeginAnimation(OpacityProperty, null);
        PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        Pill.Opacity = opacity;
        PillScale.ScaleX = scale;
        PillScale.ScaleY = scale;
    }

    // -- Position ---------------------------------------------------------

    private void PositionBottomCenter()
    {
        // Resting home: bottom center of the primary work area, above the taskbar.
        var area = SystemParameters.WorkArea;
        // Centres using the window's own Width. For example, a work area from 0 to 1920 with Width
        // 300 gives Left 810. Top keeps the window's bottom BottomMargin above the work area's
        // bottom.
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Bottom - Height - BottomMargin;
    }

    private Rect RecoveryAnchor()
    {
        // Forces a layout pass so the pill's actual size is current. A size still at 1 or less
        // falls back to 150 by 34.
        UpdateLayout();
        var width = Pill.ActualWidth > 1 ? Pill.ActualWidth : 150;
        var height = Pill.ActualHeight > 1 ? Pill.ActualHeight : 34;
        // The result is the pill centred within the window frame, in the same screen coordinates
        // as Left and Top.
        return new Rect(
            Left + (Width - width) / 2,
            Top + (Height - height) / 2,
            width,
            height);
    }

    // -- Motion clock -----------------------------------------------------

    private void SetRendering(bool on)
    {
        if (on && !rendering) { CompositionTarget.Rendering += OnRendering; rendering = true; }
        else if (!on && rendering) { CompositionTarget.Rendering -= OnRendering; rendering = false; }
    }

    private void OnRendering(object? sender, System.EventArgs e)
    {
        // Every element is driven from the frame's rendering time, so they stay in step. This runs
        // only between Live and Settle.
        var t = ((RenderingEventArgs)e).RenderingTime.TotalSeconds;
        switch (lastLive)
        {
            case Phase.Recording:
                // The dot's opacity swings between 0.45 and 1.0 and each bar's height between 0.30
                // and 1.0. Bar i is offset by i × 1.15 radians so the bars ripple.
                RecDot.Opacity = 0.45 + 0.55 * (0.5 + 0.5 * Math.Sin(t * 4.2));
                for (var i = 0; i < bars.Length; i++)
                    bars[i].ScaleY = 0.30 + 0.7 * (0.5 + 0.5 * Math.Sin(t * 7.0 + i * 1.15));
                break;
            case Phase.Transcribing or Phase.Pasting:
                for (var i = 0; i < dots.Length; i++)
                    dots[i].Opacity = 0.30 + 0.7 * Math.Max(0, Math.Sin(t * 6.0 - i * 0.95));
                break;
        }
    }

    private void CancelHide()
    {
        hideTimer?.Stop();
        hideTimer = null;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Detaches from the static rendering event so it stops calling into a closed window, then
        // closes the recovery window this pill owns.
        SetRendering(false);
        recovery?.Close();
        base.OnClosed(e);
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, which lets the static accents be shared.
        brush.Freeze();
        return brush;
    }
}
