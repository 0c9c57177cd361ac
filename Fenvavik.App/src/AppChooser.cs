using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Fenvavik.Core.Personalization;

namespace Fenvavik.App;

/// <summary>
/// Picks the program a context targets — a field that opens a searchable list of the programs
/// dictated into, open now and installed.
///
/// It resolves to the executable rather than a path, because a path goes stale when the program is
/// reinstalled and every switch to it shows an "add this to Fenvavik" card forever.
/// </summary>
public partial class AppChooser : UserControl
{
    private AppCatalog? catalog;
    private string? selected;

    public string? SelectedExecutable => selected;

    public event EventHandler? AppChosen;

    public AppChooser()
    {
        InitializeComponent();
        ShowField();
    }

    internal void Attach(AppCatalog source)
    {
        catalog = source;
        ShowField();
    }

    public void ShowSelection(string? executable)
    {
        // The stored value goes through the same normalisation as user input, so programmatic
        // selections and typed ones match the same catalog entries.
        selected = TargetContext.ExecutableFromUserInput(executable);
        ShowField();
    }

    private void ShowField()
    {
        if (selected == null)
        {
            FieldIcon.Visibility = Visibility.Collapsed;
            FieldText.Text = "Choose an app…";
            FieldText.SetResourceReference(ForegroundProperty, "Muted");
            return;
        }

        // Before Attach the catalog is null, so the field shows the name without an icon; Attach
        // calls ShowField again to add it.
        var icon = catalog?.IconFor(selected);
        FieldIcon.Source = icon;
        FieldIcon.Visibility = icon == null ? Visibility.Collapsed : Visibility.Visible;

        var name = TargetContext.DisplayName(selected);
        // Same labelling rule as Entry.Label, so the field reads like the row that was picked.
        FieldText.Text = name.Equals(selected, StringComparison.OrdinalIgnoreCase)
            ? selected : name + "  ·  " + selected;
        FieldText.SetResourceReference(ForegroundProperty, "Ink");
    }

    // === the dropdown ===

    private void FieldClicked(object sender, RoutedEventArgs e)
    {
        // A second click on the field closes the list instead of reopening it.
        if (DropDown.IsOpen) { DropDown.IsOpen = false; return; }

        // Clearing the text raises SearchTyped, which also refreshes; Refresh is called anyway in
        // case the text was already empty and no change fires.
        SearchBox.Text = "";
        Refresh();
        DropDown.IsOpen = true;

        // Focus the search box once the popup has had a chance to show.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            new Func<bool>(SearchBox.Focus));
    }

    private void DropClosed(object? sender, EventArgs e)
    {
        // Closed by a click on the field: hand focus back to it.
        if (Field.IsMouseOver) Field.Focus();
    }

    private void SearchTyped(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
    }

    private void Refresh()
    {
        if (catalog == null) return;

        var rows = catalog.Search(SearchBox.Text).ToList();

        // A new view is built each refresh so grouping by Group follows the freshly ranked order.
        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AppCatalog.Entry.Group)));

        Results.ItemsSource = view;
        // The first row is preselected so Enter commits the best match without arrowing down.
        Results.SelectedIndex = rows.Count > 0 ? 0 : -1;
        if (rows.Count > 0) Results.ScrollIntoView(rows[0]);

        Results.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Empty.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        // The note shows only when every result is one of the other programs, that is when nothing
        // matched among the programs dictated into, open now or installed for dictation.
        FallbackNote.Visibility = rows.Count > 0 && rows.All(r => r.Tier == AppTier.Other)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Up and Down are handled on the search box so the caret stays in the text while the
            // selection moves.
            case Key.Down:   Move(+1); e.Handled = true; break;
            case Key.Up:     Move(-1); e.Handled = true; break;
            case Key.Enter:  Commit(); e.Handled = true; break;
            case Key.Escape: DropDown.IsOpen = false; e.Handled = true; break;
        }
    }

    private void ResultsKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:  Commit(); e.Handled = true; break;
            case Key.Escape: DropDown.IsOpen = false; e.Handled = true; break;
        }
    }

    private void Move(int delta)
    {
        var count = Results.Items.Count;
        if (count == 0) return;

        // Clamped at both ends: Up on the first row and Down on the last do nothing instead of
        // wrapping.
        var index = Math.Clamp(Results.SelectedIndex + delta, 0, count - 1);
        Results.SelectedIndex = index;
        Results.ScrollIntoView(Results.Items[index]);
    }

    private void ResultClicked(object sender, MouseButtonEventArgs e)
    {
        // Only clicks that land inside a row commit; clicks on group headers or the scrollbar are
        // ignored.
        if (ItemsControl.ContainerFromElement(Results, (DependencyObject)e.OriginalSource) is not ListBoxItem) return;

        Commit();
        e.Handled = true;
    }

    private void Commit()
    {
        if (Results.SelectedItem is not AppCatalog.Entry entry) return;

        DropDown.IsOpen = false;
        // Only the executable is stored, not the path, so the choice survives a reinstall.
        selected = entry.Executable;
        ShowField();
        // Raised after the field is updated, so handlers reading SelectedExecutable see the new
        // value.
        AppChosen?.Invoke(this, EventArgs.Empty);
    }
}
