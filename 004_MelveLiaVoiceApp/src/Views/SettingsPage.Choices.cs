/*
 * Turns the settings page's choice controls into VoiceConfig writes, and fills those controls back
 * from saved values. Most change handlers return early while _ready is false, and several write
 * through UpdateIf, whose lambda returns false when the stored value already matches, so nothing
 * is written. The Fill methods build option lists around a saved value that may not be a standard
 * step, so it stays selected. The engine list is rebuilt by FillModels: BuildModelRow creates
 * every button for a model up front, records the row in _rows by model id, and ApplyRowActions
 * decides which of them show from download and install state.
 */
using System;
using System.Linq;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.History;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace MelveLia.Voice.App.Views;

public sealed partial class SettingsPage : Page
{
    private void BusyPress_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Only a string tag gets past this point; no selection or a tag of another type leaves the
        // config alone.
        if (!_ready || PickOne.SelectedTag(BusyPressBox) is not string tag) return;
        VoiceConfig.UpdateIf(c =>
        {
            // Compare effective values: choosing the value already in effect
            // writes nothing.
            if (c.EffectiveBusyPress == tag) return false;
            c.BusyPress = tag;
            return true;
        });
    }

    private void IdleUnload_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The tag must be a boxed int; any other tag, or none, is ignored.
        if (!_ready || IdleUnloadBox.SelectedTag is not int minutes) return;
        VoiceConfig.UpdateIf(c =>
        {
            // This compares the stored minutes, so picking the current step writes nothing.
            if (c.IdleUnloadMinutes == minutes) return false;
            // "Never" is the keep-lean value, so it sets the lean-memory bit.
            if (minutes == VoiceConfig.UnloadAfterEachTake) c.SetLeanMemory(true);
            else c.IdleUnloadMinutes = minutes;
            return true;
        });
        // Logging and the lean note run even when UpdateIf wrote nothing, so the note always
        // follows the picked chip.
        VoiceLog.Write($"settings idle unload min={minutes}");
        ShowLean(minutes == VoiceConfig.UnloadAfterEachTake);
    }

    /// <summary>
    /// Shows the lean note and disables the preload switch together, because preloading has no
    /// effect when the engine unloads after each take.
    /// </summary>
    private void ShowLean(bool lean)
    {
        LeanNoteText.Text = "Voice uses less memory between dictations. Each dictation starts a little slower while the speech engine loads, and Preload engine on start doesn't apply.";
        LeanNoteText.Visibility = lean ? Visibility.Visible : Visibility.Collapsed;
        PreloadSwitch.IsEnabled = !lean;
    }

    /// <summary>
    /// The button stays disabled until RefreshMemoryStatus decides again; with no session the free
    /// call is skipped but the delay and refresh still run.
    /// </summary>
    private async void FreeMemory_Click(object sender, RoutedEventArgs e)
    {
        VoiceLog.Write("settings free memory");
        App.Current.Session?.FreeMemory();
        FreeMemoryButton.IsEnabled = false;
        // Give the release a moment before the reading.
        await System.Threading.Tasks.Task.Delay(1500);
        RefreshMemoryStatus();
    }

    /// <summary>
    /// Builds the memory line from engine and rewriter state plus the working set, and enables Free
    /// memory only when something is loaded and an idle session exists. A null session makes the
    /// pattern false, so the button stays off; any exception is logged and the previous text stays.
    /// </summary>
    private void RefreshMemoryStatus()
    {
        try
        {
            var session = App.Current.Session;
            var rewriter = App.Current.Rewriter;
            var engineLoaded = session?.IsEngineLoaded ?? false;
            var rewriteReady = rewriter?.IsReady ?? false;
            // WorkingSet64 is in bytes; MemoryCopy.LoadedLine receives the raw total.
            long workingSet = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
            // Every process with this name is summed, and each Process object is disposed after
            // reading.
            foreach (var worker in System.Diagnostics.Process.GetProcessesByName(
                         "MelveLia.Voice.Rewrite"))
            {
                // The rewriter is a helper process: count it too, or the reading
                // hides most of its share of the footprint.
                using (worker) workingSet += worker.WorkingSet64;
            }
            MemoryStatusText.Text = MemoryCopy.LoadedLine(engineLoaded, rewriteReady,
                rewriter?.Device ?? "", workingSet);
            FreeMemoryButton.IsEnabled = (engineLoaded || rewriteReady)
                && session is { IsWorking: false };
        }
        catch (Exception ex)
        {
            VoiceLog.Write("settings memory status", ex); // monitoring copy is optional
        }
    }

    /// <summary>Lists the standard steps, keeping a saved custom duration
    /// checked while still offering the chip.</summary>
    private void FillIdleUnload(int minutes)
    {
        // ToList makes a private copy, so inserting a custom value never changes the shared choice
        // list.
        var options = VoiceConfig.IdleUnloadChoices.ToList();
        // A negative value other than Never falls back to 0; a saved but unknown
        // value stays checked.
        if (minutes < 0 && minutes != VoiceConfig.UnloadAfterEachTake)
            minutes = 0;
        // An unknown value goes before the first entry that is 0 or larger than it; with a list of
        // 5, 15, 0 and a saved 10, FindIndex returns 1, giving 5, 10, 15, 0.
        if (!options.Contains(minutes))
            options.Insert(options.FindIndex(c => c == 0 || c > minutes), minutes);
        // The selected index is looked up after insertion, so it points at the saved value's own
        // chip.
        IdleUnloadBox.SetOptions(
            options.Select(m => new ChoiceOption(MemoryCopy.IdleLabel(m), m)),
            options.IndexOf(minutes));
        // Keeps the lean note and preload switch in step with the value being shown.
        ShowLean(minutes == VoiceConfig.UnloadAfterEachTake);
    }

    /// <summary>Lists the standard waits, keeping a saved one-off duration
    /// checked while still offering the chip (same shape as <see cref="FillIdleUnload"/>).</summary>
    private void FillRewriteWait(int ms)
    {
        var options = VoiceConfig.RewriteWaitChoicesMs.ToList();
        // An unknown wait is appended and the list re-sorted; with 500, 1000, 2000 and a saved
        // 750, the list becomes 500, 750, 1000, 2000 and index 1 is selected.
        if (!options.Contains(ms))
        {
            options.Add(ms);
            options.Sort();
        }
        RowRewriteWait.SetOptions(
            options.Select(c => new ChoiceOption(RewriteCardCopy.WaitLabel(c), c)),
            options.IndexOf(ms));
    }

    /// <summary>Segmented or chooser, as
    /// <see cref="Choosing.HistoryRetention"/> decides.</summary>
    private void FillHistoryRetention(int days)
    {
        // The helper returns both the values to offer and whether they fit a segmented control;
        // the index is the saved days' position in those values.
        var (values, segmented) = Choosing.HistoryRetention(days);
        var options = values.Select(d => new ChoiceOption(HistoryStore.RetentionLabel(d), d))
            .ToList();
        var index = values.ToList().IndexOf(days);
        // Exactly one of the two hosts is visible, so only the filled control can be seen.
        HistoryRetentionSegmented.Visibility = segmented ? Visibility.Visible : Visibility.Collapsed;
        HistoryRetentionChooser.Visibility = segmented ? Visibility.Collapsed : Visibility.Visible;
        if (segmented)
        {
            PickOne.Fill(HistoryRetentionBox, ChoiceKind.Segmented, options, index);
        }
        else
        {
            HistoryRetentionChooser.SetOptions(options, index);
        }
    }

    /// <summary>One radio per named badge spot.
    /// Filled once; the saved value is selected on the way in.</summary>
    private void FillCursorBadgeSpots(VoiceConfig cfg)
    {
        // The dots are built only on the first call; later calls just reselect and enable. Each
        // dot's position equals its spot's int value, which the Select calls here and in KeyDown
        // depend on.
        if (CursorBadgeSpotBox.Items.Count == 0)
        {
            var style = (Style)Application.Current.Resources["CompassSpotStyle"];
            for (var i = 0; i < CursorBadgeSpotNames.Length; i++)
            {
                var dot = new RadioButton { Style = style, Tag = (CursorBadgeSpot)i };
                // The automation name gives screen readers the same label the tooltip shows.
                AutomationProperties.SetName(dot, CursorBadgeSpotNames[i]);
                // The tooltip names the dot on hover for pointer users too.
                ToolTipService.SetToolTip(dot, CursorBadgeSpotNames[i]);
                CursorBadgeSpotBox.Items.Add(dot);
            }
        }
        // ParseSpot turns the stored string into a spot, and its int value is the item index.
        PickOne.Select(CursorBadgeSpotBox, (int)CursorBadgePlacement.ParseSpot(cfg.CursorBadgeSpot));
        // The compass is disabled while the cursor badge itself is off, but the saved spot stays
        // selected.
        CursorBadgeSpotBox.IsEnabled = cfg.CursorBadge;
    }

    private void CursorBadgeSpot_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || PickOne.SelectedTag(CursorBadgeSpotBox) is not CursorBadgeSpot spot) return;
        // SpotKey gives the string form that is stored and that ParseSpot reads back.
        var key = CursorBadgePlacement.SpotKey(spot);
        VoiceConfig.UpdateIf(c =>
        {
            if (c.CursorBadgeSpot == key) return false; // no write, no watcher ping on open
            c.CursorBadgeSpot = key;
            return true;
        });
    }

    /// <summary>Arrow keys step around the dot compass, radio-group style; the
    /// next spot comes from <see cref="CursorBadgePlacement.Step"/>.</summary>
    private void CursorBadgeSpot_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only key presses that start on one of the compass radio buttons are handled.
        if (e.OriginalSource is not RadioButton { Tag: CursorBadgeSpot from }) return;
        // Screen coordinates: Up is a negative y step and Down a positive one.
        var (dx, dy) = e.Key switch
        {
            Windows.System.VirtualKey.Left => (-1, 0),
            Windows.System.VirtualKey.Right => (1, 0),
            Windows.System.VirtualKey.Up => (0, -1),
            Windows.System.VirtualKey.Down => (0, 1),
            _ => (0, 0),
        };
        // Keys other than the four arrows pass through unhandled.
        if (dx == 0 && dy == 0) return;
        // Arrow keys are consumed even when Step stays in place at an edge of the compass.
        e.Handled = true;
        var to = CursorBadgePlacement.Step(from, dx, dy);
        if (to == from) return;
        PickOne.Select(CursorBadgeSpotBox, (int)to);
        // Focus follows the selection, so the next arrow key starts from the new dot.
        if (CursorBadgeSpotBox.Items[(int)to] is Control dot) dot.Focus(FocusState.Keyboard);
    }

    /// <summary>
    /// A cleared NumberBox reports NaN, which is skipped rather than stored.
    /// </summary>
    private void Delay_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_ready || double.IsNaN(sender.Value)) return;
        // Rounds, then clamps to 0–50 ms; 12.6 becomes 13 and 80 becomes 50.
        VoiceConfig.Update(c => c.InsertDelayMs = (int)Math.Clamp(Math.Round(sender.Value), 0, 50));
    }

    private void Opacity_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_ready || double.IsNaN(OpacitySlider.Value)) return;
        // Clamps to 20–100, then rounds; 19.4 becomes 20.
        VoiceConfig.Update(c => c.OverlayOpacity = (int)Math.Round(Math.Clamp(OpacitySlider.Value, 20, 100)));
    }

    private void Gain_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_ready || double.IsNaN(GainSlider.Value)) return;
        // Gain is stored unrounded, limited to 0.25–3.0.
        VoiceConfig.Update(c => c.InputGain = Math.Clamp(GainSlider.Value, 0.25, 3.0));
    }

    private void Mic_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // A missing or empty tag stores null, meaning no preferred device.
        var id = MicBox.SelectedTag as string;
        var clearedFallback = false;
        VoiceConfig.Update(c =>
        {
            c.PreferredInputDevice = string.IsNullOrEmpty(id) ? null : id;
            // A device cannot be both listed and unlisted: selecting it above
            // invalidates its fallback so the device never decodes the same mic twice.
            if (MicCapture.SameDeviceId(c.PreferredInputDevice, c.FallbackInputDevice))
            {
                c.FallbackInputDevice = null;
                clearedFallback = true;
            }
        });
        // The flag carries the lambda's decision out, so the fallback picker is reset only after
        // the config write.
        if (clearedFallback) SelectEmpty(FallbackBox);
    }

    private void FallbackMic_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // A missing or empty tag clears the fallback.
        var id = FallbackBox.SelectedTag as string;
        var refused = false;
        VoiceConfig.Update(c =>
        {
            // A device cannot follow itself; re-storing an equal id is refused
            // so the picker snaps back instead of completing a circular chain.
            if (string.IsNullOrEmpty(id) || MicCapture.SameDeviceId(id, c.PreferredInputDevice))
            {
                c.FallbackInputDevice = null;
                // Refused is set only when a real id was rejected; choosing the empty entry is a
                // plain clear.
                refused = !string.IsNullOrEmpty(id);
            }
            else
            {
                c.FallbackInputDevice = id;
            }
        });
        if (refused) SelectEmpty(FallbackBox);
    }

    /// <summary>
    /// Clears both the visual rows and _rows, so buttons wired to old rows are not reused.
    /// </summary>
    private void FillModels(string selectedId)
    {
        ModelList.Children.Clear();
        _rows.Clear();
        var hairline = ThemeBrushes.Get("HairlineBrush");
        var first = true;
        foreach (var model in AsrModels.All)
        {
            // A one-pixel hairline goes between rows only, never before the first.
            if (!first)
            {
                ModelList.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Height = 1, Fill = hairline,
                });
            }
            first = false;
            // The selected id is matched case-insensitively against each model id.
            ModelList.Children.Add(BuildModelRow(model,
                model.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// All five buttons and the Selected label are created for every model and only their
    /// visibility changes later. The progress area starts collapsed with an indeterminate bar.
    /// </summary>
    private FrameworkElement BuildModelRow(AsrModel model, bool selected)
    {
        var useButton = MakeButton("Use", true);
        var downloadButton = MakeButton("Download", true);
        var cancelButton = MakeButton("Cancel", false);
        var resumeButton = MakeButton("Resume", true);
        var uninstallButton = MakeDangerButton("Remove");
        var selectedLabel = new TextBlock
        {
            Text = "Selected",
            Foreground = ThemeBrushes.Get("PineBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        var bar = new ProgressBar
        {
            Minimum = 0, Maximum = 100, IsIndeterminate = true,
        };
        var progressLabel = new TextBlock
        {
            FontSize = 12, Foreground = ThemeBrushes.Get("TextTertiaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        };
        var progressHost = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        progressHost.Children.Add(bar);
        progressHost.Children.Add(progressLabel);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(selectedLabel);
        actions.Children.Add(useButton);
        actions.Children.Add(downloadButton);
        actions.Children.Add(cancelButton);
        actions.Children.Add(resumeButton);
        actions.Children.Add(uninstallButton);

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
        };
        titleRow.Children.Add(new TextBlock
        {
            Text = model.Title,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("FirInkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (model.Recommended)
        {
            titleRow.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Background = ThemeBrushes.Get("CardRaisedBrush"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock
                {
                    Text = "Recommended", FontSize = 11,
                    Foreground = ThemeBrushes.Get("PineBrush"),
                },
            });
        }
        if (model.Streams)
        {
            titleRow.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Background = ThemeBrushes.Get("CardRaisedBrush"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock
                {
                    Text = "Experimental", FontSize = 11,
                    Foreground = ThemeBrushes.Get("TextTertiaryBrush"),
                },
            });
        }

        // Transparent background on both cells so the whole row hits.
        var details = new StackPanel
        {
            Spacing = 6, HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = TransparentFill,
        };
        details.Children.Add(titleRow);
        details.Children.Add(new TextBlock
        {
            Text = model.Detail,
            Foreground = ThemeBrushes.Get("TextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        details.Children.Add(progressHost);

        var grid = new HandGrid
        {
            Padding = new Thickness(8, 10, 8, 10),
            CornerRadius = new CornerRadius(8),
            Background = selected ? ThemeBrushes.Get("ActiveBrush") : TransparentFill,
        };
        AutomationProperties.SetName(grid, model.Title);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(details);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        var row = new EngineRow
        {
            Model = model, Root = grid, Bar = bar, ProgressLabel = progressLabel,
            ProgressHost = progressHost, Use = useButton, Download = downloadButton,
            Cancel = cancelButton, Resume = resumeButton, Uninstall = uninstallButton,
            SelectedLabel = selectedLabel,
        };
        // Later lookups by model id reach this row; a second model with the same id would replace
        // the first entry.
        _rows[model.Id] = row;
        // Visibility is set before the handlers are attached, from the current download state.
        ApplyRowActions(row, selected);

        // The id is copied into a local for the click lambdas.
        var id = model.Id;
        useButton.Click += (_, _) => SelectModel(id);
        // Download and Resume both call the same start with askToSwitch set, so a finished download
        // offers to become the selected engine.
        downloadButton.Click += (_, _) => App.Current.StartEngineDownload(model, askToSwitch: true);
        cancelButton.Click += (_, _) => App.Current.CancelEngineDownload();
        resumeButton.Click += (_, _) => App.Current.StartEngineDownload(model, askToSwitch: true);
        // The discard starts the confirmation without awaiting it from the click handler.
        uninstallButton.Click += (_, _) => _ = ConfirmUninstallAsync(model);
        // Makes the whole row clickable, not only its buttons.
        BindRowClick(grid, id);
        return grid;
    }

    /// <summary>
    /// Derives each control's visibility from installed, downloading, stalled and partial state.
    /// For example, a downloaded model that is not selected shows Use and Remove. A partial
    /// download with nothing running shows Resume and Remove. The selected downloaded model shows
    /// only the Selected label.
    /// </summary>
    private void ApplyRowActions(EngineRow row, bool selected)
    {
        var model = row.Model;
        // Status is read once, so the checks below and the progress update see the same snapshot.
        var downloaded = AsrModelStore.IsReady(model);
        var status = AsrDownload.Status;
        var downloading = AsrDownload.IsDownloading(model.Id);
        // Stalled means the last status names this model and stopped in Paused or Failed while
        // nothing runs now; only then is the old progress shown.
        var stalled = !downloaded && !downloading
            && status.ModelId is not null
            && status.ModelId.Equals(model.Id, StringComparison.OrdinalIgnoreCase)
            && status.Phase is AsrDownloadPhase.Paused or AsrDownloadPhase.Failed;
        // A partial file counts only while the model is not fully installed.
        var partial = !downloaded && AsrModelStore.HasPartial(model);

        row.SelectedLabel.Visibility = selected && downloaded ? Visibility.Visible : Visibility.Collapsed;
        row.Use.Visibility = downloaded && !selected && !downloading ? Visibility.Visible : Visibility.Collapsed;
        // Download shows only when nothing of the model exists or runs; any stall or partial
        // offers Resume instead.
        row.Download.Visibility = !downloaded && !downloading && !stalled && !partial ? Visibility.Visible : Visibility.Collapsed;
        row.Cancel.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        row.Resume.Visibility = !downloaded && !downloading && (stalled || partial)
            ? Visibility.Visible : Visibility.Collapsed;
        // The selected engine cannot be removed, nor can one whose download is running.
        row.Uninstall.Visibility = !selected && (downloaded || partial) && !downloading
            ? Visibility.Visible : Visibility.Collapsed;
        row.ProgressHost.Visibility = downloading || stalled ? Visibility.Visible : Visibility.Collapsed;

        // A running download takes its progress from the live status.
        if (downloading)
        {
            ApplyDownloadProgress(row, status);
        }
        else if (stalled)
        {
            // With no known percent the bar turns indeterminate and its value falls back to 0.
            row.Bar.IsIndeterminate = AsrProgress.Percent(status) is null;
            row.Bar.Value = AsrProgress.Percent(status) ?? 0;
            // A failure shows its error or a default message; a pause shows the bytes already on
            // disk.
            row.ProgressLabel.Text = status.Phase == AsrDownloadPhase.Failed
                ? status.Error ?? "Download failed."
                : $"Paused · {AsrProgress.FormatBytes(AsrModelStore.BytesOnDisk(model))}";
        }
    }
}
