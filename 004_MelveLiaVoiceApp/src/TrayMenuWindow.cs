using System.Runtime.InteropServices;
using MelveLia.Voice.App.Win32;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Insert;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace MelveLia.Voice.App;

/// <summary>
/// The tray icon's right-click menu. A flyout needs a XAML root to open from, and the tray has
/// none, so this window is that root: one pixel at the pointer, shown while its menu is open and
/// hidden as soon as the menu closes. The menu itself is <see cref="AppMenuFlyout.Build"/>, built
/// afresh on each open so its rows read the state of that moment, and kept dismissable by
/// <see cref="MenuLightDismiss"/>.
/// </summary>
public sealed class TrayMenuWindow : Window
{
    private readonly Grid _anchor = new() { Background = new SolidColorBrush(Colors.Transparent) };
    private Flyout? _menu;
    private bool _quit;

    public TrayMenuWindow()
    {
        Title = "MelveLia Voice menu";
        Content = _anchor;
        AppWindow.SetPresenter(OverlappedPresenter.CreateForContextMenu());
        AppWindow.IsShownInSwitchers = false;
        AppWindow.Closing += OnClosing;
        // Dictation must not type into the menu's host.
        InsertGuard.BlockWindow(WindowNative.GetWindowHandle(this));
    }

    internal void ShowAtCursor()
    {
        if (_quit || !GetCursorPos(out var pointer)) return;
        // An open menu is replaced, so its rows never show a state from an earlier click.
        _menu?.Hide();
        var hwnd = WindowNative.GetWindowHandle(this);
        var area = DisplayArea.GetFromPoint(new PointInt32(pointer.X, pointer.Y), DisplayAreaFallback.Nearest).WorkArea;
        // The menu opens away from the screen edge the tray sits on: above a pointer in the lower
        // half, leftward from one in the right half.
        var above = pointer.Y > area.Y + area.Height / 2;
        var leftward = pointer.X > area.X + area.Width / 2;
        var placement = above
            ? (leftward ? FlyoutPlacementMode.TopEdgeAlignedRight : FlyoutPlacementMode.TopEdgeAlignedLeft)
            : (leftward ? FlyoutPlacementMode.BottomEdgeAlignedRight : FlyoutPlacementMode.BottomEdgeAlignedLeft);
        var gap = (int)Math.Round(AppMenuFlyout.Gap * VoiceDialogChrome.Scale(this));
        AppWindow.MoveAndResize(new RectInt32(pointer.X, above ? pointer.Y - gap : pointer.Y + gap, 1, 1));
        AppWindow.Show(true);
        Activate();
        // The tray click left another app in front; the menu's keyboard needs this window there.
        SetForegroundWindow(hwnd);

        var menu = AppMenuFlyout.Build(AppMenuSurface.Tray, placement);
        menu.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_menu, menu)) return;
            _menu = null;
            Retire();
        };
        _menu = menu;
        if (_anchor.XamlRoot is not null)
        {
            Open(menu);
            return;
        }
        // The first show: the anchor has no XAML root until its first layout.
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            _anchor.Loaded -= OnLoaded;
            if (ReferenceEquals(_menu, menu)) Open(menu);
        }
        _anchor.Loaded += OnLoaded;
    }

    private void Open(Flyout menu)
    {
        try
        {
            menu.ShowAt(_anchor);
            MenuLightDismiss.Arm(menu, DispatcherQueue);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("tray menu open", ex);
            _menu = null;
            Retire();
        }
    }

    private void Retire()
    {
        if (_quit) return;
        try { AppWindow.Hide(); }
        catch (Exception ex) { VoiceLog.Write("tray menu hide", ex); }
    }

    internal void DestroyForQuit()
    {
        // Set before Close so OnClosing lets it through.
        _quit = true;
        try { _menu?.Hide(); }
        catch (Exception) { }
        _menu = null;
        InsertGuard.UnblockWindow(WindowNative.GetWindowHandle(this));
        Close();
    }

    /// <summary>Alt+F4 on the host only closes the menu; the window is reused on the next click.</summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quit) return;
        args.Cancel = true;
        _menu?.Hide();
        Retire();
    }

    ////////////////////////////
    // Win32

    private struct Point { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
