/*
 * Lists every catalog app pack with its enabled state, the first cue of each command and whether
 * it is running, and lets the user switch packs on or off. While the page is loaded it listens for
 * store changes and rebuilds the list on the UI thread. The _ready flag keeps toggle events raised
 * during a rebuild from being written back to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Packs;

namespace MelveLia.Voice.App.Views;

public sealed class PackRow
{
  public bool Enabled { get; init; }
  public string Id { get; init; } = "";
  public string Label { get; init; } = "";
  public string Summary { get; init; } = "";
  public string Cues { get; init; } = "";
  public string Status { get; init; } = "";
}

public sealed partial class PacksPage : Page
{
  /// <summary>
  /// False while unloaded or while rows are being rebuilt, and the toggle handler ignores events
  /// then.
  /// </summary>
  private bool _ready;

  public PacksPage()
  {
    InitializeComponent();
    Loaded += OnLoaded;
    Unloaded += OnUnloaded;
  }

  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    AppPackStore.Changed += OnPacksChanged;
    _ready = true;
    Refresh();
  }

  private void OnUnloaded(object sender, RoutedEventArgs e)
  {
    _ready = false;
    AppPackStore.Changed -= OnPacksChanged;
  }

  private void OnPacksChanged(object? sender, EventArgs e)
  {
    // Changed may be raised off the UI thread, so the rebuild is queued to this page's dispatcher.
    if (DispatcherQueue.HasThreadAccess) Refresh();
    else UiQueue.Post(DispatcherQueue, Refresh);
  }

  private void PackEnabled_Toggled(object sender, RoutedEventArgs e)
  {
    // Switches whose Tag is not a string pack id are ignored.
    if (!_ready || sender is not ToggleSwitch sw || sw.Tag is not string id) return;
    AppPackStore.SetEnabled(id, sw.IsOn);
    VoiceLog.Write($"app-pack {id} enabled={sw.IsOn}");
    Refresh();
  }

  private void Refresh()
  {
    // Cleared first so switches that receive their IsOn values from the new rows do not count as
    // user changes.
    _ready = false;
    var rows = new List<PackRow>();
    foreach (var p in AppPackCatalog.All)
    {
      var enabled = AppPackStore.IsEnabled(p.Id);
      var running = AppPackIpc.IsRunning(p);
      // Commands with cues ["open mail", "mail"], [] and ["play"] give the Cues text "open mail ·
      // play".
      rows.Add(new PackRow
      {
        Id = p.Id,
        Label = p.Label,
        Summary = p.Summary,
        Cues = string.Join(" · ", p.Commands.Where(c => c.Cues.Length > 0).Select(c => c.Cues[0])),
        Status = running ? "Running" : "Not running",
        Enabled = enabled,
      });
    }
    PackList.ItemsSource = rows;
    // Item switches are realized during a later layout pass, so re-enable only after it has run.
    UiQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, () => _ready = IsLoaded);
  }
}
