using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenvavik.Core;
using Fenvavik.Core.Formatting;
using Fenvavik.Core.Personalization;
using Brush = System.Windows.Media.Brush;

namespace Fenvavik.App;

/// <summary>
/// The Styles page, laid out as a tab rail + shelf sentence + chip cluster + style cards + tune panel:
///
/// <list type="bullet">
///  <item><description>a right rail of the shelves;</description></item>
///  <item><description>a sentence of “<em>clean speech for</em>”, the shelf's chips and an add affordance;</description></item>
///  <item><description>the cards of the tab, toggling the SAME keys the expander's switches toggle;</description></item>
///  <item><description>a collapsed-by-default “Fine-tune this style” panel with Mixed / Custom badges.</description></item>
/// </list>
///
/// Which shelf is being edited lives on the RAIL, and nowhere else — the sentence is a label for it,
/// not a second selector that can disagree with the one the user clicked.
/// </summary>
public partial class StylesPage : System.Windows.Controls.UserControl, IRefreshable
{
    public static readonly DependencyProperty CardColumnsProperty =
        DependencyProperty.Register(nameof(CardColumns), typeof(int), typeof(StylesPage),
            new PropertyMetadata(3));

    /// <summary>How many columns the cards lay out in — 3 when the page is wide enough, otherwise 1.</summary>
    public int CardColumns
    {
        get => (int)GetValue(CardColumnsProperty);
        set => SetValue(CardColumnsProperty, value);
    }

    public static readonly DependencyProperty CardMinHeightProperty =
        DependencyProperty.Register(nameof(CardMinHeight), typeof(double), typeof(StylesPage),
            new PropertyMetadata(150.0));

    /// <summary>
    /// The fixed height the three cards share side by side. 0 when stacked, where each sizes to its own.
    /// </summary>
    public double CardMinHeight
    {
        get => (double)GetValue(CardMinHeightProperty);
        set => SetValue(CardMinHeightProperty, value);
    }

    private readonly AppSettings settings;
    private readonly PersonalizationStore styles;
    private readonly HistoryStore history;
    private readonly ObservableCollection<CardRow> cardRows = [];
    private readonly ObservableCollection<ChipRow> chipRows = [];

    /// <summary>The extra switches, in the order the panel lists them and the badge counts them.</summary>
    private static readonly Func<FormattingStyle, bool>[] Extras =
    [
        s => s.SpokenCommands,
        s => s.CodeMode,
        s => s.NumbersAsDigits,
        s => s.SpokenSymbols,
        s => s.EmailShape,
        s => s.RemoveFillers,
        s => s.KeepEmoji,
    ];

    private readonly Dictionary<StyleTab, System.Windows.Controls.RadioButton> tabButtons = [];
    private StyleTab tab = StyleTab.Everywhere;

    /// <summary>The room's styles at the last Refresh, so a chip's menu can act on its row's profile.</summary>
    private IReadOnlyList<FormattingProfile> profiles = [];

    /// <summary>
    /// Which tab the cards' examples were built against, so the cards are rebuilt only when the tab
    /// changes rather than on every refresh.
    /// </summary>
    private StyleTab? builtCardsFor;

    /// <summary>The icon catalog the chips were built from, so a refresh can reuse it when the app set is unchanged.</summary>
    private AppCatalog? catalog;
    private string[] catalogFor = [];

    /// <summary>How many chips show before the overflow count.</summary>
    private const int MaxChips = 6;

    /// <summary>The width below which the three cards stack instead of sitting side by side.</summary>
    private const double CardRowWidth = 700;

    /// <summary>The width from which the tune panel's switches lay out in two columns.</summary>
    private const double TwoColumnWidth = 720;

    /// <summary>True while controls are being repopulated, so writing them doesn't write the engine back.</summary>
    private bool populating;

    public StylesPage(AppSettings settings, PersonalizationStore styles, HistoryStore history)
    {
        this.settings = settings;
        this.styles = styles;
        this.history = history;
        InitializeComponent();
        BuildTabRail();
        FillCombos();
        Cards.ItemsSource = cardRows;
        Chips.ItemsSource = chipRows;
        // The store's Changed event drives every redraw after a shelf write, which is why Write
        // returns without refreshing on that path.
        styles.Changed += Refresh;
        Refresh();
    }

