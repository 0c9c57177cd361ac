using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Fenvavik.Core;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// The note shelf: a floating, always-on-top panel listing the saved notes, with a box to type
/// new ones. Minimised, it becomes a small badge with the note count; clicking the badge opens
/// the shelf again.
/// </summary>
public partial class NotesWindow : Window
{
    private const int DefaultRightInset = 26, DefaultTopInset = 56;
    private const double ShadowMargin = 14;
    private const double PanelWidth = 360;
    private const double PanelMinWidth = 300;
    private const double PanelMaxWidth = 720;
    private const double PanelMinHeight = 210;
    private const double PanelMaxHeight = 940;
    private const double AutoListHeight = 372;
    private const double BallSize = 44;
    private const double DragThreshold = 4;
    private const int ClickToPasteMs = 130;

    private const int WmDisplayChange = 0x007E;
    private const int WmExitSizeMove = 0x0232;

    private readonly NotesStore store;
    private readonly AppSettings settings;
    private readonly ObservableCollection<Card> cards = [];
    private readonly TextInserter inserter = new();
    private readonly DispatcherTimer refusalTimer = new() { Interval = TimeSpan.FromSeconds(4) };

    private nint hwnd;

    /// A note waiting to turn out as a click or a drag.
    private Card? pressed;
    private Point pressedAt;

    /// Where the pointer was when a dragged note was let go. Null until then, or when cancelled.
    private (int X, int Y)? dropAt;
    private bool draggingOwnNote;

    /// The window the composer took the focus from, handed back when the composer loses it.
    /// Zero while nothing is borrowed.
    private nint borrowed;
    private bool borrowing;

    /// The minimised state last applied to the window.
    private bool minimized;

    /// Where the grip is holding the bottom corner, and whether it is holding it at all.
    private Vector gripOffset;
    private bool gripping;

    /// The badge's press, held until the pointer has clearly turned into a drag.
    private Point ballPressedAt;
    private bool ballDragging;

    public static readonly DependencyProperty ShelfColumnsProperty =
        DependencyProperty.Register(nameof(ShelfColumns), typeof(int), typeof(NotesWindow), new PropertyMetadata(2));

    public int ShelfColumns
    {
        get => (int)GetValue(ShelfColumnsProperty);
        set => SetValue(ShelfColumnsProperty, value);
    }

    public NotesWindow(NotesStore store, AppSettings settings)
    {
        this.store = store;
        this.settings = settings;
        InitializeComponent();
        List.ItemsSource = cards;
        ApplySize();

        store.Changed += () => Dispatcher.BeginInvoke(Sync);
        Sync();

        SizeChanged += (_, _) => { if (IsVisible && !gripping) ClampIntoView(); };
        refusalTimer.Tick += (_, _) => ShowRefusal(false);
    }

    /// <summary>Creates the native window once, places it and hides it again.</summary>
    public void PrimeHandle()
    {
        Show();
        Place();
        Hide();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        FloatingWindow.MakeOverlay(hwnd = ((HwndSource)PresentationSource.FromVisual(this)!).Handle);
        ((HwndSource)PresentationSource.FromVisual(this)!).AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // A display can change out from under an open window: a projector, a drag between
        // monitors, a resolution switch. The shelf sits at the stored position and could be
        // left offscreen until something else happens to move it.
        if (msg == WmDisplayChange)
        {
            Dispatcher.BeginInvoke(ClampIntoView);
        }
        else if (msg == WmExitSizeMove)
        {
            ClampIntoView();
            SavePosition();
        }
        return 0;
    }

    /// <summary>The tray calls this. Does nothing when there is nothing to show.</summary>
    public void Reveal()
    {
        if (store.Count == 0)
        {
            return;
        }
        store.SetShelfVisible(true);
        if (!IsVisible)
        {
            // The constructor's Sync can get here before the native window exists; Place needs it.
            new WindowInteropHelper(this).EnsureHandle();
            Place();
            Show();
        }
        // Re-assert the overlay so it sits above a fullscreen window rather than behind one.
        Topmost = false;
        Topmost = true;
        Scroller.ScrollToTop();
    }

