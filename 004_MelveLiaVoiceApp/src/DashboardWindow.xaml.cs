using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.App.Views;
using MelveLia.Voice.App.Win32;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Hook;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.Wake;
using WinRT.Interop;

namespace MelveLia.Voice.App;

// The dashboard window. An in-app left rail and content inside one themed window.
public sealed partial class DashboardWindow : Window
{
    private const double CaptionHeight = 36;
    private const int DefaultWidthDips = 1080;
    private const int DefaultHeightDips = 720;

    private readonly HomePage _home = new();
    private readonly HistoryPage _history = new();
    // Vocabulary and Actions are hubs now: two tools each, chosen by a pill at the
    // top. The old Snippets / Packs pages keep their names and live inside.
    private readonly TabHostPage _vocabulary = new("Vocabulary", "Dictionary", ("dictionary", "Dictionary", new DictionaryPage()), ("snippets", "Snippets", new SnippetsPage()));
    private readonly TabHostPage _actions = new("Voice actions", "Terminal", ("commands", "Commands", new CommandsPage()), ("packs", "App packs", new PacksPage()));
    private readonly SettingsPage _settings = new();
    private readonly TryItPage _tryIt = new();
    private readonly TranscribePage _transcribe = new();
    private readonly PageColorBackdrop _backdrop;
    private readonly ToggleButton[] _nav;
    private bool _quit;
    private string _modeStamp = "";
    private bool _updatingTitleBar;
    private bool _applyingHit;
    private readonly DispatcherQueueTimer _modeTick;
    private readonly Windows.UI.ViewManagement.UISettings _ui = new();
    // The Text size the window was last laid out for.
    private double _textScale = 1;

    // Cache once, not per tick.
    private double _rasterScale;
    private bool _rail;

    public DashboardWindow()
    {
        InitializeComponent();
        _textScale = ReadTextScale();
        Title = "MelveLia Voice";
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        _backdrop = new PageColorBackdrop(VoiceDialogChrome.Page);
        try { SystemBackdrop = _backdrop; }
        catch (Exception ex) { VoiceLog.Write("SystemBackdrop", ex); }

        ApplyIcon();
        TryResize();
        TryStyleTitleBar();
        // Close button hides; the process stays alive in the tray.
        AppWindow.Closing += OnAppWindowClosing;
        AppWindow.Changed += OnAppWindowChanged;
        Activated += (_, _) => { UpdateTitleBarPadding(); SyncModeTick(); };

        _nav = new[] { NavHome, NavHistory, NavVocabulary, NavTryIt, NavTranscribe, NavActions, NavSettings };
        Controls.TextScaleCatchUp.Attach(_home, "home");
        Controls.TextScaleCatchUp.Attach(_history, "history");
        Controls.TextScaleCatchUp.Attach(_settings, "settings");
        ContentFrame.Content = _home;

        // Mode now is the one signpost in the chrome. Every 400 ms while the window is
        // up: settles, watcher flaps and hints resolving on first focus all land within it.
        VoiceConfig.Changed += OnModeSourceChanged;
        var watcher = ForegroundWatcher.Current;
        if (watcher is not null)
        {
            watcher.Changed += OnModeSourceChanged;
        }
        _modeTick = DispatcherQueue.CreateTimer();
        _modeTick.Interval = TimeSpan.FromMilliseconds(400);
        _modeTick.Tick += (_, _) => { ApplyInsertMode(); OnTextScaleMaybeChanged(); SyncModeTick(); };
        _modeTick.Start();
        ApplyInsertMode();
        UpdateTitleBarPadding();

        // Windows notifies the moment the user changes Text size; apply on that, and keep the
        // tick above as the backstop, because one missed notification would otherwise leave
        // the window laid out for the size the user left.
        try { _ui.TextScaleFactorChanged += (_, _) => { VoiceLog.Write("text scale event"); UiQueue.Post(DispatcherQueue, OnTextScaleMaybeChanged); }; }
        catch (Exception ex) { VoiceLog.Write("text scale watch", ex); }

        // The rail earns its width only when the text has stopped fitting in it.
        RootGrid.SizeChanged += (_, _) => ApplyForm();
        RootGrid.Loaded += (_, _) =>
        {
            var root = RootGrid.XamlRoot;
            if (root is not null)
            {
                _rasterScale = root.RasterizationScale;
                root.Changed += OnXamlRootChanged;
            }
            ApplyForm();
        };
    }

    private double ReadTextScale()
    {
        try { return DashboardLayout.Clamp(_ui.TextScaleFactor); }
        catch (Exception) { return 1; }
    }

