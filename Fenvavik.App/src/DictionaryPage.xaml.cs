using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fenvavik.Core.Vocabulary;

namespace Fenvavik.App;

public partial class DictionaryPage : UserControl, IRefreshable
{
    private readonly VocabularyStore vocabulary;
    private readonly ObservableCollection<WordRow> wordRows = new();
    private readonly ObservableCollection<SnippetRow> snippetRows = new();

    // Two cards side by side needs room on both; below it the form stacks above the list.
    private const double TwoColumnWidth = 720;

    // The one row being edited in each card (word, phrase), null while adding. Repopulating a field
    // fires TextChanged, which would loop back into the sync, so programmatic writes run behind this flag.
    private string? editingWordId;
    private string? editingSnippetId;
    private bool populating;

    public DictionaryPage(VocabularyStore vocabulary)
    {
        this.vocabulary = vocabulary;
        InitializeComponent();

        WordList.ItemsSource = wordRows;
        SnippetList.ItemsSource = snippetRows;

        BuildHowItWorks();
        // Every store change rebuilds all four sections, including the preview, so it reflects the
        // new dictionary without retyping.
        vocabulary.Changed += Refresh;
        // Fills the page once at construction, before any Changed event has fired.
        Refresh();
    }

    public void Refresh()
    {
        ShowSwitch();
        ShowWords();
        ShowSnippets();
        ShowTry();
    }

    // The master switch. While it is off every correction below is bypassed, which is the whole
    // point of having it — so the line under it names exactly what is and isn't happening.
    private void ShowSwitch()
    {
        bool enabled = vocabulary.IsEnabled;

        // Writing IsChecked from code goes through the same populating guard as the text fields.
        populating = true;
        EnabledToggle.IsChecked = enabled;
        populating = false;

        EnabledCaption.Text = enabled
            ? "Applied to every dictation, the moment your words arrive."
            : "Paused. Fenvavik leaves your words exactly as it heard them.";
        Banner.Subtitle = enabled
            ? "Teach Fenvavik the names and terms you use."
            : "Paused — your dictionary isn’t being applied.";
    }

    private void EnabledToggled(object sender, RoutedEventArgs e)
    {
        if (populating) return;   // syncing the toggle's own state is not a user flicking the switch
        vocabulary.SetEnabled(EnabledToggle.IsChecked == true);
    }

