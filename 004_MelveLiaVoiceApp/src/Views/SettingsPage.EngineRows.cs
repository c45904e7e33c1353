/*
 * Drives the model rows on the settings page: it shows download progress, turns a tap on a row
 * into selecting an installed model or offering a download, and highlights the active row. Taps go
 * from BindRowClick to ActivateEngine, which passes ready models to SelectModel and missing ones
 * to ConfirmDownloadAsync. SelectModel switches through App.Current.UseEngine and then calls
 * RestyleRows. The shared _ready flag gates both paths.
 */
using MelveLia.Voice.App;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core.Audio;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Documents;
using Windows.System;

namespace MelveLia.Voice.App.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Puts a row into its downloading state, leaving only the progress bar and Cancel visible. A
    /// null percent makes the bar indeterminate and keeps its old value. An empty status line falls
    /// back to the placeholder text.
    /// </summary>
    private static void ApplyDownloadProgress(EngineRow row, AsrDownloadStatus snap)
    {
        row.ProgressHost.Visibility = Visibility.Visible;
        row.Cancel.Visibility = Visibility.Visible;
        row.Use.Visibility = Visibility.Collapsed;
        row.Download.Visibility = Visibility.Collapsed;
        row.Resume.Visibility = Visibility.Collapsed;
        row.Uninstall.Visibility = Visibility.Collapsed;
        var pct = AsrProgress.Percent(snap);
        row.Bar.IsIndeterminate = pct is null;
        if (pct is { } barPct)
            row.Bar.Value = barPct;
        var line = AsrProgress.FormatLine(snap);
        row.ProgressLabel.Text = string.IsNullOrEmpty(line) ? "Downloading…" : line;
    }

    /// <summary>
    /// Returns early before the page is ready, when the model isn't installed, or when the saved
    /// config already names it (ignoring case), so a tap on the active row never calls UseEngine
    /// again.
    /// </summary>
    private void SelectModel(string id)
    {
        if (!_ready)
            return;
        var target = AsrModels.Resolve(id);
        if (!AsrModelStore.IsReady(target))
            return;
        var cfg = VoiceConfig.Load();
        if (cfg.ModelId.Equals(target.Id, StringComparison.OrdinalIgnoreCase))
            return;
        App.Current.UseEngine(target);
        RestyleRows(target.Id);
    }

    /// <summary>
    /// The row matching selectedId gets the selected actions and the active brush. Every other row
    /// gets the unselected actions and a transparent background.
    /// </summary>
    private void RestyleRows(string selectedId)
    {
        foreach (var kv in _rows)
        {
            var selected = kv.Key.Equals(selectedId, StringComparison.OrdinalIgnoreCase);
            ApplyRowActions(kv.Value, selected);
            kv.Value.Root.Background = selected ? ThemeBrushes.Get("ActiveBrush") : TransparentFill;
        }
    }

    private void BindRowClick(Grid root, string id)
    {
        // Shared by both handlers: null means no tap is in progress, so a release without a
        // matching press is ignored.
        Windows.Foundation.Point? down = null;
        root.PointerPressed += (_, e) =>
        {
            // A press on one of the row's own buttons is left to that button, so the row isn't
            // also activated.
            if (IsInsideButton(e.OriginalSource as DependencyObject, root))
            {
                down = null;
                return;
            }

            down = e.GetCurrentPoint(root).Position;
        };
        root.PointerReleased += (_, e) =>
        {
            if (down is not { } start)
                return;
            down = null;
            if (IsInsideButton(e.OriginalSource as DependencyObject, root))
                return;
            var end = e.GetCurrentPoint(root).Position;
            // A move of more than 8 pixels on either axis counts as a drag. For example, a press
            // at (10,10) and a release at (15,19) moves 9 vertically and is ignored.
            if (Math.Abs(end.X - start.X) > 8 || Math.Abs(end.Y - start.Y) > 8)
                return; // it was a drag, not a tap
            ActivateEngine(id);
        };
    }

    private void ActivateEngine(string id)
    {
        if (!_ready)
            return;
        var model = AsrModels.Resolve(id);
        if (AsrModelStore.IsReady(model))
        {
            SelectModel(id);
            return;
        }
        if (AsrDownload.IsDownloading(model.Id))
            return;
        // Not awaited. A model that is already downloading never reaches this call.
        _ = ConfirmDownloadAsync(model);
    }

    private static bool IsInsideButton(DependencyObject? src, DependencyObject root)
    {
        // Stops at the row root, so only buttons inside this row count.
        for (var d = src; d is not null && d != root; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Microsoft.UI.Xaml.Controls.Button)
                return true;
        }
        return false;
    }

    private static Button MakeButton(string text, bool accent)
    {
        return new Button
        {
            Content = text,
            Style = (Style)Application.Current.Resources[accent ? "PineOutlineButtonStyle" : "NeutralOutlineButtonStyle"],
            MinWidth = 108,
            Padding = new Thickness(16, 8, 16, 8),
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeights.SemiBold,
        };
    }

    private static Button MakeDangerButton(string text)
    {
        return new Button
        {
            Content = text,
            Style = (Style)Application.Current.Resources["DangerOutlineButtonStyle"],
            MinWidth = 108,
            Padding = new Thickness(16, 8, 16, 8),
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeights.SemiBold,
        };
    }

    private void SelectEmpty(ChooserRow box)
    {
        // Restores the earlier value rather than true, so a call before the page is ready leaves
        // it not ready.
        var prev = _ready;
        _ready = false;
        box.SelectedIndex = 0;
        _ready = prev;
    }
}