    public void HideShelf()
    {
        store.SetShelfVisible(false);
        Hide();
    }

    /// <summary>On launch: come back if the shelf was open and there are notes to show.</summary>
    public void RestoreIfWanted()
    {
        if (store.ShelfVisible && store.Count > 0)
        {
            Reveal();
        }
    }

    // ---- Data -------------------------------------------------------------------------------

    private void Sync()
    {
        IReadOnlyList<Note> shown = store.Shelf();

        // Cards the user is pointing at keep their place. Only rearrange when a note actually
        // arrived, left, or moved; otherwise a click on pin or done would tear the card out
        // from under the pointer mid-press.
        bool changed = shown.Count != cards.Count;
        for (int i = 0; !changed && i < shown.Count; i++)
        {
            changed = shown[i].Id != cards[i].Id;
        }
        if (!changed)
        {
            for (int i = 0; i < shown.Count; i++)
            {
                cards[i].Done = shown[i].Done;
                cards[i].Pinned = shown[i].Pinned;
            }
        }
        else
        {
            cards.Clear();
            foreach (Note note in shown)
            {
                cards.Add(ToCard(note));
            }
        }

        int total = store.Count;
        CountLabel.Text = total > 0 ? total.ToString() : "";
        BallCount.Text = total > 0 ? total.ToString() : "";
        AutomationProperties.SetName(this, $"Fenvavik notes, {total} note{(total == 1 ? "" : "s")}");

        ShelfColumns = store.CardLayout ? 2 : 1;

        ShowTicks();

        FilteredAway.Visibility = cards.Count == 0 && total > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (total == 0)
        {
            // Leave the composer alone while it has the keyboard: the user may still be typing.
            if (IsVisible && !ComposerBox.IsKeyboardFocusWithin)
            {
                HideShelf();
            }
            return;
        }

        ApplyMinimized();

        // Follow the stored open or closed state.
        if (store.ShelfVisible)
        {
            if (!IsVisible)
            {
                Reveal();
            }
        }
        else if (IsVisible)
        {
            Hide();
        }
    }

    private static Card ToCard(Note note)
    {
        string from = Pretty.AppName(note.AppName, "Note");
        return new Card
        {
            Id = note.Id,
            Text = note.Text,
            Source = from.ToUpperInvariant(),
            Time = Pretty.When(note.WhenUtc),
            Icon = AppIcons.For(note.AppPath),
            Reader = note.AppName == null ? note.Text : $"From {from}. {note.Text}",
            Done = note.Done,
            Pinned = note.Pinned,
        };
    }

    // ---- Header and row buttons -------------------------------------------------------------

    private void HeaderPressed(object sender, MouseButtonEventArgs e) => FloatingWindow.BeginDrag(hwnd);