    // Three steps only — enough to answer the question a user actually has (what do I type where),
    // without turning the page into documentation that sits unread.
    private void BuildHowItWorks()
    {
        string[] steps =
        {
            "Add the spelling you want — a name, a brand, a product.",
            "List what Fenvavik says instead. This is what catches “cloud” for “Claude”.",
            "It’s fixed the moment your words land, before they’re pasted.",
        };

        for (int i = 0; i < steps.Length; i++)
        {
            // The last step gets no bottom margin, so the list ends flush against the panel's own
            // margin.
            var row = new Grid { Margin = new Thickness(0, 0, 0, i == steps.Length - 1 ? 0 : 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = (System.Windows.Media.Brush)FindResource("PaperLight"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Hairline"), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("Muted"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            row.Children.Add(badge);

            var text = new TextBlock
            {
                Text = steps[i], FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("Muted"), TextWrapping = TextWrapping.WrapWithOverflow,
                Margin = new Thickness(10, 0, 0, 0),
            };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            HowItWorks.Children.Add(row);
        }
    }

    // ── Replacement lexicon ──────────────────────────────

    private void ShowWords()
    {
        var all = vocabulary.Words();
        // A query of only spaces trims to empty and shows the full list.
        string query = SearchBox.Text.Trim();

        IEnumerable<CustomWord> visible = all;
        if (query.Length > 0)
        {
            visible = all.Where(w =>
                w.Canonical.Contains(query, StringComparison.OrdinalIgnoreCase)
                || w.Aliases.Any(a => a.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        // Materialised once so the count, the IsLast flag and the visibility checks all use the
        // same filtered set rather than re-running the query.
        var shown = visible.ToArray();
        wordRows.Clear();
        for (int i = 0; i < shown.Length; i++)
        {
            var word = shown[i];
            var (tileWash, tileInk) = Tile(word.Canonical);
            wordRows.Add(new WordRow(
                Id: word.Id,
                Canonical: word.Canonical,
                AliasLine: word.Aliases.Count > 0
                    ? "Also hears: " + string.Join(", ", word.Aliases)
                    : "No misheard spellings yet — add what Fenvavik says instead",
                Initial: Initial(word.Canonical),
                TileWash: tileWash,
                TileInk: tileInk,
                TooShort: word.IsTooShortToMatch,
                IsEditing: word.Id == editingWordId,
                IsLast: i == shown.Length - 1));
        }

        // Empty dictionary: no count. While searching: "2 of 6". Otherwise "1 word" or "6 words".
        WordCount.Text = all.Count == 0 ? "" :
            query.Length > 0 ? $"{shown.Length} of {all.Count}" :
            all.Count == 1 ? "1 word" : $"{all.Count} words";

        // The form's own figures, mirrored from the same data — so "6 words" and the list can't disagree.
        TotalCount.Text = all.Count.ToString("n0");
        // The count and caption come from the whole dictionary, not the search result, so
        // searching never changes them.
        TotalCaption.Text = all.Count == 1 ? "word in your dictionary" : "words in your dictionary";

        bool haveAny = all.Count > 0;
        // Exactly one of the list, the empty-state text and the no-match text is visible. No match
        // means there are words, but the search hides them all.
        bool noMatch = haveAny && shown.Length == 0;
        WordsCard.Visibility = haveAny && !noMatch ? Visibility.Visible : Visibility.Collapsed;
        WordsEmpty.Visibility = haveAny ? Visibility.Collapsed : Visibility.Visible;
        WordsNoMatch.Visibility = noMatch ? Visibility.Visible : Visibility.Collapsed;

        // Search only means anything once there's something to search; the empty state is teaching.
        SearchRow.Visibility = haveAny ? Visibility.Visible : Visibility.Collapsed;
        // Re-validating here, as ShowSnippets does, means a refresh after the store changes updates
        // the duplicate warning and Add state for whatever is still in the form.
        SyncWordForm();
    }

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        bool hasText = SearchBox.Text.Length > 0;
        SearchHint.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        SearchClear.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        ShowWords();
    }

    private void SearchClearClicked(object sender, RoutedEventArgs e)
    {
        // Setting Text raises SearchChanged, which resets the hint and clear button and re-lists.
        SearchBox.Text = "";
        SearchBox.Focus();
    }

    private void WordFormTyped(object sender, TextChangedEventArgs e)
    {
        if (populating) return;   // a programmatic fill (editing a row) is not the user typing
        SyncWordForm();
    }

    private void WordFormKey(object sender, KeyEventArgs e)
    {
        // Enter submits — but only when the form would accept it, so a bad warning can't be waved through.
        if (e.Key != Key.Enter || !WordSubmit.IsEnabled) return;
        WordSubmitClicked(sender, e);
        e.Handled = true;
    }

    // The form is also the way a row is edited (tap the icon, fields fill in, the same Add becomes
    // Save).
    private void SyncWordForm()
    {
        bool isEditing = editingWordId != null;
        FormTitle.Text = isEditing ? "Edit word" : "Add a word";
        FormCaption.Text = isEditing
            ? "Change the spelling, or teach it another way Fenvavik gets it wrong."
            : "The spelling you want, then anything Fenvavik says instead of it.";
        WordSubmit.Content = isEditing ? "Save changes" : "Add to dictionary";
        WordCancel.Visibility = isEditing ? Visibility.Visible : Visibility.Collapsed;

        CanonicalHint.Visibility = CanonicalBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AliasHint.Visibility = AliasBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        string canonical = CanonicalBox.Text.Trim();
        string? warning = null;
        bool valid = false;

        if (canonical.Length > 0)
        {
            // Rejects input made only of punctuation or spaces, such as "--", which Initial would
            // otherwise show as "·".
            if (!canonical.Any(char.IsLetterOrDigit))
            {
                warning = "Needs at least one letter or number.";
            }
            else if (vocabulary.Words().Any(w => w.Id != editingWordId
                                                 && string.Equals(w.Canonical.Trim(), canonical, StringComparison.OrdinalIgnoreCase)))
            {
                // Same dictionary, same word.
                warning = "That word is already in your dictionary.";
            }
            else
            {
                // A word that is too short is still valid, so the warning shows while Add stays
                // enabled and Enter still submits.
                valid = true;
                if (CustomVocabularyMatcher.IsTooShortToMatch(canonical))
                    warning = "Too short to match — Fenvavik will keep it but never use it.";
            }
        }

        WordWarning.Text = warning ?? "";
        WordWarning.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
        WordSubmit.IsEnabled = valid;
    }

    private void WordSubmitClicked(object sender, RoutedEventArgs e)
    {
        string canonical = CanonicalBox.Text.Trim();
        // Guards the click path as well as Enter, so a blank spelling is never stored.
        if (canonical.Length == 0) return;

        var aliases = ParseAliases(AliasBox.Text, canonical);
        // Captured before ResetWordForm sets editingWordId to null. Without it, an edit would be
        // saved as a new word.
        string? editing = editingWordId;

        // Clear first, then save: the Changed event below refreshes this page synchronously.
        ResetWordForm();

        if (editing != null)
        {
            vocabulary.UpdateWord(new CustomWord { Id = editing, Canonical = canonical, Aliases = aliases });
        }
        else
        {
            vocabulary.AddWord(new CustomWord { Canonical = canonical, Aliases = aliases });
        }

        CanonicalBox.Focus();
    }

    private void WordCancelClicked(object sender, RoutedEventArgs e)
    {
        ResetWordForm();
        // Re-rendering drops the editing tint that the reset alone leaves on the row.
        ShowWords();   // no Changed fired here: the dictionary itself didn't move
    }

    private void WordEditClicked(object sender, RoutedEventArgs e)
    {
        if (RowOf<WordRow>(sender) is not { } row) return;
        // The row may be out of date if the store changed underneath it; a missing word ends the
        // edit attempt quietly.
        if (vocabulary.Words().FirstOrDefault(w => w.Id == row.Id) is not { } word) return;

        editingWordId = word.Id;
        populating = true;
        CanonicalBox.Text = word.Canonical;
        // Joined with ", " so the same text passes back through ParseAliases on save and yields
        // the same list.
        AliasBox.Text = string.Join(", ", word.Aliases);
        populating = false;
        SyncWordForm();
        // Re-rendering moves the editing tint to the chosen row and clears it from any earlier
        // one.
        ShowWords();   // the "editing" tint moves with the selection

        ScrollToForm();
        CanonicalBox.Focus();
        CanonicalBox.SelectAll();
    }

    private void WordDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (RowOf<WordRow>(sender) is not { } row) return;
        // Resetting happens before RemoveWord, because the Changed event it raises re-renders rows
        // using editingWordId.
        if (row.Id == editingWordId) ResetWordForm();   // don't leave the form pointing at a dead row
        vocabulary.RemoveWord(row.Id);
    }

    private void ResetWordForm()
    {
        editingWordId = null;
        populating = true;
        CanonicalBox.Text = "";
        AliasBox.Text = "";
        populating = false;
        SyncWordForm();
    }

    // Comma-separated is how a user actually thinks it: "cloud, clod, claud, claude code".
    // Duplicates and the canonical itself are dropped so an alias line never reads as a word
    // that hears its own output back.
    private static List<string> ParseAliases(string text, string canonical)
    {
        // Seeding with the canonical drops it from its own aliases. For canonical "Claude", the
        // text "cloud, Claude, CLOUD, , clod" gives ["cloud", "clod"]: the canonical, the
        // case-insensitive repeat and the blank entry are all skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { canonical };
        var result = new List<string>();
        foreach (string part in text.Split(','))
        {
            string alias = part.Trim();
            // HashSet.Add returns false for a value already seen, so the first spelling of a
            // duplicate wins and keeps the user's order.
            if (alias.Length == 0 || !seen.Add(alias)) continue;
            result.Add(alias);
        }
        return result;
    }

    // ── Text snippets ────────────────────────────────────

    private void ShowSnippets()
    {
        var shortcuts = vocabulary.Shortcuts();
        snippetRows.Clear();
        for (int i = 0; i < shortcuts.Count; i++)
        {
            snippetRows.Add(new SnippetRow(
                Id: shortcuts[i].Id,
                Spoken: shortcuts[i].Spoken,
                Replacement: shortcuts[i].Replacement,
                IsEditing: shortcuts[i].Id == editingSnippetId,
                IsLast: i == shortcuts.Count - 1));
        }

        SnippetCount.Text = shortcuts.Count switch { 0 => "", 1 => "1 snippet", _ => $"{shortcuts.Count} snippets" };
        SnippetsCard.Visibility = shortcuts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Re-validating here means a refresh after the store changes updates the duplicate warning
        // and Save state for whatever is still in the form.
        SyncSnippetForm();
    }

    private void SnippetFormTyped(object sender, TextChangedEventArgs e)
    {
        if (populating) return;   // a programmatic fill (editing a row) is not the user typing
        SyncSnippetForm();
    }

    private void SnippetFormKey(object sender, KeyEventArgs e)
    {
        // Enter submits — but only when the form would accept it, so a bad warning can't be waved through.
        if (e.Key != Key.Enter || !SnippetSubmit.IsEnabled) return;
        SnippetSubmitClicked(sender, e);
        e.Handled = true;
    }

    // The same form adds a snippet and edits one.
    private void SyncSnippetForm()
    {
        bool isEditing = editingSnippetId != null;
        SnippetSubmit.Content = isEditing ? "Save" : "Add";
        SnippetCancel.Visibility = isEditing ? Visibility.Visible : Visibility.Collapsed;
        SpokenHint.Visibility = SpokenBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ReplacementHint.Visibility = ReplacementBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        string spoken = SpokenBox.Text.Trim();
        string replacement = ReplacementBox.Text.Trim();
        string? warning = null;
        bool valid = false;

        if (spoken.Length > 0 && replacement.Length > 0)
        {
            if (!spoken.Any(char.IsLetterOrDigit))
            {
                warning = "The phrase needs at least one letter or number.";
            }
            else if (vocabulary.Shortcuts().Any(s => s.Id != editingSnippetId
                                                     && string.Equals(s.Spoken.Trim(), spoken, StringComparison.OrdinalIgnoreCase)))
            {
                warning = "You already have a snippet for that phrase.";
            }
            else
            {
                valid = true;
            }
        }

        SnippetWarning.Text = warning ?? "";
        SnippetWarning.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
        SnippetSubmit.IsEnabled = valid;
    }

    private void SnippetSubmitClicked(object sender, RoutedEventArgs e)
    {
        string spoken = SpokenBox.Text.Trim();
        string replacement = ReplacementBox.Text.Trim();
        // Both halves must be non-empty after trimming; a snippet with an empty phrase or empty
        // text is never stored.
        if (spoken.Length == 0 || replacement.Length == 0) return;

        // Same capture as the word form: after the reset, editingSnippetId is null.
        string? editing = editingSnippetId;

        // Reset BEFORE the store mutation: the Changed event refreshes this page synchronously.
        ResetSnippetForm();

        if (editing != null) vocabulary.UpdateShortcut(new TextShortcut { Id = editing, Spoken = spoken, Replacement = replacement });
        else vocabulary.AddShortcut(new TextShortcut { Spoken = spoken, Replacement = replacement });
        SpokenBox.Focus();
    }

    private void SnippetCancelClicked(object sender, RoutedEventArgs e)
    {
        ResetSnippetForm();
        // Re-rendering drops the editing tint, as with words.
        ShowSnippets();   // no Changed fired here: the list itself didn't move
    }

    private void SnippetEditClicked(object sender, RoutedEventArgs e)
    {
        if (RowOf<SnippetRow>(sender) is not { } row) return;
        // Same lookup as the word side: a row whose snippet has gone is ignored.
        if (vocabulary.Shortcuts().FirstOrDefault(s => s.Id == row.Id) is not { } shortcut) return;

        editingSnippetId = shortcut.Id;
        populating = true;
        SpokenBox.Text = shortcut.Spoken;
        ReplacementBox.Text = shortcut.Replacement;
        populating = false;
        ShowSnippets(); // the row tints while you edit it
        SpokenBox.Focus();
        SpokenBox.SelectAll();
    }

    private void SnippetDeleteClicked(object sender, RoutedEventArgs e)
    {
        if (RowOf<SnippetRow>(sender) is not { } row) return;
        if (row.Id == editingSnippetId) ResetSnippetForm();   // don't let Save resurrect the deleted row
        vocabulary.RemoveShortcut(row.Id);
    }

    private void ResetSnippetForm()
    {
        editingSnippetId = null;
        populating = true;
        SpokenBox.Text = "";
        ReplacementBox.Text = "";
        populating = false;
        SyncSnippetForm();
    }

    // ── Try it ───────────────────────────────────────────

    private void TryTyped(object sender, TextChangedEventArgs e)
    {
        TryHint.Visibility = TryBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowTry();
    }

    // While the switch is off this still answers on purpose (marked "would be"), because it's the quickest
    // way to see what a spelling would become before turning it on.
    private void ShowTry()
    {
        string text = TryBox.Text;

        // Whitespace-only input shows the placeholder dash rather than echoing blanks back as the
        // result.
        if (text.Trim().Length == 0)
        {
            TryLabel.Text = "RESULT";
            TryResult.Text = "—";
            TryResult.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
            return;
        }

        string corrected;
        try
        {
            // Snippets expand first, then the word corrections run over the result.
            string expanded = TextShortcutExpander.Apply(text, vocabulary.Shortcuts());
            corrected = CustomVocabularyMatcher.Apply(expanded, vocabulary.Words(), CustomVocabularyMatcher.DefaultMinSimilarity);
        }
        catch
        {
            TryLabel.Text = "RESULT";
            TryResult.Text = "—";
            TryResult.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
            return;
        }

        // Ordinal comparison counts a case-only correction such as "claude" to "Claude" as a
        // change.
        bool changed = !string.Equals(corrected, text, StringComparison.Ordinal);
        // "WOULD BE" appears only when the text changed and the switch is off. Unchanged text
        // reads "UNCHANGED" whatever the switch is set to.
        TryLabel.Text = changed ? (vocabulary.IsEnabled ? "RESULT" : "WOULD BE") : "UNCHANGED";
        TryResult.Text = corrected;
        TryResult.Foreground = (System.Windows.Media.Brush)FindResource(changed ? "Ink" : "Muted");
    }

    private void LayoutChanged(object sender, SizeChangedEventArgs e)
    {
        if (TopGrid == null) return;   // can fire before the visual tree exists

        // At 720 wide or more the cards sit side by side; below that they stack.
        bool two = ActualWidth >= TwoColumnWidth;
        TopGrid.Columns = two ? 2 : 1;
        // Side by side the gap sits between the two cards; stacked it sits under the form.
        TopGrid.Margin = two ? new Thickness(0, 0, -14, 0) : new Thickness(0);
        FormCard.Margin = two ? new Thickness(0, 0, 14, 0) : new Thickness(0, 0, 0, 14);

        // The search box narrows in the stacked layout so it still fits beside the heading and
        // count.
        SearchRow.Width = two ? 260 : 190;
    }

    // The form sits at the top of the page, so bringing it into view is a scroll to the top.
    private void ScrollToForm()
    {
        SmoothScroll.Release(Scroller);
        Scroller.ScrollToTop();
    }

    /// <summary>
    /// The Edit and Delete buttons inherit the row record as DataContext from the item template.
    /// Any other sender yields null, and the handler returns early.
    /// </summary>
    private static T? RowOf<T>(object sender) where T : class =>
        (sender as FrameworkElement)?.DataContext as T;

    private sealed record WordRow(
        string Id,
        string Canonical,
        string AliasLine,
        string Initial,
        System.Windows.Media.Brush TileWash,
        System.Windows.Media.Brush TileInk,
        bool TooShort,
        bool IsEditing,
        bool IsLast);

    private sealed record SnippetRow(string Id, string Spoken, string Replacement, bool IsEditing, bool IsLast);

    private static string Initial(string name)
    {
        // Returns the first letter or digit, upper-cased, so "  #ada" shows "A". A name with none
        // shows "·".
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        }
        return "·";
    }

    // Stable per word so a row doesn't change colour between refreshes.
    private (System.Windows.Media.Brush Wash, System.Windows.Media.Brush Ink) Tile(string key)
    {
        // Each wash is paired with the ink at the same index, so both arrays must keep the same
        // length and order.
        string[] washes = { "BlueWash", "AmberWash", "OrangeWash", "LilacWash" };
        string[] inks = { "BlueInk", "AmberInk", "OrangeInk", "LilacInk" };
        // Deterministic across launches — string.GetHashCode is randomised per process,
        // which would make the same word change colour every time Fenvavik starts.
        unchecked
        {
            int h = 17;
            // Lower-casing each character first gives "Claude" and "claude" the same hash, so case
            // alone never changes a row's colour. Overflow wraps silently inside this unchecked
            // block.
            foreach (char c in key) h = h * 31 + char.ToLowerInvariant(c);
            // The uint casts keep the index in 0..3 even when the hash has wrapped negative; a
            // signed % would give a negative index there, e.g. -7 % 4 is -3.
            int i = (int)((uint)h % (uint)washes.Length);
            return ((System.Windows.Media.Brush)FindResource(washes[i]), (System.Windows.Media.Brush)FindResource(inks[i]));
        }
    }
}
