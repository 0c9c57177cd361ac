using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Fenvavik.App;

/// <summary>
/// A little more weight on a notched scroll wheel: every turn glides the page over a fraction of a
/// second instead of stepping it. The trail compounds — another notch adds to where the glide is
/// headed, not to a still-moving page — so a fast spin still covers ground.
///
/// A turn travels about a fifth of the viewport, between 56 and 130 pixels, and settles inside four
/// tenths of a second. Reduced Motion lands every turn in place.
///
/// Nested scrolls: a turn the inner scroll could not answer — list at its end, list that fits — is
/// offered to the enclosing scroll with the same feel, and a list with room of its own claims it.
/// A turn over a dropdown or popup is left alone by every enclosing scroll.
/// </summary>
internal static class SmoothScroll
{
    #region Feel

    private const double NotchFraction = 0.18;
    private const double MinNotch = 56, MaxNotch = 130;

    private const double MinSeconds = 0.14, MaxSeconds = 0.4;
    /// <summary>
    /// 1/2600 s per pixel: a 130 px notch adds 0.05 s, so 0.19 s in all; a glide reaches the 0.4 s
    /// ceiling at about 676 px.
    /// </summary>
    private const double SecondsPerPixel = 1.0 / 2600; // a tenth of a second per 260 px of travel

    #endregion
    #region Animatable plumbing

    /// <summary>
    /// Offset exists only so the glide can be animated: ScrollViewer's VerticalOffset is read-only,
    /// so each animated value is pushed on through ScrollToVerticalOffset.
    /// </summary>
    private static readonly DependencyProperty
        TargetProperty = DependencyProperty.RegisterAttached("Target", typeof(double), typeof(SmoothScroll), new(0.0)),
        GlidingProperty = DependencyProperty.RegisterAttached("Gliding", typeof(bool), typeof(SmoothScroll), new(false)),
        GlideIdProperty = DependencyProperty.RegisterAttached("GlideId", typeof(int), typeof(SmoothScroll), new(0)),
        OffsetProperty = DependencyProperty.RegisterAttached("Offset", typeof(double), typeof(SmoothScroll), new(0.0, OffsetChanged));