    public void Refresh()
    {
        // Every step below reads this one snapshot, so the rail, chips, cards and tune panel all
        // describe the same state.
        profiles = styles.Snapshot();
        SettleTab();
        ShowTabs();
        ShowShelf();
        var shelfStyles = ShelfStyles();
        ShowCards(shelfStyles);
        ShowTune(shelfStyles);
        // Restore is offered in the header only while a starter whose app is installed is missing.
        RestoreButton.Visibility = MissingStarters() ? Visibility.Visible : Visibility.Collapsed;
        // First-run honesty for an empty room.
        EmptyState.Visibility = profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- the tab rail -------------------------------------------------------------------------

    private void BuildTabRail()
    {
        foreach (var tab in StyleTabs.All)
        {
            var button = new System.Windows.Controls.RadioButton
            {
                Style = (Style)FindResource("TabRailItem"),
                Content = StyleTabs.Label(tab),
                GroupName = "styleTab",
                Tag = tab,
            };
            button.Checked += TabChosen;
            tabButtons[tab] = button;
            this.TabRail.Children.Add(button);
        }
    }

    /// <summary>
    /// Shelf-less tabs always show; a shelf tab shows only while it holds at least one style.
    /// </summary>
    private bool HasShelf(StyleTab candidate) => StyleTabs.Shelf(candidate) is not { } shelf
        || profiles.Any(p => p.Shelf == shelf);

    /// <summary>If the tab shown has just emptied, move to the first tab that still has something to show.</summary>
    private void SettleTab()
    {
        // This runs before ShowTabs so the checked button is never one that ShowTabs is about to
        // collapse.
        if (HasShelf(tab)) return;
        // Everywhere is the fallback if no tab qualifies; shelf-less tabs always pass HasShelf, so
        // the fallback only matters if All holds no such tab.
        tab = StyleTabs.All.FirstOrDefault(HasShelf, StyleTab.Everywhere);
    }

    /// <summary>Shows only the tabs with something to show, and marks the current one.</summary>
    private void ShowTabs()
    {
        // Setting IsChecked fires Checked; the flag keeps TabChosen from treating that as a user
        // pick and recursing into Refresh.
        populating = true;
        foreach (var (candidate, button) in tabButtons)
        {
            button.Visibility = HasShelf(candidate) ? Visibility.Visible : Visibility.Collapsed;
            button.IsChecked = candidate == tab;
        }
        populating = false;
    }

    private void TabChosen(object sender, RoutedEventArgs e)
    {
        if (populating || sender is not System.Windows.Controls.RadioButton { Tag: StyleTab chosen })
            return;
        // Re-checking the current tab would otherwise trigger a full refresh for nothing.
        if (chosen == tab) return;
        tab = chosen;
        Refresh();
    }

    /// <summary>The styles of the shelf on show — or the Everywhere style, which is what applies there.</summary>
    private List<FormattingStyle> ShelfStyles()
    {
        if (StyleTabs.Shelf(tab) is not { } shelf)
            return [settings.Formatting];
        return [.. profiles.Where(p => p.Shelf == shelf).Select(p => p.Style)];
    }

    // --- the shelf banner, the chip cluster, the overflow count -------------------------------

    private void ShowShelf()
    {
        ShelfTitle.Text = StyleTabs.BannerTitle(tab);
        ShelfDetail.Text = StyleTabs.BannerDetail(tab);

        chipRows.Clear();
        if (StyleTabs.Shelf(tab) is not { } shelf)
        {
            // Shelf-less tabs have no cluster and no notes.
            Cluster.Visibility = Visibility.Collapsed;
            Shadowed.Visibility = Visibility.Collapsed;
            Absent.Visibility = Visibility.Collapsed;
            return;
        }
        Cluster.Visibility = Visibility.Visible;

        // Computed once for the whole loop — which room styles name the same app is a property of the
        // LIST, not of the tile being built, and rebuilding it per tile was a quadratic walk.
        var shadowed = ShadowedIds();

        // The icons come from a catalog built for the room's own executables; a tile whose app has no
        // icon shows its initial on a coloured wash instead.
        var onShelf = profiles.Where(p => p.Shelf == shelf).ToList();
        var icons = CatalogFor(profiles);
        foreach (var profile in onShelf.Take(MaxChips))
        {
            // The executable is the hash key when there is one, so two styles for one app share a
            // colour; a style with no app falls back to its display name.
            var (wash, ink) = Tile(profile.Match.Executable ?? profile.DisplayName);
            chipRows.Add(new ChipRow(
                Id: profile.Id,
                Tip: Tip(profile, shadowed.Contains(profile.Id)),
                Icon: icons.IconFor(profile.Match.Executable),
                Initial: Initial(profile.DisplayName),
                TileWash: wash,
                TileInk: ink,
                IsEnabled: profile.IsEnabled,
                Shelves: ShelfOptions(profile)));
        }

        // The overflow is a COUNT, never a second cluster — and its tooltip lists the apps behind
        // that count, because "+2" promises information the page otherwise withholds.
        var overflow = onShelf.Count - chipRows.Count;
        Overflow.Visibility = overflow > 0 ? Visibility.Visible : Visibility.Collapsed;
        OverflowCount.Text = $"+{overflow}";
        Overflow.ToolTip = overflow > 0
            ? string.Join(", ", onShelf.Skip(MaxChips).Select(p => p.DisplayName))
            : null;

        // The FIRST room style naming an app wins and every later one is skipped — whatever its shelf.
        var shadowedHere = onShelf.Count(p => shadowed.Contains(p.Id));
        Shadowed.Visibility = shadowedHere > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShadowedNote.Text = shadowedHere == 1
            ? "“" + onShelf.First(p => shadowed.Contains(p.Id)).DisplayName + "” never applies — another style above already covers the same app."
            : $"{shadowedHere} of these never apply — a style above already covers the same app.";

        ShowAbsent(onShelf, icons);
    }

    /// <summary>
    /// The styles on the shelf whose app is not on this PC, judged against the catalog the tiles were
    /// built from.
    /// </summary>
    private static List<FormattingProfile> Absentees(IEnumerable<FormattingProfile> onShelf, AppCatalog icons)
    {
        return [.. onShelf.Where(p => !icons.Has(p.Match.Executable))];
    }

    private void ShowAbsent(IReadOnlyList<FormattingProfile> onShelf, AppCatalog icons)
    {
        var absent = Absentees(onShelf, icons);
        Absent.Visibility = absent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (absent.Count == 0) return;

        var names = Pretty.List(absent.Select(p => p.DisplayName), most: 4);
        AbsentNote.Text = absent.Count == 1
            ? $"{names} isn’t on this PC, so its style shows a letter rather than an icon and won’t apply until it’s installed."
            : $"{names} aren’t on this PC, so their styles show a letter rather than an icon and won’t apply until they’re installed.";
        AbsentRemove.Content = absent.Count == 1 ? "Remove" : $"Remove {absent.Count}";
    }

    /// <summary>
    /// Ids of the styles whose app an EARLIER room style already covers, at ANY shelf, comparing the
    /// normalized executables (<see cref="TargetContext.Normalize"/>). A later style naming the same
    /// app is unreachable on every tab.
    /// </summary>
    private HashSet<string> ShadowedIds()
    {
        var covered = new HashSet<string>(StringComparer.Ordinal);
        var shadowed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var profile in profiles)
        {
            var executable = TargetContext.Normalize(profile.Match.Executable);
            // A style with no executable names no app, so it can neither cover nor shadow another.
            if (executable == null) continue;
            // HashSet.Add returns false on a repeat, so only the second and later styles naming an
            // executable are marked; the first one stays unshadowed.
            if (!covered.Add(executable)) shadowed.Add(profile.Id);
        }
        return shadowed;
    }

