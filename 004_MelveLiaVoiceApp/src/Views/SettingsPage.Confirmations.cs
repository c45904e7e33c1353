/*
 * Confirmation prompts for the settings page's costly or destructive actions: downloading or
 * removing a speech engine, removing the rewrite model, disconnecting the MelveLia account and
 * deleting everything Voice keeps. Each handler asks through a dialog and acts only on an explicit
 * yes. The engine and rewrite handlers log a prompt that throws and stop. After acting, handlers
 * rebuild the affected section through FillModels, BindRewrite or BindMelveLia so the page shows
 * the new state.
 */
using System.Diagnostics;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MelveLia.Voice.App.Views;

public sealed partial class SettingsPage
{
    private static readonly SolidColorBrush TransparentFill = new(Colors.Transparent);

    /// <summary>
    /// Eight badge positions in clockwise order, starting from directly above.
    /// </summary>
    static readonly string[] CursorBadgeSpotNames =
        ["Above", "Above right", "Right", "Below right", "Below", "Below left", "Left", "Above left"];

    /// <summary>
    /// One engine's row in the list — the buttons themselves belong to whatever
    /// state the engine is in now, so nothing is looked up by name later.
    /// </summary>
    private sealed class EngineRow
    {
        public required AsrModel Model { get; init; }
        public required Grid Root { get; init; }
        public required ProgressBar Bar { get; init; }
        public required TextBlock ProgressLabel { get; init; }
        public required StackPanel ProgressHost { get; init; }
        public required Button Use { get; init; }
        public required Button Download { get; init; }
        public required Button Cancel { get; init; }
        public required Button Resume { get; init; }
        public required Button Uninstall { get; init; }
        public required TextBlock SelectedLabel { get; init; }
    }

    private async Task ConfirmDownloadAsync(AsrModel model)
    {
        // Before the page has finished loading, the click is ignored.
        if (!_ready) return;
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Download " + NoticeName.Quote(model.Title, "engine") + "?",
                Content = "About " + model.SizeLabel.TrimStart('~') + ". Stays on this PC and works offline after that.",
                PrimaryButtonText = "Download",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("download prompt", ex);
            return;
        }
        // The check runs after the dialog closes, so a download of this id that began while the
        // prompt was open is not started a second time.
        if (!AsrDownload.IsDownloading(model.Id))
            App.Current.StartEngineDownload(model, true);
    }

    private async Task ConfirmUninstallAsync(AsrModel model)
    {
        if (!_ready) return;
        try
        {
            bool confirmed = await DestructiveDialog.AskAsync(
                XamlRoot,
                "Remove " + NoticeName.Quote(model.Title, "engine") + "?",
                "Deletes the downloaded files. You can download it again later.",
                "Remove");
            if (!confirmed) return;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("uninstall prompt", ex);
            return;
        }
        // On failure, the returned error is shown; when it is null, a generic hint is shown
        // instead.
        if (!App.Current.UninstallEngine(model, out var error))
        {
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "Could not remove " + NoticeName.Quote(model.Title, "engine"),
                    Content = error ?? "Switch to another engine first.",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                };
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
            }
            // The list is not rebuilt when removal failed, because nothing changed.
            return;
        }
        // The list is rebuilt from the freshly loaded config so the selected marker matches the
        // saved model id.
        FillModels(VoiceConfig.Load().ModelId);
    }

    private async void ForgetEverything_Click(object sender, RoutedEventArgs e)
    {
        bool confirmed = await DestructiveDialog.AskAsync(
            XamlRoot,
            "Delete everything Voice keeps on this PC?",
            "This can’t be undone.",
            "Delete everything");
        if (!confirmed) return;

        // Deletion is handed to a new process of this same executable, started with
        // ForgetEverything.SettingsArgs and this process id; this instance then quits.
        var exe = Environment.ProcessPath;
        // With no known executable path, nothing is started and the app stays open.
        if (string.IsNullOrEmpty(exe)) return;
        try
        {
            VoiceLog.Write("delete everything: handing over to the helper");
            var start = new ProcessStartInfo(exe, ForgetEverything.SettingsArgs(Environment.ProcessId))
            {
                UseShellExecute = false,
            };
            // Dispose releases only this side's Process handle; the helper keeps running.
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex)
        {
            VoiceLog.Write("delete everything failed to start", ex);
            // If the helper cannot start, this instance stays open instead of quitting.
            return;
        }
        App.Current.Quit(false);
    }

    private async void DisconnectMelveLia_Click(object sender, RoutedEventArgs e)
    {
        // _melveliaBusy and the disabled button block a second click while a sign-out is in
        // progress; the finally block clears both on every path.
        if (_melveliaBusy) return;
        _melveliaBusy = true;
        DisconnectMelveLiaButton.IsEnabled = false;
        try
        {
            var stamp = AccountStamp.Current();
            // With no account stamp there is nothing to claim, so waiting is 0 and the plain
            // confirmation is shown.
            int waiting = stamp is null ? 0 : SignOutWaiting.Claim(stamp);
            if (waiting > 0)
            {
                var choice = await SignOutWaitingDialog(waiting).ShowAsync();
                // Closing the dialog aborts. Secondary deletes the waiting items before
                // disconnecting. Primary keeps them and disconnects.
                if (choice == ContentDialogResult.None) return;
                if (choice == ContentDialogResult.Secondary)
                    SignOutWaiting.DeleteAll(stamp!);
                VoiceLog.Write("melvelia sign-out waiting=" + waiting.ToString() + " " +
                               (choice == ContentDialogResult.Secondary ? "deleted" : "send later"));
            }
            else
            {
                bool confirmed = await DestructiveDialog.AskAsync(
                    XamlRoot,
                    "Disconnect MelveLia?",
                    "Voice signs this PC out of your MelveLia account and stops adding tasks to it. You can connect again later.",
                    "Disconnect");
                if (!confirmed) return;
            }
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the finally
            // block needs in order to touch the button.
            await MelveLiaAccount.Default.DisconnectAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            VoiceLog.Write("melvelia disconnect failed", ex);
        }
        finally
        {
            _melveliaBusy = false;
            DisconnectMelveLiaButton.IsEnabled = true;
            // The account section is rebound even when the user cancelled or the disconnect threw.
            BindMelveLia();
        }
    }

    private async void RewriteRemove_Click(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        try
        {
            bool confirmed = await DestructiveDialog.AskAsync(
                XamlRoot,
                "Remove on-device AI rewrite?",
                "Deletes the downloaded model. You can download it again later.",
                "Remove");
            if (!confirmed) return;
        }
        catch (Exception ex)
        {
            VoiceLog.Write("rewrite uninstall prompt", ex);
            return;
        }
        // Unlike engine removal, BindRewrite runs whether removal succeeded or failed.
        if (!App.Current.UninstallRewrite(out var error))
        {
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "Could not remove model",
                    Content = error ?? "Try again.",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot,
                };
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
            }
        }
        BindRewrite();
    }
}
