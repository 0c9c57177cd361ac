using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenvavik.Core;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// The Notes section. Lists notes newest-first, grouped by day, and exposes the shelf that holds them,
/// so a note can be dragged or pasted into whatever text field is underneath it.
///
/// The cards are deliberately simpler than the ones on the shelf: tabbing to a card announces the note
/// rather than a pile of buttons.
/// </summary>
public partial class NotesPage : UserControl, IRefreshable
{
    private readonly AppSettings settings;
    private readonly NotesStore store;
    private readonly Action? captureNote;
    private readonly Action openShortcuts;

    private readonly ObservableCollection<Group> groups = new();
    private IReadOnlyList<Note> all = Array.Empty<Note>();
    private bool syncing;
    private bool emptyIsSearch;

    public NotesPage(AppSettings settings, NotesStore store, Action? captureNote, Action openShortcuts)
    {
        this.settings = settings;
        this.store = store;
        this.captureNote = captureNote;
        this.openShortcuts = openShortcuts;
        InitializeComponent();

        Groups.ItemsSource = groups;
        CaptureButton.Visibility = captureNote is null ? Visibility.Collapsed : Visibility.Visible;

        // Changed may be raised off the UI thread, so the handler is marshalled onto the
        // dispatcher before it touches any control.
        store.Changed += () => Dispatcher.BeginInvoke(StoreChanged);
        Refresh();
    }