    /// <summary>
    /// Where a style could move — every shelf, the one it is on marked and not offered, because moving
    /// a style to the shelf it is already on is a no-op.
    /// </summary>
    private static IReadOnlyList<ShelfOption> ShelfOptions(FormattingProfile profile)
    {
        return [.. StyleShelf.All.Select(category => new ShelfOption(
            Id: profile.Id,
            Category: category,
            Label: StyleShelf.Label(category),
            IsCurrent: category == profile.Shelf))];
    }

    private static string Tip(FormattingProfile profile, bool isShadowed)
    {
        var tip = profile.DisplayName;
        var executable = profile.Match.Executable;
        if (executable != null && !executable.Equals(profile.DisplayName, StringComparison.OrdinalIgnoreCase))
            tip += "  ·  " + executable;
        if (!profile.IsEnabled) tip += "  ·  off";
        if (isShadowed) tip += "  ·  never applies, another style covers this app";
        return tip;
    }

    /// <summary>
    /// The app catalog for the room's styles — rebuilt only when the set of normalized executables
    /// they name changes, not on every refresh.
    /// </summary>
    private AppCatalog CatalogFor(IReadOnlyList<FormattingProfile> list)
    {
        // Styles with no app collapse to "" so they still take part in the comparison; sorting and
        // de-duplicating makes the key independent of list order and repeats.
        var executables = list.Select(p => TargetContext.Normalize(p.Match.Executable) ?? "")
                              .Distinct(StringComparer.Ordinal)
                              .Order(StringComparer.Ordinal).ToArray();
        // The catalog is built from history, not from this key; the key only decides when to
        // rebuild. A new app name forces a rebuild, while a reorder or a toggle does not.
        if (catalog == null || !executables.SequenceEqual(catalogFor, StringComparer.Ordinal))
        {
            catalog = AppCatalog.Build(history);
            catalogFor = executables;
        }
        return catalog;
    }

