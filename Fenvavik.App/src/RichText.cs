/*
 * Attached property that rebuilds a TextBlock's Inlines whenever its StyleRun list changes. Old
 * inlines are cleared first and each run becomes one Run. Accented runs get a foreground brush
 * from application resources plus a translucent background. Non-TextBlock targets are ignored, and
 * a null list leaves the block empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Fenvavik.App;

/// <summary>
/// Binds a list of <see cref="StyleRun"/> to a TextBlock's Inlines.
///
/// An accented run gets the accent colour on a light wash.
/// </summary>
public static class RichText
{
    public static readonly DependencyProperty RunsProperty =
        DependencyProperty.RegisterAttached(
            "Runs", typeof(IReadOnlyList<StyleRun>), typeof(RichText),
            new PropertyMetadata(null, RunsChanged));

    public static void SetRuns(DependencyObject target, IReadOnlyList<StyleRun> value) =>
        target.SetValue(RunsProperty, value);

    public static IReadOnlyList<StyleRun>? GetRuns(DependencyObject target) =>
        (IReadOnlyList<StyleRun>?)target.GetValue(RunsProperty);

    private static Brush? accent, wash; // frozen once; looked up after the theme merges

    private static void RunsChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not TextBlock block) return;
        block.Inlines.Clear();
        if (e.NewValue is not IReadOnlyList<StyleRun> runs) return;
        // Both brushes are cached on first use, so the resource must already be loaded by then,
        // and later resource changes are not picked up.
        accent ??= (Brush)System.Windows.Application.Current.FindResource("ForestBright");
        if (wash == null)
        {
            // Alpha 31 of 255 makes the wash about 12% opaque; it is frozen so the one shared
            // instance is immutable.
            var fill = new SolidColorBrush(Color.FromArgb(31, 40, 94, 72));
            fill.Freeze();
            wash = fill;
        }

        foreach (var run in runs)
        {
            var inline = new System.Windows.Documents.Run(run.Text);
            if (run.Accent)
            {
                inline.Foreground = accent;
                inline.Background = wash;
            }
            block.Inlines.Add(inline);
        }
    }
}
