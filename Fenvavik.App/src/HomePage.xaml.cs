using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fenvavik.Core;
using Fenvavik.Platform;
using ImageSource = System.Windows.Media.ImageSource;

namespace Fenvavik.App;

/// <summary>
/// The home / Overview page. Four beats, each reading real data rather than inventing any: the
/// shortcut, the week's usage against the plan, all-time stats (lifetime words / dictations /
/// average length, read from the <see cref="DictationGate"/> rather than from the capped history
/// log), and the most recent few transcripts with copy buttons so "what did I just say" is
/// answerable without opening the full History page. A card offers to resume an unfinished
/// walkthrough.
///
/// Everything shown here is re-read each time the page is shown (no caching across visits): a
/// transcript recorded seconds earlier must appear immediately, which a one-time constructor load
/// would get wrong.
///
/// Refresh pattern: MainWindow calls <see cref="Refresh"/> on every nav — same convention as
/// <c>HistoryPage</c>.
/// </summary>
public partial class HomePage : UserControl, IRefreshable
{
    private readonly AppSettings settings;
    private readonly HistoryStore history;
    private readonly DictationGate gate;
    private readonly Action? showWalkthrough;

    /// <summary>The walkthrough step that counts as finished.</summary>
    private const int FinalStep = 5;

    public HomePage(AppSettings settings, HistoryStore history, DictationGate gate, Action? showWalkthrough = null)
    {
        this.settings = settings;
        this.history = history;
        this.gate = gate;
        this.showWalkthrough = showWalkthrough;
        InitializeComponent();
        Refresh();
        // Recompute whenever the gate's numbers change, so the usage beat updates right away
        // rather than on the next nav.
        gate.Changed += () => Dispatcher.BeginInvoke(Refresh);
        // A rebound hotkey or a changed dictation mode has to repaint the keycap here too.
        settings.Changed += () => Dispatcher.BeginInvoke(Refresh);
    }