    /// <summary>An app's INITIAL — its display name's first letter or digit, uppercased — for a tile with no icon behind it.</summary>
    private static string Initial(string name)
    {
        foreach (var c in name)
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        // A name with no letter or digit, including an empty one, gets a dot so the tile is never
        // blank.
        return "·";
    }

    /// <summary>
    /// A DETERMINISTIC (wash, ink) pair for an app, picked from four by a case-insensitive hash of its key.
    /// </summary>
    private (Brush Wash, Brush Ink) Tile(string key)
    {
        var washes = new[] { "BlueWash", "AmberWash", "OrangeWash", "LilacWash" };
        var inks = new[] { "BlueInk", "AmberInk", "OrangeInk", "LilacInk" };
        // Seed 17 and multiplier 31 keep the tile stable across runs, where string.GetHashCode
        // varies per process and would recolour tiles on every launch.
        var hash = 17;
        // Lowercasing each char makes "Code.exe" and "code.exe" hash alike, so the same app gets
        // the same tile whatever casing its key carries.
        foreach (var c in key) hash = unchecked(hash * 31 + char.ToLowerInvariant(c));
        // The hash is cast to uint before the modulo so a negative overflowed hash still yields an
        // index in 0..3; a signed % could go negative.
        var index = (int)((uint)hash % (uint)washes.Length);
        return ((Brush)FindResource(washes[index]), (Brush)FindResource(inks[index]));
    }

    // --- the three cards ----------------------------------------------------------------------

    private void ShowCards(IReadOnlyList<FormattingStyle> shelfStyles)
    {
        // Card previews depend only on the tab, so they are rebuilt on a tab change and otherwise
        // reused. Only the selection is recomputed on each refresh.
        if (builtCardsFor != tab)
        {
            cardRows.Clear();
            var source = StyleTabs.Source(tab);
            // The resource key is the tab's surface name plus "Surface"; a tab whose surface has
            // no matching template makes FindResource throw.
            var surface = (DataTemplate)FindResource(StyleTabs.Surface(tab) + "Surface");
            foreach (var spec in StyleTabs.Cards(tab))
            {
                cardRows.Add(new CardRow
                {
                    Spec = spec,
                    Runs = StylePreview.Build(source, spec.Build()),
                    Surface = surface,
                });
            }
            builtCardsFor = tab;
        }

        // A card is selected when every style on the shelf holds its settings; otherwise none is.
        var selected = SelectedCard(shelfStyles);
        // Setting IsSelected updates the bound RadioButton, whose Checked event would otherwise
        // write the card straight back to the styles.
        populating = true;
        foreach (var row in cardRows) row.IsSelected = selected != null && row.Spec.Id == selected.Id;
        populating = false;
    }

    /// <summary>The card the shelf's SHARED settings hold, or null when they don't agree or hold no card.</summary>
    private StyleCardSpec? SelectedCard(IReadOnlyList<FormattingStyle> shelfStyles)
    {
        if (shelfStyles.Count == 0) return null;
        // Only the first style is tested against each card; the All check then confirms every
        // other style on the shelf holds that same card.
        var held = StyleTabs.Cards(tab).FirstOrDefault(c => c.Holds(shelfStyles[0]));
        return held != null && shelfStyles.All(held.Holds) ? held : null;
    }

    private void CardChosen(object sender, RoutedEventArgs e)
    {
        if (populating) return;
        // Every style on the shelf is written through Write, so a card pick turns a MIXED shelf
        // into one that agrees.
        if ((sender as FrameworkElement)?.DataContext is CardRow row)
            Write(row.Spec.Write);
    }

    // --- the tune panel -----------------------------------------------------------------------

    private sealed record Option(string Value, string Label);