    private void CloseClicked(object sender, RoutedEventArgs e) => HideShelf();
    private void MinimizeClicked(object sender, RoutedEventArgs e) => store.SetShelfMinimized(true);

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card)
        {
            return;
        }
        // Setting the clipboard fails while another app holds it open; a missed copy is not
        // worth a crash.
        try
        {
            System.Windows.Clipboard.SetText(card.Text);
        }
        catch
        {
        }
    }

    private void RemoveClicked(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card)
        {
            return;
        }
        // Plain delete: the note is simply gone.
        store.Remove(card.Id);
    }

    private void DoneClicked(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card)
        {
            store.SetDone(card.Id, !card.Done);
        }
    }

    private void PinClicked(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card)
        {
            store.SetPinned(card.Id, !card.Pinned);
        }
    }

    private static Card? CardOf(object sender) => (sender as FrameworkElement)?.DataContext as Card;

    // ---- View menu --------------------------------------------------------------------------

    private void TitleClicked(object sender, RoutedEventArgs e) => ViewMenu.IsOpen = !ViewMenu.IsOpen;

    private void ChooseCards(object sender, RoutedEventArgs e)
    {
        store.SetCardLayout(true);
        ViewMenu.IsOpen = false;
    }

    private void ChooseRows(object sender, RoutedEventArgs e)
    {
        store.SetCardLayout(false);
        ViewMenu.IsOpen = false;
    }

    private void TogglePinTop(object sender, RoutedEventArgs e)
    {
        store.SetPinTop(!store.PinTop);
    }

    private void ToggleShowDone(object sender, RoutedEventArgs e)
    {
        store.SetShowDone(!store.ShowDone);
    }

    /// <summary>Each row carries its own state mark, visible only while that row is the current setting.</summary>
    private void ShowTicks()
    {
        Tick(TickCards, RowCards, "Cards", store.CardLayout);
        Tick(TickRows, RowRows, "Rows", !store.CardLayout);
        Tick(TickPinTop, RowPinTop, "Starred first", store.PinTop);
        Tick(TickShowDone, RowShowDone, "Show completed", store.ShowDone);
    }

    private static void Tick(UIElement mark, UIElement row, string label, bool on)
    {
        mark.Visibility = on ? Visibility.Visible : Visibility.Hidden;
        AutomationProperties.SetName(row, on ? label + ", on" : label);
    }

    // ---- Composer ---------------------------------------------------------------------------

    private void ComposerPressed(object sender, MouseButtonEventArgs e)
    {
        // The whole band takes the click, except while it explains why typing is not possible.
        if (ComposerBlocked.Visibility == Visibility.Visible)
        {
            return;
        }
        ComposerBox.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Taking keyboard focus is not enough: the window also has to become foreground, or the
    /// caret does not appear and typing goes to the app underneath.
    /// </summary>
    private void ComposerFocused(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Guard against a foreground switch handing focus back while this one is still running,
        // which would borrow the focus from ourselves.
        if (borrowing || borrowed != nint.Zero)
        {
            return;
        }
        borrowing = true;
        try
        {
            borrowed = FloatingWindow.BorrowFocus(hwnd);
        }
        finally
        {
            borrowing = false;
        }

        if (borrowed != nint.Zero)
        {
            ComposerEnter.Visibility = Visibility.Visible;
            return;
        }
        ShowRefusal(true);
        Keyboard.ClearFocus();
        // Leave nothing focused in this window's focus scope, so the next click starts fresh.
        FocusManager.SetFocusedElement(this, null);
    }

    private void ComposerBlurred(object sender, KeyboardFocusChangedEventArgs e)
    {
        ComposerEnter.Visibility = Visibility.Collapsed;
        if (borrowed == nint.Zero)
        {
            return;
        }
        FloatingWindow.ReturnFocus(hwnd, borrowed);
        borrowed = nint.Zero;
    }

    private void ComposerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Commit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape drops the text and gives the focus back.
            ComposerBox.Clear();
            Keyboard.ClearFocus();
            FocusManager.SetFocusedElement(this, null);
            e.Handled = true;
        }
    }

    private void Commit()
    {
        string text = ComposerBox.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }
        // The note belongs to the window that was focused when the composer opened, not to
        // whatever is foreground now, which would tag every typed note as our own.
        nint source = borrowed == FloatingWindow.NothingToReturn ? nint.Zero : borrowed;
        FocusInspector.ForegroundApp from = source != nint.Zero && !FloatingWindow.IsOurs(source)
            ? FocusInspector.AppOf(source)
            : FocusInspector.ForegroundApp.Unknown;
        store.Add(text, from.IsKnown ? from.Name : null, from.Path);
        ComposerBox.Clear();
        // The borrowed focus is not returned here: more typing tends to follow, so returning it
        // belongs with the blur.
        Scroller.ScrollToTop();
    }

    private void ComposerChanged(object sender, TextChangedEventArgs e)
    {
        bool empty = ComposerBox.Text.Length == 0;
        ComposerHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowRefusal(bool show)
    {
        ComposerBlocked.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ComposerInput.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        refusalTimer.Stop();
        if (show)
        {
            refusalTimer.Start();
        }
    }

    // ---- Drag -------------------------------------------------------------------------------

    /// <summary>
    /// A single press is only remembered; whether it becomes a drag is decided as the pointer
    /// moves. A double click inserts the note at the caret.
    /// </summary>
    private void CardPressed(object sender, MouseButtonEventArgs e)
    {
        if (CardOf(sender) is not { } card)
        {
            return;
        }
        // A double click is unambiguous, so it need not wait to see whether the pointer moves.
        if (e.ClickCount == 2)
        {
            pressed = null;
            InsertAtCursor(card);
            return;
        }
        pressed = card;
        pressedAt = e.GetPosition(this);
    }

    /// <summary>Starts the drag once the pointer has moved past the threshold with the button held.</summary>
    private void CardMoved(object sender, MouseEventArgs e)
    {
        if (pressed is not { } card || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        Point at = e.GetPosition(this);
        if (Math.Abs(at.X - pressedAt.X) < DragThreshold && Math.Abs(at.Y - pressedAt.Y) < DragThreshold)
        {
            return;
        }
        pressed = null;

        if (sender is FrameworkElement source)
        {
            Drag(source, card);
        }
    }

    /// <summary>
    /// Drags the note's text out of the shelf. When it is let go over an editable field, the
    /// note either went in by the drop itself or is clicked and pasted there.
    /// </summary>
    private void Drag(FrameworkElement source, Card card)
    {
        dropAt = null;
        draggingOwnNote = true;
        source.QueryContinueDrag += TrackDrop;
        source.Opacity = 0.38;
        DragDropEffects effect;
        try
        {
            effect = DragDrop.DoDragDrop(source, new DataObject(DataFormats.UnicodeText, card.Text), DragDropEffects.Copy);
        }
        finally
        {
            source.QueryContinueDrag -= TrackDrop;
            source.Opacity = 1;
            draggingOwnNote = false;
        }
        if (dropAt is not { } drop || !FocusInspector.EditableAt(drop.X, drop.Y, 500))
        {
            return;
        }
        // A target that accepted the drop has the text. One that refused it gets a click and a
        // paste instead, and the note only leaves the shelf once that succeeds.
        if (effect != DragDropEffects.None)
        {
            store.Remove(card.Id);
            return;
        }
        ClickAndPaste(card, drop);
    }

    /// <summary>Remembers where the pointer was when the button was let go; Escape cancels.</summary>
    private void TrackDrop(object sender, QueryContinueDragEventArgs e)
    {
        if (e.EscapePressed)
        {
            dropAt = null;
        }
        else if (!e.KeyStates.HasFlag(DragDropKeyStates.LeftMouseButton))
        {
            dropAt = Pointer.Position;
        }
    }

    /// <summary>
    /// Clicks where the drag ended so the caret is there, then inserts the text. The note is
    /// removed only when the insert succeeds.
    /// </summary>
    private void ClickAndPaste(Card card, (int X, int Y) drop)
    {
        InsertMethod method = InsertMethod();
        _ = Task.Run(() =>
        {
            Pointer.ClickAt(drop.X, drop.Y);
            Thread.Sleep(ClickToPasteMs);
            if (inserter.Insert(card.Text, method).Error == null)
            {
                Dispatcher.BeginInvoke(() => store.Remove(card.Id));
            }
        });
    }

    /// <summary>
    /// Inserts the note at the current caret. It leaves the shelf only when the target could
    /// confirm that the text arrived.
    /// </summary>
    private void InsertAtCursor(Card card)
    {
        Target target = FocusInspector.FocusedTarget(400);
        if (target == Target.NoEditable)
        {
            return;
        }
        InsertMethod method = InsertMethod();
        _ = Task.Run(() =>
        {
            if (inserter.Insert(card.Text, method).Error == null && target == Target.Editable)
            {
                Dispatcher.BeginInvoke(() => store.Remove(card.Id));
            }
        });
    }

    private InsertMethod InsertMethod()
        => settings.InsertMethod == "type" ? Fenvavik.Platform.InsertMethod.TypeOut : Fenvavik.Platform.InsertMethod.Paste;

    private void ShelfDragOver(object sender, DragEventArgs e)
    {
        e.Effects = !draggingOwnNote && e.Data.GetDataPresent(DataFormats.UnicodeText)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void ShelfDrop(object sender, DragEventArgs e)
    {
        // Dropping one of our own cards back on the shelf would copy it for no reason.
        if (draggingOwnNote || e.Data.GetData(DataFormats.UnicodeText) is not string text)
        {
            return;
        }
        FocusInspector.ForegroundApp from = FocusInspector.Foreground();
        store.Add(text, from.IsKnown ? from.Name : null, from.Path);
        Scroller.ScrollToTop();
        e.Handled = true;
    }

    // ---- Minimised state ---------------------------------------------------------------------
    //
    // The window shrinks to a badge and grows back without jumping: the screen edge it sits
    // nearest to stays put.

    private void ApplyMinimized()
    {
        bool shouldMinimize = store.ShelfMinimized;
        if (shouldMinimize == minimized)
        {
            return;
        }
        minimized = shouldMinimize;

        ScreenRect? before = FloatingWindow.Bounds(hwnd);

        if (minimized)
        {
            Glass.Visibility = Visibility.Collapsed;
            Ball.Visibility = Visibility.Visible;
            SizeToContent = SizeToContent.Manual;
            Width = BallSize + 2 * ShadowMargin;
            Height = BallSize + 2 * ShadowMargin;
        }
        else
        {
            Ball.Visibility = Visibility.Collapsed;
            Glass.Visibility = Visibility.Visible;
            ApplySize();
        }

        // Keep the edge the window is against, so the thing on screen does not jump. Wait for
        // the layout pass to have the new size before asking where it came to rest.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => AnchorTo(before));
    }

    /// <summary>Grows or shrinks off whichever screen edge the window is nearest to.</summary>
    private void AnchorTo(ScreenRect? before)
    {
        if (before is not { } was || FloatingWindow.Bounds(hwnd) is not { } now)
        {
            return;
        }
        if (FloatingWindow.ScreenAt(was.Left + was.Width / 2, was.Top + was.Height / 2) is not { } screen)
        {
            ClampIntoView();
            return;
        }
        ScreenRect work = screen.WorkArea;
        bool onRight = work.Right - was.Right < was.Left - work.Left;
        bool onBottom = work.Bottom - was.Bottom < was.Top - work.Top;
        FloatingWindow.MoveTo(hwnd, onRight ? was.Right - now.Width : was.Left, onBottom ? was.Bottom - now.Height : was.Top);
        ClampIntoView();
    }

    /// <summary>A click on the badge opens the shelf; a drag of it moves the window instead.</summary>
    private void BallPressed(object sender, MouseButtonEventArgs e)
    {
        ballDragging = false;
        ballPressedAt = e.GetPosition(this);
        Ball.CaptureMouse();
    }

    private void BallMoved(object sender, MouseEventArgs e)
    {
        if (ballDragging || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        if (!Ball.IsMouseCaptured)
        {
            return;
        }
        Point at = e.GetPosition(this);
        if (Math.Abs(at.X - ballPressedAt.X) < DragThreshold && Math.Abs(at.Y - ballPressedAt.Y) < DragThreshold)
        {
            return;
        }
        ballDragging = true;
        Ball.ReleaseMouseCapture();
        FloatingWindow.BeginDrag(hwnd);
    }

    private void BallReleased(object sender, MouseButtonEventArgs e)
    {
        Ball.ReleaseMouseCapture();
        if (ballDragging)
        {
            return;
        }
        store.SetShelfMinimized(false);
    }

    // ---- Size -------------------------------------------------------------------------------

    /// <summary>
    /// A size the user chose wins; otherwise the window fits its content, with the list capped
    /// at a fixed height.
    /// </summary>
    private void ApplySize()
    {
        if (store.ShelfSize is { } mine)
        {
            SizeToContent = SizeToContent.Manual;
            Width = mine.Width + 2 * ShadowMargin;
            Height = mine.Height + 2 * ShadowMargin;
            Scroller.MaxHeight = double.PositiveInfinity;
        }
        else
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            Width = PanelWidth + 2 * ShadowMargin;
            Scroller.MaxHeight = AutoListHeight;
        }
    }

    /// <summary>Takes the size over from the content and holds the bottom-right corner under the pointer.</summary>
    private void GripPressed(object sender, MouseButtonEventArgs e)
    {
        SizeToContent = SizeToContent.Manual;
        Width = ActualWidth;
        Height = ActualHeight;
        Scroller.MaxHeight = double.PositiveInfinity;
        Point at = e.GetPosition(this);
        gripOffset = new Vector(ActualWidth - at.X, ActualHeight - at.Y);
        gripping = true;
        Grip.CaptureMouse();
        e.Handled = true;
    }

    private void GripMoved(object sender, MouseEventArgs e)
    {
        if (!gripping)
        {
            return;
        }
        Point at = e.GetPosition(this);
        Width = Clamp(at.X + gripOffset.X, PanelMinWidth, PanelMaxWidth);
        Height = Clamp(at.Y + gripOffset.Y, PanelMinHeight, PanelMaxHeight);
    }

    private void GripReleased(object sender, MouseButtonEventArgs e)
    {
        if (!gripping)
        {
            return;
        }
        gripping = false;
        Grip.ReleaseMouseCapture();
        store.SaveShelfSize(Width - 2 * ShadowMargin, Height - 2 * ShadowMargin);
        ClampIntoView();
    }

    private static double Clamp(double window, double minPanel, double maxPanel)
        => Math.Min(Math.Max(window, minPanel + 2 * ShadowMargin), maxPanel + 2 * ShadowMargin);

    protected override void OnClosed(EventArgs e)
    {
        refusalTimer.Stop();
        inserter.Dispose();
        base.OnClosed(e);
    }

    // ---- Position ---------------------------------------------------------------------------

    private void Place()
    {
        if (FloatingWindow.Bounds(hwnd) is not { } rect)
        {
            return;
        }
        // Where the shelf was left wins. The work area still gets the last word.
        if (store.ShelfPosition is { } saved)
        {
            FloatingWindow.MoveTo(hwnd, saved.X, saved.Y);
            ClampIntoView();
            return;
        }
        if (FloatingWindow.ScreenAtCursor() is not { } screen)
        {
            return;
        }
        ScreenRect work = screen.WorkArea;
        FloatingWindow.MoveTo(hwnd,
            work.Right - rect.Width - (int)(DefaultRightInset * screen.Scale),
            work.Top + (int)(DefaultTopInset * screen.Scale));
    }

    /// <summary>Keeps the whole window inside the work area of the screen it is on.</summary>
    private void ClampIntoView()
    {
        if (FloatingWindow.Bounds(hwnd) is not { } rect)
        {
            return;
        }
        if (FloatingWindow.ScreenAt(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2) is not { } screen)
        {
            return;
        }
        var (x, y) = FloatingWindow.ClampInto(rect, screen.WorkArea);
        if (x != rect.Left || y != rect.Top)
        {
            FloatingWindow.MoveTo(hwnd, x, y);
        }
    }

    private void SavePosition()
    {
        if (FloatingWindow.Bounds(hwnd) is { } rect)
        {
            store.SaveShelfPosition(rect.Left, rect.Top);
        }
    }

    /// <summary>Adapter over Core.Note; per-card UI state (icon, flags) is not Core's concern.</summary>
    public sealed class Card : INotifyPropertyChanged
    {
        public required string Id { get; init; }
        public required string Text { get; init; }
        public required string Source { get; init; }
        public required string Time { get; init; }
        public ImageSource? Icon { get; init; }
        public required string Reader { get; init; }

        private bool done, pinned;

        public override string ToString() => Reader;
        public Visibility IconVisibility => Icon != null ? Visibility.Visible : Visibility.Collapsed;

        public bool Done
        {
            get => done;
            set { if (done != value) { done = value; Raise(nameof(Done)); Raise(nameof(DoneTip)); } }
        }

        public string DoneTip => Done ? "Mark as not done" : "Mark as done";

        public bool Pinned
        {
            get => pinned;
            set { if (pinned != value) { pinned = value; Raise(nameof(Pinned)); Raise(nameof(PinTip)); } }
        }

        public string PinTip => Pinned ? "Remove the star" : "Star this note";

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
