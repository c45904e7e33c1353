/*
 * Looks up each named element of the settings page by its name, stores it in a page field of the
 * matching control type, and attaches the page's event handlers to the interactive ones. Named<T>
 * does each lookup and cast, and ConnectNamedElements walks the page in order: layout pieces, the
 * seven section panels, each section's rows and controls, and then the seven section rail buttons.
 * Several handlers are shared. Every ToggleSwitch except AutostartSwitch goes to Flag_Toggled, all
 * rail buttons go to InnerNav_Click, and both history retention controls go to
 * HistoryRetention_Changed, so one handler call can come from any of its controls. The method
 * needs the page's markup already loaded, since FindName can only return elements that exist, and
 * calling it twice would attach every handler a second time.
 */
using MelveLia.Voice.App.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace MelveLia.Voice.App.Views;

/// <summary>Settings is a master/detail page: a section rail on the left opens one section at a time on
/// the right.</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Casts whatever FindName returns to T. A name that FindName cannot find gives null, and the
    /// cast passes that null through, so the problem surfaces at the field's first use; for a
    /// switch, that is the += on the next line, which throws NullReferenceException. A named
    /// element of a different type throws InvalidCastException here instead. The class constraint
    /// keeps T a reference type, so the cast can carry null.
    /// </summary>
    private T Named<T>(string name) where T : class => (T)FindName(name);

    /// <summary>Binds the page's named elements and hooks their handlers.</summary>
    private void ConnectNamedElements()
    {
        // Page layout: the root grid, the two column definitions, the rail's stack of section
        // buttons, the content scroller and the page-level info bar. None of these get a handler
        // in this method.
        SettingsRoot = Named<Grid>(nameof(SettingsRoot));
        SectionColumnDef = Named<ColumnDefinition>(nameof(SectionColumnDef));
        ContentColumnDef = Named<ColumnDefinition>(nameof(ContentColumnDef));
        SectionList = Named<StackPanel>(nameof(SectionList));
        SettingsScroll = Named<ScrollViewer>(nameof(SettingsScroll));
        SettingsInfoBar = Named<InfoBar>(nameof(SettingsInfoBar));

        // One panel per section, seven in all, matching the seven rail buttons hooked at the end
        // of this method.
        GeneralPanel = Named<StackPanel>(nameof(GeneralPanel));
        ShortcutsPanel = Named<StackPanel>(nameof(ShortcutsPanel));
        CleanupPanel = Named<StackPanel>(nameof(CleanupPanel));
        MelveLiaPanel = Named<StackPanel>(nameof(MelveLiaPanel));
        WidgetPanel = Named<StackPanel>(nameof(WidgetPanel));
        VoicePanel = Named<StackPanel>(nameof(VoicePanel));
        AboutPanel = Named<StackPanel>(nameof(AboutPanel));

        // Recording, version, data, diagnostics and update rows. The Row* elements and the status
        // text blocks get no handler here and are only stored. Each button and the switch are
        // hooked right after their lookup, because += needs the field that was just assigned.
        RowSaveRecordings = Named<Grid>(nameof(RowSaveRecordings));
        RecordingsSwitch = Named<ToggleSwitch>(nameof(RecordingsSwitch));
        // First of the many switches sharing Flag_Toggled. That handler receives the sender, so
        // any switch added to this list is told apart only by what the handler reads from that
        // sender.
        RecordingsSwitch.Toggled += Flag_Toggled;
        RowVersion = Named<StackPanel>(nameof(RowVersion));
        RowData = Named<StackPanel>(nameof(RowData));
        RowDiagnostics = Named<StackPanel>(nameof(RowDiagnostics));
        RowAboutEngine = Named<StackPanel>(nameof(RowAboutEngine));
        CopyDiagnosticsButton = Named<Button>(nameof(CopyDiagnosticsButton));
        CopyDiagnosticsButton.Click += CopyDiagnostics_Click;
        DiagnosticsStatus = Named<TextBlock>(nameof(DiagnosticsStatus));
        DataText = Named<TextBlock>(nameof(DataText));
        VersionText = Named<TextBlock>(nameof(VersionText));
        UpdateProgress = Named<ProgressBar>(nameof(UpdateProgress));
        UpdateStatusText = Named<TextBlock>(nameof(UpdateStatusText));
        CheckUpdateButton = Named<Button>(nameof(CheckUpdateButton));
        CheckUpdateButton.Click += CheckUpdate_Click;
        RestartUpdateButton = Named<Button>(nameof(RestartUpdateButton));
        RestartUpdateButton.Click += RestartUpdate_Click;

        // Engine, microphone and wake rows. Most of the Wake* text blocks are only stored. The
        // hooked controls in this group are the switches, the two sliders, the three choosers and
        // the free memory button.
        RowEngine = Named<Border>(nameof(RowEngine));
        RowMicrophone = Named<Border>(nameof(RowMicrophone));
        WakeGroup = Named<StackPanel>(nameof(WakeGroup));
        WakeGroupTitleText = Named<TextBlock>(nameof(WakeGroupTitleText));
        RowWakeVoice = Named<Border>(nameof(RowWakeVoice));
        RowWakeJournal = Named<Border>(nameof(RowWakeJournal));
        RowWakeTower = Named<Border>(nameof(RowWakeTower));
        RowWakeShared = Named<Border>(nameof(RowWakeShared));
        WakeSensitivityTitleText = Named<TextBlock>(nameof(WakeSensitivityTitleText));
        WakeSensitivitySummaryText = Named<TextBlock>(nameof(WakeSensitivitySummaryText));
        WakeSensitivitySlider = Named<Slider>(nameof(WakeSensitivitySlider));
        // Slider.ValueChanged fires on each value step while the thumb is dragged, and also when
        // Value is set from code. WakeSensitivity_Changed can therefore run many times in a row
        // for one gesture.
        WakeSensitivitySlider.ValueChanged += WakeSensitivity_Changed;
        WakeBatterySwitch = Named<ToggleSwitch>(nameof(WakeBatterySwitch));
        // The wake switches below all go to the shared Flag_Toggled, like WakeBatterySwitch here.
        // Toggled fires when IsOn changes from code as well as from a click.
        WakeBatterySwitch.Toggled += Flag_Toggled;
        WakeBatteryTitleText = Named<TextBlock>(nameof(WakeBatteryTitleText));
        WakeBatterySummaryText = Named<TextBlock>(nameof(WakeBatterySummaryText));
        WakeMicText = Named<TextBlock>(nameof(WakeMicText));
        WakeStatusText = Named<TextBlock>(nameof(WakeStatusText));
        WakeBeforeText = Named<TextBlock>(nameof(WakeBeforeText));
        WakeAfterText = Named<TextBlock>(nameof(WakeAfterText));
        WakeLeavesText = Named<TextBlock>(nameof(WakeLeavesText));
        WakeNoteText = Named<TextBlock>(nameof(WakeNoteText));
        WakeSwitch = Named<ToggleSwitch>(nameof(WakeSwitch));
        WakeSwitch.Toggled += Flag_Toggled;
        WakeTitleText = Named<TextBlock>(nameof(WakeTitleText));
        WakeSummaryText = Named<TextBlock>(nameof(WakeSummaryText));
        WakeJournalBeforeText = Named<TextBlock>(nameof(WakeJournalBeforeText));
        WakeJournalAfterText = Named<TextBlock>(nameof(WakeJournalAfterText));
        WakeJournalLeavesText = Named<TextBlock>(nameof(WakeJournalLeavesText));
        WakeJournalNoteText = Named<TextBlock>(nameof(WakeJournalNoteText));
        WakeJournalReconnectText = Named<TextBlock>(nameof(WakeJournalReconnectText));
        WakeJournalSwitch = Named<ToggleSwitch>(nameof(WakeJournalSwitch));
        WakeJournalSwitch.Toggled += Flag_Toggled;
        WakeJournalTitleText = Named<TextBlock>(nameof(WakeJournalTitleText));
        WakeJournalSummaryText = Named<TextBlock>(nameof(WakeJournalSummaryText));
        WakeVoiceActionsSwitch = Named<ToggleSwitch>(nameof(WakeVoiceActionsSwitch));
        WakeVoiceActionsSwitch.Toggled += Flag_Toggled;
        WakeVoiceActionsTitleText = Named<TextBlock>(nameof(WakeVoiceActionsTitleText));
        WakeVoiceActionsSummaryText = Named<TextBlock>(nameof(WakeVoiceActionsSummaryText));
        WakeVoiceBeforeText = Named<TextBlock>(nameof(WakeVoiceBeforeText));
        WakeVoiceAfterText = Named<TextBlock>(nameof(WakeVoiceAfterText));
        WakeVoiceEarshotText = Named<TextBlock>(nameof(WakeVoiceEarshotText));
        WakeVoiceNoteText = Named<TextBlock>(nameof(WakeVoiceNoteText));
        WakeVoiceSwitch = Named<ToggleSwitch>(nameof(WakeVoiceSwitch));
        WakeVoiceSwitch.Toggled += Flag_Toggled;
        WakeVoiceTitleText = Named<TextBlock>(nameof(WakeVoiceTitleText));
        WakeVoiceSummaryText = Named<TextBlock>(nameof(WakeVoiceSummaryText));
        // MicBox and FallbackBox are ChooserRow controls from the app's own Controls namespace.
        // Each has its own SelectionChanged handler, so a change in one never reaches the other's
        // handler.
        MicBox = Named<ChooserRow>(nameof(MicBox));
        MicBox.SelectionChanged += Mic_Changed;
        FallbackBox = Named<ChooserRow>(nameof(FallbackBox));
        FallbackBox.SelectionChanged += FallbackMic_Changed;
        GainSlider = Named<Slider>(nameof(GainSlider));
        GainSlider.ValueChanged += Gain_Changed;
        // RowIdleUnload is a plain container, but IdleUnloadBox inside this group is a ChooserRow
        // with its own handler.
        RowIdleUnload = Named<StackPanel>(nameof(RowIdleUnload));
        IdleUnloadBox = Named<ChooserRow>(nameof(IdleUnloadBox));
        IdleUnloadBox.SelectionChanged += IdleUnload_Changed;
        LeanNoteText = Named<TextBlock>(nameof(LeanNoteText));
        MemoryStatusText = Named<TextBlock>(nameof(MemoryStatusText));
        FreeMemoryButton = Named<Button>(nameof(FreeMemoryButton));
        FreeMemoryButton.Click += FreeMemory_Click;
        RowPreload = Named<StackPanel>(nameof(RowPreload));
        PreloadSwitch = Named<ToggleSwitch>(nameof(PreloadSwitch));
        PreloadSwitch.Toggled += Flag_Toggled;
        // ModelList is only stored and gets no handler here.
        ModelList = Named<StackPanel>(nameof(ModelList));

        // Widget section. Its Row* grids are only stored, while the cursor badge row and the
        // switches below are hooked.
        RowCursorBadge = Named<Grid>(nameof(RowCursorBadge));
        RowCursorBadgeSpot = Named<StackPanel>(nameof(RowCursorBadgeSpot));
        // PreviewKeyDown is a tunneling event. It is raised on this row before the focused element
        // inside it handles the key, so CursorBadgeSpot_KeyDown sees key presses aimed at the
        // row's children before they act on them.
        RowCursorBadgeSpot.PreviewKeyDown += CursorBadgeSpot_KeyDown;
        CursorBadgeSpotBox = Named<RadioButtons>(nameof(CursorBadgeSpotBox));
        // Selection changes of the RadioButtons arrive here through a separate path from the key
        // handler above. A key press that moves the selection can therefore raise both handlers.
        CursorBadgeSpotBox.SelectionChanged += CursorBadgeSpot_Changed;
        CursorBadgeSwitch = Named<ToggleSwitch>(nameof(CursorBadgeSwitch));
        CursorBadgeSwitch.Toggled += Flag_Toggled;
        RowShowWidget = Named<Grid>(nameof(RowShowWidget));
        RowFollowCursor = Named<Grid>(nameof(RowFollowCursor));
        RowLockPosition = Named<Grid>(nameof(RowLockPosition));
        RowPlaceOverTaskbar = Named<Grid>(nameof(RowPlaceOverTaskbar));
        RowHideWhenIdle = Named<Grid>(nameof(RowHideWhenIdle));
        RowOpacity = Named<StackPanel>(nameof(RowOpacity));
        // OpacitySlider has its own ValueChanged handler and, like the wake slider, fires on every
        // step of a drag.
        OpacitySlider = Named<Slider>(nameof(OpacitySlider));
        OpacitySlider.ValueChanged += Opacity_Changed;
        IdleHideSwitch = Named<ToggleSwitch>(nameof(IdleHideSwitch));
        IdleHideSwitch.Toggled += Flag_Toggled;
        DockSwitch = Named<ToggleSwitch>(nameof(DockSwitch));
        DockSwitch.Toggled += Flag_Toggled;
        LockSwitch = Named<ToggleSwitch>(nameof(LockSwitch));
        LockSwitch.Toggled += Flag_Toggled;
        FollowSwitch = Named<ToggleSwitch>(nameof(FollowSwitch));
        FollowSwitch.Toggled += Flag_Toggled;
        OverlaySwitch = Named<ToggleSwitch>(nameof(OverlaySwitch));
        OverlaySwitch.Toggled += Flag_Toggled;

        // The section built around the MelveLia rows: task list options, the account and link
        // rows, and the delete row.
        RowDefaultList = Named<StackPanel>(nameof(RowDefaultList));
        RowAddWithoutAsking = Named<Grid>(nameof(RowAddWithoutAsking));
        RowSayMelveLiaTask = Named<Grid>(nameof(RowSayMelveLiaTask));
        RowRemindAtDue = Named<Grid>(nameof(RowRemindAtDue));
        RemindAtDueSwitch = Named<ToggleSwitch>(nameof(RemindAtDueSwitch));
        RemindAtDueSwitch.Toggled += Flag_Toggled;
        SayMelveLiaTaskSwitch = Named<ToggleSwitch>(nameof(SayMelveLiaTaskSwitch));
        SayMelveLiaTaskSwitch.Toggled += Flag_Toggled;
        AddWithoutAskingSwitch = Named<ToggleSwitch>(nameof(AddWithoutAskingSwitch));
        AddWithoutAskingSwitch.Toggled += Flag_Toggled;
        DefaultListBox = Named<TextBox>(nameof(DefaultListBox));
        // Hooked on LostFocus rather than on text changes. DefaultList_LostFocus runs once when
        // focus leaves the box instead of on each keystroke, and text that is typed while the box
        // never loses focus does not reach it.
        DefaultListBox.LostFocus += DefaultList_LostFocus;
        RowMelveLiaAccount = Named<StackPanel>(nameof(RowMelveLiaAccount));
        MelveLiaUrlPanel = Named<StackPanel>(nameof(MelveLiaUrlPanel));
        RowDeleteEverything = Named<Grid>(nameof(RowDeleteEverything));
        DeleteEverythingButton = Named<Button>(nameof(DeleteEverythingButton));
        // The button's name and its handler's name differ, so search for either name when tracing
        // the delete path.
        DeleteEverythingButton.Click += ForgetEverything_Click;
        ConnectMelveLiaButton = Named<Button>(nameof(ConnectMelveLiaButton));
        ConnectMelveLiaButton.Click += ConnectMelveLia_Click;
        DisconnectMelveLiaButton = Named<Button>(nameof(DisconnectMelveLiaButton));
        DisconnectMelveLiaButton.Click += DisconnectMelveLia_Click;
        // MelveLiaUrlBox gets no handler. The copy button beside it is hooked instead.
        MelveLiaUrlBox = Named<TextBox>(nameof(MelveLiaUrlBox));
        MelveLiaCopyButton = Named<Button>(nameof(MelveLiaCopyButton));
        MelveLiaCopyButton.Click += MelveLiaCopy_Click;
        MelveLiaStatusText = Named<TextBlock>(nameof(MelveLiaStatusText));
        MelveLiaListsText = Named<TextBlock>(nameof(MelveLiaListsText));

        // Text cleanup rows. ModesHost is a ContentPresenter whose content is not set in this
        // method.
        RowWhichPolish = Named<StackPanel>(nameof(RowWhichPolish));
        RowModes = Named<TextBlock>(nameof(RowModes));
        ModesHost = Named<ContentPresenter>(nameof(ModesHost));
        RowSpokenCommands = Named<Grid>(nameof(RowSpokenCommands));
        RowSendIt = Named<Grid>(nameof(RowSendIt));
        RowPhrases = Named<StackPanel>(nameof(RowPhrases));
        SpokenSendItSwitch = Named<ToggleSwitch>(nameof(SpokenSendItSwitch));
        SpokenSendItSwitch.Toggled += Flag_Toggled;
        SpokenCommandsSwitch = Named<ToggleSwitch>(nameof(SpokenCommandsSwitch));
        SpokenCommandsSwitch.Toggled += Flag_Toggled;
        RowLocalAiRewrite = Named<Grid>(nameof(RowLocalAiRewrite));
        // Unlike most Row* fields, RowRewriteWait is itself a ChooserRow and not a container,
        // which is why it carries a SelectionChanged hookup.
        RowRewriteWait = Named<ChooserRow>(nameof(RowRewriteWait));
        RowRewriteWait.SelectionChanged += RewriteWait_Changed;
        RowBusyPress = Named<StackPanel>(nameof(RowBusyPress));
        RowForceCpu = Named<Grid>(nameof(RowForceCpu));
        RowEnhanceLog = Named<StackPanel>(nameof(RowEnhanceLog));
        EnhanceLogList = Named<TextBlock>(nameof(EnhanceLogList));
        EnhanceLogClearButton = Named<Button>(nameof(EnhanceLogClearButton));
        EnhanceLogClearButton.Click += EnhanceLogClear_Click;
        EnhanceLogSummary = Named<TextBlock>(nameof(EnhanceLogSummary));
        LocalAiRewriteCpuSwitch = Named<ToggleSwitch>(nameof(LocalAiRewriteCpuSwitch));
        LocalAiRewriteCpuSwitch.Toggled += Flag_Toggled;
        // BusyPressBox is a RadioButtons group with its own handler. Its row, RowBusyPress, is
        // only stored.
        BusyPressBox = Named<RadioButtons>(nameof(BusyPressBox));
        BusyPressBox.SelectionChanged += BusyPress_Changed;
        RewriteSizeText = Named<TextBlock>(nameof(RewriteSizeText));
        RewriteStatusText = Named<TextBlock>(nameof(RewriteStatusText));
        RewriteProgress = Named<ProgressBar>(nameof(RewriteProgress));
        RewriteDeviceText = Named<TextBlock>(nameof(RewriteDeviceText));
        RewriteSlowText = Named<TextBlock>(nameof(RewriteSlowText));
        // Download, cancel and remove each get their own click handler. The uninstall button is
        // wired to RewriteRemove_Click, so the names differ here too.
        RewriteDownloadButton = Named<Button>(nameof(RewriteDownloadButton));
        RewriteDownloadButton.Click += RewriteDownload_Click;
        RewriteCancelButton = Named<Button>(nameof(RewriteCancelButton));
        RewriteCancelButton.Click += RewriteCancel_Click;
        RewriteUninstallButton = Named<Button>(nameof(RewriteUninstallButton));
        RewriteUninstallButton.Click += RewriteRemove_Click;
        // The remaining cleanup switches all share Flag_Toggled with the rest of the page.
        LocalAiRewriteSwitch = Named<ToggleSwitch>(nameof(LocalAiRewriteSwitch));
        LocalAiRewriteSwitch.Toggled += Flag_Toggled;
        RowRemoveFillers = Named<Grid>(nameof(RowRemoveFillers));
        RowAutoPunctuation = Named<Grid>(nameof(RowAutoPunctuation));
        RowOnDevicePolish = Named<Grid>(nameof(RowOnDevicePolish));
        LocalPolishSwitch = Named<ToggleSwitch>(nameof(LocalPolishSwitch));
        LocalPolishSwitch.Toggled += Flag_Toggled;
        PunctSwitch = Named<ToggleSwitch>(nameof(PunctSwitch));
        PunctSwitch.Toggled += Flag_Toggled;
        FillersSwitch = Named<ToggleSwitch>(nameof(FillersSwitch));
        FillersSwitch.Toggled += Flag_Toggled;

        // The shortcuts section exposes only this ContentPresenter here, with no handler attached.
        ShortcutsHost = Named<ContentPresenter>(nameof(ShortcutsHost));

        RowInsert = Named<Border>(nameof(RowInsert));
        RowSaveHistory = Named<Grid>(nameof(RowSaveHistory));
        RowHistoryRetention = Named<StackPanel>(nameof(RowHistoryRetention));
        // History retention has two named controls, a ChooserRow and a RadioButtons group, and
        // both feed HistoryRetention_Changed. Because both hookups compile, that handler's
        // signature accepts either control's SelectionChanged arguments, and a change in either
        // control reaches it.
        HistoryRetentionSegmented = Named<StackPanel>(nameof(HistoryRetentionSegmented));
        HistoryRetentionChooser = Named<ChooserRow>(nameof(HistoryRetentionChooser));
        HistoryRetentionChooser.SelectionChanged += HistoryRetention_Changed;
        HistoryRetentionBox = Named<RadioButtons>(nameof(HistoryRetentionBox));
        HistoryRetentionBox.SelectionChanged += HistoryRetention_Changed;
        HistorySwitch = Named<ToggleSwitch>(nameof(HistorySwitch));
        HistorySwitch.Toggled += Flag_Toggled;
        InsertBox = Named<RadioButtons>(nameof(InsertBox));
        InsertBox.SelectionChanged += Insert_Changed;
        // NumberBox.ValueChanged reports old and new values, and Value is NaN when the box is left
        // empty. Delay_Changed can therefore receive NaN as well as numbers.
        DelayBox = Named<NumberBox>(nameof(DelayBox));
        DelayBox.ValueChanged += Delay_Changed;
        RowLaunchAtLogin = Named<Grid>(nameof(RowLaunchAtLogin));
        RowRecordingSounds = Named<Grid>(nameof(RowRecordingSounds));
        RowMuteAudio = Named<Grid>(nameof(RowMuteAudio));
        RowAutoUpdate = Named<Grid>(nameof(RowAutoUpdate));
        AutoUpdateSwitch = Named<ToggleSwitch>(nameof(AutoUpdateSwitch));
        AutoUpdateSwitch.Toggled += Flag_Toggled;
        MuteSwitch = Named<ToggleSwitch>(nameof(MuteSwitch));
        MuteSwitch.Toggled += Flag_Toggled;
        SoundsSwitch = Named<ToggleSwitch>(nameof(SoundsSwitch));
        SoundsSwitch.Toggled += Flag_Toggled;
        AutostartSwitch = Named<ToggleSwitch>(nameof(AutostartSwitch));
        // AutostartSwitch is the only ToggleSwitch in this method that is not sent to
        // Flag_Toggled.
        AutostartSwitch.Toggled += Autostart_Toggled;
        RowTheme = Named<StackPanel>(nameof(RowTheme));
        ThemeBox = Named<RadioButtons>(nameof(ThemeBox));
        // ThemeBox is a RadioButtons group with its own handler, Theme_Changed.
        ThemeBox.SelectionChanged += Theme_Changed;

        // The rail buttons are ToggleButtons but are hooked on Click, not Checked. Click fires on
        // every press, even on a button that is already checked, where Checked would not fire
        // again.
        NavGeneral = Named<ToggleButton>(nameof(NavGeneral));
        // All seven rail buttons share InnerNav_Click, so the handler tells the sections apart by
        // its sender.
        NavGeneral.Click += InnerNav_Click;
        NavShortcuts = Named<ToggleButton>(nameof(NavShortcuts));
        NavShortcuts.Click += InnerNav_Click;
        NavVoice = Named<ToggleButton>(nameof(NavVoice));
        NavVoice.Click += InnerNav_Click;
        NavCleanup = Named<ToggleButton>(nameof(NavCleanup));
        NavCleanup.Click += InnerNav_Click;
        NavWidget = Named<ToggleButton>(nameof(NavWidget));
        NavWidget.Click += InnerNav_Click;
        NavMelveLia = Named<ToggleButton>(nameof(NavMelveLia));
        NavMelveLia.Click += InnerNav_Click;
        NavAbout = Named<ToggleButton>(nameof(NavAbout));
        NavAbout.Click += InnerNav_Click;
        // The back button is the last lookup. It has its own handler, SectionBack_Click, separate
        // from the rail's shared handler.
        SectionBackButton = Named<Button>(nameof(SectionBackButton));
        SectionBackButton.Click += SectionBack_Click;
    }
}