    /// <summary>
    /// Rebuilds the list from what's saved — and reads it fresh. The shelf, another page, or last
    /// session's file can all change this between visits.
    /// </summary>
    public void Refresh()
    {
        all = store.Notes();
        ShowShelf();
        ShowSubtitle();
        Filter();
        // Releases any in-progress smooth scroll before jumping to the top, so a leftover
        // animation cannot pull the view away from the top.
        SmoothScroll.Release(Scroller);
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// A note changes from anywhere — the shelf, or another page — and the store raises here.
    ///
    /// If the id order is unchanged, the edit was of words alone, and nothing moves. If it changed —
    /// one appeared, went away, or just got a new time and jumped to the top — the list is rebuilt.
    /// </summary>
    private void StoreChanged()
    {
        IReadOnlyList<Note> fresh = store.Notes();
        bool sameOrder = fresh.Count == all.Count;
        // Compares ids position by position. Same count and same ids in the same order means only
        // text changed; the cards bind Text OneTime, so such an edit does not redraw until the
        // next Refresh or rebuild, which then read the fresh list.
        for (int i = 0; sameOrder && i < fresh.Count; i++) sameOrder = fresh[i].Id == all[i].Id;
        all = fresh;
        // The shelf buttons are refreshed even when the list is not rebuilt, because a shelf mode
        // change also raises Changed.
        ShowShelf();
        if (sameOrder) return;

        ShowSubtitle();
        Filter();
    }

    private void ShowSubtitle() =>
        Banner.Subtitle = all.Count == 0
            ? "Record a note and it waits here until you need it."
            : $"{all.Count} note{(all.Count == 1 ? "" : "s")} · saved privately on this PC.";

    // ── Filtering, grouping ─────────────────────────────────────────────

    private void Filter()
    {
        string query = SearchBox.Text.Trim();
        IEnumerable<Note> shown = query.Length == 0
            ? all
            : all.Where(n => n.Text.Contains(query, StringComparison.OrdinalIgnoreCase)
                          || (n.AppName ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));

        groups.Clear();
        // Groups are ordered newest day first. Within a day, notes keep the store's order.
        foreach (IGrouping<DateTime, Note> day in shown
                     .GroupBy(n => n.WhenUtc.ToLocalTime().Date)
                     .OrderByDescending(d => d.Key))
        {
            string title = DayTitle(day.Key);
            // The visible title is upper-cased; the mixed-case form is kept for the spoken group
            // name.
            groups.Add(new Group(title.ToUpperInvariant(), title, day.Select(ToPad).ToList()));
        }

        // Banner actions, shelf and search depend on whether anything is saved, not on what the
        // search shows. That way a search that matches nothing still leaves the search box in
        // place to be cleared.
        bool any = all.Count > 0;
        BannerActions.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        ShelfCard.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        SearchRow.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        ShowEmptyState(query);
    }

    /// <summary>
    /// Nothing saved, or nothing matching — each says why and, where there is somewhere to go, offers it.
    /// </summary>
    private void ShowEmptyState(string query)
    {
        bool empty = groups.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        Scroller.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (!empty) return;

        // An empty list with saved notes can only come from the search, so the primary button
        // becomes "Clear search" rather than capture.
        emptyIsSearch = all.Count > 0;
        if (emptyIsSearch)
        {
            EmptyIcon.Text = "\uE721";
            EmptyTitle.Text = "No matches";
            EmptyBody.Text = $"Nothing in your notes matches “{query}”.";
            EmptyPrimary.Content = "Clear search";
            EmptyPrimary.Visibility = Visibility.Visible;
            EmptyShortcut.Visibility = Visibility.Collapsed;
            return;
        }

        EmptyIcon.Text = "\uE70B";
        EmptyTitle.Text = "No notes yet";
        EmptyBody.Text = "Capture one with your shortcut, or save one from History. "
                       + "Notes float above every window until you drag them somewhere.";
        EmptyPrimary.Content = "Capture note";
        EmptyPrimary.Visibility = captureNote is null ? Visibility.Collapsed : Visibility.Visible;

        // A note hotkey someone has turned off has nothing to teach.
        bool hotkeyUsable = Shortcut.TryParse(settings.NotesHotkey, out Shortcut hotkey) && hotkey.Problem is null;
        EmptyShortcut.Visibility = hotkeyUsable ? Visibility.Visible : Visibility.Collapsed;
    }

    private Pad ToPad(Note note) => new(
        note.Id,
        note.Text,
        Pretty.AppName(note.AppName),
        note.WhenUtc.ToLocalTime().ToString("h:mm tt"),
        WordCount(note.Text),
        AppIcons.For(note.AppPath),
        PaperFor(note.Id));

    private static string WordCount(string text)
    {
        // A null separator splits on any whitespace, and empty entries are dropped. So "  two
        // words " counts 2 and an empty text counts 0.
        int words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        return words + " word" + (words == 1 ? "" : "s");
    }

    /// <summary>
    /// Each note gets a fixed paper out of four, so the pad strip has some warmth rather than
    /// identical lemons. Derived from the id, not the list position, so a note keeps its paper when
    /// the list is filtered or new ones land on top.
    /// </summary>
    private Brush PaperFor(string id)
    {
        int pick = 0;
        // Sums character codes modulo 4, so the result depends only on the id. For example, an id
        // of "ab" gives (97 + 98) % 4 = 3, which picks LilacWash.
        foreach (char c in id) pick = (pick + c) % 4;
        // Zero and any other value fall through to GoldWash, so every id maps to one of the four
        // brushes.
        string key = pick switch { 1 => "OrangeWash", 2 => "SurfaceRaised", 3 => "LilacWash", _ => "GoldWash" };
        return (Brush)FindResource(key);
    }

    /// <summary>
    /// "Today", "Yesterday", then the weekday for the last week and a plain date after that.
    /// </summary>
    private static string DayTitle(DateTime day)
    {
        // This uses local time to match the grouping key in Filter, which is WhenUtc converted to
        // the local date.
        DateTime today = DateTime.Now.Date;
        if (day == today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";
        // Days two to six back show the weekday. Day seven and older get a date, with the year
        // added only when it differs from this year.
        if ((today - day).TotalDays < 7) return day.ToString("dddd");
        return day.Year == today.Year ? day.ToString("MMMM d") : day.ToString("MMMM d, yyyy");
    }

    // ── The shelf ───────────────────────────────────────────────────────

    /// <summary>
    /// Reflect the shelf's real state on the three mode buttons. It has two levers — on the desktop or
    /// not, oversized or a ball — and all three combinations read as the feature's three honest
    /// postures; making someone reason about the underlying booleans would say the same thing worse.
    /// </summary>
    private void ShowShelf()
    {
        bool visible = store.ShelfVisible;
        bool minimized = store.ShelfMinimized;

        syncing = true;   // a store change can land mid-race with a click; don't echo it back
        ShelfHidden.IsChecked = !visible;
        ShelfBall.IsChecked = visible && minimized;
        ShelfShown.IsChecked = visible && !minimized;
        syncing = false;

        ShelfCaption.Text = !visible
            ? "Off the desktop. Your notes stay saved on this PC."
            : minimized
                ? "Collapsed to a ball on the desktop. Click it to open your notes."
                : "Floating on the desktop — drag a note into any text field.";
    }

    private void ShelfModeChanged(object sender, RoutedEventArgs e)
    {
        // Clicking a RadioButton raises Checked on the newly checked one only; when ShowShelf sets
        // IsChecked from the store, Checked fires too, and the syncing flag keeps that from
        // writing the same state back.
        if (syncing) return;    // these buttons are only ever set from the store, and it owns the shelf

        bool hidden = ShelfHidden.IsChecked == true;
        bool ball = ShelfBall.IsChecked == true;
        store.SetShelfVisible(!hidden);
        // Minimized only applies while the shelf is visible, so choosing Hidden leaves the
        // ball/shown preference as it was for the next time the shelf comes back.
        if (!hidden) store.SetShelfMinimized(ball);
        // The store's Changed calls ShowShelf for us.
    }

    // ── Actions ─────────────────────────────────────────────────────────

    /// <summary>Capture from here.</summary>
    private void CaptureClicked(object sender, RoutedEventArgs e) => captureNote?.Invoke();

    private void ShortcutsClicked(object sender, RoutedEventArgs e) => openShortcuts();

    private void EmptyPrimaryClicked(object sender, RoutedEventArgs e)
    {
        // Clearing the text raises SearchChanged, which re-filters and brings the list back.
        if (emptyIsSearch) { SearchBox.Clear(); return; }
        captureNote?.Invoke();
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        if (PadOf(sender) is not { } pad) return;
        // Clipboard.SetText can throw when another process holds the clipboard; a failed copy is
        // ignored rather than crashing the page.
        try { Clipboard.SetText(pad.Text); } catch { /* the clipboard can be busy */ }
    }

    private void DeleteClicked(object sender, RoutedEventArgs e)
    {
        if (PadOf(sender) is not { } pad) return;
        // The card is removed when the store raises Changed, not directly.
        store.Remove(pad.Id);
    }

    private void ClearClicked(object sender, RoutedEventArgs e)
    {
        // With nothing saved there is nothing to clear, so no confirmation is shown.
        if (all.Count == 0) return;
        if (MessageBox.Show(Window.GetWindow(this),
                "Delete every floating note? This can't be undone.",
                "Clear notes", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // The list is not rebuilt here; the store's Changed event does that through StoreChanged.
        store.Clear();
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Filter();
    }

    /// <summary>
    /// The buttons sit inside the card template, so their DataContext is the Pad they act on;
    /// anything else yields null and the click is ignored.
    /// </summary>
    private static Pad? PadOf(object sender) => (sender as FrameworkElement)?.DataContext as Pad;

    // ── Models ──────────────────────────────────────────────────────────

    /// <summary>A day's notes. Title is for the eyes; Spoken is the day said aloud.</summary>
    private sealed record Group(string Title, string Spoken, IReadOnlyList<Pad> Notes)
    {
        /// <summary>At the group, so Narrator reads the day once instead of naming it on every card.</summary>
        public override string ToString() => $"{Spoken}, {Notes.Count} note{(Notes.Count == 1 ? "" : "s")}";
    }

    /// <summary>One note, laid out for the strip it's pinned in.</summary>
    private sealed record Pad(
        string Id, string Text, string Source, string Time, string Words, ImageSource? Icon, Brush Paper)
    {
        /// <summary>
        /// An empty Source collapses the app name; Pretty.AppName is expected to return a non-null
        /// string.
        /// </summary>
        public Visibility SourceVisibility => Source.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility IconVisibility => Icon is not null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The note itself is the card, and this string is the announcement the card makes — its text,
        /// whose app it was made in, and when, in full rather than truncated. The Copy and Delete
        /// beside it name themselves.
        /// </summary>
        public override string ToString() => Source.Length > 0
            ? $"Note from {Source}, {Time}. {Text}"
            : $"Note, {Time}. {Text}";
    }
}