    /// <summary>Fills the combo boxes once — the options never change, only which one is selected.</summary>
    private void FillCombos()
    {
        CapitalizationCombo.ItemsSource = new List<Option>
        {
            new("Sentence", "Sentence case"),
            new("Lowercase", "lowercase"),
            new("AsSpoken", "As spoken"),
        };
        PunctuationCombo.ItemsSource = new List<Option>
        {
            new("Full", "Full"),
            new("Minimal", "Minimal"),
        };
    }

    private void ShowTune(IReadOnlyList<FormattingStyle> shelfStyles)
    {
        // Setting SelectedValue and IsChecked raises SelectionChanged and Checked; the flag stops
        // those from writing the displayed values back.
        populating = true;
        // Each combo shows the value the shelf's styles agree on; when they disagree, or there are
        // none, it shows as unselected, never a lying default.
        CapitalizationCombo.SelectedValue = Agreed(shelfStyles, s => s.Capitalization)?.ToString();
        PunctuationCombo.SelectedValue = Agreed(shelfStyles, s => s.Punctuation)?.ToString();
        SpokenCommandsToggle.IsChecked = AllOn(shelfStyles, s => s.SpokenCommands);
        CodeModeToggle.IsChecked = AllOn(shelfStyles, s => s.CodeMode);
        NumbersAsDigitsToggle.IsChecked = AllOn(shelfStyles, s => s.NumbersAsDigits);
        SpokenSymbolsToggle.IsChecked = AllOn(shelfStyles, s => s.SpokenSymbols);
        EmailShapeToggle.IsChecked = AllOn(shelfStyles, s => s.EmailShape);
        FillersToggle.IsChecked = AllOn(shelfStyles, s => s.RemoveFillers);
        KeepEmojiToggle.IsChecked = AllOn(shelfStyles, s => s.KeepEmoji);
        SyncNumberRows(shelfStyles);
        populating = false;

        // Mixed and Custom are mutually exclusive badges: MIXED means the shelf's styles are shaped
        // differently; CUSTOM means they agree but hold none of the cards. Neither appears when a
        // card is selected.
        var mixed = shelfStyles.Count > 0 && !shelfStyles.All(s =>
            StyleCardSpec.SameShape(s, shelfStyles[0]));
        // The badge is made visible first and collapsed only in the final branch, so every path
        // leaves it in a defined state.
        Badge.Visibility = Visibility.Visible;
        if (mixed)
        {
            BadgeText.Text = "MIXED";
            Badge.ToolTip = "These apps are set differently — pick a card to make them agree.";
        }
        else if (SelectedCard(shelfStyles) is null && shelfStyles.Count > 0)
        {
            BadgeText.Text = "CUSTOM";
            Badge.ToolTip = "Tuned past all three cards.";
        }
        else
            Badge.Visibility = Visibility.Collapsed;

        // An extra counts as on only when every style on the shelf has it; for example 3 of 4
        // styles with code mode on adds nothing, giving "2 of 7 on" if two others are fully on.
        var extrasOn = Extras.Count(extra => AllOn(shelfStyles, extra));
        TuneCount.Text = $"{extrasOn} of {Extras.Length} on";

        ShowWorkedExample(shelfStyles);
    }

    private static bool AllOn(IReadOnlyList<FormattingStyle> shelfStyles, Func<FormattingStyle, bool> get)
        => shelfStyles.Count > 0 && shelfStyles.All(get);

    /// <summary>The shelf's shared enum value, or null when there are no styles or they disagree.</summary>
    private static T? Agreed<T>(IReadOnlyList<FormattingStyle> shelfStyles, Func<FormattingStyle, T> get)
        where T : struct
    {
        if (shelfStyles.Count == 0) return null;
        var first = get(shelfStyles[0]);
        return shelfStyles.All(s => EqualityComparer<T>.Default.Equals(get(s), first)) ? first : null;
    }

