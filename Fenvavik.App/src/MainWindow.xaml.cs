/*
 * Hosts the app's pages and a sidebar that reports the dictation plan and update progress. The
 * constructor builds one instance of each page, and PageHost shows whichever one matches the
 * checked nav toggle. Two shared services drive the sidebar. The dictation gate's plan state shows
 * as the Free, Beta or Pro chip and card, and the updater's stage shows as the update card. Both
 * are redrawn whenever their Changed events fire. Closing only hides the window unless AllowClose
 * has been set.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Fenvavik.Core;

namespace Fenvavik.App;

public partial class MainWindow : Window
{
    private readonly HomePage home;
    private readonly HistoryPage historyPage;
    private readonly NotesPage notesPage;
    private readonly DictionaryPage dictionaryPage;
    private readonly StylesPage stylesPage;
    private readonly ShortcutsPage shortcutsPage;
    private readonly SettingsPage settingsPage;
    private readonly AccountManager account;
    private readonly DictationGate gate;
    private readonly UpdateService updater;
    public bool AllowClose { get; set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

        Fenvavik.Platform.Rounded.Apply(hwnd);

        // Left undone, Fenvavik groups with powershell.exe in the taskbar beside
        // any of its own console windows.
        Fenvavik.Platform.TaskbarIdentity.Apply(hwnd, "Fenvavik");
    }

    /// <summary>
    /// Starts Idle, so the update card stays hidden until the updater reports something.
    /// UpdateActionClicked and SizeUpdateMeter read this cached state rather than asking the
    /// updater again.
    /// </summary>
    private UpdateState update = new(UpdateStage.Idle, "", 0, "");

    public MainWindow(AppSettings settings, HistoryStore history, NotesStore notes,
        AccountManager account, DictationGate gate, Core.Personalization.PersonalizationStore styles,
        Core.Vocabulary.VocabularyStore vocabulary, UpdateService updater,
        Action? checkForUpdates = null, Action<Platform.KeyObserver>? recordShortcut = null,
        Action? captureNote = null, Action? showWalkthrough = null)
    {
        // Must run before ShowPlan, ShowUpdate and the NavHome check below, because they all touch
        // elements that the XAML creates.
        InitializeComponent();

        this.account = account;
        this.gate = gate;
        this.updater = updater;

        home = new HomePage(settings, history, gate, showWalkthrough);
        historyPage = new HistoryPage(settings, history, notes);
        // These callbacks let a page move to another page through Navigate, which checks a nav
        // toggle and so reaches NavChanged like a sidebar click would.
        notesPage = new NotesPage(settings, notes, captureNote,
            () => Navigate(Page.Shortcuts));
        dictionaryPage = new DictionaryPage(vocabulary);
        stylesPage = new StylesPage(settings, styles, history);
        shortcutsPage = new ShortcutsPage(settings, recordShortcut);
        settingsPage = new SettingsPage(settings, account, gate, styles, checkForUpdates,
            () => Navigate(Page.Styles), showWalkthrough);

        // Who's dictating, right there in the sidebar — any click away.
        ShowPlan();
        // The handler goes through Dispatcher.BeginInvoke, so ShowPlan runs later on the window's
        // dispatcher instead of inside the event.
        gate.Changed += () => Dispatcher.BeginInvoke(ShowPlan);

        // Anyone with the window open learns about an update immediately.
        ShowUpdate(updater.State);
        updater.Changed += state => ShowUpdate(state);

        // Checking this toggle raises NavChanged, which puts the home page into PageHost. The
        // pages are built above, so the fields it reads are already set.
        NavHome.IsChecked = true;
    }

    /// <summary>Free · Beta · Pro at a glance, under the logo.</summary>
    private void ShowPlan()
    {
        var beta = gate.IsBetaUnlimited;
        // Pro takes precedence over beta. If both IsPro and IsBetaUnlimited are true, the chip
        // says "Pro" and only the Pro card is shown.
        PlanChipText.Text = gate.IsPro ? "Pro" : beta ? "Beta" : "Free";
        PlanChipText.Foreground = (System.Windows.Media.Brush)FindResource(
            gate.IsPro ? "GoldDeep" : beta ? "LilacInk" : "Muted");

        PlanProCard.Visibility = gate.IsPro ? Visibility.Visible : Visibility.Collapsed;
        PlanBetaCard.Visibility = beta ? Visibility.Visible : Visibility.Collapsed;
        PlanFreeCard.Visibility = gate.IsPro || beta ? Visibility.Collapsed : Visibility.Visible;

        if (gate.IsPro)
        {
            PlanProWords.Text = gate.WeekWords.ToString("n0");
            return;
        }
        if (beta)
        {
            PlanBetaWords.Text = gate.WeekWords.ToString("n0");
            return;
        }

        // Only the Free card reaches this point, because the Pro and Beta branches return early
        // after filling in their weekly word counts.
        PlanRemaining.Text = $"{gate.RemainingWords:n0} words remaining";
        PlanRemaining.Foreground = (System.Windows.Media.Brush)FindResource(
            gate.NearLimit ? "Signal" : "LilacInk");
        // A WeeklyWordLimit of 100,000,000 or more is worded as unlimited. For example, a
        // signed-out user with a limit of 2000 reads "...for 2,000 words a week." A signed-in user
        // near the limit gets the almost-out wording instead.
        PlanBody.Text = !gate.IsSignedIn
            ? $"Trial words on this PC. Sign in — it's free — for {(gate.WeeklyWordLimit >= 100_000_000
                ? "unlimited words during the beta." : $"{gate.WeeklyWordLimit:n0} words a week.")}"
            : gate.NearLimit
                ? "Almost out for this week. Upgrade for unlimited dictation."
                : $"You get {gate.WeeklyWordLimit:n0} words a week. Upgrade for unlimited dictation.";
        PlanAction.Content = gate.IsSignedIn ? "Upgrade to Pro" : "Sign in";
    }

    private void PlanActionClicked(object sender, RoutedEventArgs e)
    {
        // A signed-in user is sent to the account page. Otherwise BeginSignIn supplies the URL
        // that the browser opens.
        if (gate.IsSignedIn) { Browse(account.AccountUrl); return; }
        Browse(account.BeginSignIn());
    }

    private void PlanManageClicked(object sender, RoutedEventArgs e) => Browse(account.AccountUrl);

    private void ShowUpdate(UpdateState state)
    {
        update = state;
        // Idle hides the card and returns before any text or colours are changed.
        if (state.Stage == UpdateStage.Idle)
        {
            UpdateCard.Visibility = Visibility.Collapsed;
            return;
        }

        UpdateCard.Visibility = Visibility.Visible;

        var downloading = state.Stage == UpdateStage.Downloading;
        UpdateMeterTrack.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // While downloading, the meter takes the place of the action button, so the card offers no
        // button to press during a download.
        UpdateAction.Visibility = downloading ? Visibility.Collapsed : Visibility.Visible;

        var tone = (System.Windows.Media.Brush)FindResource(
            state.Stage == UpdateStage.Failed ? "Signal" : "BlueInk");
        UpdateTitle.Foreground = tone;
        UpdateIcon.Foreground = tone;
        UpdateIcon.Text = state.Stage == UpdateStage.Ready ? "\uE777" : "\uE896";

        switch (state.Stage)
        {
            case UpdateStage.Available:
                UpdateTitle.Text = "Version " + state.Version + " available";
                UpdateBody.Text = "Fenvavik keeps working while it downloads.";
                UpdateAction.Content = "Download update";
                break;
            case UpdateStage.Downloading:
                UpdateTitle.Text = "Downloading " + state.Version;
                UpdateBody.Text = $"{state.Percent}% — carry on dictating.";
                SizeUpdateMeter();
                break;
            case UpdateStage.Ready:
                UpdateTitle.Text = "Version " + state.Version + " is ready";
                UpdateBody.Text = "Installs on its own next time you quit Fenvavik.";
                UpdateAction.Content = "Install and relaunch";
                break;
            case UpdateStage.Failed:
                UpdateTitle.Text = "The update didn't finish";
                // Only the first line of the failure message is shown, cut to 90 characters.
                UpdateBody.Text = FirstLine(state.Message, 90);
                UpdateAction.Content = "Try again";
                break;
        }
    }

    private void UpdateActionClicked(object sender, RoutedEventArgs e)
    {
        switch (update.Stage)
        {
            case UpdateStage.Available:
            case UpdateStage.Failed:
                // Available and Failed both start a download, so "Try again" repeats the same
                // request.
                updater.DownloadAsync();
                break;
            case UpdateStage.Ready:
                // The app shuts down only when RestartNow returns true. The Downloading and Idle
                // stages fall through and do nothing.
                if (updater.RestartNow()) System.Windows.Application.Current.Shutdown();
                break;
        }
    }

    /// <summary>
    /// The fill width is derived from the track's ActualWidth, so the meter is recomputed whenever
    /// the track is resized.
    /// </summary>
    private void UpdateMeterResized(object sender, SizeChangedEventArgs e) => SizeUpdateMeter();

    /// <summary>Width follows the download.</summary>
    private void SizeUpdateMeter()
    {
        var track = UpdateMeterTrack.ActualWidth;
        // The track has no width before layout. In that case the method skips, and the resize
        // handler fills the meter in later.
        if (track <= 0) return;
        var width = track * Math.Clamp(update.Percent, 0, 100) / 100;
        // Percent is clamped to 0–100. With a 200-unit track, 2% gives a width of 4, which is
        // below 5 and shows as empty. 50% gives a width of 100.
        UpdateMeterFill.Width = width < 5 ? 0 : width;
    }

    private static string FirstLine(string text, int max)
    {
        var first = text.Split('\n')[0].Trim();
        // Splitting on '\n' keeps the first line, and Trim removes any trailing '\r'. A
        // 100-character line becomes its first 90 characters, minus trailing spaces, plus an
        // ellipsis.
        return first.Length > max ? first[..max].TrimEnd() + "…" : first;
    }

    private static void Browse(Uri url)
    {
        // UseShellExecute hands the URL to the system's default handler. Any exception is
        // swallowed, so a failed launch has no effect on the window.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
        catch { }
    }

    public enum Page { Home, History, Notes, Dictionary, Styles, Shortcuts, Settings }

    public void Navigate(Page page)
    {
        switch (page)
        {
            case Page.History: NavHistory.IsChecked = true; break;
            case Page.Notes: NavNotes.IsChecked = true; break;
            case Page.Dictionary: NavDictionary.IsChecked = true; break;
            case Page.Styles: NavStyles.IsChecked = true; break;
            case Page.Shortcuts: NavShortcuts.IsChecked = true; break;
            case Page.Settings: NavSettings.IsChecked = true; break;
            // Home, and any value not listed above, lands on the home toggle.
            default: NavHome.IsChecked = true; break;
        }
    }

    private void NavChanged(object sender, RoutedEventArgs e)
    {
        // Returns early when PageHost does not exist yet, such as while the XAML is still loading.
        if (PageHost is null) return;

        // The first checked toggle in this order wins. If none is checked, the fallback is home.
        System.Windows.Controls.UserControl page = NavHome.IsChecked == true ? home
            : NavHistory.IsChecked == true ? historyPage
            : NavNotes.IsChecked == true ? notesPage
            : NavDictionary.IsChecked == true ? dictionaryPage
            : NavStyles.IsChecked == true ? stylesPage
            : NavShortcuts.IsChecked == true ? shortcutsPage
            : NavSettings.IsChecked == true ? settingsPage : home;

        // Pages that implement IRefreshable are refreshed on every switch, not only the first time
        // they are shown.
        PageHost.Content = page;
        (page as IRefreshable)?.Refresh();

        // Every switch starts at the top — the new page is never opened halfway
        // down where the old one was scrolled.
        if (page.Content is System.Windows.Controls.ScrollViewer viewer)
        {
            SmoothScroll.Release(viewer);
            viewer.ScrollToTop();
        }
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeClick(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Segoe MDL2: ChromeRestore / ChromeMaximize.
        MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Without AllowClose, the close is cancelled and the window is only hidden, so the app
        // keeps running. Set AllowClose to true before calling Close for the window to really
        // close.
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
