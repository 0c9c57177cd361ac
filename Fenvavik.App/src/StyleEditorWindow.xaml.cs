/*
 * A dialog that edits one formatting profile, kept in a draft, and writes the draft back to the
 * store only when Save is clicked. Load fills every control while the populating flag is set, so
 * the change handlers ignore those programmatic updates and leave the draft alone. Each user edit
 * updates the draft, then refreshes the dependent views: the app card, the name hint, the
 * category, the preset chips, the live preview and the Save button. The constructor must build the
 * preset chips before Load, so that SyncPresetChips has chips to check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Fenvavik.Core;
using Fenvavik.Core.Formatting;
using Fenvavik.Core.Personalization;
using Fenvavik.Platform;

namespace Fenvavik.App;

/// <summary>
/// The one screen for a formatting style: pick an app, optionally give it a name, tap a starting
/// point, fine-tune if you want, see the result.
/// </summary>
public partial class StyleEditorWindow : Window
{
    /// <summary>What the "heard" line says on the plain preview. Internal so the unit tests can check
    /// exactly what a person sees while tuning a style.</summary>
    internal const string PreviewSample =
        "um, staging is on port three thousand one, new line ship it \U0001F389.";

    /// <summary>The preview for a style that shapes an email.</summary>
    internal const string EmailPreviewSample =
        "hey Jordan, nice to meet you. also, can we ship the port tomorrow? regards Casey.";

    readonly PersonalizationStore styles;
    readonly AppCatalog catalog;
    /// <summary>
    /// All edits land here; the store sees them only through Add or Update in SaveClicked.
    /// </summary>
    readonly FormattingProfile draft;
    /// <summary>
    /// Decides between Add and Update on save, and whether ShowApp passes the draft's Id to
    /// IsClaimed.
    /// </summary>
    readonly bool isNew;
    /// <summary>
    /// While true, the control event handlers return early, so setting a control's value from code
    /// never writes back into the draft.
    /// </summary>
    bool populating;

    /// <summary>What the "heard" line shows for this style. A style that shapes emails needs
    /// to hear one, and it is the difference this style makes that a person needs to see — without
    /// it the preview reads identically with and without the style, which is worse than no preview.</summary>
    internal static string SampleFor(FormattingStyle style) =>
        style.EmailShape ? EmailPreviewSample : PreviewSample;

    /// <param name="shelf">
    /// The Writing styles group the editor was opened from. A style without a category of its
    /// own is placed in that group.
    /// </param>
    public StyleEditorWindow(PersonalizationStore styles, HistoryStore history,
                             FormattingProfile? existing, StyleCategory? shelf = null)
    {
        this.styles = styles;
        catalog = AppCatalog.Build(history);
        // A profile passed in but missing from the store's snapshot still counts as new, so saving
        // adds it instead of updating it.
        isNew = existing is null || styles.Snapshot().All(p => p.Id != existing.Id);
        draft = existing?.Copy() ?? new FormattingProfile();
        // The shelf is only a fallback; a category already on the profile wins.
        if (draft.Category is null) draft.Category = shelf;
        // InitializeComponent has to run first, because BuildPresetChips needs the PresetChips
        // panel and the "PresetChip" resource.
        InitializeComponent();
        BuildPresetChips();
        Load();
    }

    /// <summary>
    /// Rounds the window's corners. The call has to wait for the native handle to exist.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Fenvavik.Platform.Rounded.Apply(new WindowInteropHelper(this).Handle);
    }

    void Load()
    {
        // Setting Text and SelectedValue below raises the handlers; the flag keeps them from
        // treating those loads as user edits.
        populating = true;
        HeaderTitle.Text = isNew ? "New style" : "Edit style";
        AppPicker.Attach(catalog);
        AppPicker.ShowSelection(draft.Match.Executable);
        AppBox.Text = draft.Match.Executable ?? "";
        NameBox.Text = draft.Name;

        CategoryCombo.ItemsSource = StyleShelf.All
            .Select(c => new Option(c.ToString(), StyleShelf.Label(c))).ToList();

        LoadStyleControls();
        populating = false;

        // These run after the flag is cleared; ShowCategory and SyncPresetChips set and clear it
        // themselves.
        ShowApp();
        ShowNameHint();
        ShowCategory();
        SyncPresetChips();
        ShowPreview();
        ShowSaveState();
    }

    void LoadStyleControls()
    {
        // Saves and restores the flag instead of clearing it, because Load calls this while
        // already populating and must stay in that state afterwards.
        bool wasPopulating = populating;
        populating = true;
        CapitalizationCombo.ItemsSource = new List<Option>
        {
            new("Sentence", "Sentence case"), new("Lowercase", "lowercase"),
            new("AsSpoken", "As spoken"),
        };
        CapitalizationCombo.SelectedValue = draft.Style.Capitalization.ToString();
        PunctuationCombo.ItemsSource = new List<Option> { new("Full", "Full"), new("Minimal", "Minimal") };
        PunctuationCombo.SelectedValue = draft.Style.Punctuation.ToString();
        FillersToggle.IsChecked = draft.Style.RemoveFillers;
        SpokenCommandsToggle.IsChecked = draft.Style.SpokenCommands;
        EmailShapeToggle.IsChecked = draft.Style.EmailShape;
        NumbersAsDigitsToggle.IsChecked = draft.Style.NumbersAsDigits;
        SpokenSymbolsToggle.IsChecked = draft.Style.SpokenSymbols;
        KeepEmojiToggle.IsChecked = draft.Style.KeepEmoji;
        CodeModeToggle.IsChecked = draft.Style.CodeMode;
        SyncNumberRows();
        populating = wasPopulating;
    }

    void BuildPresetChips()
    {
        foreach (StylePreset preset in StylePreset.All)
        {
            // The shared GroupName keeps one chip checked at a time; Tag holds the preset Id that
            // PresetChosen looks up.
            var chip = new RadioButton
            {
                Style = (Style)FindResource("PresetChip"),
                Content = preset.Name,
                GroupName = "preset",
                Tag = preset.Id,
                ToolTip = preset.Blurb,
            };
            chip.Checked += PresetChosen;
            PresetChips.Children.Add(chip);
        }
    }

    // --- App -------------------------------------------------------------------------------

    void AppPicked(object sender, EventArgs e)
    {
        if (populating || AppPicker.SelectedExecutable is not string exe) return;
        // Guarding the text change keeps AppTyped from echoing the selection back to the picker
        // and applying the app twice.
        populating = true;
        AppBox.Text = exe;
        populating = false;
        ApplyApp(exe);
    }

    void AppTyped(object sender, TextChangedEventArgs e)
    {
        // Runs even while populating, so the placeholder matches the text set by Load.
        AppHint.Visibility = AppBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (populating) return;
        AppPicker.ShowSelection(AppBox.Text);
        ApplyApp(AppBox.Text);
    }

    void ApplyApp(string raw)
    {
        // The raw text is normalized once here; every Show method reads the executable from the
        // draft, not from the box.
        draft.Match.Executable = TargetContext.ExecutableFromUserInput(raw);
        ShowApp();
        ShowNameHint();
        ShowCategory();
        ShowSaveState();
    }

    void ShowCategory()
    {
        populating = true;
        // Shows draft.Shelf, which is filled in even when no category was picked. The flag stops
        // CategoryChanged from turning that shown value into an explicit override.
        CategoryCombo.SelectedValue = draft.Shelf.ToString();
        populating = false;
        CategoryNote.Text = draft.Category is null
            ? "Chosen from the program file. Pick one to override it."
            : "Where this appears on the Writing styles page.";
    }

    void CategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a user pick that parses as a StyleCategory is stored; once stored, ShowCategory
        // shows the override note.
        if (populating || CategoryCombo.SelectedValue is not string value) return;
        if (!Enum.TryParse(value, out StyleCategory category)) return;
        draft.Category = category;
        CategoryNote.Text = "Where this appears on the Writing styles page.";
        // The style does not change — only where you will find it.
    }

    void ShowApp()
    {
        string? exe = draft.Match.Executable;
        if (exe is null)
        {
            AppPreviewIcon.Source = null;
            AppPreviewName.Text = "No app chosen";
            AppPreviewNote.Text = "Pick one above, or type the program file \u2014 \u201cCode.exe\u201d.";
            return;
        }

        AppPreviewIcon.Source = catalog.IconFor(exe);
        AppPreviewName.Text = $"{TargetContext.DisplayName(exe)}  \u00B7  {exe}";
        // An existing style passes its own Id along with the executable; a new style passes null.
        // The other two notes then depend on whether the catalog knows a path for the executable.
        AppPreviewNote.Text = styles.IsClaimed(exe, isNew ? null : draft.Id)
            ? $"Another style already covers {exe} \u2014 whichever sits higher in the list wins."
            : catalog.PathFor(exe) != null ? "Found on this PC."
                                           : "Not open right now \u2014 the style still applies the moment it is.";
    }

    // --- Name ------------------------------------------------------------------------------

    void NameTyped(object sender, TextChangedEventArgs e)
    {
        ShowNameHint();
        if (populating) return;
        // Stored untrimmed while typing; SaveClicked trims it.
        draft.Name = NameBox.Text;
    }

    void ShowNameHint()
    {
        NameHint.Visibility = NameBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Once an app is chosen, the placeholder becomes that app's display name instead of the
        // generic example.
        NameHint.Text = draft.Match.Executable is { } exe
            ? TargetContext.DisplayName(exe) : "e.g. Casual for chat";
    }

    // --- Style -----------------------------------------------------------------------------

    void PresetChosen(object sender, RoutedEventArgs e)
    {
        if (populating || sender is not RadioButton { Tag: string id }) return;
        StylePreset? preset = StylePreset.All.FirstOrDefault(p => p.Id == id);
        if (preset is null) return;
        // The preset replaces the whole style. The chips are not re-synced here, since the clicked
        // chip is already the checked one.
        draft.Style = preset.Build();
        LoadStyleControls();
        PresetNote.Text = preset.Blurb;
        ShowPreview();
    }

    void SyncPresetChips()
    {
        string? matched = StylePreset.Identify(draft.Style);
        // Checking chips from code would raise PresetChosen and rebuild the style; the flag
        // prevents that.
        populating = true;
        foreach (RadioButton chip in PresetChips.Children.OfType<RadioButton>())
            chip.IsChecked = chip.Tag as string == matched;
        populating = false;
        // When Identify returns null, no chip is checked and the note reads as custom.
        PresetNote.Text = matched is null
            ? "Custom — tuned by hand."
            : StylePreset.All.First(p => p.Id == matched).Blurb;
    }

    void CapitalizationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (populating || CapitalizationCombo.SelectedValue is not string value) return;
        if (!Enum.TryParse(value, out Capitalization c)) return;
        draft.Style.Capitalization = c;
        AfterEdit();
    }

    void PunctuationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (populating || PunctuationCombo.SelectedValue is not string value) return;
        if (!Enum.TryParse(value, out Punctuation p)) return;
        draft.Style.Punctuation = p;
        AfterEdit();
    }

    void SwitchToggled(object sender, RoutedEventArgs e)
    {
        if (populating) return;
        // Every switch shares this handler, so all seven values are read back instead of only the
        // sender's.
        draft.Style.RemoveFillers = FillersToggle.IsChecked == true;
        draft.Style.SpokenCommands = SpokenCommandsToggle.IsChecked == true;
        draft.Style.EmailShape = EmailShapeToggle.IsChecked == true;
        draft.Style.NumbersAsDigits = NumbersAsDigitsToggle.IsChecked == true;
        draft.Style.SpokenSymbols = SpokenSymbolsToggle.IsChecked == true;
        draft.Style.KeepEmoji = KeepEmojiToggle.IsChecked == true;
        draft.Style.CodeMode = CodeModeToggle.IsChecked == true;
        // Turning NumbersAsDigits on or off can enable or grey out the spoken symbols row.
        SyncNumberRows();
        AfterEdit();
    }

    void AfterEdit()
    {
        SyncPresetChips();
        ShowPreview();
    }

    /// <summary>Greys out the rows that have nothing to switch when the number engine won't load —
    /// a toggle that does nothing without saying so is worse than one that's off.</summary>
    void SyncNumberRows()
    {
        bool available = DeterministicFormatter.NumberConversionAvailable;
        NumbersAsDigitsRow.IsEnabled = available;
        // Spoken symbols depend on both the engine and NumbersAsDigits. For example, with the
        // engine loaded but NumbersAsDigits off, this row is disabled and drawn at 0.45 opacity.
        SpokenSymbolsRow.IsEnabled = available && draft.Style.NumbersAsDigits;
        NumbersAsDigitsRow.Opacity = NumbersAsDigitsRow.IsEnabled ? 1 : 0.45;
        SpokenSymbolsRow.Opacity = SpokenSymbolsRow.IsEnabled ? 1 : 0.45;
        // The caption is only replaced when the engine is missing; otherwise the text set in XAML
        // stays.
        if (!available) NumbersAsDigitsCaption.Text =
            "Unavailable — the number engine didn’t load with this build.";
    }

    void ShowPreview()
    {
        // Chosen from EmailShape, so turning that switch on changes the heard line as well as the
        // result.
        string sample = SampleFor(draft.Style);
        PreviewHeard.Text = $"Heard: “{sample}”";
        // The preview must not be able to take the window down with it.
        try
        {
            string cleaned = DeterministicFormatter.Clean(sample, draft.Style);
            // A blank result and a thrown exception both show a dash instead of an empty line.
            PreviewResult.Text = string.IsNullOrWhiteSpace(cleaned) ? "—" : cleaned;
        }
        catch { PreviewResult.Text = "—"; }
    }

    // --- Save ------------------------------------------------------------------------------

    void ShowSaveState()
    {
        // Save stays disabled until the match names an app.
        bool ready = draft.Match.IsSpecified;
        SaveButton.IsEnabled = ready;
        SaveHint.Text = ready ? "" : "Choose the app this style applies to.";
    }

    void SaveClicked(object sender, RoutedEventArgs e)
    {
        // Repeats the button's enable rule in case the handler runs anyway.
        if (!draft.Match.IsSpecified) return;
        draft.Name = NameBox.Text.Trim();
        // isNew was fixed in the constructor, so a new style is added once and is never upserted.
        if (isNew) styles.Add(draft); else styles.Update(draft);
        DialogResult = true;
        Close();
    }

    void DragBar(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        // DragMove throws InvalidOperationException when the left button is no longer down; a
        // missed drag is simply dropped.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Value holds the enum name that the handlers parse with Enum.TryParse; Label is the text to
    /// display.
    /// </summary>
    sealed record Option(string Value, string Label);
}