    /// <summary>Re-read everything the page shows. Cheap: the history store is capped at 200 entries.</summary>
    public void Refresh()
    {
        var shortcut = Shortcut.ParseOrDefault(settings.Hotkey);
        HotkeyKeycap.Text = shortcut.Label;
        HotkeyHint.Text = settings.TapToToggle ? "Tap to dictate" : "Hold to dictate";
        PageSubtitle.Text = settings.TapToToggle
            ? "Place your cursor anywhere, then tap your shortcut to start and stop."
            : "Place your cursor anywhere, then hold your shortcut to dictate.";

        // Lifetime totals come from the gate, so they survive the per-item history log being
        // capped at 200 or cleared.
        int words = gate.AllTimeWords, count = gate.DictationCount;
        // Floating division and rounding, e.g. 1,250 words over 8 dictations is 156.25, shown as
        // 156; zero dictations shows 0 instead of dividing by zero.
        int avg = count > 0 ? (int)Math.Round(words / (double)count) : 0;
        TotalWordsText.Text = words.ToString("n0");
        DictationsText.Text = count.ToString("n0");
        AvgWordsText.Text = avg.ToString("n0");

        ShowUsage();
        ShowSetup();
        // The five most recent transcripts, newest first.
        var rows = history.Entries().Reverse().Take(5)
            .Select(e => new Row($"{PrettyApp(e.AppName)}  •  {When(e.WhenUtc)}  •  {e.WordCount} words", e.Text, AppIcons.For(e.AppPath)))
            .ToList();
        RecentList.ItemsSource = rows;
        // The list and the empty message are toggled together so exactly one of them is visible.
        RecentList.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RecentEmpty.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>"Usage this week" — the gate's own numbers, never a count invented here. An
    /// unlimited account reads "Unlimited dictation" (or "Unlimited during the beta") with the
    /// meter hidden; otherwise the used words, the limit and what remains are shown.</summary>
    private void ShowUsage()
    {
        UsageEyebrow.Text = gate.IsSignedIn ? "WORDS THIS WEEK" : "TRIAL WORDS";
        WeekWordsHero.Text = gate.UsedWords.ToString("n0");
        // Danger ink only once the gate says the limit is near.
        WeekWordsHero.Foreground = (System.Windows.Media.Brush)FindResource(gate.NearLimit ? "Signal" : "Ink");
        UsageOfLimit.Text = !gate.IsUnlimited
            ? $"of {gate.LimitWords:n0} words"
            : (gate.IsBetaUnlimited ? "Unlimited during the beta" : "Unlimited dictation");

        // Meter, remaining count and the unlimited note are all set before the early return, so
        // switching between limited and unlimited never leaves a stale element visible.
        var meter = gate.IsUnlimited ? Visibility.Collapsed : Visibility.Visible;
        UsageMeterTrack.Visibility = meter;
        UsageRemaining.Visibility = meter;
        UsageUnlimited.Visibility = gate.IsUnlimited ? Visibility.Visible : Visibility.Collapsed;
        // Unlimited accounts skip the remaining text, colours and meter sizing, which would
        // otherwise show meaningless numbers.
        if (gate.IsUnlimited) return;

        UsageRemaining.Text = $"{gate.RemainingWords:n0} remaining";
        // Same restraint as the hero number: the label stays quiet until the limit is near.
        UsageRemaining.Foreground = (System.Windows.Media.Brush)FindResource(gate.NearLimit ? "Signal" : "Muted");
        // Forest normally; the gate's NearLimit is the only thing that turns the meter to Signal.
        UsageMeterFill.Background = (System.Windows.Media.Brush)FindResource(gate.NearLimit ? "Signal" : "Forest");
        // Sizing also runs from UsageMeterResized; calling it here covers a change in Progress
        // when the track width stays the same.
        SizeMeter();
    }

    private void ShowSetup()
    {
        // Only a stop the walkthrough *itself* sets (1-4) counts as resume-able here: 0 is fresh
        // install, FinalStep is a genuine finish.
        int step = settings.WalkthroughStep;
        // Without a walkthrough callback, Resume would do nothing, so the card is hidden entirely.
        bool resume = showWalkthrough != null
            && !settings.SetupCardDismissed && step > 0 && step < FinalStep;
        SetupCard.Visibility = resume ? Visibility.Visible : Visibility.Collapsed;
        if (!resume) return;

        string next = step switch
        {
            1 => "The key, notes and the tray are still to come.",
            2 => "Notes and the tray are still to come.",
            3 => "One step left: where Fenvavik lives when it's closed.",
            _ => "You were one step from the end.",
        };
        SetupBody.Text = next + " It restarts from the top — under a minute.";
    }

    private void SetupResumed(object sender, RoutedEventArgs e) => showWalkthrough?.Invoke();

    private void SetupDismissed(object sender, RoutedEventArgs e)
    {
        settings.SetupCardDismissed = true;
        // Persisted at once; the card stays hidden until the next Refresh, which settings.Changed
        // triggers if Save raises it.
        settings.Save();
    }

    private void UsageMeterResized(object sender, SizeChangedEventArgs e) => SizeMeter();

    /// <summary>Width isn't known at layout time — the track stretches to fill its column — so the
    /// fill is sized here, once the track has actually been measured. Below 6px the fill is
    /// dropped entirely, where any rounded end would read as a smudge.</summary>
    private void SizeMeter()
    {
        double trackWidth = UsageMeterTrack.ActualWidth;
        // Before the first layout pass ActualWidth is 0, so sizing waits for the SizeChanged
        // callback.
        if (trackWidth <= 0) return;
        double width = trackWidth * gate.Progress;
        // e.g. a 300px track at 1.5% progress gives 4.5px, drawn as 0; at 2% it gives 6px and is
        // drawn.
        UsageMeterFill.Width = width < 6 ? 0 : width;
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Row row) return;
        try { Clipboard.SetText(row.Text); } catch { }    // clipboard can be briefly held by other apps
    }

    /// <summary>"cursor" → "Cursor"; a blank or "?" name (foreground lookup failed) reads as "Unknown app".</summary>
    private static string PrettyApp(string image)
    {
        if (string.IsNullOrWhiteSpace(image) || image == "?") return "Unknown app";
        var name = Path.GetFileNameWithoutExtension(image);
        // A name like ".exe" has no file name part left, so it falls back as well.
        if (name.Length == 0) return "Unknown app";
        // Names already starting uppercase, a digit or a symbol are kept verbatim.
        if (!char.IsLower(name[0])) return name;
        return char.ToUpperInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>Local "when" for a recent row: time of day today, "Yesterday …" the day before,
    /// the weekday inside the last week, date beyond that. UTC in the store; local on screen.</summary>
    private static string When(DateTime utc)
    {
        var local = utc.ToLocalTime();
        var today = DateTime.Now.Date;
        var day = local.Date;
        var time = local.ToString("h:mm tt");
        if (day == today) return time;
        if (day == today.AddDays(-1)) return "Yesterday " + time;
        // Dates 2 to 6 days back get the weekday; 7 or more get month and day.
        if ((today - day).TotalDays < 7) return $"{local:ddd} {time}";
        return local.ToString("MMM d, h:mm tt");
    }

    private sealed record Row(string Header, string Text, ImageSource? Icon);
}