    /// <summary>
    /// Digits depends on the number library being loaded; spoken symbols on digits. Both rows stay
    /// visible and grey out in place instead, with the why on the greyed caption, so the rows never
    /// jump under the pointer.
    /// </summary>
    private void SyncNumberRows(IReadOnlyList<FormattingStyle> shelfStyles)
    {
        var available = DeterministicFormatter.NumberConversionAvailable;
        NumbersAsDigitsRow.IsEnabled = available;
        // Symbols is enabled only when digits is both available and on for every style, so a
        // half-on shelf greys it out.
        SpokenSymbolsRow.IsEnabled = available && AllOn(shelfStyles, s => s.NumbersAsDigits);
        NumbersAsDigitsRow.Opacity = NumbersAsDigitsRow.IsEnabled ? 1 : 0.45;
        SpokenSymbolsRow.Opacity = SpokenSymbolsRow.IsEnabled ? 1 : 0.45;
        // The caption is only ever replaced, never reset; it keeps the unavailable text for the
        // page's lifetime, which is fine because the availability flag is read the same way each
        // time.
        if (!available)
            NumbersAsDigitsCaption.Text = "Unavailable — the number engine didn’t load with this build.";
    }

    /// <summary>The spoken sample through a style's own Clean call, right beside it — read-only.</summary>
    private void ShowWorkedExample(IReadOnlyList<FormattingStyle> shelfStyles)
    {
        // The preview needs a single style to run; when the shelf's styles differ, one sample
        // would misrepresent the others, so it is hidden.
        var agreed = shelfStyles.Count > 0 && shelfStyles.All(s => StylePreset.Equal(s, shelfStyles[0]));
        WorkedExample.Visibility = agreed ? Visibility.Visible : Visibility.Collapsed;
        if (!agreed) return;

        var style = shelfStyles[0];
        var sample = StyleEditorWindow.SampleFor(style);
        PreviewHeard.Text = "Heard: “" + sample + "”";
        try
        {
            var result = DeterministicFormatter.Clean(sample, style);
            PreviewResult.Text = string.IsNullOrWhiteSpace(result) ? "—" : result;
        }
        catch
        {
            PreviewResult.Text = "—";
        }
    }

