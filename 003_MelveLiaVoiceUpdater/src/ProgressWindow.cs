/*
 * Builds the updater's borderless, topmost progress window from a XAML string assembled at
 * runtime, then drives a headline, a body text and a thin progress bar from the updater's stages.
 * A 40 ms DispatcherTimer, started when the window loads, eases the bar's fraction toward the
 * current stage's target and repaints it. Show swaps the texts and the target, and for a result
 * stage it jumps the bar to full. Show, LayOut and the timer touch WPF objects, so they must run
 * on the window's dispatcher thread. LayOut and Capture size and render the window without showing
 * it, to produce a bitmap of one stage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MelveLia.Voice.Updater;

// The window the user sees. Built from XAML in code so the updater stays one
// exe with no resources beside it; the only file next to it is the badge,
// which is optional.
internal sealed class ProgressWindow
{
    public Window Window { get; }
    private readonly TextBlock _headline;
    private readonly TextBlock _body;
    private readonly Canvas _track;
    private readonly Rectangle _fill;
    private readonly DispatcherTimer _ease;
    /// <summary>
    /// _pct is the drawn fraction of the track, from 0 to 1. It starts at 0.04 so a sliver shows
    /// before the first tick, while _target starts at the closing target.
    /// </summary>
    private double _pct = 0.04;
    private double _target = UpdaterText.ClosingTarget;

    public ProgressWindow(string badgePath)
    {
        // The FindName lookups depend on the x:Name values written in Xaml. If a name is changed
        // there, the matching field here is left null.
        Window = (Window)XamlReader.Parse(Xaml(badgePath));
        _headline = (TextBlock)Window.FindName("Headline");
        _body = (TextBlock)Window.FindName("Body");
        _track = (Canvas)Window.FindName("Track");
        _fill = (Rectangle)Window.FindName("ProgressFill");
        _ease = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _ease.Tick += (_, _) => Step();
        // The timer starts only once the window has loaded, and it stops on close so no tick runs
        // against a closed window.
        Window.Loaded += (_, _) => _ease.Start();
        Window.Closed += (_, _) => _ease.Stop();
    }

    public void Show(UpdaterStage stage)
    {
        _headline.Text = UpdaterText.Headline(stage);
        _body.Text = UpdaterText.Body(stage);
        _target = UpdaterText.Target(stage);
        // No waiting at the end: the bar is full the moment there is a result.
        if (stage == UpdaterStage.Updated || stage == UpdaterStage.Failed)
        {
            // Stopping the timer freezes the bar at full. Later Show calls still change the text
            // and target, but nothing restarts the easing.
            _pct = 1.0;
            _ease.Stop();
            Paint();
        }
    }

    // Size and lay out without showing, for the look-and-feel harness.
    public void LayOut(double pct)
    {
        // Measure and Arrange at the window's fixed 400 by 280 size give the track a real
        // ActualWidth before Paint runs, because the window is never shown.
        _pct = pct;
        var root = (FrameworkElement)Window.Content;
        root.Measure(new Size(Window.Width, Window.Height));
        root.Arrange(new Rect(0, 0, Window.Width, Window.Height));
        Paint();
        root.UpdateLayout();
    }

    private void Step()
    {
        // Each tick closes 4.5% of the remaining gap. For example, from 0.12 toward 0.90 the next
        // value is 0.12 + 0.78 × 0.045 ≈ 0.155, so the bar slows as it nears the target and never
        // quite reaches it.
        _pct = UpdaterText.EaseToward(_pct, _target, UpdaterText.EaseRate);
        Paint();
    }

    private void Paint()
    {
        // Before layout ActualWidth is 0, so any width under 8 falls back to 320. The fill is kept
        // at least 6 wide so the bar never disappears.
        double w = _track.ActualWidth;
        if (w < 8)
            w = 320;
        _fill.Width = Math.Max(6, w * _pct);
    }

    /// <summary>
    /// Turns "#RRGGBB" into "#FFRRGGBB", a fully opaque ARGB colour string. It expects a leading
    /// '#'.
    /// </summary>
    private static string Argb(string hex) => "#FF" + hex.Substring(1);

    private static string Xaml(string badgePath)
    {
        string bg = Argb("#0B120E"), card = Argb("#1A2620"), line = Argb("#2A352E");
        string text = Argb("#EEF3F0"), muted = Argb("#A6B1AB");
        string accent = Argb("#52B78A"), accentDim = Argb("#1C3A2C");
        // An absent badge must not be a blank space.
        string badge = string.IsNullOrEmpty(badgePath)
            ? ""
            : "<Image Width='18' Height='18' Margin='0,0,8,0' Source='"
              + SecurityElementEscape(new Uri(badgePath).AbsoluteUri) + "' />";
        // WindowStyle None with AllowsTransparency and a transparent background makes the rounded
        // outer Border the visible edge. ShowActivated False keeps the window from taking focus.
        // The initial headline and body are the Closing stage's text, matching the starting
        // target.
        return
            "<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'"
            + " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'"
            + " Title='MelveLia Voice' Width='400' Height='280'"
            + " WindowStyle='None' AllowsTransparency='True' Background='Transparent'"
            + " ResizeMode='NoResize' WindowStartupLocation='CenterScreen' Topmost='True'"
            + " ShowInTaskbar='True' ShowActivated='False'>"
            + "<Border Background='" + bg + "' BorderBrush='" + line + "' BorderThickness='1' CornerRadius='8'>"
            + "<DockPanel>"
            + "<StackPanel DockPanel.Dock='Top' Orientation='Horizontal' Height='40' Margin='14,0,0,0'>"
            + badge
            + "<TextBlock Text='MelveLia Voice' FontSize='13' FontWeight='SemiBold' Foreground='" + text + "' VerticalAlignment='Center'/>"
            + "</StackPanel>"
            + "<Border Margin='16,4,16,16' Padding='18,16' Background='" + card
            + "' BorderBrush='" + line + "' BorderThickness='1' CornerRadius='12'>"
            + "<StackPanel>"
            + "<TextBlock x:Name='Headline' Text='" + UpdaterText.Headline(UpdaterStage.Closing)
            + "' FontSize='18' FontWeight='SemiBold' Foreground='" + text + "'/>"
            + "<Canvas x:Name='Track' Height='4' ClipToBounds='True' Margin='0,16,0,12' Background='" + accentDim + "'>"
            + "<Rectangle x:Name='ProgressFill' Width='8' Height='4' Fill='" + accent + "'/>"
            + "</Canvas>"
            + "<TextBlock x:Name='Body' TextWrapping='Wrap' FontSize='13' Foreground='" + muted
            + "' Text='" + UpdaterText.Body(UpdaterStage.Closing) + "'/>"
            + "</StackPanel></Border></DockPanel></Border></Window>";
    }

    private static string SecurityElementEscape(string s) =>
        System.Security.SecurityElement.Escape(s) ?? "";

    public static BitmapSource Capture(ProgressWindow w)
    {
        var root = (FrameworkElement)w.Window.Content;
        // Renders at 96 DPI, so the bitmap is exactly 400 by 280 pixels. LayOut must run first, or
        // the elements have no size to draw.
        var rtb = new RenderTargetBitmap(
            (int)w.Window.Width, (int)w.Window.Height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        return rtb;
    }
}
