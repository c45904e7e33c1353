using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Update;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace MelveLia.Voice.App;

/// <summary>
/// The auto-update countdown: a staged update restarts the app when it runs out, unless the user
/// restarts now or puts it off. App drives it from <see cref="UpdateApplyGate"/>; the window only
/// shows the seconds left and reports the two answers.
/// </summary>
public sealed partial class UpdatePromptWindow : Window
{
    private bool _closing;

    public event EventHandler? UpdateNowRequested;
    public event EventHandler? PostponeRequested;

    public UpdatePromptWindow()
    {
        InitializeComponent();
        Title = "MelveLia Voice update";
        VoiceDialogChrome.Attach(this, AppTitleBar, UpdatePromptLayout.WidthDips, UpdatePromptLayout.HeightDips, modal: true);
        Countdown.Maximum = UpdateApplyGate.Countdown.TotalSeconds;
        // Dictated text must not land in the prompt.
        InsertGuard.BlockWindow(WindowNative.GetWindowHandle(this));
        AppWindow.Closing += OnClosing;
    }

    internal void SetCopy(string sha, int seconds)
    {
        var build = string.IsNullOrEmpty(sha) ? "" : $" ({sha})";
        Detail.Text = $"MelveLia Voice restarts in {seconds} s to finish updating{build}.";
        Countdown.Value = seconds;
    }

    /// <summary>Shown without taking focus, so the countdown never swallows what the user types.</summary>
    internal void ShowPassive() => AppWindow.Show(false);

    internal void SetApplying()
    {
        Heading.Text = "Updating…";
        Detail.Text = "MelveLia Voice closes and opens again in a moment.";
        Countdown.IsIndeterminate = true;
        NowButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
    }

    internal void CloseFromApp() => CloseForGood();

    internal void DestroyForQuit() => CloseForGood();

    private void CloseForGood()
    {
        // Set before Close so OnClosing lets this one through.
        if (_closing) return;
        _closing = true;
        InsertGuard.UnblockWindow(WindowNative.GetWindowHandle(this));
        Close();
    }

    private void Now_Click(object sender, RoutedEventArgs e) => UpdateNowRequested?.Invoke(this, EventArgs.Empty);

    private void Later_Click(object sender, RoutedEventArgs e) => PostponeRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>The close box answers "later"; App then closes the window through CloseFromApp.</summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closing) return;
        args.Cancel = true;
        PostponeRequested?.Invoke(this, EventArgs.Empty);
    }
}