    private void CapitalizationChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (populating || CapitalizationCombo.SelectedValue is not string text) return;
        // Option values are enum member names, so this parse fails only if the option list and the
        // enum drift apart.
        if (!Enum.TryParse(text, out Capitalization parsed)) return;
        Write(style => style.Capitalization = parsed);
    }

    private void PunctuationChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (populating || PunctuationCombo.SelectedValue is not string text) return;
        if (!Enum.TryParse(text, out Punctuation parsed)) return;
        Write(style => style.Punctuation = parsed);
    }

    private void SwitchToggled(object sender, RoutedEventArgs e)
    {
        if (populating || sender is not System.Windows.Controls.Primitives.ToggleButton toggle) return;
        // A ToggleButton's IsChecked can be null in the three-state case; only true counts as on.
        var on = toggle.IsChecked == true;
        if (ReferenceEquals(toggle, SpokenCommandsToggle))
            Write(s => s.SpokenCommands = on);
        else if (ReferenceEquals(toggle, CodeModeToggle))
            Write(s => s.CodeMode = on);
        else if (ReferenceEquals(toggle, EmailShapeToggle))
            Write(s => s.EmailShape = on);
        else if (ReferenceEquals(toggle, FillersToggle))
            Write(s => s.RemoveFillers = on);
        else if (ReferenceEquals(toggle, KeepEmojiToggle))
            Write(s => s.KeepEmoji = on);
        else if (ReferenceEquals(toggle, NumbersAsDigitsToggle))
            Write(s =>
            {
                s.NumbersAsDigits = on;
                // Spoken symbols is a refinement of digits; clearing digits clears it too, so no style
                // ever holds a dependent the base value doesn't support.
                if (!on) s.SpokenSymbols = false;
            });
        else if (ReferenceEquals(toggle, SpokenSymbolsToggle))
            Write(s =>
            {
                s.SpokenSymbols = on;
                // And the other way: switching symbols ON asserts the digits it refines.
                if (on) s.NumbersAsDigits = true;
            });
    }

    /// <summary>
    /// The one path every edit takes. A tab with a shelf writes the styles on that shelf
    /// (UpdateStyles); a shelf-less tab changes the settings' own formatting style, saves the
    /// settings and refreshes the page.
    /// </summary>
    private void Write(Action<FormattingStyle> change)
    {
        if (StyleTabs.Shelf(tab) is not { } shelf)
        {
            // A shelf-less tab edits the global style in place; the settings do not come through
            // the store, so no Changed event fires and the page refreshes itself.
            change(settings.Formatting);
            settings.Save();
            Refresh();
            return;
        }
        var ids = profiles.Where(p => p.Shelf == shelf).Select(p => p.Id).ToList();
        // An emptied shelf has nothing to write to, but the page still refreshes so SettleTab can
        // move off it.
        if (ids.Count == 0) { Refresh(); return; }
        styles.UpdateStyles(ids, change);
    }

    // --- layout -------------------------------------------------------------------------------

    /// <summary>
    /// Three card columns when the page is at least <see cref="CardRowWidth"/> wide, one otherwise;
    /// card height is fixed side by side so the row reads as one band, and stacked each sizes to its
    /// own. The panel's switches are two columns from <see cref="TwoColumnWidth"/>.
    /// </summary>
    private void LayoutChanged(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged can fire before the named parts are wired up; TuneGrid being null means the
        // template is not yet built.
        if (TuneGrid is null) return;
        CardColumns = ActualWidth >= CardRowWidth ? 3 : 1;
        CardMinHeight = CardColumns == 1 ? 0 : 150;
        TuneGrid.Columns = ActualWidth >= TwoColumnWidth ? 2 : 1;
        // The negative right margin cancels the 26-unit right margin on the right-hand column, so
        // two columns line up with the page edge.
        TuneGrid.Margin = TuneGrid.Columns == 2
            ? new Thickness(0, 0, -26, 0)
            : new Thickness(0);
    }

    // --- actions ------------------------------------------------------------------------------

    private void NewClicked(object sender, RoutedEventArgs e) => Edit(null, StyleTabs.Shelf(tab));

    /// <summary>The add mark in the cluster — the everyday path to one more app.</summary>
    private void AddToShelfClicked(object sender, RoutedEventArgs e) => Edit(null, StyleTabs.Shelf(tab));

    private void ChipClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement chip || chip.ContextMenu is not { } menu) return;
        menu.PlacementTarget = chip;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Moves a chip's style to the shelf picked in its menu, and follows it to that shelf's tab.
    /// </summary>
    private void MoveToShelfClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ShelfOption option) return;
        // The chip's option carries only an Id, so the record is looked up fresh; a style deleted
        // since the menu opened is ignored.
        var profile = styles.Snapshot().FirstOrDefault(p => p.Id == option.Id);
        if (profile == null) return;
        if (profile.Shelf == option.Category) return;   // the shelf it is already on — nothing to do

        // The page follows the moved style to its new tab; the store's Changed has already
        // refreshed, and this Refresh redraws on the new tab.
        styles.SetCategory(option.Id, option.Category);
        tab = StyleTabs.For(option.Category);
        Refresh();
    }

    private void EditClicked(object sender, RoutedEventArgs e)
    {
        if (ProfileOf(sender) is { } profile) Edit(profile);
    }

    /// <summary>
    /// Opens the style editor; a new style is offered the given shelf. Afterwards the page moves to the
    /// tab of the style that was added, or else of the one that was edited.
    /// </summary>
    private void Edit(FormattingProfile? existing, StyleCategory? shelf = null)
    {
        // Ids are captured before the dialog so a style added by the editor, including a
        // duplicate, can be found afterwards as the one id that is new.
        var before = styles.Snapshot().Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        var editor = new StyleEditorWindow(styles, history, existing, shelf) { Owner = System.Windows.Window.GetWindow(this) };
        editor.ShowDialog();

        // The record to show next is whichever one is new, not necessarily the one that was opened.
        var profiles = styles.Snapshot();
        // A newly added style wins over the edited one, so after a duplicate the page lands on the
        // copy's shelf.
        var target = profiles.FirstOrDefault(p => !before.Contains(p.Id)) ??
                     (existing == null ? null : profiles.FirstOrDefault(p => p.Id == existing.Id));
        if (target == null || StyleTabs.For(target.Shelf) == tab) return;

        tab = StyleTabs.For(target.Shelf);
        Refresh();
    }

    private void DuplicateClicked(object sender, RoutedEventArgs e)
    {
        if (ProfileOf(sender) is not { } source) return;
        // A new record with the same choices, but no app and no name, opened in the editor.
        var copy = source.Copy();
        // A fresh id keeps the copy from replacing its source, and clearing the executable keeps
        // it from being shadowed by that source.
        copy.Id = Guid.NewGuid().ToString("n");
        copy.Match.Executable = null;
        copy.Name = "";
        Edit(copy);
    }

    private void DeleteClicked(object sender, RoutedEventArgs e)
    {
        if (ProfileOf(sender) is not { } profile) return;
        var confirm = System.Windows.MessageBox.Show(
            System.Windows.Window.GetWindow(this),
            $"Delete the “{profile.DisplayName}” style? Dictations in that app will use the default style.",
            "Delete style", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.OK) return;
        // No Refresh is needed here; the store's Changed event redraws the page.
        styles.Remove(profile.Id);
    }

    private void EnabledToggled(object sender, RoutedEventArgs e)
    {
        if (ProfileOf(sender) is not { } profile) return;
        // The flip uses the freshly looked-up record, not the chip's IsEnabled, so a stale menu
        // cannot toggle in the wrong direction.
        styles.SetEnabled(profile.Id, !profile.IsEnabled);
    }

    /// <summary>
    /// Removes every style on the shelf whose app is not on this PC, after a confirmation stating the
    /// count and naming them.
    /// </summary>
    private void RemoveAbsentClicked(object sender, RoutedEventArgs e)
    {
        if (StyleTabs.Shelf(tab) is not { } shelf) return;
        // Absentees are recomputed at click time instead of reusing what the note showed, so a
        // change since then is reflected in the confirmation.
        var absent = Absentees(profiles.Where(p => p.Shelf == shelf), CatalogFor(profiles));
        if (absent.Count == 0) { Refresh(); return; }

        var confirm = System.Windows.MessageBox.Show(
            System.Windows.Window.GetWindow(this),
            absent.Count == 1
                ? $"Delete the “{absent[0].DisplayName}” style?\n\nYou can add it back from “Add suggested” once the app is installed."
                : $"Delete these {absent.Count} styles?\n\n" +
                  string.Join("\n", absent.Select(p => "  •  " + p.DisplayName)) +
                  "\n\nYou can add them back from “Add suggested” once the apps are installed.",
            "Apps not on this PC", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.OK) return;
        styles.Remove(absent.Select(p => p.Id));
    }

    private void RestoreStartersClicked(object sender, RoutedEventArgs e)
        => styles.RestoreStarters(CatalogFor(profiles).Has);

    /// <summary>
    /// Whether a starter is MISSING while its app is present in the CURRENT catalog — which is what
    /// Restore Defaults would bring back.
    /// </summary>
    private bool MissingStarters()
    {
        var icons = CatalogFor(profiles);
        return StarterProfiles.Build().Any(starter =>
            icons.Has(starter.Match.Executable) &&
            !profiles.Any(p => p.Match.Matches(new TargetContext(starter.Match.Executable))));
    }

    /// <summary>The profile a row's own button belongs to — read off the chip row the button is bound to.</summary>
    private FormattingProfile? ProfileOf(object sender)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChipRow row) return null;
        // Actions reread the store by id because the chip row is a snapshot and may describe a
        // record that has since changed.
        return styles.Snapshot().FirstOrDefault(p => p.Id == row.Id);
    }

    // --- the view-models ----------------------------------------------------------------------

    /// <summary>
    /// One style card, built from its <see cref="StyleCardSpec"/>.
    /// </summary>
    private sealed class CardRow : INotifyPropertyChanged
    {
        public required StyleCardSpec Spec { get; init; }
        public required IReadOnlyList<StyleRun> Runs { get; init; }
        public required DataTemplate Surface { get; init; }
        public string Name => Spec.Name;
        public string Rule => Spec.Rule;

        private bool selected;
        public bool IsSelected
        {
            get => selected;
            set
            {
                if (selected == value) return;
                selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// One shelf tile in the cluster. An icon-less tile carries the app's initial on a coloured
    /// wash; <see cref="Id"/> ties it back to the live record it opens and writes.
    /// </summary>
    private sealed record ChipRow(string Id, string Tip, ImageSource? Icon, string Initial,
        Brush TileWash, Brush TileInk, bool IsEnabled, IReadOnlyList<ShelfOption> Shelves)
    {
        public bool HasIcon => Icon != null;

        /// <summary>The context-menu toggle's label: the menu names what the click DOES.</summary>
        public string ToggleLabel => IsEnabled ? "Turn off" : "Turn on";
    }

    /// <summary>
    /// One place a chip's record can move. <see cref="IsCurrent"/> is the shelf the record is already
    /// on, shown for orientation and never offered (moving a style to the shelf it is on is a no-op).
    /// </summary>
    private sealed record ShelfOption(string Id, StyleCategory Category, string Label, bool IsCurrent)
    {
        /// <summary>
        /// The current shelf is shown checked but disabled, so MoveToShelfClicked rarely sees it;
        /// its own check still guards against a no-op move.
        /// </summary>
        public bool CanMove => !IsCurrent;
    }
}
