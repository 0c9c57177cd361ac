/*
 * Shows a transcript that could not be pasted in a non-activating tool window beside the pill and
 * lets it be copied to the clipboard. ShowTranscript resets the texts and button, shows the
 * window, measures it, then places it beside the given pill rectangle. Copy writes the clipboard,
 * switches the texts to a confirmation and starts a timer that dismisses the window. Close, that
 * timer, or the pill's next live phase hide it.
 */
using System.Windows;
using System.Windows.Threading;

namespace Fenvavik.App;

/// <summary>
/// Fallback for a transcript that wasn't pasted. Like the pill, this window never
/// activates: using Copy must not move focus away from the application whose paste
/// just failed.
/// </summary>
public partial class RecoveryWindow : Window
{
    /// <summary>
    /// Pending auto-dismiss after a copy. It is stopped whenever the window is reshown or
    /// dismissed, so an old tick cannot hide a new transcript.
    /// </summary>
    private DispatcherTimer? dismissTimer;
    private string transcript = "";

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x80L;
    private const long WS_EX_NOACTIVATE = 0x08000000L;

    public RecoveryWindow()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(System.EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        // Unlike the pill, this window is not click-through, since its buttons must take clicks,
        // yet it still never activates.
        ex |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new nint(ex));
    }

    public void ShowTranscript(string text, Rect pillFrame)
    {
        dismissTimer?.Stop();
        dismissTimer = null;

        transcript = text;
        TranscriptText.Text = text;
        TitleText.Text = "This wasn’t pasted";
        SubtitleText.Text = "Your last transcript is safe here";
        HintText.Text = "Copy the complete transcript";
        CopyButton.Content = "Copy transcript";
        CopyButton.IsEnabled = true;

        // Ready before first paint, preventing a small resize flash.
        if (!IsVisible) Show();
        // Measures the newly filled text so ActualWidth and ActualHeight are current for
        // positioning.
        UpdateLayout();
        PositionBeside(pillFrame);
    }

    public void Dismiss()
    {
        dismissTimer?.Stop();
        dismissTimer = null;
        Hide();
    }

    private void PositionBeside(Rect pillFrame)
    {
        var work = SystemParameters.WorkArea;
        var gap = 10d;
        var width = ActualWidth;
        var height = ActualHeight;

        var left = pillFrame.Right + gap;
        var top = pillFrame.Top + (pillFrame.Height - height) / 2;
        // Prefers the right of the pill. If that would come within 8 units of the work area's
        // right edge, the window flips to the pill's left.
        if (left + width > work.Right - 8) left = pillFrame.Left - width - gap;
        // Both clamps keep an 8-unit margin. The Max guards against a window larger than the work
        // area, whose upper bound would otherwise fall below the lower one and make Math.Clamp
        // throw.
        left = Math.Clamp(left, work.Left + 8, Math.Max(work.Left + 8, work.Right - width - 8));
        top = Math.Clamp(top, work.Top + 8, Math.Max(work.Top + 8, work.Bottom - height - 8));
        Left = left;
        Top = top;
    }

    private void CopyClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(transcript)) return;
        try
        {
            Clipboard.SetText(transcript);
            TitleText.Text = "Copied to clipboard";
            SubtitleText.Text = "Press Ctrl+V wherever you want it";
            HintText.Text = "Ready to paste";
            CopyButton.Content = "Copied";
            // The disabled "Copied" button and a 1.4 s timer give a visible confirmation before
            // the window hides itself.
            CopyButton.IsEnabled = false;
            dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
            dismissTimer.Tick += (_, _) => Dismiss();
            dismissTimer.Start();
        }
        catch
        {
            // After any clipboard failure, the transcript and button stay as they were and no
            // timer starts, so Copy can be tried again.
            TitleText.Text = "Couldn’t access the clipboard";
            SubtitleText.Text = "Try Copy transcript again";
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Dismiss();
}