    private void OnTextScaleMaybeChanged()
    {
        if (_quit) { return; }
        var observed = ReadTextScale();
        // The scale is a double read back from the system, so a change smaller than 0.001 counts
        // as equal. Without that, the 400 ms tick could relayout and log over rounding noise.
        if (Math.Abs(observed - _textScale) < 0.001) { return; }
        VoiceLog.Write("dashboard text scale " + _textScale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            + " -> " + observed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        _textScale = observed;
        // The floor is applied before the form because it may resize the window. That resize fires
        // SizeChanged, which calls ApplyForm again at the new width.
        ApplyWindowFloor();
        ApplyForm();
    }

    // Dragging across monitors at different DPI changes the raster scale; the width floor
    // follows it so the window is sized for the monitor it is on.
    private void OnXamlRootChanged(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args)
    {
        var now = sender.RasterizationScale;
        // XamlRoot.Changed also fires for size and visibility changes. Only a raster-scale change
        // should move the floor.
        if (Math.Abs(now - _rasterScale) < 0.001) { return; }
        _rasterScale = now;
        ApplyWindowFloor();
    }

    private void ApplyForm()
    {
        var width = RootGrid.ActualWidth;
        // Before the first layout ActualWidth is 0, and no rail decision can be made from it.
        // Loaded and SizeChanged call this again once a width exists.
        if (width <= 0) { return; }
        var rail = DashboardLayout.IsRail(width, _textScale);
        NavColumn.Width = new Microsoft.UI.Xaml.GridLength(DashboardLayout.NavWidth(rail, _textScale));
        // SetRail rebuilds the labels, tooltips and search controls and logs each time. It runs
        // only when the form actually flips, not on every resize.
        if (rail != _rail) { _rail = rail; SetRail(rail); }
        // In the rail the search panel opens from the flyout rather than the top bar, so the top
        // padding grows with text size. At a Text size of 1.5 the padding is 8 + 108 = 116.
        SearchPanel.Padding = new Thickness(28, rail ? 8.0 + 72.0 * _textScale : 8, 28, 28);
        _settings.SetTextScale(_textScale);
        _home.SetTextScale(_textScale);
    }

    private void SetRail(bool rail)
    {
        foreach (var nav in _nav)
        {
            // This expects each nav button's content to be a Grid with an icon at index 0 and a
            // TextBlock label at index 1. A button with any other content keeps its label and only
            // has its alignment changed.
            if (nav.Content is Grid grid && grid.Children.Count > 1 && grid.Children[1] is TextBlock label)
            {
                label.Visibility = rail ? Visibility.Collapsed : Visibility.Visible;
                grid.ColumnSpacing = rail ? 0 : 10;
                // The label's text becomes the tooltip in the rail because the label is collapsed
                // there. Passing null removes the tooltip in labeled form.
                ToolTipService.SetToolTip(nav, rail ? label.Text : null);
            }
            nav.HorizontalContentAlignment = rail ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        }
        DashSearchGrid.Visibility = rail ? Visibility.Collapsed : Visibility.Visible;
        RailSearchButton.Visibility = rail ? Visibility.Visible : Visibility.Collapsed;
        // Leaving the rail hides the flyout so it does not float over a layout that now shows the
        // inline search box.
        if (!rail) { RailSearchFlyout.Hide(); }
        var labeledOnly = rail ? Visibility.Collapsed : Visibility.Visible;
        ModeNowCaption.Visibility = labeledOnly;
        ModeNowLabel.Visibility = labeledOnly;
        ModeNowApp.Visibility = labeledOnly;
        // When labeled, the icon sits ahead of the label and the pair centers in the pill;
        // in the rail the icon is the whole readout and there is nothing to be biased against.
        ModeNowIcon.Em = rail ? 0 : ModeNowLabel.FontSize;
        ModeNowButton.Padding = rail ? new Thickness(4, 10, 4, 10) : new Thickness(10);
        VoiceLog.Write("dashboard rail " + (rail ? "on" : "off"));
    }

    private void RailSearchFlyout_Opened(object sender, object e)
    {
        RailSearchBox.Focus(FocusState.Programmatic);
    }

    internal void DestroyForQuit()
    {
        // _quit must be set before Close() so that OnAppWindowClosing lets this close go through
        // instead of hiding to the tray.
        _quit = true;
        try { _modeTick.Stop(); }
        catch (Exception) { }
        try { _tryIt.Leave(); }
        catch (Exception ex) { VoiceLog.Write("try-it leave on quit", ex); }
        // The config and watcher events are unsubscribed here, in the same way they were
        // subscribed in the constructor. Otherwise they would keep calling into a closed window.
        VoiceConfig.Changed -= OnModeSourceChanged;
        var watcher = ForegroundWatcher.Current;
        if (watcher is not null)
        {
            watcher.Changed -= OnModeSourceChanged;
        }
        Close();
    }

    // Restore from tray shows this window again (taskbar via IsShownInSwitchers).
    internal void BringToFront()
    {
        try
        {
            XamlLifetime.Restore(this);
            AppWindow?.Show();
            if (AppWindow?.Presenter is OverlappedPresenter op)
            {
                op.Restore();
            }
            if (AppWindow is not null)
            {
                AppWindow.IsShownInSwitchers = true;
            }
            WindowTransitions.Set(WindowNative.GetWindowHandle(this), true);
        }
        catch (Exception) { }

        Activate();
        try { SetForegroundWindow(WindowNative.GetWindowHandle(this)); }
        catch (Exception) { }
        UpdateTitleBarPadding();
        // The insets read right away may still be stale while the window is being restored. A
        // second pass after the current dispatcher work picks up the settled values.
        UiQueue.Post(DispatcherQueue, UpdateTitleBarPadding);
        SyncModeTick();
        SyncTryIt();
        VoiceLog.Write("dashboard shown");
    }

    // Model install prompt: Yes switches dictation to the new model.
    internal async Task<bool> AskSwitchEngine(AsrModel model)
    {
        try
        {
            var dlg = new ContentDialog
            {
                Title = NoticeName.Quote(model.Title, "Engine") + " is ready",
                Content = "Download complete. Switch dictation to this engine?",
                PrimaryButtonText = "Switch",
                CloseButtonText = "Not now",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };
            return await dlg.ShowAsync() == ContentDialogResult.Primary;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("switch prompt", ex);
            return false;
        }
    }

    internal void ChooseTranscribeFiles()
    {
        _transcribe.ChooseFiles();
    }

    internal void HideToTray()
    {
        // Settle before the window goes, not after.
        WindowTransitions.Set(WindowNative.GetWindowHandle(this), false);
        XamlLifetime.HideOrRetreat(this, "dashboard", true);
        SyncModeTick();
        SyncTryIt();
    }

    // Try it is entered only while its page is showing in an open window.
    private void SyncTryIt()
    {
        // Three conditions are checked: the window is not quitting, Try it is the current page,
        // and the window is visible and not retreated. Any other state calls Leave, so calling
        // this extra times is expected.
        if (!_quit && ReferenceEquals(ContentFrame.Content, _tryIt) && IsOpen())
        {
            _tryIt.Enter(WindowNative.GetWindowHandle(this));
        }
        else
        {
            _tryIt.Leave();
        }
    }

    private bool IsOpen()
    {
        try
        {
            var appWindow = AppWindow;
            return appWindow is not null && appWindow.IsVisible && !XamlLifetime.IsRetreated(appWindow);
        }
        catch (Exception) { return false; }
    }

    // The tick's only job is noticing that the foreground app changed. Reading the watcher
    // every 400ms whether or not anyone can see the answer is a crash surface on a live input
    // path, for nothing: while hidden, focus-matched rules are already inert in dictation.
    private void SyncModeTick()
    {
        // The timer runs only while the window is visible, not retreated and not minimized.
        // Starting it re-reads the mode at once so the readout is not up to 400 ms old.
        var want = !_quit && IsOnScreen();
        try
        {
            if (want && !_modeTick.IsRunning)
            {
                _modeTick.Start();
                ApplyInsertMode();
            }
            else if (!want && _modeTick.IsRunning)
            {
                _modeTick.Stop();
            }
        }
        catch (Exception) { }
    }

    // Visible and not minimized. A minimized window need not poll the foreground.
    private bool IsOnScreen()
    {
        try
        {
            var appWindow = AppWindow;
            if (appWindow is null || !appWindow.IsVisible || XamlLifetime.IsRetreated(appWindow)) { return false; }
            return appWindow.Presenter is not OverlappedPresenter op || op.State != OverlappedPresenterState.Minimized;
        }
        catch (Exception) { return true; }
    }

    private void ModeNow_Click(object sender, RoutedEventArgs e)
    {
        OpenPage("modes");
    }

    // Engine switch / omission save / mode edit: move the signpost now, not on the next tick.
    private void OnModeSourceChanged(object? sender, EventArgs e)
    {
        // Config and foreground-watcher events can arrive off the UI thread. Controls may only be
        // touched on the dispatcher thread.
        if (DispatcherQueue.HasThreadAccess)
        {
            ApplyInsertModeIfShown();
            return;
        }
        UiQueue.Post(DispatcherQueue, ApplyInsertModeIfShown);
    }

    private void ApplyInsertModeIfShown()
    {
        // The readout updates from events only while the tick is running, that is, while the
        // window is on screen.
        if (_modeTick.IsRunning) { ApplyInsertMode(); }
    }

    private void ApplyInsertMode()
    {
        if (_quit) { return; }
        var snapshot = InsertModeChrome.Current(null);
        var stamp = snapshot.Id + "\n" + snapshot.Process;
        // The readout depends only on the mode id and the focused process. An unchanged pair skips
        // the brush lookup and control writes on each 400 ms tick.
        if (stamp == _modeStamp) { return; }
        _modeStamp = stamp;
        var brush = ThemeBrushes.Get(snapshot.BrushKey);
        ModeNowLabel.Text = snapshot.ShortLabel;
        ModeNowApp.Text = snapshot.Process.Length > 0 ? snapshot.Process : "No app focused";
        ModeNowIcon.Icon = snapshot.Icon;
        ModeNowIcon.Foreground = brush;
        ModeNowAccent.Background = brush;
        var admin = snapshot.Id == "admin";
        // The admin mode's hint is shown alone, without the pointer to Modes.
        var hint = admin ? snapshot.Hint : snapshot.Hint + ". Open Modes to change.";
        ToolTipService.SetToolTip(ModeNowButton, hint);
        AutomationProperties.SetName(ModeNowButton,
            "Current insert mode, " + snapshot.ShortLabel + (snapshot.Process.Length > 0 ? ", " + snapshot.Process : ""));
    }

    // From the fixer's card: this window, this page, this section scrolled open.
    internal void RevealSetting(string section, string? rowId)
    {
        OpenPage("settings");
        _settings.Reveal(section, rowId);
    }

    internal void OpenPage(string tag)
    {
        // Tags for a tool inside a hub are checked first. The matching hub opens through its rail
        // button, and then its inner tab is picked. Vocabulary wins if both hubs claim the tag.
        if (_vocabulary.Has(tag) || _actions.Has(tag))
        {
            var host = _vocabulary.Has(tag) ? _vocabulary : _actions;
            OpenPage(ReferenceEquals(host, _vocabulary) ? "vocabulary" : "actions");
            host.Select(tag); return;
        }
        if (string.Equals(tag, "modes", StringComparison.OrdinalIgnoreCase))
        {
            RevealSetting("cleanup", "RowModes");
            return;
        }
        // Home's shortcut tile and the access-denied card's Open Settings land here:
        // the rebind settings, not the old dictation shortcut the app no longer has.
        if (string.Equals(tag, "shortcuts", StringComparison.OrdinalIgnoreCase))
        {
            RevealSetting("shortcuts", null);
            return;
        }
        foreach (var nav in _nav)
        {
            if (string.Equals(nav.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                // A synthetic click reuses the whole navigation path, including checking the
                // toggles, Try it sync and closing the search. A tag that matches no button does
                // nothing.
                Nav_Click(nav, new RoutedEventArgs());
                return;
            }
        }
    }

    // One rail button for Vocabulary, one for Actions. Which tool is open is each
    // hub's own memory, so switching away and back lands where you left it.
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton button) { return; }
        // A ToggleButton flips its own state on click. Forcing it to true keeps a second click on
        // the current page from unchecking it.
        button.IsChecked = true;
        foreach (var nav in _nav)
        {
            if (nav != button) { nav.IsChecked = false; }
        }
        // Entering Settings always opens on its page list, not deep inside a category.
        if (string.Equals(button.Tag as string, "settings", StringComparison.OrdinalIgnoreCase))
        {
            _settings.ShowSections();
        }
        ContentFrame.Content = (button.Tag as string) switch
        {
            "history" => _history,
            "vocabulary" => _vocabulary,
            "tryit" => _tryIt,
            "transcribe" => _transcribe,
            "actions" => _actions,
            "settings" => _settings,
            _ => _home,
        };
        SyncTryIt();
        // Navigating by hand closes an open search.
        if (!_applyingHit && SearchPanel.Visibility == Visibility.Visible)
        {
            ClearDashSearch();
        }
    }

