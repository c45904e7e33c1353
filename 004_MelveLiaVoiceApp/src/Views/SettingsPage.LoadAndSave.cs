/*
 * Fills the settings page from the saved VoiceConfig and writes each user change back, and also
 * drives the account, update, microphone and section-navigation parts of the page. LoadFromDisk
 * reads one config snapshot and pushes it into the controls, and the change handlers return early
 * while _ready is false. SyncPlacementSwitches relies on that flag to move switches without saving
 * them again. The account area is redrawn by BindMelveLia from a fresh account snapshot after
 * connecting or refreshing. The update area is redrawn by BindUpdate, posted to the UI queue
 * whenever the update service reports a change.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.App.Win32;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.OAuth;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.Update;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Collections.Generic;
using Windows.Foundation.Collections;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Interop;
using WinRT;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace MelveLia.Voice.App.Views
{
    public sealed partial class SettingsPage : Page
    {
        private void LoadFromDisk()
        {
            // One snapshot feeds every control below, so they all reflect the same saved state.
            VoiceConfig cfg = VoiceConfig.Load();

            // The autostart switch reflects the system setting from AutoStart, not a config field.
            AutostartSwitch.IsOn = AutoStart.IsEnabled();

            SoundsSwitch.IsOn = cfg.RecordingSounds;
            MuteSwitch.IsOn = cfg.MuteOthers;
            PreloadSwitch.IsOn = cfg.PreloadEngine;
            FillIdleUnload(cfg.IdleUnloadMinutes);
            RefreshMemoryStatus();

            OverlaySwitch.IsOn = cfg.ShowOverlay;
            FollowSwitch.IsOn = cfg.OverlayFollowCursor;
            LockSwitch.IsOn = cfg.OverlayLockPosition;
            DockSwitch.IsOn = cfg.OverlayDockTaskbar;
            IdleHideSwitch.IsOn = cfg.OverlayAutoHideIdle;
            CursorBadgeSwitch.IsOn = cfg.CursorBadge;
            FillCursorBadgeSpots(cfg);
            OpacitySlider.Value = cfg.ClampedOverlayOpacity;

            // FillModels gets the Id of the model that AsrModels.Resolve returns, not the raw
            // saved string, so the selection follows Resolve's result.
            FillModels(AsrModels.Resolve(cfg.ModelId).Id);
            FillersSwitch.IsOn = cfg.RemoveFillers;
            PunctSwitch.IsOn = cfg.AutoPunctuate;
            LocalPolishSwitch.IsOn = cfg.LocalPolish;
            LocalAiRewriteSwitch.IsOn = cfg.LocalAiRewrite;
            LocalAiRewriteCpuSwitch.IsOn = cfg.LocalAiRewriteForceCpu;
            FillRewriteWait(cfg.EffectiveRewriteWaitMs);
            // Maps the saved busy-press mode to a position: "ignore" is 1, "background" is 2, and
            // any other value falls to the first option, 0.
            PickOne.Select(BusyPressBox, cfg.EffectiveBusyPress switch
            {
                "ignore" => 1,
                "background" => 2,
                _ => 0,
            });
            BindRewrite();
            SpokenCommandsSwitch.IsOn = cfg.SpokenCommands;
            SpokenSendItSwitch.IsOn = cfg.SpokenSendIt;
            RecordingsSwitch.IsOn = cfg.SaveRecordings;

            AutoUpdateSwitch.IsOn = cfg.AutoUpdate;
            HistorySwitch.IsOn = cfg.HistoryEnabled;
            FillHistoryRetention(cfg.EffectiveHistoryRetentionDays);
            // Only a LightTheme of false selects Dark (index 0); any other value selects Light
            // (index 1).
            PickOne.Fill(ThemeBox, ChoiceKind.Segmented, new[]
            {
                new ChoiceOption("Dark", "dark"), new ChoiceOption("Light", "light"),
            }, cfg.LightTheme != false ? 1 : 0);

            DefaultListBox.Text = cfg.MelveLiaDefaultList ?? "";
            AddWithoutAskingSwitch.IsOn = cfg.AddTasksWithoutAsking;
            SayMelveLiaTaskSwitch.IsOn = cfg.SayMelveLiaTask;
            RemindAtDueSwitch.IsOn = cfg.CaptureRemindAtDue;

            // UseCopy takes priority over UseKeys: copy gives 1, keys alone gives 2, neither gives
            // 0.
            PickOne.Select(InsertBox, cfg.UseCopy ? 1 : cfg.UseKeys ? 2 : 0);
            // A gain of zero or less counts as 1.0, then the result is clamped to 0.25–3.0; for
            // example 0 gives 1.0, 0.1 gives 0.25 and 5 gives 3.0.
            GainSlider.Value = Math.Clamp(cfg.InputGain <= 0 ? 1.0 : cfg.InputGain, 0.25, 3.0);
            DelayBox.Value = cfg.InsertDelayMs;
            FillMics(cfg.PreferredInputDevice, cfg.FallbackInputDevice);
            BindWake(cfg);

            // If ProcessPath is empty or reading version info throws, the label stays at this
            // plain name.
            string version = "MelveLia Voice";
            try
            {
                string? exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
                    // ProductVersion is preferred and FileVersion is the fallback when it is
                    // blank; if both are null, the label becomes the name followed by a trailing
                    // space.
                    string? v = info.ProductVersion;
                    if (string.IsNullOrWhiteSpace(v))
                        v = info.FileVersion;
                    version = "MelveLia Voice " + v;
                }
            }
            catch (Exception) { }
            // Trim strips the trailing space left when neither version string was found.
            VersionText.Text = version.Trim();
            DataText.Text = VoicePaths.Root;

            BindMelveLia();
        }

        /// <summary>
        /// Saves on focus loss: blank or whitespace-only text is stored as null, other text is
        /// trimmed, so "  Inbox " is saved as "Inbox".
        /// </summary>
        private void DefaultList_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            VoiceConfig.Update(c =>
                c.MelveLiaDefaultList = string.IsNullOrWhiteSpace(DefaultListBox.Text) ? null : DefaultListBox.Text.Trim());
        }

        /// <summary>
        /// Reads one account Snapshot and sets every account control from it; the URL panel is
        /// shown only when there is an authorize URL to copy.
        /// </summary>
        private void BindMelveLia()
        {
            MelveLiaConnectionInfo info = MelveLiaAccount.Default.Snapshot();
            MelveLiaUrlPanel.Visibility = string.IsNullOrEmpty(info.AuthorizeUrlToCopy)
                ? Visibility.Collapsed : Visibility.Visible;
            MelveLiaUrlBox.Text = info.AuthorizeUrlToCopy ?? "";

            switch (info.State)
            {
                case MelveLiaSignInState.Connected:
                    // With no email the status reads just "Connected."; with no reachable lists
                    // the lists line says so instead of joining an empty list.
                    MelveLiaStatusText.Text = string.IsNullOrEmpty(info.Email)
                        ? "Connected." : "Connected as " + info.Email;
                    MelveLiaListsText.Text = info.Lists.Count == 0
                        ? "No lists this grant can reach."
                        : "Lists: " + string.Join(", ", info.Lists);
                    MelveLiaListsText.Visibility = Visibility.Visible;
                    ConnectMelveLiaButton.Content = "Connect MelveLia";
                    ConnectMelveLiaButton.Visibility = Visibility.Collapsed;
                    DisconnectMelveLiaButton.Visibility = Visibility.Visible;
                    break;
                // In the ReconnectNeeded state both Connect and Disconnect are shown, so the user can retry
                // or drop the broken link.
                case MelveLiaSignInState.ReconnectNeeded:
                    MelveLiaStatusText.Text = AccountWords.Status(info.State);
                    MelveLiaListsText.Visibility = Visibility.Collapsed;
                    ConnectMelveLiaButton.Content = AccountWords.Verb(info.State);
                    ConnectMelveLiaButton.Visibility = Visibility.Visible;
                    DisconnectMelveLiaButton.Visibility = Visibility.Visible;
                    break;
                // Any other state shows only the Connect button, with label and status text chosen
                // by AccountWords for that state.
                default:
                    MelveLiaStatusText.Text = AccountWords.Status(info.State);
                    MelveLiaListsText.Visibility = Visibility.Collapsed;
                    ConnectMelveLiaButton.Content = AccountWords.Verb(info.State);
                    ConnectMelveLiaButton.Visibility = Visibility.Visible;
                    DisconnectMelveLiaButton.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private async System.Threading.Tasks.Task RefreshMelveLiaListsAsync()
        {
            // Lists are refreshed before features; if the lists refresh throws, the features
            // refresh is skipped, but BindMelveLia still runs below.
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which BindMelveLia
                // needs. A refresh failure is logged by type name only and still rebinds.
                await MelveLiaAccount.Default.RefreshListsAsync().ConfigureAwait(true);
                await MelveLiaAccount.Default.RefreshFeaturesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                VoiceLog.Write("melvelia lists refresh failed: " + ex.GetType().Name);
            }
            BindMelveLia();
        }

        /// <summary>
        /// Async void click handler for the browser sign-in; the button is disabled and the status
        /// set to a waiting message until ConnectAsync finishes.
        /// </summary>
        private async void ConnectMelveLia_Click(object sender, RoutedEventArgs e)
        {
            // _melveliaBusy blocks re-entry while the browser sign-in is pending.
            if (_melveliaBusy) return;
            _melveliaBusy = true;
            ConnectMelveLiaButton.IsEnabled = false;
            MelveLiaStatusText.Text = "Waiting for MelveLia in the browser…";
            string? error = null;
            try
            {
                await MelveLiaAccount.Default.ConnectAsync().ConfigureAwait(true);
            }
            catch (MelveLiaAuthException ex)
            {
                // An auth exception's own message is shown to the user, while any other exception
                // is logged in full and replaced with a generic message.
                VoiceLog.Write("melvelia connect failed: " + ex.Message);
                error = ex.Message;
            }
            catch (Exception ex)
            {
                VoiceLog.Write("melvelia connect failed", ex);
                error = "Could not connect to MelveLia.";
            }
            finally
            {
                // The busy flag is cleared and the button re-enabled on every path, including
                // failures.
                _melveliaBusy = false;
                ConnectMelveLiaButton.IsEnabled = true;
                BindMelveLia();
                // This must follow BindMelveLia, which would otherwise overwrite the error with
                // the state's normal status text.
                if (error is not null) MelveLiaStatusText.Text = error;
            }
        }

        /// <summary>
        /// Builds a three-choice dialog whose body text comes from SignOutWaiting.Body(waiting):
        /// Send later is the default primary button, Delete is secondary, Cancel closes. XamlRoot
        /// is taken from this page, which WinUI needs before a ContentDialog can be shown.
        /// </summary>
        private ContentDialog SignOutWaitingDialog(int waiting)
        {
            return new ContentDialog
            {
                Title = "Disconnect MelveLia?",
                Content = new TextBlock
                {
                    Text = SignOutWaiting.Body(waiting),
                    TextWrapping = TextWrapping.Wrap,
                },
                PrimaryButtonText = "Send later",
                SecondaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                SecondaryButtonStyle = (Style)Application.Current.Resources["DangerOutlineButtonStyle"],
                CloseButtonStyle = (Style)Application.Current.Resources["NeutralOutlineButtonStyle"],
                XamlRoot = XamlRoot,
            };
        }

        private void MelveLiaCopy_Click(object sender, RoutedEventArgs e)
        {
            string text = MelveLiaUrlBox.Text;
            // A blank URL box copies nothing, and clipboard failures are only logged.
            if (string.IsNullOrWhiteSpace(text)) return;
            try
            {
                DataPackage package = new();
                package.SetText(text);
                Clipboard.SetContent(package);
            }
            catch (Exception ex)
            {
                VoiceLog.Write("melvelia copy url failed", ex);
            }
        }

        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The report combines the shown version text, a fresh config load, the debug log
                // text and the paths of the voice and update logs.
                string text = DiagnosticsReport.Build(
                    VersionText.Text,
                    VoiceConfig.Load(),
                    VoiceDebug.LogText,
                    VoiceLog.FilePath,
                    VoicePaths.UpdateLogFile);

                DataPackage package = new();
                package.SetText(text);
                Clipboard.SetContent(package);
                DiagnosticsStatus.Text = "Copied.";
                // Only the report's length is logged, not its contents.
                VoiceLog.Write("diagnostics copied chars=" + text.Length);
            }
            catch (Exception ex)
            {
                DiagnosticsStatus.Text = "Could not copy.";
                VoiceLog.Write("diagnostics copy failed", ex);
            }
        }

        private void FillMics(string? preferredId, string? fallbackId)
        {
            // Devices are listed once and both boxes are filled from the same list.
            IReadOnlyList<MicDevice> devices = MicCapture.ListDevices();
            FillDeviceBox(MicBox, preferredId, "Windows default", devices);
            FillDeviceBox(FallbackBox, fallbackId, "None", devices);
        }

        /// <summary>
        /// Option 0 is the empty label with tag "", and devices follow from index 1 with
        /// case-insensitive id matching. A saved id that is not connected is appended so it stays
        /// selected. For example, with two devices and a missing saved id, the options are [empty,
        /// d1, d2, saved] and 3 is selected.
        /// </summary>
        private static void FillDeviceBox(
            ChooserRow box, string? selectedId, string emptyLabel,
            IReadOnlyList<MicDevice> devices)
        {
            List<ChoiceOption> options = new() { new ChoiceOption(emptyLabel, "") };
            int selected = 0;
            int index = 1;
            foreach (MicDevice d in devices)
            {
                options.Add(new ChoiceOption(d.Name, d.Id));
                // If several devices share the saved id, the last one matched is selected.
                if (!string.IsNullOrEmpty(selectedId)
                    && selectedId.Equals(d.Id, StringComparison.OrdinalIgnoreCase))
                    selected = index;
                index++;
            }
            // After the loop, index equals the device count plus one, which is exactly the
            // position of the appended entry.
            if (selected == 0 && !string.IsNullOrEmpty(selectedId))
            {
                options.Add(new ChoiceOption("Saved device (not connected)", selectedId));
                selected = index;
            }

            box.SetOptions(options, selected);
        }

        private void InnerNav_Click(object sender, RoutedEventArgs e)
        {
            // Only toggle buttons with a string Tag navigate; when the page is hosted as a page,
            // focus moves to the back button after the UI queue runs.
            if (sender is not ToggleButton { Tag: string tag }) return;
            ShowSection(tag);
            if (_asPage)
                UiQueue.Post(DispatcherQueue, () => SectionBackButton.Focus(FocusState.Programmatic));
        }

        /// <summary>Opens a section and, when asked, brings a specific row into view.</summary>
        internal void Reveal(string section, string rowId)
        {
            // A blank row id becomes null, meaning there is no row to scroll to.
            _pendingRow = string.IsNullOrWhiteSpace(rowId) ? null : rowId;
            ShowSection(section);
            // When the page isn't loaded yet, nothing is posted and _pendingRow stays set.
            if (IsLoaded) UiQueue.Post(DispatcherQueue, BringPendingIntoView);
        }

        internal void ShowSection(string tag)
        {
            // An unknown tag falls back to the General button.
            ToggleButton button = _nav.FirstOrDefault(b =>
                string.Equals(b.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                ?? NavGeneral;
            // The tag is replaced with the button's own tag because the panel checks below use
            // case-sensitive ==; for example, "Voice" matches the button tagged "voice" and then
            // shows VoicePanel.
            tag = (string)button.Tag!;

            button.IsChecked = true;
            _sectionOpen = true;
            ApplyForm();
            // Unchecking the others leaves only the chosen button checked.
            foreach (ToggleButton other in _nav)
                if (!ReferenceEquals(other, button)) other.IsChecked = false;

            GeneralPanel.Visibility = tag == "general" ? Visibility.Visible : Visibility.Collapsed;
            ShortcutsPanel.Visibility = tag == ShortcutsSection ? Visibility.Visible : Visibility.Collapsed;
            VoicePanel.Visibility = tag == "voice" ? Visibility.Visible : Visibility.Collapsed;
            CleanupPanel.Visibility = tag == CleanupSection ? Visibility.Visible : Visibility.Collapsed;
            WidgetPanel.Visibility = tag == "widget" ? Visibility.Visible : Visibility.Collapsed;
            MelveLiaPanel.Visibility = tag == "melvelia" ? Visibility.Visible : Visibility.Collapsed;
            AboutPanel.Visibility = tag == "about" ? Visibility.Visible : Visibility.Collapsed;
            // Scrolls to the top only when no row is pending, so a pending row's position is left
            // for BringPendingIntoView.
            if (_pendingRow is null)
                SettingsScroll.ChangeView(null, 0, null, disableAnimation: true);
        }

        private void BringPendingIntoView()
        {
            if (_pendingRow is null) return;
            // Looks up the element by name; a ratio of 0.2 places it about a fifth of the way down
            // the viewport. _pendingRow is cleared whether or not the name was found.
            if (FindName(_pendingRow) is UIElement element)
                element.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = false,
                    VerticalAlignmentRatio = 0.2,
                });
            _pendingRow = null;
        }

        private void OnUpdatesChanged(object? sender, EventArgs e)
        {
            // Rebinding is posted through UiQueue to this page's DispatcherQueue rather than run
            // in the handler's context.
            UiQueue.Post(DispatcherQueue, BindUpdate);
        }

        private void BindUpdate()
        {
            AppUpdateService? svc = App.Current.Updates;
            // With no update service, the status is blanked, Check stays enabled, and Restart and
            // the progress bar are hidden.
            if (svc is null)
            {
                UpdateStatusText.Text = "";
                CheckUpdateButton.IsEnabled = true;
                RestartUpdateButton.Visibility = Visibility.Collapsed;
                UpdateProgress.Visibility = Visibility.Collapsed;
                return;
            }

            UpdateStatusText.Text = svc.StatusText;
            CheckUpdateButton.IsEnabled = !svc.IsChecking;
            CheckUpdateButton.Content = svc.IsChecking ? "Checking…" : "Check for update";

            RestartUpdateButton.Visibility = svc.UpdateReady ? Visibility.Visible : Visibility.Collapsed;
            // Restart is enabled only when an update is ready and no check is running.
            RestartUpdateButton.IsEnabled = svc.UpdateReady && !svc.IsChecking;

            if (svc.ShowProgress)
            {
                UpdateProgress.Visibility = Visibility.Visible;
                UpdateProgress.IsIndeterminate = svc.ProgressIndeterminate;
                if (!svc.ProgressIndeterminate)
                    UpdateProgress.Value = Math.Clamp(svc.Progress * 100.0, 0, 100);
            }
            else
            {
                UpdateProgress.Visibility = Visibility.Collapsed;
            }
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            AppUpdateService? svc = App.Current.Updates;
            if (svc is null) return;
            // The button is disabled during the check; BindUpdate afterwards recomputes its state
            // from IsChecking.
            CheckUpdateButton.IsEnabled = false;
            try { await svc.CheckNowAsync(); }
            catch (Exception ex) { VoiceLog.Write("check update failed", ex); }
            BindUpdate();
        }

        private void RestartUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Quits only when TryStartApply returns true; with no update service nothing happens.
            if (App.Current.Updates?.TryStartApply() == true)
                App.Current.Quit(applyStagedUpdate: true);
        }

        private void Autostart_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            try
            {
                // Autostart is written through AutoStart, not the config; on failure the exception
                // is only logged and the switch keeps its new position.
                AutoStart.SetEnabled(AutostartSwitch.IsOn);
                VoiceLog.Write("autostart=" + AutostartSwitch.IsOn);
            }
            catch (Exception ex)
            {
                VoiceLog.Write("autostart failed", ex);
            }
        }


        /// <summary>
        /// Shared handler for the feature switches, keyed by each switch's Tag. "overlay" goes to
        /// App.ApplyShowOverlay and is not saved here, and tags that SettingsFlags doesn't know are
        /// ignored. Other tags are saved, and the returned config is used to follow-up work.
        /// </summary>
        private void Flag_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_ready || sender is not ToggleSwitch sw) return;
            string? tag = sw.Tag as string;

            if (tag == "overlay")
            {
                App.Current.ApplyShowOverlay(sw.IsOn);
                return;
            }
            if (!SettingsFlags.Knows(tag)) return;

            bool on = sw.IsOn;
            // VoiceConfig.Update returns the saved config, which SyncPlacementSwitches compares
            // against the three placement switches.
            VoiceConfig saved = VoiceConfig.Update(c => SettingsFlags.Apply(c, tag, on));
            if (tag == "cursorbadge") CursorBadgeSpotBox.IsEnabled = on;
            if (tag is "wakevoice" or "wakejournal" or "waketower") BindWakeStatus();
            SyncPlacementSwitches(saved);
            if (SettingsFlags.MovesOverlay(tag)) App.Current.PlaceOverlay();

            // Turning local rewrite on starts the model download when RewriteModelStore reports it
            // isn't ready.
            if (tag == "localairewrite" && on && !RewriteModelStore.IsReady())
                App.Current.StartRewriteDownload();
            if (tag == "localairewritecpu")
            {
                // Changing the CPU option stops the running rewrite host, if any, before
                // KickRewritePreload is called.
                App.Current.RewriteHost?.Stop();
                App.Current.KickRewritePreload();
            }
            if (tag is "localairewrite" or "localairewritecpu") BindRewrite();

            // Only turning recordings off deletes them; turning them on does nothing extra.
            if (tag == "recordings" && !on) DeleteDebugRecordings();
        }

        /// <summary>Turning recordings off removes the files. voice.log keeps the text of
        /// each take, so the notice explains what stays and offers to clear that too.</summary>
        private void DeleteDebugRecordings()
        {
            // The notice appears only when DeleteAll returns true.
            if (!RecordingDump.DeleteAll()) return;
            VoiceLog.Write("recordings deleted, setting off");
            _notice.Show(
                "Recordings deleted. voice.log still has the text of your takes.",
                () =>
                {
                    bool cleared = VoiceLog.Clear();
                    VoiceLog.Write("voice.log cleared ok=" + cleared);
                },
                "Clear log",
                "Clear log");
        }

        /// <summary>Mirrors the saved placement across the three switches without firing a
        /// cascading write.</summary>
        private void SyncPlacementSwitches(VoiceConfig saved)
        {
            // Clearing _ready makes handlers triggered by these assignments return at once, and
            // the finally block restores it even if an assignment throws; only switches that
            // differ are touched.
            _ready = false;
            try
            {
                if (FollowSwitch.IsOn != saved.OverlayFollowCursor) FollowSwitch.IsOn = saved.OverlayFollowCursor;
                if (LockSwitch.IsOn != saved.OverlayLockPosition) LockSwitch.IsOn = saved.OverlayLockPosition;
                if (DockSwitch.IsOn != saved.OverlayDockTaskbar) DockSwitch.IsOn = saved.OverlayDockTaskbar;
            }
            finally { _ready = true; }
        }

        private void Insert_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            {
                // A missing or empty tag is ignored; the tag is saved through the Insert property,
                // while loading reads UseCopy and UseKeys.
                if (PickOne.SelectedTag(InsertBox) is not string insert || string.IsNullOrEmpty(insert)) return;
                VoiceConfig.Update(c => c.Insert = insert);
            }
        }

        private void Theme_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || PickOne.SelectedTag(ThemeBox) is not string theme) return;
            // Skips the write when the chosen theme already matches the saved LightTheme.
            if (VoiceConfig.Load().LightTheme == (theme == "light")) return;
            VoiceConfig.Update(c => c.Theme = theme);
        }

        private void HistoryRetention_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The tag comes from the sending ChooserRow when there is one, otherwise from
            // HistoryRetentionBox, and it must be an int number of days.
            object? selected = sender is ChooserRow row
                ? row.SelectedTag
                : PickOne.SelectedTag(HistoryRetentionBox);
            if (!_ready || selected is not int days) return;
            if (VoiceConfig.Load().EffectiveHistoryRetentionDays == days) return;
            VoiceConfig.Update(c => c.HistoryRetentionDays = days);
            // The prune runs on a thread-pool task after the new value is saved, so the handler
            // doesn't wait for it; failures are only logged.
            Task.Run(() =>
            {
                try { HistoryStore.Prune(); }
                catch (Exception ex) { VoiceLog.Write("history prune", ex); }
            });
        }

        private void RewriteWait_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || RowRewriteWait.SelectedTag is not int ms) return;
            // The lambda returns false when the effective wait already equals the choice, so
            // nothing is written; otherwise it stores the new timeout and returns true.
            VoiceConfig.UpdateIf(c =>
            {
                if (c.EffectiveRewriteWaitMs == ms) return false;
                c.LocalAiRewriteTimeoutMs = ms;
                return true;
            });
        }
    }
}
