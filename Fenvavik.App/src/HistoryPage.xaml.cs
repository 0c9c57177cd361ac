using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fenvavik.Core;
using ImageSource = System.Windows.Media.ImageSource;

namespace Fenvavik.App;

/// <summary>
/// The history page: a searchable log of recent dictations with re-copy /
/// save-as-note / delete per item, a "save transcripts" switch, and a clear-all.
///
/// Refresh pattern: MainWindow calls <see cref="Refresh"/> on every nav.
/// </summary>
public partial class HistoryPage : UserControl, IRefreshable
{
    private readonly AppSettings settings;
    private readonly HistoryStore history;
    private readonly NotesStore notes;
    private readonly List<Row> all = new();               // every record, newest first
    /// <summary>
    /// Bound to the ListBox; always a subset of all in the same order, rebuilt wholesale by Filter.
    /// </summary>
    private readonly ObservableCollection<Row> view = new(); // what's currently displayed — filtered, newest first

    /// <summary>
    /// One rendered row: the record's text plus the pre-baked header line (WHERE · WHEN · WORDS).
    /// Read-only after construction; <see cref="Saved"/> flips once the user files one as a note so
    /// the button can't be clicked twice into duplicate notes.
    /// </summary>
    private sealed class Row : INotifyPropertyChanged
    {
        private bool saved;

        public required string Id { get; init; }
        public required string Header { get; init; }
        public required string Text { get; init; }

        /// <summary>What filed this dictation — the target app's process name and executable path,
        /// so "Save as note" can attach that same source to the note instead of logging "Manual".</summary>
        public string? AppName { get; init; }
        public string? AppPath { get; init; }

        /// <summary>The app's icon from <see cref="AppIcons"/>; may be null.</summary>
        public ImageSource? Icon { get; init; }

        /// <summary>Whether this transcript is already filed as a note. <see cref="CanSave"/> is the
        /// same condition inverted (<c>IsEnabled</c> wants "can be clicked"), and
        /// <see cref="SaveLabel"/> renders the button's text without an XAML converter.</summary>
        public bool Saved
        {
            get => saved;
            set
            {
                // Skipping an unchanged value avoids raising three change events on every Refresh
                // for rows whose state didn't move.
                if (saved == value) return;
                saved = value;
                Raise(nameof(Saved));
                Raise(nameof(CanSave));
                Raise(nameof(SaveLabel));
            }
        }
        public bool CanSave => !saved;
        public string SaveLabel => saved ? "Saved" : "Save as note";

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public HistoryPage(AppSettings settings, HistoryStore history, NotesStore notes)
    {
        this.settings = settings;
        this.history = history;
        this.notes = notes;
        InitializeComponent();
        List.ItemsSource = view;
        Refresh();
    }

    /// <summary>Reload the log from the store, sync the toggle, and recompute what's shown.
    /// History is capped at 200 entries, so a full read is both cheap and trivially correct.</summary>
    public void Refresh()
    {
        // Refresh rebuilds every Row, so a Saved flag set by SaveAsNoteClicked is recomputed below
        // from the notes store rather than carried over.
        all.Clear();
        // Oldest-first on disk; flip it so the newest shows at the top.
        foreach (var record in history.Entries().Reverse())
            all.Add(ToRow(record));

        SaveToggle.IsChecked = settings.SaveHistory;

        // Mark the transcripts that are already filed as notes.
        foreach (var row in all)
            row.Saved = notes.Has(row.Text);

        UpdateHeaderSubtitle();
        Filter();
    }

    private void UpdateHeaderSubtitle() =>
        Banner.Subtitle = settings.SaveHistory
            ? "Kept only on this PC — the last 200 dictations."
            : "Paused — new dictations aren't being saved.";