    private void DashSearch_Changed(object sender, TextChangedEventArgs e)
    {
        var text = (sender as TextBox)?.Text ?? "";
        // The inline box and the rail box mirror each other. The equality check stops each write
        // from echoing back through this handler without end.
        var other = ReferenceEquals(sender, RailSearchBox) ? DashSearchBox : RailSearchBox;
        if (other.Text != text)
        {
            other.Text = text;
        }
        // Text that is only whitespace counts as empty. It hides the panel and resets it to its
        // no-results-shown state.
        var has = text.Trim().Length > 0;
        DashSearchClear.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (!has)
        {
            SearchPanel.Visibility = Visibility.Collapsed;
            SearchResults.ItemsSource = null;
            SearchEmpty.Visibility = Visibility.Collapsed;
            SearchResults.Visibility = Visibility.Visible;
            return;
        }
        // Wake rows come and go with the tower grant; search may not promise a door
        // that is not open right now.
        var hits = DashboardSearch.Match(text,
            row => row != "RowWakeTower" || TowerGrant.CardShown());
        SearchResults.ItemsSource = hits;
        SearchEmpty.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchResults.Visibility = hits.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SearchPanel.Visibility = Visibility.Visible;
        if (hits.Count > 0)
        {
            // The first hit is selected so that Enter in the box activates it right away.
            SearchResults.SelectedIndex = 0;
        }
    }

