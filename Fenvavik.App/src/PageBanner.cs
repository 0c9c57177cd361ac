/*
 * Declares a ContentControl with two string dependency properties, Title and Subtitle, that styles
 * or bindings can read. Both default to an empty string rather than null, and the CLR wrappers
 * only forward to GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace Fenvavik.App;

/// <summary>A content control with a title and subtitle for the top of a page.</summary>
public class PageBanner : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register("Title", typeof(string), typeof(PageBanner),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register("Subtitle", typeof(string), typeof(PageBanner),
            new PropertyMetadata(string.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }
}
