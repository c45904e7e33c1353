/*
 * Lets the user rebind six global shortcuts by arming the session's keyboard capture for one
 * target at a time and saving the chord it reports. A row tap, chip click or menu item calls
 * BeginCapture, which sets _capture, restarts a ten-second timer and calls StartCapture on the
 * session. The session raises ChordCaptured, which is moved to the UI thread and checked against
 * ShortcutRules and the saved bindings. TryBind then writes the config, pushes every chord to the
 * session and redraws. A capture also ends on timeout, window deactivation, unload, clear or
 * reset, and _capture is the one piece of state all these paths share.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Hook;
using MelveLia.Voice.Core.Session;

namespace MelveLia.Voice.App.Views;

public sealed partial class ShortcutsPage : Page
{
    /// <summary>
    /// Target currently waiting for a key, or null when no capture is armed; EndCapture and
    /// OnChordCaptured both treat null as nothing to finish.
    /// </summary>
    private ShortcutTarget? _capture;
    /// <summary>
    /// Ten seconds, matching the limit stated in the BeginCapture hint; each tick ends the capture
    /// and leaves the binding as it was.
    /// </summary>
    private readonly DispatcherTimer _captureTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(10000),
    };
    /// <summary>
    /// Kept so OnUnloaded detaches the handler from the same window instance it attached to, even
    /// if App.Current.Dashboard changes in between.
    /// </summary>
    private Window? _window;

    public ShortcutsPage()
    {
        InitializeComponent();
        _captureTimer.Tick += (_, _) =>
            EndCapture("No key pressed. Shortcut unchanged.");
        // The context menu belongs to the row, not to each button inside it,
        // so chips keep working.
        PttRow.ContextFlyout = RowMenu(ShortcutTarget.Ptt);
        ToggleRow.ContextFlyout = RowMenu(ShortcutTarget.Toggle);
        CorrectRow.ContextFlyout = RowMenu(ShortcutTarget.Correct);
        PolishRow.ContextFlyout = RowMenu(ShortcutTarget.Polish);
        CaptureRow.ContextFlyout = RowMenu(ShortcutTarget.Capture);
        ConfirmRunRow.ContextFlyout = RowMenu(ShortcutTarget.ConfirmRun);
        // Subscriptions live only between Loaded and Unloaded, so a page that is off screen holds
        // no session or window handlers.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With no session, no chords are ever reported and Refresh reads the bindings from the
        // config alone.
        if (App.Current.Session is { } session)
        {
            session.ChordCaptured += OnChordCaptured;
        }
        _window = App.Current.Dashboard;
        if (_window is not null)
        {
            _window.Activated += OnWindowActivated;
        }
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Runs before the handlers are detached, so leaving mid-capture cancels the session's
        // capture; with nothing armed it only stops the timer.
        EndCapture();
        if (App.Current.Session is { } session)
        {
            session.ChordCaptured -= OnChordCaptured;
        }
        if (_window is not null)
        {
            _window.Activated -= OnWindowActivated;
        }
        _window = null;
    }

    /// <summary>Losing the window cancels a capture. Arming the global hook
    /// while the app sits in the background would swallow ordinary keystrokes
    /// belonging to other apps.</summary>
    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            EndCapture();
        }
    }

    // ---- input ---------------------------------------------------------

    private void Row_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps on the chip, Clear or Reset buttons bubble up to the row, and those buttons have
        // their own Click handlers, so the row ignores them to avoid starting a second capture or
        // re-arming right after a clear.
        if (!FromButton(e) && TargetOf(sender) is { } target)
        {
            BeginCapture(target);
        }
    }

    private void Chip_Click(object sender, RoutedEventArgs e)
    {
        if (TargetOf(sender) is { } target)
        {
            BeginCapture(target);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (TargetOf(sender) is { } target)
        {
            ClearOptional(target);
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (TargetOf(sender) is { } target)
        {
            ResetToDefault(target);
        }
    }

    /// <summary>
    /// Every item closes over its target; Clear is offered only for optional targets, so Ptt,
    /// Capture and ConfirmRun menus have two items and the rest have three.
    /// </summary>
    private MenuFlyout RowMenu(ShortcutTarget target)
    {
        var menu = new MenuFlyout();
        var change = new MenuFlyoutItem { Text = "Change shortcut" };
        change.Click += (_, _) => BeginCapture(target);
        menu.Items.Add(change);
        if (IsOptional(target))
        {
            var clear = new MenuFlyoutItem { Text = "Clear" };
            clear.Click += (_, _) => ClearOptional(target);
            menu.Items.Add(clear);
        }
        var reset = new MenuFlyoutItem { Text = "Reset to default" };
        reset.Click += (_, _) => ResetToDefault(target);
        menu.Items.Add(reset);
        return menu;
    }

    /// <summary>
    /// Only these three can be left unset. Capture and ConfirmRun also accept a null config value,
    /// but they fall back to their defaults instead of being cleared.
    /// </summary>
    private static bool IsOptional(ShortcutTarget target) =>
        target is ShortcutTarget.Toggle or
        ShortcutTarget.Correct or
        ShortcutTarget.Polish;

    private static ShortcutTarget? TargetOf(object? sender)
    {
        // The button or row Tag must match an enum member name such as "Polish"; any other tag
        // yields null and the handler does nothing.
        var tag = (sender as FrameworkElement)?.Tag as string;
        return tag is not null && Enum.TryParse(tag, out ShortcutTarget target)
            ? target
            : null;
    }

    // ---- capture -------------------------------------------------------

    private void BeginCapture(ShortcutTarget target)
    {
        Listen(target);
        ShowHint($"Press the new shortcut for {ShortcutRules.Name(target)}. Escape cancels. Capture stops after 10 seconds.");
    }

    /// <summary>
    /// Re-arms the same target, so the user can press another chord at once while the reason shows
    /// in the danger color.
    /// </summary>
    private void Refuse(ShortcutTarget target, string reason)
    {
        Listen(target);
        ShowHint(reason, error: true);
    }

    /// <summary>Arms the hook for one target and restarts the capture
    /// timeout.</summary>
    private void Listen(ShortcutTarget target)
    {
        _capture = target;
        Refresh();
        // Set after Refresh, because Refresh rewrites every chip with its bound chord.
        Chip(target).Text = "Press the keys…";
        // Stop then Start restarts the full interval, so a refusal gives the user a fresh ten
        // seconds.
        _captureTimer.Stop();
        _captureTimer.Start();
        // Without a session no chord will arrive, and only the timer, deactivation or unload ends
        // the capture.
        App.Current.Session?.StartCapture();
    }

    /// <param name="hint">Message to show once capture ends. Null clears the
    /// hint, because some other control beginning a capture must not inherit
    /// the previous message.</param>
    private void EndCapture(string? hint = null)
    {
        // Stopped even when nothing is armed, so a stray tick cannot fire after the capture has
        // already ended.
        _captureTimer.Stop();
        if (_capture is null)
        {
            return;
        }
        _capture = null;
        App.Current.Session?.CancelCapture();
        if (hint is null)
        {
            HideHint();
        }
        else
        {
            ShowHint(hint);
        }
        // Restores the chip that Listen overwrote with "Press the keys…".
        Refresh();
    }

    private void OnChordCaptured(object? sender, HotkeyChord chord)
    {
        // The event can arrive off the UI thread, so the handler re-posts itself to the page's
        // dispatcher and returns, and the work below runs only on the UI thread.
        if (!DispatcherQueue.HasThreadAccess)
        {
            UiQueue.Post(DispatcherQueue, () => OnChordCaptured(sender, chord));
            return;
        }
        // Stop for every outcome, including the ones below, or the timer would
        // later cancel a capture the user already finished.
        _captureTimer.Stop();
        // The capture already ended, for example through the timeout or deactivation, so the chord
        // is dropped and only the display is redrawn.
        if (_capture is not { } target)
        {
            Refresh();
            return;
        }
        // Cleared before any outcome is handled, so a later event or an EndCapture call finds
        // nothing armed.
        _capture = null;

        // Backspace or Delete means clear rather than bind; for a required target it just ends the
        // capture.
        if (chord.VirtualKey is HotkeyChord.VkBack or HotkeyChord.VkDelete)
        {
            if (!IsOptional(target))
            {
                // Required shortcuts have nothing to clear.
                HideHint();
                Refresh();
                return;
            }
            ClearOptional(target);
            return;
        }
        // A chord that is not set ends the capture and leaves the binding unchanged.
        if (!chord.IsSet)
        {
            HideHint();
            Refresh();
            return;
        }
        // Rule violations are checked before clashes with the saved bindings, and the first
        // message found wins; either one re-arms the capture through Refuse.
        var refusal = ShortcutRules.RejectReason(chord)
            ?? ClashMessage(target, chord, VoiceConfig.Load());
        if (refusal is not null)
        {
            Refuse(target, refusal);
            return;
        }
        // Only a successful bind is logged; TryBind shows its own error otherwise.
        if (TryBind(target, chord))
        {
            VoiceLog.Write($"hotkey bound {target}={chord.ToSpec()}");
        }
    }

    // ---- actions -------------------------------------------------------

    private bool TryBind(ShortcutTarget target, HotkeyChord chord)
    {
        // Reloads and re-checks the clash because ResetToDefault calls this directly, without the
        // checks OnChordCaptured runs first.
        var loaded = VoiceConfig.Load();
        if (ClashMessage(target, chord, loaded) is { } clash)
        {
            ShowHint(clash, error: true);
            Refresh();
            return false;
        }
        // An unset chord is saved as null; for Ptt, SetSpec turns that null into "Ctrl+Win".
        var spec = chord.IsSet ? chord.ToSpec() : null;
        // Update returns the saved config, which then feeds the session and the redraw.
        var cfg = VoiceConfig.Update(c => SetSpec(c, target, spec));
        HideHint();
        ApplyToSession(cfg);
        Refresh();
        return true;
    }

    /// <summary>
    /// An unset chord never clashes; otherwise the message names the other target that
    /// ShortcutRules finds bound to the same chord.
    /// </summary>
    private static string? ClashMessage(
        ShortcutTarget target, HotkeyChord chord, VoiceConfig cfg) =>
        chord.IsSet &&
        ShortcutRules.ClashName(target, chord, Bound(cfg)) is { } other
            ? ShortcutRules.ClashMessage(chord, other)
            : null;

    private void ResetToDefault(ShortcutTarget target)
    {
        // If the default clashes with another binding, TryBind shows the clash and nothing is
        // saved.
        EndCapture();
        if (TryBind(target, ShortcutRules.Default(target)))
        {
            VoiceLog.Write($"hotkey reset {target}");
        }
    }

    private void ClearOptional(ShortcutTarget target)
    {
        EndCapture();
        // The capture is cancelled before this check, so a Clear on a required target still ends
        // any pending capture.
        if (!IsOptional(target))
        {
            return;
        }
        // No clash check is needed, since an unset binding never clashes.
        var cfg = VoiceConfig.Update(c => SetSpec(c, target, null));
        HideHint();
        ApplyToSession(cfg);
        Refresh();
        VoiceLog.Write($"hotkey cleared {target}");
    }

    /// <summary>Every shortcut resolved for clash checks. Optional bindings may
    /// be unset, so they are represented by a chord that is not set.</summary>
    private static Dictionary<ShortcutTarget, HotkeyChord> Bound(VoiceConfig cfg)
    {
        // Capture and ConfirmRun fall back to defaults here, so a new chord equal to ConfirmRun's
        // default clashes even when the config stores null for ConfirmRun.
        var confirm = HotkeyChord.ParseOptional(cfg.ConfirmRun);
        var capture = HotkeyChord.ParseOptional(cfg.CaptureToMelveLia);
        return new Dictionary<ShortcutTarget, HotkeyChord>
        {
            [ShortcutTarget.Ptt] = HotkeyChord.Parse(cfg.PushToTalk),
            [ShortcutTarget.Toggle] = HotkeyChord.ParseOptional(cfg.ToggleRecording),
            [ShortcutTarget.Correct] = HotkeyChord.ParseOptional(cfg.CorrectLast),
            [ShortcutTarget.Polish] = HotkeyChord.ParseOptional(cfg.PolishLast),
            [ShortcutTarget.Capture] = capture.IsSet
                ? capture
                : ShortcutRules.Default(ShortcutTarget.Capture),
            // Capture and ConfirmRun fall back to their defaults when unset.
            [ShortcutTarget.ConfirmRun] = confirm.IsSet
                ? confirm
                : ShortcutRules.Default(ShortcutTarget.ConfirmRun),
        };
    }

    /// <summary>Writes one target's raw config string, which is null when the
    /// setting is optional and unset.</summary>
    private static void SetSpec(VoiceConfig cfg, ShortcutTarget target, string? spec)
    {
        // There is no default branch, so an unlisted target changes nothing.
        switch (target)
        {
            case ShortcutTarget.Ptt:
                // Push-to-talk is never stored empty: null or "" becomes "Ctrl+Win".
                cfg.PushToTalk = string.IsNullOrEmpty(spec) ? "Ctrl+Win" : spec;
                break;
            case ShortcutTarget.Toggle:
                cfg.ToggleRecording = spec;
                break;
            case ShortcutTarget.Correct:
                cfg.CorrectLast = spec;
                break;
            case ShortcutTarget.Polish:
                cfg.PolishLast = spec;
                break;
            case ShortcutTarget.Capture:
                cfg.CaptureToMelveLia = spec;
                break;
            case ShortcutTarget.ConfirmRun:
                cfg.ConfirmRun = spec;
                break;
        }
    }

    /// <summary>
    /// Capture and ConfirmRun are passed as parsed, without the default substitution that Bound
    /// applies.
    /// </summary>
    private static void ApplyToSession(VoiceConfig cfg) =>
        App.Current.Session?.ApplyHotkeys(
            HotkeyChord.Parse(cfg.PushToTalk),
            HotkeyChord.ParseOptional(cfg.ToggleRecording),
            HotkeyChord.ParseOptional(cfg.CorrectLast),
            HotkeyChord.ParseOptional(cfg.PolishLast),
            HotkeyChord.ParseOptional(cfg.CaptureToMelveLia),
            HotkeyChord.ParseOptional(cfg.ConfirmRun));

    /// <summary>
    /// Capture is the catch-all arm, so any target not listed resolves to CaptureChip.
    /// </summary>
    private TextBlock Chip(ShortcutTarget target) => target switch
    {
        ShortcutTarget.Ptt => PttChip,
        ShortcutTarget.Toggle => ToggleChip,
        ShortcutTarget.Correct => CorrectChip,
        ShortcutTarget.Polish => PolishChip,
        ShortcutTarget.ConfirmRun => ConfirmRunChip,
        _ => CaptureChip,
    };

    // ---- refresh -------------------------------------------------------

    private void Refresh()
    {
        // The session's live chords are preferred, and the config is read only for the ones the
        // session does not supply.
        var session = App.Current.Session;
        var cfg = VoiceConfig.Load();
        var ptt = session?.Chord ?? HotkeyChord.Parse(cfg.PushToTalk);
        var toggle = session?.ToggleChord ?? HotkeyChord.ParseOptional(cfg.ToggleRecording);
        var correct = session?.CorrectChord ?? HotkeyChord.ParseOptional(cfg.CorrectLast);
        var polish = session?.PolishChord ?? HotkeyChord.ParseOptional(cfg.PolishLast);
        var capture = session?.CaptureChord ?? Bound(cfg)[ShortcutTarget.Capture];
        var confirmRun = session?.ConfirmRunChord ?? Bound(cfg)[ShortcutTarget.ConfirmRun];
        var defaultPtt = ShortcutRules.Default(ShortcutTarget.Ptt);
        // When hold-to-talk uses Win and no toggle key is bound, the toggle row shows "Win
        // double-tap" in ink color as the working binding, not "Not set".
        var winToggle = ptt.UsesWin && !toggle.IsSet;

        IntroText.Text =
            $"Hold {ptt.InText} to dictate." +
            (ptt.UsesWin ? " Hold Ctrl and double-tap Win to toggle hands-free." : "") +
            " Click a shortcut to change it, then press the new keys. Escape cancels. Right-click a row to clear or reset it.";
        ToggleDescription.Text = ptt.UsesWin
            ? "Default: hold Ctrl and double-tap Win. Bind a key if you want a second way to toggle."
            : "Press once to start, again to stop. Not set by default.";
        FooterText.Text = $"{defaultPtt.InText} is the default hold-to-talk. Use Reset to go back to it. Existing saved shortcuts are left alone.";

        PttChip.Text = ptt.Display;
        // Reset is hidden when the current chord conflicts with the default, that is, when it
        // already matches it.
        PttReset.Visibility = ptt.ConflictsWith(defaultPtt) ? Visibility.Collapsed : Visibility.Visible;
        SetChipName(PttChipButton, ShortcutTarget.Ptt, ptt.Display);

        ToggleChip.Text = toggle.IsSet ? toggle.Display : winToggle ? "Win double-tap" : "Not set";
        ToggleChip.Foreground = ThemeBrushes.Get(toggle.IsSet || winToggle ? "FirInkBrush" : "TextTertiaryBrush");
        ToggleClear.Visibility = toggle.IsSet ? Visibility.Visible : Visibility.Collapsed;
        SetChipName(ToggleChipButton, ShortcutTarget.Toggle, ToggleChip.Text);

        CorrectChip.Text = correct.Display;
        CorrectChip.Foreground = ThemeBrushes.Get(correct.IsSet ? "FirInkBrush" : "TextTertiaryBrush");
        CorrectClear.Visibility = correct.IsSet ? Visibility.Visible : Visibility.Collapsed;
        SetChipName(CorrectChipButton, ShortcutTarget.Correct, correct.Display);

        PolishChip.Text = polish.Display;
        PolishChip.Foreground = ThemeBrushes.Get(polish.IsSet ? "FirInkBrush" : "TextTertiaryBrush");
        PolishClear.Visibility = polish.IsSet ? Visibility.Visible : Visibility.Collapsed;
        SetChipName(PolishChipButton, ShortcutTarget.Polish, polish.Display);

        // Without a session, Bound has already put the default in place of an unset value, so "Not
        // set" appears only when the session reports an unset chord.
        CaptureChip.Text = capture.IsSet ? capture.Display : "Not set";
        CaptureChip.Foreground = ThemeBrushes.Get(capture.IsSet ? "FirInkBrush" : "TextTertiaryBrush");
        CaptureReset.Visibility = capture.ConflictsWith(ShortcutRules.Default(ShortcutTarget.Capture)) ? Visibility.Collapsed : Visibility.Visible;
        SetChipName(CaptureChipButton, ShortcutTarget.Capture, CaptureChip.Text);

        ConfirmRunChip.Text = confirmRun.Display;
        ConfirmRunReset.Visibility = confirmRun.ConflictsWith(ShortcutRules.Default(ShortcutTarget.ConfirmRun)) ? Visibility.Collapsed : Visibility.Visible;
        SetChipName(ConfirmRunChipButton, ShortcutTarget.ConfirmRun, confirmRun.Display);

        DetectedPtt.Text = ptt.Display;
        DetectedToggle.Text = toggle.Display;
        DetectedToggle.Foreground = ThemeBrushes.Get(toggle.IsSet ? "TextSecondaryBrush" : "TextTertiaryBrush");

        // Both pills show the state at the moment of the last Refresh and do not update on their
        // own.
        bool hook = session?.HookInstalled ?? false;
        SetPill(HookPill, HookPillText, hook ? "Keyboard monitor: installed" : "Keyboard monitor: not installed", hook);
        bool mic = MicCapture.DefaultDevicePresent();
        SetPill(MicPill, MicPillText, mic ? "Microphone: ready" : "Microphone: none", mic);
    }

    /// <summary>
    /// The accessible name carries the current binding so screen readers announce it; it is
    /// rewritten on every Refresh.
    /// </summary>
    private static void SetChipName(Button chip, ShortcutTarget target, string current) =>
        AutomationProperties.SetName(chip, $"Change {ShortcutRules.Name(target)} shortcut, currently {current}");

    private static void SetPill(Border border, TextBlock label, string text, bool ok)
    {
        label.Text = text;
        label.Foreground = ThemeBrushes.Get(ok ? "PineBrush" : "DangerBrush");
        border.Background = ThemeBrushes.Get(ok ? "PineSoftBrush" : "CardRaisedBrush");
    }

    private static bool FromButton(RoutedEventArgs e)
    {
        // Walks up the visual tree from where the tap started; any Button on the way counts.
        var element = e.OriginalSource as DependencyObject;
        while (element is not null)
        {
            if (element is Button)
            {
                return true;
            }
            element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    private void ShowHint(string text, bool error = false)
    {
        ShortcutHint.Text = text;
        // Errors use the danger brush, while plain instructions use the secondary text brush.
        ShortcutHint.Foreground = ThemeBrushes.Get(error ? "DangerBrush" : "TextSecondaryBrush");
        ShortcutHint.Visibility = Visibility.Visible;
    }

    private void HideHint() => ShortcutHint.Visibility = Visibility.Collapsed;
}
