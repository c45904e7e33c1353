/*
 * Records a short voice take and shows how several setups would write it: Current, read from the
 * live config, plus up to three variant rows that change one or more knobs. Enter and Leave hook
 * and unhook the session, download and config events. Each new take cancels all earlier work,
 * bumps a take counter, and starts RunRowAsync for every row. That method decodes one row at a
 * time behind a semaphore and drops any result whose take or setup changed while it ran. All state
 * lives in the rows and fields, and Rebuild redraws the whole list from them after every change,
 * putting focus back where it was. UseSettings writes a variant's setup into the live config and
 * offers an undo that restores both the config and the row list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Asr;
using MelveLia.Voice.Core.Config;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.Session;
using MelveLia.Voice.Core.Text;
using MelveLia.Voice.Core.TryIt;
#pragma warning disable CS8769

namespace MelveLia.Voice.App.Views;

/// <summary>What a take sounds like through the engine, the rewriter, and each setting.</summary>
public sealed partial class TryItPage : Page
{
    /// <summary>
    /// Holds the handle of the window showing the page, or 0 when none does. It is written in Enter
    /// and Leave and read through Interlocked, so a read from another thread sees a whole 64-bit
    /// value.
    /// </summary>
    private static long _claimWindow;

    /// <summary>Setups you can test against Current, after which the list stops growing.</summary>
    public const int MaxVariants = 3;

    /// <summary>Whether this page is shown for the given window; <c>IntPtr.Zero</c> never matches.</summary>
    internal static bool Claims(IntPtr window) => window != IntPtr.Zero
        && window.ToInt64() == Interlocked.Read(in _claimWindow);

    /// <summary>
    /// A row in the list. Its id is stamped with the take it was run against, so whether it is
    /// current or needs a rerun is a fact rather than a reference still to be remembered.
    /// </summary>
    private sealed class Row(TryItSetup setup)
    {
        /// <summary>
        /// Set from the constructor argument, and replaced by SetVariant or by config changes for
        /// Current. RunRowAsync compares it with the setup it captured, so changing it marks any
        /// run already in flight as stale.
        /// </summary>
        public TryItSetup Setup { get; set; } = setup;
        /// <summary>
        /// Null until a run finishes for the present setup and take, and cleared again by DropTake
        /// and SetVariant.
        /// </summary>
        public TryItResult? Result { get; set; }
        /// <summary>
        /// True from the moment a run is queued, so the row shows "Writing…" even while it waits on
        /// the gate behind another row.
        /// </summary>
        public bool Running { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// A waiting row is skipped by RunRowAsync until RunVariant clears the flag, so it only
        /// decodes when Run is pressed.
        /// </summary>
        public bool Waiting { get; set; }
        /// <summary>
        /// The _takeId the stored Result was produced for. The undo paths compare it with _takeId
        /// to decide whether a restored result is out of date.
        /// </summary>
        public int TakeId { get; set; }
    }

    /// <summary>
    /// Variant rows in display order, never longer than MaxVariants. The add button and both undo
    /// paths check that limit before inserting.
    /// </summary>
    private readonly List<Row> _variants = new();
    private readonly Row _currentRow;
    private readonly UndoBar _undo;
    /// <summary>
    /// The row whose More button should get focus on the next Rebuild. Null together with
    /// _focusPending means the add button gets it instead.
    /// </summary>
    private Row? _focusRow;
    private bool _focusPending;
    /// <summary>
    /// A row whose button was asked for focus before it had loaded. Rebuild prefers it over the
    /// focused element, so the request survives a redraw in between.
    /// </summary>
    private Row? _focusOnItsWay;
    /// <summary>
    /// The setup built from the live config. Variant chips and the choice menus describe their
    /// values relative to it.
    /// </summary>
    private TryItSetup _current;
    private IReadOnlyList<TryItSentence> _sentences = TryItSentences.BuiltIn;
    private TryItEngines? _engines;
    private VoiceSession? _session;
    /// <summary>
    /// Mono samples of the last take. Its length is turned into seconds by dividing by 16000.
    /// </summary>
    private float[]? _take;
    private DateTime _takeAt;
    private string? _takeSentence;
    /// <summary>
    /// Incremented for every dropped take. A run that captured an older value throws its result
    /// away.
    /// </summary>
    private int _takeId;
    private bool _reading;

    /// <summary>Only one run decodes at a time and the others line up.</summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private CancellationTokenSource _cts = new();
    private bool _shown;
    /// <summary>
    /// True only while ApplySettings is writing the config, so the page can tell its own write
    /// apart from outside edits.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Index into _sentences; Enter resets it to 0 when the list has become shorter.
    /// </summary>
    private int _sentence;

    /// <summary>
    /// The config is read here as well as in Enter, so the rows have a setup before the page is
    /// first shown. The segmented picker starts at index 0, "Anything".
    /// </summary>
    public TryItPage()
    {
        InitializeComponent();
        _current = TryItSetup.FromConfig(VoiceConfig.Load());
        _currentRow = new Row(_current);
        _undo = new UndoBar(UndoInfoBar, PageScroll, "Undo settings change");
        PickOne.Fill(SpeakBox, ChoiceKind.Segmented,
            [
                new ChoiceOption("Anything", "anything", null),
                new ChoiceOption("Read a sentence", "read", null)
            ], 0);
        Rebuild();
    }

    /// <summary>Hooks the session, downloads and settings while the page is shown.</summary>
    internal void Enter(IntPtr window)
    {
        // The claim is updated before the _shown check, so calling Enter again with another window
        // still moves the claim to that window.
        Interlocked.Exchange(ref _claimWindow, window.ToInt64());
        if (_shown) return;
        _shown = true;
        _session = App.Current.Session;
        if (_session is not null)
        {
            _session.TryItTakeReady += OnTake;
            _session.StateChanged += OnSessionState;
        }
        AsrDownload.Changed += OnDownloadChanged;
        VoiceConfig.Changed += OnConfigChanged;
        // The sentence list is rebuilt from the dictionary each time the page is shown, and the
        // index is clamped to the new count.
        _sentences = TryItSentences.All(DictionaryStore.Load());
        if (_sentence >= _sentences.Count) _sentence = 0;
        // The config may have changed while the page was hidden, so Current is reread here.
        _current = TryItSetup.FromConfig(VoiceConfig.Load());
        _currentRow.Setup = _current;
        BusyLine.Visibility = Visibility.Collapsed;
        ShowSentence();
        SyncRecordButton();
        Rebuild();
        VoiceLog.Write("try-it shown");
    }

    internal void Leave()
    {
        // The claim is cleared even when the page was not shown, so Claims answers false for every
        // window afterwards.
        Interlocked.Exchange(ref _claimWindow, 0);
        if (!_shown) return;
        _shown = false;
        if (_session is not null)
        {
            _session.TryItTakeReady -= OnTake;
            _session.StateChanged -= OnSessionState;
            // Any take still recording is cancelled, so it never arrives after the handlers are
            // gone.
            _session.CancelTryItTake();
        }
        AsrDownload.Changed -= OnDownloadChanged;
        VoiceConfig.Changed -= OnConfigChanged;
        // DropTake cancels in-flight runs and bumps the take id before the engines are disposed
        // and set to null. The next run after Enter builds fresh engines.
        DropTake();
        _engines?.Dispose();
        _engines = null;
        _undo.Dismiss(false);
        Rebuild();
        VoiceLog.Write("try-it left, take dropped");
    }

    /// <summary>Ends a take and everything running against it, so a late finish cannot write over the next one.</summary>
    private void DropTake()
    {
        // Runs hold the token of the old source, so cancelling it stops them. The new source
        // serves the next take.
        _cts.Cancel();
        _cts.Dispose();
        _cts = new CancellationTokenSource();
        _take = null;
        _takeSentence = null;
        // The bump alone makes any run that has not yet checked its captured id discard its
        // result, even when it ignores cancellation.
        _takeId++;
        foreach (var row in AllRows())
        {
            row.Result = null;
            row.Running = false;
            row.Failed = false;
        }
        TakeLine.Text = "No take yet";
    }

    /// <summary>
    /// Current always comes first, then the variants in display order.
    /// </summary>
    private IEnumerable<Row> AllRows() => new[] { _currentRow, }.Concat(_variants);

    /// <summary>
    /// The session may raise StateChanged off the UI thread, so the button update is posted to this
    /// page's dispatcher.
    /// </summary>
    private void OnSessionState(object? sender, EventArgs e)
        => UiQueue.Post(DispatcherQueue, SyncRecordButton);

    private void SyncRecordButton()
    {
        var recording = _session?.TryItRecording == true;
        RecordLabel.Text = recording ? "Stop" : "Record";
        RecordIcon.Icon = recording ? "Stop" : "Mic";
        AutomationProperties.SetName(RecordButton, recording ? "Stop recording" : "Record");
        // While no take is held and recording stops, the line goes back to "No take yet". An
        // existing take keeps its own description.
        if (recording) TakeLine.Text = "Recording…";
        else if (_take is null) TakeLine.Text = "No take yet";
    }

    /// <summary>
    /// A single button toggles. While recording it ends the take, and the samples arrive later
    /// through OnTake. Otherwise it asks the session to begin, which returns false when another
    /// take already holds the voice.
    /// </summary>
    private async void Record_Click(object sender, RoutedEventArgs e)
    {
        if (_session is not { } session) return;
        if (session.TryItRecording)
        {
            await session.EndTryItTakeAsync();
            return;
        }
        if (!session.BeginTryItTake())
        {
            BusyLine.Text = "Voice is busy with another take. Try again when it finishes.";
            BusyLine.Visibility = Visibility.Visible;
            return;
        }
        BusyLine.Visibility = Visibility.Collapsed;
        SyncRecordButton();
    }

    /// <summary>
    /// Called by the session, possibly off the UI thread. Everything is posted to the dispatcher
    /// and ignored if the page has been hidden since.
    /// </summary>
    private void OnTake(object? sender, float[] samples)
    {
        UiQueue.Post(DispatcherQueue, () =>
        {
            if (!_shown) return;
            // Dropping first cancels runs against the previous take and clears every row's result
            // before the new samples are stored.
            DropTake();
            _take = samples;
            _takeAt = DateTime.Now;
            // The sentence is stored only when the take was made in read mode, and Reference and
            // Meta score against it later.
            _takeSentence = _reading && _sentence < _sentences.Count ? _sentences[_sentence].Text : null;
            // Example: 1,000,000 samples / 16000 = 62.5 s. Math.Round rounds half to even by
            // default, giving 62, shown as "1:02".
            var seconds = (int)Math.Round(samples.Length / 16000.0);
            TakeLine.Text = $"Take {(seconds / 60).ToString(CultureInfo.InvariantCulture)}:{(seconds % 60).ToString("00", CultureInfo.InvariantCulture)}, recorded at {_takeAt.ToString("t", CultureInfo.CurrentCulture)}";
            BusyLine.Visibility = Visibility.Collapsed;
            SyncRecordButton();
            // Every row is started without awaiting. Waiting rows return at once, and the rest
            // queue on _runGate.
            foreach (var row in AllRows()) _ = RunRowAsync(row);
            Rebuild();
        });
    }

    /// <summary>
    /// Takes a snapshot of the take id, setup and token before queuing, then checks them again
    /// after the gate and after the decode. A result is kept only if it still belongs to the
    /// present take and setup.
    /// </summary>
    private async Task RunRowAsync(Row row)
    {
        if (row.Waiting) return;
        if (_take is not { } take || _session is not { } session) return;
        // A missing model only triggers a redraw, so Body shows the download prompt.
        // OnDownloadChanged starts the run once the model arrives.
        if (!AsrModelStore.IsReady(row.Setup.Model))
        {
            Rebuild();
            return;
        }
        var takeId = _takeId;
        var setup = row.Setup;
        var ct = _cts.Token;
        row.Running = true;
        row.Failed = false;
        row.Result = null;
        Rebuild();
        await _runGate.WaitAsync();
        try
        {
            // While this run waited on the gate, the take may have been replaced, the setup
            // changed, or the row removed. In any of those cases the decode is skipped.
            if (takeId != _takeId || ct.IsCancellationRequested || row.Setup != setup || !HasRow(row)) return;
            // Engines are created lazily on the first run after Enter and shared by every row
            // until Leave disposes them.
            _engines ??= new TryItEngines(session);
            var engines = _engines;
            var settings = VoiceConfig.Load();
            var dictionary = DictionaryStore.Load();
            var snippets = SnippetStore.Load();
            TryItResult result;
            // A setup on another engine loads its model, and so does the AI rewrite when it applies.
            // Both can be hundreds of megabytes the live session would still need, so dictation
            // waits out the whole test rather than racing it for that memory.
            using (session.HoldEnginesForTryIt())
                result = await Task.Run(() => TryItRunner.RunAsync(take, setup, settings, dictionary, snippets, engines, ct), ct);
            // The take id and setup are checked again because both can change during the await. A
            // stale result is dropped without touching the row.
            if (takeId != _takeId || row.Setup != setup) return;
            row.Result = result;
            row.TakeId = takeId;
            VoiceLog.Write($"try-it row model={setup.ModelId} speech-ms={result.SpeechMs} chars={result.Text.Length}");
        }
        catch (OperationCanceledException) { }
        catch (TryItModelMissingException) { }
        catch (Exception e)
        {
            VoiceLog.Write($"try-it row failed model={setup.ModelId}", e);
            // The failure mark is set only when the row still holds the same take and setup, so an
            // error from an old run never marks a newer one.
            if (takeId == _takeId && row.Setup == setup) row.Failed = true;
        }
        finally
        {
            // The gate is released first so the next row can start. Running is cleared only if the
            // setup is unchanged, because a new setup started its own run that now owns the flag.
            _runGate.Release();
            if (row.Setup == setup) row.Running = false;
            Rebuild();
        }
    }

    /// <summary>
    /// Compares by reference, so Current counts even though it is not in _variants.
    /// </summary>
    private bool HasRow(Row row) => ReferenceEquals(row, _currentRow) || _variants.Contains(row);

    private void Speak_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Read mode is on only when the selected tag is "read"; any other or null tag means
        // "Anything".
        _reading = PickOne.SelectedTag(SpeakBox) as string == "read";
        ShowSentence();
        Rebuild();
    }

    private void ShowSentence()
    {
        SentencePanel.Visibility = _reading ? Visibility.Visible : Visibility.Collapsed;
        // With no sentences the panel keeps whatever text it last showed.
        if (_sentences.Count == 0) return;
        var shown = _sentences[_sentence];
        SentenceTests.Text = "Read this aloud · " + shown.Tests;
        SentenceText.Text = shown.Text;
    }

    private void NextSentence_Click(object sender, RoutedEventArgs e)
    {
        _sentence = TryItSentences.Next(_sentence, _sentences.Count);
        ShowSentence();
    }

    private void AddVariant_Click(object sender, RoutedEventArgs e)
    {
        if (_variants.Count >= MaxVariants) return;
        // New variants start waiting, so adding one never decodes until Run is pressed.
        _variants.Add(new Row(FreshVariant()) { Waiting = true });
        Rebuild();
    }

    private TryItSetup FreshVariant()
    {
        // The setups already in use, the downloaded engine ids, and whether the rewrite model is
        // ready all go to TryItSetup.Fresh, which picks the new variant's setup.
        var taken = AllRows().Select(r => r.Setup).ToList();
        var ready = AsrModels.All.Where(AsrModelStore.IsReady).Select(m => m.Id).ToList();
        return TryItSetup.Fresh(_current, taken, ready, RewriteModelStore.IsReady(null));
    }

    private void SetVariant(Row row, TryItSetup setup)
    {
        // Choosing the value the row already has does nothing, so its result is kept.
        if (setup == row.Setup) return;
        row.Setup = setup;
        row.Result = null;
        row.Failed = false;
        // A setup that needs a model download or the AI rewrite waits for a press, so choosing it
        // never starts fetching hundreds of megabytes unasked.
        if (!setup.RunsAtOnce) row.Waiting = true;
        // A row still waiting returns early inside RunRowAsync. Only a setup that runs at once on
        // a row not already waiting is decoded straight away.
        _ = RunRowAsync(row);
        Rebuild();
    }

    private void RunVariant(Row row)
    {
        // Run does nothing without a take; the button is only drawn when a take exists.
        if (!row.Waiting || _take is null) return;
        row.Waiting = false;
        FocusAfterRebuild(row);
        _ = RunRowAsync(row);
        Rebuild();
    }

    private void RemoveVariant(Row row)
    {
        // The old index is kept for both the undo reinsertion and for choosing which row takes
        // focus next.
        var was = _variants.IndexOf(row);
        if (was < 0) return;
        var label = TryItSetup.VariantLabel(was);
        _variants.Remove(row);
        VoiceLog.Write("try-it variant removed");
        FocusAfterLeaving(was);
        Rebuild();
        _undo.Show(TryItSetup.RemovedNotice(label), () =>
        {
            // Undo is refused if the list has filled up since or the row is back already. Example:
            // remove B from [A, B, C], then C; undo B inserts it at Math.Min(1, 1) = 1, giving [A,
            // B].
            if (_variants.Count >= MaxVariants || _variants.Contains(row)) return;
            _variants.Insert(Math.Min(was, _variants.Count), row);
            VoiceLog.Write("try-it variant remove undone");
            // A restored row is rerun only when idle and its result is missing or from an older
            // take, so a current result is reused.
            if (!row.Running && !row.Failed && (row.Result is null || row.TakeId != _takeId)) _ = RunRowAsync(row);
            FocusAfterRebuild(row);
            Rebuild();
        }, "Undo remove", "Undo");
    }

    /// <summary>
    /// Snapshots the config, Current's setup and Current's result before anything changes, because
    /// the undo closure restores all three.
    /// </summary>
    private void UseSettings(Row row)
    {
        var before = VoiceConfig.Load();
        var beforeSetup = _current;
        var kept = row.Setup.AppliedNotice(beforeSetup);
        // An empty notice means nothing in this row differs in a way that applies. Waiting rows
        // and rows whose model is not downloaded cannot be adopted either.
        if (kept.Length == 0 || row.Waiting || !AsrModelStore.IsReady(row.Setup.Model)) return;
        var since = _variants.IndexOf(row);
        var oldCurrent = _currentRow.Result;
        var oldCurrentTake = _currentRow.TakeId;
        ApplySettings(c => row.Setup.Settle(c));
        // Current is reread from the saved config rather than copied from the row, so it reflects
        // exactly what was stored.
        _current = TryItSetup.FromConfig(VoiceConfig.Load());
        var adopted = _current;
        _currentRow.Setup = _current;
        // The result fits the setup it was run with, and an undone change puts that setup back.
        _currentRow.Result = row.Result;
        _currentRow.TakeId = row.TakeId;
        // The adopted row leaves the list, because its setup is now Current.
        _variants.Remove(row);
        // A mode is not applied, so a differing one survives as a row to compare.
        if (!row.Setup.Same(TryItKnob.Mode, _current))
            _variants.Insert(Math.Max(0, since), new Row(_current with { ModeId = row.Setup.ModeId }));
        VoiceLog.Write($"try-it settings used {string.Join(",", row.Setup.Applicable(beforeSetup))}");
        FocusAfterLeaving(since);
        Rebuild();
        // Rows without a result are run against the new Current.
        foreach (var stale in _variants.Where(v => v.Result is null && !v.Running)) _ = RunRowAsync(stale);
        // The undo restores the setup and also copies back the CPU-forcing flag from the earlier
        // config snapshot. It reinstates Current's old result and take id, removes the mode-only
        // row added above, and puts the adopted row back if there is room.
        _undo.Show(kept, () =>
        {
            ApplySettings(c =>
            {
                beforeSetup.Settle(c);
                c.LocalAiRewriteForceCpu = before.LocalAiRewriteForceCpu;
            });
            _current = TryItSetup.FromConfig(VoiceConfig.Load());
            _currentRow.Setup = _current;
            _currentRow.Result = oldCurrent;
            _currentRow.TakeId = oldCurrentTake;
            // Only the row that differs from the adopted setup just by the variant's mode is
            // removed, and only if that mode really differed.
            _variants.RemoveAll(v => v.Setup == adopted with { ModeId = row.Setup.ModeId } && !row.Setup.Same(TryItKnob.Mode, adopted));
            // Clamping keeps the old index valid after the list has shrunk; a -1 index becomes 0.
            if (_variants.Count < MaxVariants) _variants.Insert(Math.Clamp(since, 0, _variants.Count), row);
            VoiceLog.Write("try-it settings undone");
            FocusAfterRebuild(row);
            Rebuild();
        }, null, "Undo");
    }

    /// <summary>Applies a change to the live config, restarting what the change touches.</summary>
    private void ApplySettings(Action<VoiceConfig> change)
    {
        // The old config is compared with the one Update returns, so only the services whose
        // settings really changed are restarted.
        var before = VoiceConfig.Load();
        _applying = true;
        VoiceConfig next;
        try { next = VoiceConfig.Update(change); }
        finally { _applying = false; }
        // Engine ids are compared without regard to case. A different engine makes the session
        // recheck whether its model is ready.
        if (!string.Equals(before.ModelId, next.ModelId, StringComparison.OrdinalIgnoreCase))
        {
            App.Current.Session?.RefreshModelReady();
            VoiceLog.Write($"engine in use {next.ModelId}");
        }
        // A change to CPU forcing stops the running rewrite host before preloading again. A plain
        // on or off change of the rewrite only starts the preload.
        if (before.LocalAiRewriteForceCpu != next.LocalAiRewriteForceCpu)
        {
            App.Current.RewriteHost?.Stop();
            App.Current.KickRewritePreload();
        }
        else if (before.LocalAiRewrite != next.LocalAiRewrite) App.Current.KickRewritePreload();
    }

    /// <summary>
    /// Picks up config edits made elsewhere while the page is shown. Only Current is rerun, and
    /// variants keep their results because they describe their own setups.
    /// </summary>
    private void OnConfigChanged(object? sender, EventArgs e)
        => UiQueue.Post(DispatcherQueue, () =>
        {
            if (!_shown || _applying) return;
            var now = TryItSetup.FromConfig(VoiceConfig.Load());
            // An unchanged setup means nothing the page shows has moved, so no run is started.
            if (now == _current) return;
            _current = now;
            _currentRow.Setup = now;
            _ = RunRowAsync(_currentRow);
            Rebuild();
        });

    /// <summary>
    /// Redraws on every download report, which keeps the percentage in Body up to date.
    /// </summary>
    private void OnDownloadChanged(object? sender, EventArgs e)
        => UiQueue.Post(DispatcherQueue, () =>
        {
            if (!_shown) return;
            // A model finishing turns its waiting rows into results.
            var status = AsrDownload.Status;
            // Only a finished download starts runs, and only for idle rows without a result on
            // that engine, matched without regard to case. Waiting rows still return early inside
            // RunRowAsync.
            if (status.Phase == AsrDownloadPhase.Complete && status.ModelId is { } id)
                foreach (var row in AllRows().Where(r => r.Result is null && !r.Running
                    && string.Equals(r.Setup.ModelId, id, StringComparison.OrdinalIgnoreCase))) _ = RunRowAsync(row);
            Rebuild();
        });

    private void Download(AsrModel model)
    {
        App.Current.StartEngineDownload(model, false);
        Rebuild();
    }
    /// <summary>
    /// Throws away and redraws every row. Unless a focus target is already set, the focused
    /// variant, or one whose focus is still on its way, is asked for again, because clearing the
    /// children takes focus with them.
    /// </summary>
    private void Rebuild()
    {
        var refocus = !_focusPending ? (_focusOnItsWay ?? FocusedVariant()) : null;
        // Current is never a refocus target here, since only rows in _variants pass the check.
        if (refocus is not null && _variants.Contains(refocus)) FocusAfterRebuild(refocus);
        _focusOnItsWay = null;
        RowsHost.Children.Clear();
        RowsHost.Children.Add(DrawRow(_currentRow, "Current", first: true));
        for (var i = 0; i < _variants.Count; i++)
            RowsHost.Children.Add(DrawRow(_variants[i], TryItSetup.VariantLabel(i), first: false));
        var full = _variants.Count >= MaxVariants;
        AddVariantButton.IsEnabled = !full;
        VariantCap.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        // DrawRow clears _focusPending when it focuses a row. If it is still set with no row
        // named, the add button gets focus, as after removing the last variant.
        if (_focusPending && _focusRow is null) FocusSoon(AddVariantButton);
        _focusPending = false;
    }

    /// <summary>
    /// FocusAfterRemove picks a neighbouring index from the removed one and the new count. A null
    /// answer sends focus to the add button.
    /// </summary>
    private void FocusAfterLeaving(int index)
        => FocusAfterRebuild(FocusAfterRemove.Index(index, _variants.Count) is { } next ? _variants[next] : null);

    private void FocusAfterRebuild(Row? row)
    {
        _focusRow = row;
        _focusPending = true;
    }

    /// <summary>
    /// Focuses the control now, or once it has loaded; until then the row it belongs to is
    /// remembered so a rebuild in between keeps it.
    /// </summary>
    private void FocusSoon(Control control, Row? row = null)
    {
        // Focus succeeds at once only for a control already in a live tree. Otherwise focus waits
        // for Loaded, and the row is remembered meanwhile.
        if (control.XamlRoot is not null && control.Focus(FocusState.Programmatic)) return;
        _focusOnItsWay = row;
        control.Loaded += Arrived;
        void Arrived(object sender, RoutedEventArgs e)
        {
            control.Loaded -= Arrived;
            // The pending row is cleared only if no later request has replaced it.
            if (ReferenceEquals(_focusOnItsWay, row)) _focusOnItsWay = null;
            control.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>The row holding the focused element, if any.</summary>
    private Row? FocusedVariant()
    {
        // Walks up the visual tree from the focused element to the first element tagged with a
        // Row. DrawRow tags each row's outer grid that way.
        if (XamlRoot is null) return null;
        for (DependencyObject? node = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is FrameworkElement { Tag: Row row }) return row;
        return null;
    }

    private FrameworkElement DrawRow(Row row, string name, bool first)
    {
        var current = ReferenceEquals(row, _currentRow);
        var grid = new Grid
        {
            Padding = new Thickness(16, 14, 16, 14),
            RowSpacing = 8,
            BorderBrush = Brush("HairlineBrush"),
            BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
            Tag = row,
        };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The setup fills the width, with the row's actions on the right.
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var setup = new WrapPanel { HorizontalSpacing = 8, VerticalSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
        setup.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("FirInkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (current)
        {
            setup.Children.Add(new TextBlock
            {
                Text = _current.Summary,
                FontSize = 12,
                Foreground = Brush("TextTertiaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else
        {
            foreach (var chip in row.Setup.Chips(_current)) setup.Children.Add(Chip(row, chip));
            // The add-change chip appears only while at least one knob still matches Current.
            if (row.Setup.Changes(_current).Count < TryItSetup.Knobs.Count) setup.Children.Add(AddChangeChip(row));
        }
        header.Children.Add(setup);
        if (!current)
        {
            void use() => UseSettings(row);
            void remove() => RemoveVariant(row);
            var canUse = CanUse(row);
            // A waiting row with a take and a ready model shows Run in place of Use. A row that
            // fits neither case gets no button in that column.
            if (row.Waiting && _take is not null && AsrModelStore.IsReady(row.Setup.Model))
            {
                var run = new Button
                {
                    Content = "Run",
                    Style = (Style)Application.Current.Resources["PineOutlineButtonStyle"],
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetName(run, "Run " + name);
                run.Click += (_, _) => RunVariant(row);
                Grid.SetColumn(run, 1);
                header.Children.Add(run);
            }
            else if (canUse)
            {
                var usable = new Button
                {
                    Content = "Use these settings",
                    Style = (Style)Application.Current.Resources["PineOutlineButtonStyle"],
                    VerticalAlignment = VerticalAlignment.Center,
                };
                usable.Click += (_, _) => use();
                Grid.SetColumn(usable, 1);
                header.Children.Add(usable);
            }
            var more = new Button
            {
                Style = (Style)Application.Current.Resources["HitButtonStyle"],
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6),
                VerticalAlignment = VerticalAlignment.Center,
                Content = new DkIcon
                {
                    Icon = "More",
                },
            };
            AutomationProperties.SetName(more, "More for " + name);
            ToolTipService.SetToolTip(more, "More");
            // The menu's Use entry is enabled by the same CanUse check as the button. Remove is
            // always enabled.
            more.Click += (_, _) => RowMenu.ShowFrom(more,
            [
                [new AppMenuFlyout.Command("Use these settings", "Check", canUse, use, false)],
                [new AppMenuFlyout.Command("Remove", "Delete", true, remove, true)]
            ]);
            Grid.SetColumn(more, 2);
            header.Children.Add(more);
            // The More button takes focus because every variant row has one, whatever its state.
            if (_focusPending && ReferenceEquals(row, _focusRow))
            {
                _focusPending = false;
                FocusSoon(more, row);
            }
        }
        grid.Children.Add(header);
        var body = Body(row);
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        if (Meta(row) is { } meta)
        {
            Grid.SetRow(meta, 2);
            grid.Children.Add(meta);
        }
        return grid;
    }

    /// <summary>
    /// A row can be adopted only when it has been run or may run, differs from Current in something
    /// that applies, and has its engine downloaded.
    /// </summary>
    private bool CanUse(Row row) => !row.Waiting && row.Setup.Applicable(_current).Count > 0
        && AsrModelStore.IsReady(row.Setup.Model);

    /// <summary>
    /// The checks run in order of precedence: missing model, running, failed, no take, waiting, no
    /// result, empty text. Only after all of them are the words drawn.
    /// </summary>
    private FrameworkElement Body(Row row)
    {
        var model = row.Setup.Model;
        if (!AsrModelStore.IsReady(model))
        {
            var downloading = AsrDownload.IsDownloading(model.Id);
            var missing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            missing.Children.Add(new TextBlock
            {
                Text = downloading
                    ? "Downloading " + model.Title + "…" + DownloadPercent()
                    : model.Title + " is not on this PC (" + model.SizeLabel + ").",
                Foreground = Brush("FirInkBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (!downloading)
            {
                Button get = new()
                {
                    Content = "Download",
                    Style = (Style)Application.Current.Resources["PineOutlineButtonStyle"],
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetName(get, "Download " + model.Title);
                get.Click += (_, _) => Download(model);
                missing.Children.Add(get);
            }
            return missing;
        }
        if (row.Running) return Line("Writing…", "TextSecondaryBrush");
        if (row.Failed) return Line("This setup couldn’t write the take. Try recording again.", "TextSecondaryBrush");
        if (_take is null) return Line("Record a take to see how this setup writes it.", "TextTertiaryBrush");
        if (row.Waiting) return Line("Not run yet. Change anything, then Run.", "TextSecondaryBrush");
        // An idle row with no result, such as one whose run ended quietly, still reads "Writing…".
        if (row.Result is not { } result) return Line("Writing…", "TextSecondaryBrush");
        if (result.Text.Length == 0) return Line("Nothing was heard.", "TextSecondaryBrush");

        var wash = Wash();
        var panel = new WrapPanel { HorizontalSpacing = 0, VerticalSpacing = 2 };
        // In read mode words are marked against the sentence. Otherwise variants are marked
        // against Current's text, and Current itself gets a null reference.
        var words = TryItWords.Marks(result.Text, Reference(row));
        foreach (var token in words)
        {
            panel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(2, 0, 2, 0),
                Background = token.Changed ? wash : null,
                Child = new TextBlock
                {
                    Text = token.Text.TrimEnd(),
                    FontSize = 15,
                    Foreground = Brush("FirInkBrush"),
                },
            });
        }
        var differences = words.Count(w => w.Changed);
        AutomationProperties.SetName(panel, result.Text);
        // Announced for the row rather than once per word.
        if (differences > 0) AutomationProperties.SetHelpText(panel, differences == 1
            ? "1 word marked"
            : differences.ToString(CultureInfo.InvariantCulture) + " words marked");
        return panel;
    }

    /// <summary>How far the download has got, or nothing while it reports no size.</summary>
    private static string DownloadPercent()
        => ModelDownloadView.WholePercent(AsrProgress.Percent(AsrDownload.Status)) is { } p
            ? " " + p.ToString(CultureInfo.InvariantCulture) + " %"
            : "";

    /// <summary>The sentence a read-sentence take was checked against, or Current's text for a variant.</summary>
    private string? Reference(Row row)
    {
        // A read-mode take compares every row, Current included, with the sentence it was read
        // from.
        if (_reading && _takeSentence is { } sentence) return sentence;
        return ReferenceEquals(row, _currentRow) ? null : _currentRow.Result?.Text;
    }

    private FrameworkElement? Meta(Row row)
    {
        // Timings are hidden while a row is running, has no result, or lacks its model. So a
        // result cannot sit under a download prompt.
        if (row.Running || row.Result is not { } result || !AsrModelStore.IsReady(row.Setup.Model)) return null;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        panel.Children.Add(MetaText(result.SpeechLine));
        panel.Children.Add(MetaText(result.RewriteLine));
        // The score appears only for a take recorded in read mode while read mode is still
        // selected.
        if (_reading && _takeSentence is not null)
            panel.Children.Add(MetaText(TryItWords.Score(result.Text, _takeSentence).Label));
        return panel;
    }

    private static TextBlock MetaText(string text)
        => new() { Text = text, FontSize = 12, Foreground = Brush("TextTertiaryBrush") };

    private static TextBlock Line(string text, string brush)
        => new() { Text = text, Foreground = Brush(brush), TextWrapping = TextWrapping.Wrap };

    /// <summary>One part of a comparison row, in a capsule you can click.</summary>
    private Button Chip(Row row, TryItChip chip)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = chip.Label,
            Foreground = Brush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = chip.Value,
            Foreground = Brush("FirInkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new DkIcon
        {
            Icon = "ChevronDown",
            Em = 12,
            Foreground = Brush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var button = ChipButton(panel);
        AutomationProperties.SetName(button, chip.Label + ", " + chip.Value);
        // The chooser for the chip's knob opens anchored to the chip itself.
        button.Click += (_, _) => OpenChooser(button, row, chip.Knob);
        return button;
    }

    /// <summary>The add-one chip, kept visually calm so it does not overpower the setup.</summary>
    private Button AddChangeChip(Row row)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(new DkIcon
        {
            Icon = "Add",
            Em = 12,
            Foreground = Brush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Change",
            Foreground = Brush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var button = ChipButton(panel);
        AutomationProperties.SetName(button, "Add a change");
        button.Click += (_, _) =>
        {
            // Only knobs that still match Current are offered, and the chosen index maps back into
            // this same list.
            var open = TryItSetup.Knobs.Where(k => row.Setup.Same(k, _current)).ToList();
            AppMenuFlyout.Chooser(open.Select(TryItSetup.KnobLabel).ToList(), -1, i => SetVariant(row, Changed(row.Setup, open[i])))
                .ShowAt(button);
        };
        return button;
    }

    private static Button ChipButton(object content) => new()
    {
        Style = (Style)Application.Current.Resources["NeutralOutlineButtonStyle"],
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(10, 3, 8, 3),
        MinHeight = 0,
        FontSize = 13,
        Content = content,
    };

    /// <summary>The setup with one chip's knob moved to its obvious alternative, for adding a change.</summary>
    private TryItSetup Changed(TryItSetup setup, TryItKnob knob) => knob switch
    {
        TryItKnob.Model => setup with
        {
            ModelId = AsrModels.All.FirstOrDefault(m => AsrModelStore.IsReady(m) && m.Id != _current.ModelId)?.Id
                ?? AsrModels.All.First(m => m.Id != _current.ModelId).Id,
        },
        TryItKnob.RemoveFillers => setup with { RemoveFillers = !_current.RemoveFillers },
        TryItKnob.AutoPunctuate => setup with { AutoPunctuate = !_current.AutoPunctuate },
        TryItKnob.LocalPolish => setup with { LocalPolish = !_current.LocalPolish },
        TryItKnob.SpokenCommands => setup with { SpokenCommands = !_current.SpokenCommands },
        TryItKnob.Rewrite => setup with
        {
            Rewrite = _current.Rewrite == TryItRewrite.Off ? TryItRewrite.Gpu : TryItRewrite.Off,
        },
        _ => setup with { ModeId = ContextMode.Normalize(_current.ModeId) == "code" ? "default" : "code" },
    };

    /// <summary>A flat menu of the choices for one knob, with the row's value selected.</summary>
    private void OpenChooser(Button chip, Row row, TryItKnob knob)
    {
        // Options are built on Current, and only the chosen knob is carried onto the row through
        // With. Selected is -1 when no option matches the row.
        var options = Options(knob);
        var selected = options.FindIndex(o => o.Setup.Same(knob, row.Setup));
        AppMenuFlyout.Chooser(options.Select(o => o.Label).ToList(), selected, i => SetVariant(row, row.Setup.With(knob, options[i].Setup)))
            .ShowAt(chip);
    }

    private List<(string Label, TryItSetup Setup)> Options(TryItKnob knob)
    {
        // Engines that are not downloaded show their size in the label, so picking one shows what
        // it would fetch.
        var s = _current;
        return knob switch
        {
            TryItKnob.Model => AsrModels.All
                .Select(m => (TryItSetup.ModelName(m) + (AsrModelStore.IsReady(m) ? "" : ", " + m.SizeLabel), s with { ModelId = m.Id }))
                .ToList(),
            TryItKnob.RemoveFillers =>
            [
                ("On", s with { RemoveFillers = true }),
                ("Off", s with { RemoveFillers = false })
            ],
            TryItKnob.AutoPunctuate =>
            [
                ("On", s with { AutoPunctuate = true }),
                ("Off", s with { AutoPunctuate = false })
            ],
            TryItKnob.LocalPolish =>
            [
                ("On", s with { LocalPolish = true }),
                ("Off", s with { LocalPolish = false })
            ],
            TryItKnob.SpokenCommands =>
            [
                ("On", s with { SpokenCommands = true }),
                ("Off", s with { SpokenCommands = false })
            ],
            TryItKnob.Rewrite =>
            [
                ("Off", s with { Rewrite = TryItRewrite.Off }),
                ("GPU", s with { Rewrite = TryItRewrite.Gpu }),
                ("CPU", s with { Rewrite = TryItRewrite.Cpu })
            ],
            _ => ContextMode.All.Select(m => (TryItSetup.ModeName(m), s with { ModeId = m.Id }))
                .ToList(),
        };
    }

    /// <summary>The accent washed over the card colour, for marking changed words.</summary>
    private static SolidColorBrush Wash()
    {
        // The card and accent colours are read from the theme on every call, so a theme change
        // shows on the next Rebuild.
        var accent = ((SolidColorBrush)ThemeBrushes.Get("DkPinePrimaryBrush")).Color;
        var card = ((SolidColorBrush)ThemeBrushes.Get("DkAppCardBrush")).Color;
        var (r, g, b) = SelectionWashColor.Over(
            (card.R, card.G, card.B), (accent.R, accent.G, accent.B));
        return new SolidColorBrush(Color.FromArgb(0xFF, r, g, b));
    }

    private static Brush Brush(string key) => ThemeBrushes.Get(key);

}
