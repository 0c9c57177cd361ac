/*
 * Shows and edits the app's settings: microphone choice, how text is inserted, a count of apps
 * with their own style, history saving, launch at startup, account and plan status, and the
 * version. Refresh copies current state into the controls with the populating flag set. Each
 * change handler writes one setting and saves it, and the flag makes them skip the events that
 * filling the controls raises. The account area is redrawn whenever the gate raises Changed.
 * Opening styles, checking for updates and the walkthrough are passed to callbacks supplied by the
 * caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Fenvavik.Core;
using Fenvavik.Core.Personalization;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// The settings page: account, microphone, insertion behaviour, styles, history, startup.
/// </summary>
public partial class SettingsPage : UserControl, IRefreshable
{
    private readonly AppSettings   settings;
    private readonly AccountManager account;
    private readonly DictationGate gate;
    private readonly PersonalizationStore styles;
    /// <summary>
    /// Optional actions supplied by the host; when one is null its button does nothing, and a null
    /// walkthrough action also hides its button.
    /// </summary>
    private readonly System.Action? checkForUpdates;
    private readonly System.Action? openStyles;
    private readonly System.Action? showWalkthrough;

    // Below this width the two cards side by side would each come out too narrow to read,
    // so they stack into one column.
    private const double WideBreakpoint = 860;

    /// <summary>
    /// True only while Refresh is writing into the controls. The change handlers test it so that
    /// setting IsChecked or SelectedValue from code is not saved back as if the user had changed
    /// it.
    /// </summary>
    private bool populating;

    public SettingsPage(AppSettings settings, AccountManager account, DictationGate gate,
                        PersonalizationStore styles, System.Action? checkForUpdates = null,
                        System.Action? openStyles = null, System.Action? showWalkthrough = null)
    {
        this.settings         = settings;
        this.account          = account;
        this.gate             = gate;
        this.styles           = styles;
        this.checkForUpdates  = checkForUpdates;
        this.openStyles       = openStyles;
        this.showWalkthrough  = showWalkthrough;

        InitializeComponent();

        // Only offered where there is a walkthrough to open — a button that does nothing is
        // worse than no button.
        WalkthroughButton.Visibility = showWalkthrough == null ? Visibility.Collapsed : Visibility.Visible;

        // The gate's Changed event is marshalled through the dispatcher, so ShowAccount touches
        // the controls on the page's UI thread whichever thread raises the event.
        gate.Changed += () => Dispatcher.BeginInvoke(ShowAccount);

        // Called once here so the page is filled before it is first shown; Recheck and any
        // IRefreshable caller run the same path again later.
        Refresh();
    }

    /// <summary>Rebuilds what depends on live state — the device list above all.</summary>
    public void Refresh()
    {
        populating = true;

        // A device vanishes when it is unplugged, and "System default" is always there to fall
        // back on — so the list is read fresh each time. Read it up front, so the microphone
        // check can be phrased in terms of the same list the dropdown shows.
        var options = new List<Option> { new("", "System default") };
        // Stays 0 if device enumeration throws, so the microphone status then shows the fix-it
        // state while the dropdown still offers System default.
        int deviceCount = 0;
        try
        {
            var devices = Recorder.InputDevices().ToList();
            deviceCount = devices.Count;
            options.AddRange(devices.Select(d => new Option(d.Id, d.Name)));
        }
        catch { /* leave System default */ }

        MicCombo.ItemsSource    = options;
        // A null id maps to the empty Value of the System default entry, so an unset microphone
        // selects that entry.
        MicCombo.SelectedValue  = settings.MicrophoneId ?? "";

        ShowMicStatus(deviceCount);

        // Only the exact value "type" selects typing; any other stored value shows Paste, and
        // InsertChanged writes "clipboard" for it.
        if (settings.InsertMethod == "type") InsertType.IsChecked = true;
        else InsertPaste.IsChecked = true;

        // Counts only enabled style entries. For example, 3 enabled gives "Set the default — 3
        // apps already have a style of their own."
        int styled = styles.Snapshot().Count(p => p.IsEnabled);
        StylesCount.Text = styled switch
        {
            0 => "Set the default, and give any app a style of its own.",
            1 => "Set the default — 1 app already has a style of its own.",
            _ => $"Set the default — {styled} apps already have a style of their own.",
        };

        SaveHistoryToggle.IsChecked = settings.SaveHistory;
        // Read from the real startup registration rather than from settings, so the toggle
        // reflects what is actually registered.
        StartupToggle.IsChecked     = StartupRegistration.IsEnabled();

        RailVersion.Text = Version;
        ShowAccount();

        populating = false;
    }

    /// <summary>
    /// Picks one of three states: a known email (avatar shows its first letter, uppercased, so
    /// "ana@…" gives "A"), signed in without an email (a dot), or signed out (the glyph and a
    /// sign-in row). The plan badge is shown only when signed in, with its text and colours taken
    /// from gate.IsPro.
    /// </summary>
    private void ShowAccount()
    {
        PlanBadge.Visibility = account.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        PlanBadgeText.Text   = gate.IsPro ? "Pro" : "Free";

        PlanBadgeText.Foreground = (System.Windows.Media.Brush)FindResource(gate.IsPro ? "GoldDeep" : "Muted");
        PlanBadge.BorderBrush    = (System.Windows.Media.Brush)FindResource(gate.IsPro ? "Gold"     : "Line");
        PlanBadge.Background     = (System.Windows.Media.Brush)FindResource(gate.IsPro ? "GoldWash": "Cream");

        if (account.Email is { Length: > 0 } email)
        {
            AccountState.Text  = "Signed in";
            AccountDetail.Text = email;
            AvatarBack.Fill    = (System.Windows.Media.Brush)FindResource("AvatarClay");
            AvatarGlyph.Visibility  = Visibility.Collapsed;
            AvatarInitial.Text      = char.ToUpperInvariant(email[0]).ToString();
            AvatarInitial.Visibility = Visibility.Visible;
            SignInRow.Visibility  = Visibility.Collapsed;
            SignOutRow.Visibility = Visibility.Visible;
        }
        else if (account.IsSignedIn)
        {
            AccountState.Text  = "Signed in";
            AccountDetail.Text = "Your account is active on this PC.";
            AvatarBack.Fill    = (System.Windows.Media.Brush)FindResource("AvatarClay");
            AvatarGlyph.Visibility   = Visibility.Collapsed;
            AvatarInitial.Text       = "·";
            AvatarInitial.Visibility = Visibility.Visible;
            SignInRow.Visibility  = Visibility.Collapsed;
            SignOutRow.Visibility = Visibility.Visible;
        }
        else
        {
            AccountState.Text  = "Not signed in";
            AccountDetail.Text = "Sign in — it's free — for 10,000 words a week.";
            AvatarBack.Fill    = (System.Windows.Media.Brush)FindResource("OrangeWash");
            AvatarGlyph.Visibility   = Visibility.Visible;
            AvatarInitial.Visibility = Visibility.Collapsed;
            SignInRow.Visibility  = Visibility.Visible;
            SignOutRow.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// deviceCount excludes the System default entry, so 1 reads "1 input device" and 0 swaps the
    /// OK mark for the fix-it link.
    /// </summary>
    private void ShowMicStatus(int deviceCount)
    {
        if (deviceCount > 0)
        {
            MicStatusDetail.Text = deviceCount == 1
                ? "Hear your voice · 1 input device"
                : $"Hear your voice · {deviceCount} input devices";
            MicOk.Visibility  = Visibility.Visible;
            MicFix.Visibility = Visibility.Collapsed;
        }
        else
        {
            MicStatusDetail.Text = "No input device — plug one in, or allow microphone access.";
            MicOk.Visibility  = Visibility.Collapsed;
            MicFix.Visibility = Visibility.Visible;
        }
    }

    private static string Version
    {
        get
        {
            // A missing attribute falls back to "", and splitting "" gives [""], so the result is
            // "dev"; "0.1.902+sha256.abc" gives "v0.1.902".
            string informational = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "";

            // Strip the build metadata the SDK bakes in ("0.1.902+sha256.abc…").
            string semver = informational.Split('+')[0];
            return string.IsNullOrWhiteSpace(semver) ? "dev" : $"v{semver}";
        }
    }

    // ── Responsiveness ──────────────────────────────────────────────────────────
    // One column when the page is narrow, two when there is room. Switched in code rather
    // than with a trigger, because the row/column that Rail moves to is the whole point.
    private void LayoutChanged(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged can arrive while Rail is still unset, and moving a null element would throw.
        if (Rail == null) return;

        // For example, at 900 wide the Rail sits in row 1, column 1 at 292 wide; at 700 it moves
        // to row 2, spans both columns and stretches up to 380.
        if (ActualWidth >= WideBreakpoint)
        {
            Grid.SetRow(Rail, 1);
            Grid.SetColumn(Rail, 1);
            Grid.SetColumnSpan(Rail, 1);
            Rail.Width              = 292;
            Rail.Margin             = new Thickness(36, 0, 0, 0);
        }
        else
        {
            Grid.SetRow(Rail, 2);
            Grid.SetColumn(Rail, 0);
            Grid.SetColumnSpan(Rail, 2);
            Rail.Width              = double.NaN;
            Rail.MaxWidth           = 380;
            Rail.HorizontalAlignment = HorizontalAlignment.Left;
            Rail.Margin             = new Thickness(0, 28, 0, 0);
        }
    }
    private void MicChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty id means System default and is stored as null; a SelectedValue that is not a
        // string is ignored.
        if (populating || MicCombo.SelectedValue is not string id) return;
        settings.MicrophoneId = id.Length == 0 ? null : id;
        settings.Save();
    }

    private void InsertChanged(object sender, RoutedEventArgs e)
    {
        if (populating) return;
        settings.InsertMethod = InsertType.IsChecked == true ? "type" : "clipboard";
        settings.Save();
    }

    private void OpenStylesClicked(object sender, RoutedEventArgs e) => openStyles?.Invoke();

    private void SaveHistoryToggled(object sender, RoutedEventArgs e)
    {
        if (populating) return;
        settings.SaveHistory = SaveHistoryToggle.IsChecked == true;
        settings.Save();
    }
    private void StartupToggled(object sender, RoutedEventArgs e)
    {
        if (populating) return;
        // If registration fails, the toggle is reset to the registration's actual state, so it
        // never shows a state that did not take effect.
        try { StartupRegistration.SetEnabled(StartupToggle.IsChecked == true); }
        catch { StartupToggle.IsChecked = StartupRegistration.IsEnabled(); }
    }
    private void OpenMicPrivacy(object sender, RoutedEventArgs e)
    {
        // Opens the Windows microphone privacy page through the shell; a failure to launch is
        // swallowed.
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
        catch { /* ignore */ }
    }
    private void RecheckClicked(object sender, RoutedEventArgs e) => Refresh();
    private void SignInClicked(object sender, RoutedEventArgs e)
    {
        // The value from BeginSignIn is opened through the shell. Only failures to launch it are
        // swallowed; any other exception propagates.
        try { Process.Start(new ProcessStartInfo(account.BeginSignIn().ToString()) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or System.InvalidOperationException) { /* browser unavailable */ }
    }
    /// <summary>
    /// Nothing is redrawn here directly; the account area updates when the gate raises Changed or
    /// the page refreshes.
    /// </summary>
    private void SignOutClicked(object sender, RoutedEventArgs e) => account.SignOut();
    private void CheckUpdatesClicked(object sender, RoutedEventArgs e) => checkForUpdates?.Invoke();

    private void WalkthroughClicked(object sender, RoutedEventArgs e) => showWalkthrough?.Invoke();
    private void QuitClicked(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    // ComboBox items carry their own Value so the dropdown can say which one is selected.
    private sealed record Option(string Value, string Label);
}
