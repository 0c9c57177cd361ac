using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Fenvavik.Core;
using Fenvavik.Core.Personalization;
using Fenvavik.Core.Vocabulary;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// The start: creates the services and the windows and joins them, then keeps the hotkey, the
/// tray and the upkeep timers running until Quit. Fenvavik lives in the tray, so closing a window
/// never ends it (ShutdownMode is OnExplicitShutdown).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// One instance per user: the first launch owns the mutex and listens on the pipe of the same
    /// name; a later one (the browser handing a sign-in back, or a second click) writes its
    /// arguments there and leaves.
    /// </summary>
    private static readonly string InstanceName = AppIdentity.Id + "." + Environment.UserName;

    /// <summary>Every press of a bound key, and every Capture note click, in the order they happened.</summary>
    private readonly BlockingCollection<KeyEvent> keys = new();
    private Mutex? instance;
    private AppSettings settings = null!;
    private PushToTalkHook? hook;
    private DictationService service = null!;
    private UpdateService updater = null!;
    private MainWindow main = null!;
    private System.Windows.Forms.NotifyIcon? tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        instance = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            HandOff(e.Args);
            Shutdown();
            return;
        }
        RegisterUrlScheme();

        // Services.
        settings = AppSettings.Load();
        var secrets = new DpapiSecretStore();
        var backend = new SupabaseAccountBackend();
        var account = new AccountManager(backend, secrets);
        var clientConfig = new ClientConfig(secrets);
        var usage = new UsageTracker(secrets);
        var sync = new UsageSyncService(backend, account, secrets);
        var gate = new DictationGate(account, usage, sync, clientConfig);
        var telemetry = new TelemetryService(secrets, account, clientConfig, Version);
        var history = HistoryStore.Load();
        var notes = NotesStore.Load();
        // The starter styles are only for apps on this PC; the catalog is built only if seeding asks.
        AppCatalog? catalog = null;
        var styles = PersonalizationStore.Load(exe => (catalog ??= AppCatalog.Build(history)).Has(exe));
        var vocabulary = VocabularyStore.Load();

        // Dictation: the hook feeds the queue the service reads.
        BindKeys();
        settings.Changed += BindKeys;
        service = new DictationService(keys, settings, history, notes, usage, sync, gate, telemetry, styles, vocabulary);

        // A press from a window has no key to hold, so it always toggles: the first starts a
        // note, the next one ends it.
        void CaptureNote() => keys.Add(new KeyEvent(HotkeySlot.Note, true, Stopwatch.GetTimestamp(), FromUi: true));
        void RecordShortcut(KeyObserver observer) => hook!.Recorder = observer;

        // Windows.
        var pill = new PillWindow();
        pill.PrimeHandle();
        var shelf = new NotesWindow(notes, settings);
        shelf.PrimeHandle();
        service.StateChanged += (_, status) => pill.Apply(status);
        service.NoteCaptured += (_, _) => Dispatcher.BeginInvoke(shelf.Reveal);
        shelf.RestoreIfWanted();
        service.Start();

        updater = new UpdateService(Dispatcher);
        void ShowWalkthrough()
        {
            settings.WalkthroughSeen++;
            settings.Save();
            new WelcomeWindow(settings, service, account, gate, telemetry, RecordShortcut, CaptureNote).Show();
        }
        main = new MainWindow(settings, history, notes, account, gate, styles, vocabulary, updater,
            checkForUpdates: () => _ = updater.CheckInteractiveAsync(main),
            recordShortcut: RecordShortcut,
            captureNote: CaptureNote,
            showWalkthrough: ShowWalkthrough);

        // The tray, with the program's own icon.
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "Fenvavik",
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        tray.ContextMenuStrip.Items.Add("Open Fenvavik", null, (_, _) => ShowMain());
        tray.ContextMenuStrip.Items.Add("Capture note", null, (_, _) => CaptureNote());
        tray.ContextMenuStrip.Items.Add("Show notes", null, (_, _) => shelf.Reveal());
        tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => { main.AllowClose = true; Shutdown(); });
        tray.DoubleClick += (_, _) => ShowMain();
        tray.Visible = true;

        // Upkeep.
        updater.Start();
        SmoothScroll.Install();
        InstalledApps.Prewarm();
        account.Changed += sync.HandleAccountChange;
        account.SignInFailed += message => Dispatcher.BeginInvoke(() => MessageBox.Show(
            $"Signing in didn't finish ({message}). Try again from Settings.", "Fenvavik", MessageBoxButton.OK, MessageBoxImage.Warning));
        sync.Refresh();
        void Upkeep()
        {
            account.RefreshIfNeeded();
            telemetry.PingAlive();
        }
        Upkeep();
        var hourly = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        hourly.Tick += (_, _) => Upkeep();
        hourly.Start();

        // A sign-in callback on this launch's command line, then any a later launch hands over.
        Open(account, e.Args);
        ListenForHandOffs(args => { Open(account, args); ShowMain(); });

        if (settings.WalkthroughSeen == 0) ShowWalkthrough();
        else ShowMain();
    }

    /// <summary>Every way out (the tray, Settings, an update's relaunch) ends here.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        tray?.Dispose();
        hook?.Dispose();
        // Completing the queue lets the dictation worker leave its loop before Dispose waits for it.
        keys.CompleteAdding();
        service?.Dispose();
        updater?.ApplyOnExit();
        base.OnExit(e);
    }

    /// <summary>
    /// Binds the talk key and, when one is set, the note key. Runs again on every settings save
    /// and rebuilds the hook only when a binding changed.
    /// </summary>
    private void BindKeys()
    {
        var talk = Shortcut.ParseOrDefault(settings.Hotkey);
        List<PushToTalkHook.Binding> bindings = [new(talk, HotkeySlot.Talk)];
        if (Shortcut.TryParse(settings.NotesHotkey, out var note) && note.Problem is null && note != talk)
            bindings.Add(new(note, HotkeySlot.Note));
        if (hook is not null && hook.Bindings.SequenceEqual(bindings)) return;

        hook?.Dispose();
        hook = new PushToTalkHook(bindings, swallow: true, keys);
        hook.Install();
    }

    private void ShowMain()
    {
        main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
    }

    /// <summary>A sign-in comes back as fenvavik://auth?handoff=…; the account ignores any other argument.</summary>
    private static void Open(AccountManager account, string[] args)
    {
        foreach (var arg in args)
            if (Uri.TryCreate(arg, UriKind.Absolute, out var url)) account.HandleCallback(url);
    }

    /// <summary>Hands this launch's arguments to the running instance, one a line.</summary>
    private static void HandOff(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.Write(string.Join('\n', args));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException) { /* the other instance is on its way out */ }
    }

    /// <summary>Serves later launches for as long as this one runs, handing their arguments to the UI thread.</summary>
    private void ListenForHandOffs(Action<string[]> received)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In);
                    pipe.WaitForConnection();
                    var args = new StreamReader(pipe).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    Dispatcher.BeginInvoke(() => received(args));
                }
                catch (IOException) { /* a launch that gave up half way */ }
            }
        }) { IsBackground = true, Name = "handoff" }.Start();
    }

    /// <summary>
    /// The browser hands the sign-in back through the fenvavik: scheme, which Windows opens with
    /// the command named here. Written for the current user on every start, so it follows the exe.
    /// </summary>
    private static void RegisterUrlScheme()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\fenvavik");
            key.SetValue("", "URL:Fenvavik");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch { /* a locked-down registry costs only the browser's way back */ }
    }

    /// <summary>The version telemetry reports, without the build metadata the SDK appends.</summary>
    private static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "dev";
}