    /// <summary>Rebuild <see cref="view"/> from <see cref="all"/> by the current search box — never
    /// mutates, so newest-first ordering is preserved.</summary>
    private void Filter()
    {
        var query = SearchBox.Text.Trim();
        // Clearing and re-adding keeps the view in all's order; an empty or whitespace-only query
        // shows every row.
        view.Clear();
        foreach (var row in all)
        {
            if (query.Length == 0 ||
                row.Text.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                row.Header.Contains(query, StringComparison.OrdinalIgnoreCase))
                view.Add(row);
        }

        // Clear-all needs at least one record to clear — hidden, not just disabled, so the header
        // doesn't advertise an action that can't run.
        ClearButton.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty-state wording depends on whether a search is active, so a filtered-out list
        // reads differently from an empty log.
        UpdateEmptyState(query.Length > 0);
    }

    private void UpdateEmptyState(bool searching)
    {
        // Any visible row hides the message, whatever the search or save setting.
        if (view.Count > 0) { EmptyState.Visibility = Visibility.Collapsed; return; }

        EmptyState.Text = searching ? "No transcripts match your search."
            : settings.SaveHistory ? "No dictations yet.\nWhat you dictate will show up here."
            : "History is paused.\nTurn on “Save transcripts” to start keeping transcripts.";
        EmptyState.Visibility = Visibility.Visible;
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        // Clipboard.SetText throws if another process holds the clipboard; the copy is simply
        // dropped in that case.
        try { Clipboard.SetText(row.Text); } catch { }    // the clipboard is briefly held by other apps
    }

    /// <summary>Files a copy of the transcript as a note — same text, but tagged with what it was
    /// dictated *into* (not "Manual").</summary>
    private void SaveAsNoteClicked(object sender, RoutedEventArgs e)
    {
        // Also guards the handler itself, not just the disabled button, so a repeated click can't
        // add the same note twice.
        if (RowOf(sender) is not { } row || row.Saved) return;
        notes.Add(row.Text, row.AppName, row.AppPath);
        row.Saved = true;
    }

    private void DeleteClicked(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        // The store is updated first; the in-memory list is then trimmed and re-filtered instead
        // of reloading everything.
        history.Delete(row.Id);
        all.Remove(row);
        Filter();
    }

    /// <summary>Clears the whole log after a confirmation — destructive, so it never runs without
    /// asking. Keeps the "save transcripts" preference: clearing isn't the same as opting out.</summary>
    private void ClearClicked(object sender, RoutedEventArgs e)
    {
        // The button is collapsed when all is empty, but this check keeps the confirmation from
        // appearing with nothing to delete.
        if (all.Count == 0) return;
        if (MessageBox.Show(Window.GetWindow(this),
                "Delete all saved transcripts? This can't be undone.", "Clear history",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        // Only the history is cleared; settings.SaveHistory and any notes filed from these rows
        // are left as they are.
        history.Clear();
        all.Clear();
        Filter();
    }

    private void SaveToggled(object sender, RoutedEventArgs e)
    {
        // IsChecked is bool?, so an indeterminate state counts as off.
        settings.SaveHistory = SaveToggle.IsChecked == true;
        settings.Save();
        UpdateHeaderSubtitle();
        // Turning this off only stops *new* dictations — what's already here stays until cleared,
        // which also changes the empty state's wording ("paused" isn't "empty").
        UpdateEmptyState(SearchBox.Text.Trim().Length > 0);
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // Uses the untrimmed text, so the hint hides as soon as a space is typed even though the
        // filter still treats the query as empty.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Filter();
    }

    /// <summary>The data item a row's button sits on — the row is the buttons' own DataContext,
    /// so this is how the click handler finds out which dictation it's for.</summary>
    private Row? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as Row;

    /// <summary>
    /// The header text feeds both display and search, so searching for an app name or a word count
    /// also matches.
    /// </summary>
    private static Row ToRow(DictationRecord record) => new()
    {
        Id = record.Id,
        // "Cursor  •  May 16, 9:20 AM  •  312 words" — WHERE · WHEN · WORDS
        Header = $"{Pretty.AppName(record.AppName, "Unknown app")}  •  {Pretty.When(record.WhenUtc)}  •  {record.WordCount} words",
        Text = record.Text,
        AppName = record.AppName,
        AppPath = record.AppPath,
        Icon = AppIcons.For(record.AppPath),
    };
}
