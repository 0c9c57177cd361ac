using System.Windows;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;

namespace Fenvavik.App;

/// <summary>
/// Background updater. Checks the release feed shortly after launch and every few hours,
/// downloads a found update on request, and applies a staged update on restart or exit.
/// It does nothing at all in a dev build, which has no installed Velopack config to update from.
/// </summary>
public sealed class UpdateService
{
    private const string FeedUrl = "https://updates.example/win";
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private readonly Dispatcher ui;
    private readonly DispatcherTimer timer;
    private readonly UpdateManager mgr = new(new SimpleWebSource(FeedUrl));
    private UpdateInfo? pending;
    private bool busy;
    private bool restartRequested;

    public event Action<UpdateState>? Changed;

    public UpdateState State { get; private set; } = new(UpdateStage.Idle);

    public UpdateService(Dispatcher ui)
    {
        this.ui = ui;
        if (!mgr.IsInstalled) return;                       // dev / portable: no self-update
        // Timer is created only for installed builds; Start returns before using it otherwise, so
        // it is never touched while null.
        timer = new(DispatcherPriority.Background, ui) { Interval = CheckEvery };
        timer.Tick += (_, _) => CheckQuietlyAsync();
    }

    public bool IsInstalled => mgr.IsInstalled;

    /// <summary>Start background checking. Safe to call once at app launch.</summary>
    public void Start()
    {
        if (!mgr.IsInstalled) return;
        // An update staged by a previous run is already on disk → surface it as Ready.
        var staged = mgr.UpdatePendingRestart;
        // Published before the first check, which keeps Ready unless the feed has a newer release.
        if (staged is not null) Publish(new(UpdateStage.Ready, staged.Version.ToString()));
        timer.Start();
        _ = CheckQuietlyAsync();
    }

    public async Task CheckQuietlyAsync()
    {
        // Background checks swallow every failure; only the interactive check reports errors to
        // the user.
        try { Note(await mgr.CheckForUpdatesAsync()); } catch { }
    }

    /// <summary>
    /// User-initiated check (the menu): unlike the background poll, tell the user the outcome
    /// plainly — you're up to date, or what went wrong. Returns true if something is available.
    /// </summary>
    public async Task<bool> CheckInteractiveAsync(Window? owner)
    {
        if (!mgr.IsInstalled)
        {
            Tell(owner, "Updates are managed by the installer; this build was copied by hand.", MessageBoxImage.Information);
            return false;
        }
        try
        {
            var info = await mgr.CheckForUpdatesAsync();
            Note(info);
            if (info is not null) return true;
            Tell(owner, "Fenvavik is up to date.", MessageBoxImage.Information);
            return false;
        }
        catch (Exception ex)
        {
            Tell(owner, $"Couldn't check for updates ({ex.Message}).", MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>Download a previously found update, publishing download progress.</summary>
    public async Task DownloadAsync()
    {
        if (!mgr.IsInstalled || busy) return;
        // Set before the quiet check, so a second request while it runs returns at once; an absent
        // update clears it again, and the finally block clears it even when the download throws.
        busy = true;
        // With nothing found yet, a quiet check runs first; if it still finds nothing, the
        // download ends without publishing anything.
        if (pending is null) await CheckQuietlyAsync();
        var info = pending;
        if (info is null) { busy = false; return; }

        var version = info.TargetFullRelease.Version.ToString();
        Publish(new(UpdateStage.Downloading, version, 0));
        try
        {
            // Run off the UI thread so the download work and its progress callback never block the
            // dispatcher.
            await Task.Run(() => mgr.DownloadUpdatesAsync(info, percent =>
                Publish(new(UpdateStage.Downloading, version, percent))));
            Publish(new(UpdateStage.Ready, version));
        }
        catch (Exception ex)
        {
            Publish(new(UpdateStage.Failed, version, Message: ex.Message));
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Quit and apply the staged update immediately. Returns false if nothing is staged.
    /// </summary>
    public bool RestartNow()
    {
        if (!mgr.IsInstalled || mgr.UpdatePendingRestart is not VelopackAsset staged) return false;
        try
        {
            mgr.WaitExitThenApplyUpdates(staged, silent: true, restart: true);
            // Marks the applier as already launched so the normal exit path in ApplyOnExit does
            // not hand the same update over a second time.
            restartRequested = true;
            return true;                // the caller shuts the app down next
        }
        catch (Exception ex)
        {
            // Reuses the version of the last published state, which may be empty if no stage
            // carried one.
            Publish(new(UpdateStage.Failed, State.Version, Message: ex.Message));
            return false;
        }
    }

    /// <summary>When Fenvavik exits normally, hand a staged update to the applier so it lands next launch.</summary>
    public void ApplyOnExit()
    {
        if (!mgr.IsInstalled || restartRequested) return;
        try
        {
            if (mgr.UpdatePendingRestart is VelopackAsset staged)
                mgr.WaitExitThenApplyUpdates(staged, silent: true, restart: false);
        }
        catch { }
    }

    // ---- Internals ----

    private void Note(UpdateInfo? info)
    {
        // Replaces any earlier find, so a later check that finds nothing clears the pending
        // update. A staged update stays Ready, with its restart, unless the feed has a newer one.
        pending = info;
        if (mgr.UpdatePendingRestart is { } staged && (info is null || info.TargetFullRelease.Version <= staged.Version))
            Publish(new(UpdateStage.Ready, staged.Version.ToString()));
        else
            Publish(info is null ? new(UpdateStage.Idle) : new(UpdateStage.Available, info.TargetFullRelease.Version.ToString()));
    }

    private void Publish(UpdateState next)
    {
        // Download progress arrives on a pool thread; state and listeners are only touched on the
        // UI dispatcher, queued rather than blocking the download.
        if (ui.CheckAccess()) Set(next);
        else ui.BeginInvoke(() => Set(next));
    }

    private void Set(UpdateState state)
    {
        // Record equality compares stage, version, percent and message, so repeated progress
        // values or an unchanged Idle after a quiet check raise no event.
        if (state == State) return;
        State = state;
        Changed?.Invoke(state);
    }

    private static void Tell(Window? owner, string text, MessageBoxImage icon)
    {
        if (owner is null)
            MessageBox.Show(text, "Fenvavik updates", MessageBoxButton.OK, icon);
        else
            MessageBox.Show(owner, text, "Fenvavik updates", MessageBoxButton.OK, icon);
    }
}