    private void DashSearchClear_Click(object sender, RoutedEventArgs e)
    {
        ClearDashSearch();
    }

    private void DashSearch_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            ClearDashSearch();
            RailSearchFlyout.Hide();
            e.Handled = true;
            return;
        }
        if (e.Key is Windows.System.VirtualKey.Enter)
        {
            ActivateSelectedHit();
            RailSearchFlyout.Hide();
            e.Handled = true;
            return;
        }
        if (e.Key == Windows.System.VirtualKey.Down && SearchResults.Items.Count > 0)
        {
            SearchResults.Focus(FocusState.Programmatic);
            e.Handled = true;
        }
    }

    private void SearchResults_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            ClearDashSearch();
            // Return to wherever typing began: the rail control in the rail, the
            // panel control otherwise.
            if (_rail)
            {
                RailSearchButton.Focus(FocusState.Programmatic);
            }
            else
            {
                DashSearchBox.Focus(FocusState.Programmatic);
            }
            e.Handled = true;
            return;
        }
        if (e.Key is Windows.System.VirtualKey.Enter)
        {
            ActivateSelectedHit();
            e.Handled = true;
        }
    }

    private void SearchResults_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is DashboardSearchHit hit)
        {
            ActivateHit(hit);
        }
    }

    private void ActivateSelectedHit()
    {
        var hit = SearchResults.SelectedItem as DashboardSearchHit;
        // If focus has moved or there is no selection, Enter falls back to the first result.
        if (hit is null && SearchResults.Items.Count > 0)
        {
            hit = SearchResults.Items[0] as DashboardSearchHit;
        }
        if (hit is not null)
        {
            ActivateHit(hit);
        }
    }

    private void ActivateHit(DashboardSearchHit hit)
    {
        _applyingHit = true;
        try
        {
            OpenPage(hit.PageTag);
            if (string.Equals(hit.PageTag, "settings", StringComparison.OrdinalIgnoreCase))
            {
                // A settings hit without a section opens on the general section.
                _settings.Reveal(hit.SettingsSection ?? "general", hit.RowId);
            }
        }
        finally
        {
            _applyingHit = false;
        }
        ClearDashSearch();
    }

    private void ClearDashSearch()
    {
        // This returns early when nothing needs clearing. Otherwise the Text writes would fire
        // Changed handlers for no reason.
        if (string.IsNullOrEmpty(DashSearchBox.Text)
            && string.IsNullOrEmpty(RailSearchBox.Text)
            && SearchPanel.Visibility == Visibility.Collapsed)
        {
            return;
        }
        // Both boxes fire Changed, which clears the results panel and resets Clear visibility.
        DashSearchBox.Text = "";
        RailSearchBox.Text = "";
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_quit) { return; }
        // Cancelling turns the close into a hide, so the process and its tray icon stay alive.
        // Once DestroyForQuit has set _quit, the close goes through.
        args.Cancel = true;
        try { HideToTray(); }
        catch (Exception ex)
        {
            VoiceLog.Write("dashboard hide failed", ex);
            // If hiding throws, the close is let through rather than leaving a window that can be
            // neither hidden nor closed.
            args.Cancel = false;
        }
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (args.DidSizeChange || args.DidPresenterChange)
        {
            UpdateTitleBarPadding();
        }
        if (args.DidVisibilityChange || args.DidSizeChange || args.DidPositionChange)
        {
            SyncModeTick();
        }
        if (args.DidVisibilityChange)
        {
            SyncTryIt();
        }
    }

    private void TryResize()
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var dpi = GetDpiForWindow(hwnd);
            // GetDpiForWindow returns 0 on failure; 96 DPI is scale 1. At 144 DPI the default
            // window is 1620 by 1080 physical pixels.
            var scale = dpi > 0 ? dpi / 96.0 : 1.0;
            // AppWindow sizes and the window floor below are physical pixels.
            AppWindow.Resize(new Windows.Graphics.SizeInt32(
                (int)Math.Round(DefaultWidthDips * scale),
                (int)Math.Round(DefaultHeightDips * scale)));
            // Before the centering, so a big Text size centers at the size it will take.
            ApplyWindowFloor();
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            var size = AppWindow.Size;
            AppWindow.Move(new Windows.Graphics.PointInt32(
                area.X + Math.Max(0, (area.Width - size.Width) / 2),
                area.Y + Math.Max(0, (area.Height - size.Height) / 2)));
        }
        catch (Exception ex)
        {
            VoiceLog.Write("dashboard resize", ex);
        }
    }

    // The size the chrome needs at the current Text size. A user window already larger than
    // the text needs keeps its size; a too-small restored one grows to the new floor.
    private void ApplyWindowFloor()
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var dpi = GetDpiForWindow(hwnd);
            var scale = dpi > 0 ? dpi / 96.0 : 1.0;
            // Physical pixels: same units as AppWindow.Size and the work area.
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            var (floorW, floorH) = DashboardLayout.WindowFloor(_textScale, scale, area.Width, area.Height);
            if (AppWindow.Presenter is not OverlappedPresenter presenter)
            {
                return;
            }
            presenter.PreferredMinimumWidth = floorW;
            presenter.PreferredMinimumHeight = floorH;
            var size = AppWindow.Size;
            // Only a restored window is grown; a maximized or other presenter state is left alone.
            // The size never shrinks, since each side is the larger of the current size and the
            // floor.
            if (presenter.State == OverlappedPresenterState.Restored && (size.Width < floorW || size.Height < floorH))
            {
                AppWindow.Resize(new Windows.Graphics.SizeInt32(Math.Max(size.Width, floorW), Math.Max(size.Height, floorH)));
                var pos = AppWindow.Position;
                size = AppWindow.Size;
                AppWindow.Move(new Windows.Graphics.PointInt32(
                    Math.Clamp(pos.X, area.X, Math.Max(area.X, area.X + area.Width - size.Width)),
                    Math.Clamp(pos.Y, area.Y, Math.Max(area.Y, area.Y + area.Height - size.Height))));
            }
            VoiceLog.Write("dashboard floor " + floorW + "x" + floorH + " text "
                + _textScale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " dpi " + dpi);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("dashboard floor", ex);
        }
    }

    private void TryStyleTitleBar()
    {
        try { VoiceDialogChrome.StyleCaptionButtons(AppWindow.TitleBar); } catch (Exception) { }
    }

    private void UpdateTitleBarPadding()
    {
        // Setting Padding can raise window change events that call back in here. The flag stops
        // that re-entry.
        if (_updatingTitleBar) { return; }
        _updatingTitleBar = true;
        try
        {
            double leftInset = 12, rightInset = 140;
            try
            {
                var titleBar = AppWindow.TitleBar;
                // The minimums of 12 and 140 keep room for the caption buttons when the title bar
                // reports zero insets or cannot be read.
                leftInset = Math.Max(titleBar.LeftInset, 12);
                rightInset = Math.Max(titleBar.RightInset, 140);
            }
            catch (Exception) { }

            AppTitleBar.Padding = new Thickness(leftInset, 0, rightInset, 0);
            // The label sits 14 from the window edge. It gets a margin only for whatever part of
            // those 14 the left inset does not already cover.
            TitleLabel.Margin = new Thickness(Math.Max(0, 14 - leftInset), 0, 0, 0);
        }
        finally
        {
            _updatingTitleBar = false;
        }
    }

    private void ApplyIcon()
    {
        try
        {
            var ico = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "voice.ico");
            if (System.IO.File.Exists(ico))
            {
                AppWindow.SetIcon(ico);
            }
        }
        catch (Exception) { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