    private static void OffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer scroller) scroller.ScrollToVerticalOffset((double)e.NewValue);
    }

    #endregion

    /// <summary>
    /// Turns the glide on for the whole app: install once at startup (the handler attaches per type,
    /// covering every ScrollViewer).
    /// </summary>
    public static void Install() =>
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent, (MouseWheelEventHandler)WheelTurned);

    #region The turn

    private static void WheelTurned(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0 || sender is not ScrollViewer scroller) return;
        // Returning leaves the event unhandled, so other handlers for Ctrl+wheel still receive it.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return; // Ctrl+wheel is not a scroll

        // A turn over a popup, or over an inner scroll that can travel that way itself, is not this
        // scroll's to take.
        if (ClaimedInside(e.OriginalSource as DependencyObject, scroller, e.Delta)) return;

        if (!CanScroll(scroller, e.Delta))
        {
            // A list that cannot travel any further hands the turn to the scroll around it.
            Offer(scroller, e);
            return;
        }

        e.Handled = true;
        Glide(scroller, -Notch(scroller, e.Delta));
    }

    /// <summary>
    /// True when, between where the turn landed and this scroll, there is a popup's root (WPF gives
    /// each popup its own root: ComboBoxes, Popups, menus and tooltips) or an inner scroll that can
    /// travel the way the wheel turned — so the turn does not belong to this scroll.
    /// </summary>
    private static bool ClaimedInside(DependencyObject? hit, ScrollViewer outer, int delta)
    {
        for (var node = hit; node is not null && node != outer; node = Above(node))
        {
            // PopupRoot is internal to WPF, so it is matched by its type name.
            if (node.GetType().Name == "PopupRoot") return true; // the popup's own tree begins

            if (node is ScrollViewer scroller && CanScroll(scroller, delta)) return true;
        }

        return false;
    }

    /// <summary>One step towards the root of the tree: the visual parent where there is one, the
    /// logical parent otherwise.</summary>
    private static DependencyObject? Above(DependencyObject node) =>
        node is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);

    /// <summary>True when the list has somewhere to travel in the turn's direction.</summary>
    private static bool CanScroll(ScrollViewer scroller, int delta)
    {
        // The half-pixel margins absorb fractional layout, so a list a sub-pixel away from its end
        // counts as already there.
        if (scroller.ScrollableHeight <= 0.5) return false;

        var heading = Heading(scroller);
        // A negative delta means a turn towards the user, which moves content down, so it needs
        // room below; a positive delta needs room above.
        return delta <= 0 ? heading < scroller.ScrollableHeight - 0.5 : heading > 0.5;
    }

    /// <summary>Where the scroll is, or where the glide underway is heading.</summary>
    private static double Heading(ScrollViewer scroller) =>
        (bool)scroller.GetValue(GlidingProperty) ? (double)scroller.GetValue(TargetProperty) : scroller.VerticalOffset;

    /// <summary>About a fifth of the viewport per notch, held between 56 and 130 pixels, with the
    /// lower bound capped at half the viewport so a short page still needs two.</summary>
    private static double Notch(ScrollViewer scroller, int delta)
    {
        var per = scroller.ViewportHeight;
        // With a 200 px viewport: 200 × 0.18 = 36, lifted to min(56, 100) = 56. With 1000 px: 180,
        // capped at 130. A standard 120-delta notch multiplies by 1, and high-resolution wheels
        // scale in proportion.
        return Math.Clamp(per * NotchFraction, Math.Min(MinNotch, per * 0.5), MaxNotch) * (delta / 120.0);
    }

    #endregion
    #region The glide

    /// <summary>Glides from the current offset to where the scroll was heading, plus the distance.</summary>
    private static void Glide(ScrollViewer scroller, double distance)
    {
        var from = scroller.VerticalOffset;
        // Adding to Heading rather than the live offset is what makes quick notches compound; the
        // result is clamped to the scrollable range.
        var to = Math.Clamp(Heading(scroller) + distance, 0, scroller.ScrollableHeight);
        // When the target is already within half a pixel of where the page sits, no glide starts,
        // so Gliding and Target keep their last values.
        if (Math.Abs(to - from) < 0.5) return;

        // Each new glide claims the next identity; whatever finishes carrying its own is the latest.
        var id = (int)scroller.GetValue(GlideIdProperty) + 1;
        scroller.SetValue(GlideIdProperty, id);
        scroller.SetValue(TargetProperty, to);
        scroller.SetValue(GlidingProperty, true);

        var glide = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = Motion.Reduced
                ? TimeSpan.Zero
                : TimeSpan.FromSeconds(Math.Clamp(MinSeconds + Math.Abs(to - from) * SecondsPerPixel, MinSeconds, MaxSeconds)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd,
        };

        glide.Completed += (_, _) =>
        {
            // Only the glide that is still the latest ends the gliding; one replaced by a newer glide
            // leaves it in force.
            if ((int)scroller.GetValue(GlideIdProperty) == id) scroller.SetValue(GlidingProperty, false);
        };

        // A new animation takes over from the current one, starting at the present offset, so
        // there is no jump.
        scroller.BeginAnimation(OffsetProperty, glide);
    }

    /// <summary>Stops the glide in place and forgets it — for programmatic jumps that would otherwise fight it.</summary>
    public static void Release(ScrollViewer scroller)
    {
        // The base value is set to where the page sits first, so removing the animation does not
        // fall back to 0 and scroll to the top.
        scroller.SetValue(OffsetProperty, scroller.VerticalOffset);
        scroller.BeginAnimation(OffsetProperty, null);
        scroller.SetValue(GlidingProperty, false);
        // Bumping the identity ensures the Completed handler of a glide still in flight does not
        // match, so it cannot act on a later state.
        scroller.SetValue(GlideIdProperty, (int)scroller.GetValue(GlideIdProperty) + 1);
    }

    /// <summary>Passes the turn to the scroll around this one, as if it had fired there.</summary>
    private static void Offer(ScrollViewer scroller, MouseWheelEventArgs e)
    {
        // Handled is set only after a parent is found, so a scroll that has no parent leaves the
        // turn unhandled.
        if ((VisualTreeHelper.GetParent(scroller) ?? LogicalTreeHelper.GetParent(scroller)) is not UIElement outer) return;

        e.Handled = true;

        // To the enclosing view, which scrolls it or leaves the turn to the page beyond.
        outer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.PreviewMouseWheelEvent,
            Source = scroller,
        });
    }

    #endregion
}
