/*
 * Shows a captured task draft in a modal dialog as an editable title plus one pill-shaped chip per
 * set field, and lets the user change each field in a flyout picker before raising Add, Discard or
 * Connect. The constructor filters the list and tag catalogs and builds the chip row from the
 * CaptureDraft. Clicking a chip or an Add-menu row runs OpenPicker, which builds that field's
 * picker; Done, a preset or Clear goes through Apply, which edits the Draft through CaptureEdits,
 * hides the flyout and rebuilds every chip with keyboard focus returned to the edited field. Place
 * measures each picker off-screen and fits it into the display work area. While a tracked flyout
 * is open, Root_KeyDown leaves Enter and Escape to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveLia.Voice.App.Controls;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Capture;
using MelveLia.Voice.Core.Insert;
using MelveLia.Voice.Core.OAuth;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using WinRT.Interop;

namespace MelveLia.Voice.App;

public sealed partial class ConfirmCaptureWindow : Window
{
    private const double ChipClearSize = 16;
    /// <summary>
    /// Non-archived lists only; ListPicker's chooser rows come from this list in order, so a picked
    /// index maps straight back to _lists[i].
    /// </summary>
    private readonly IReadOnlyList<MelveLiaListRow> _lists;
    /// <summary>
    /// Non-archived tags scoped to "tasks", sorted by name; TagsPicker draws one checkbox per
    /// entry.
    /// </summary>
    private readonly IReadOnlyList<MelveLiaTagRow> _tags;
    /// <summary>
    /// When not null, the list and tags fields are disowned: their chips show this text as a
    /// tooltip instead of opening a picker, and their Add-menu rows are disabled with a reason.
    /// </summary>
    private readonly string? _catalogProblem;
    /// <summary>
    /// Passed through to CaptureEdits.SetDue each time the due date is committed.
    /// </summary>
    private readonly bool _remindAtDue;
    /// <summary>
    /// Set by every flyout opened through Track; cleared on Closed only if it still points at that
    /// same flyout, so a newer picker that opened first is not forgotten.
    /// </summary>
    private FlyoutBase? _openFlyout;
    /// <summary>
    /// Reset to null by OpenPicker before each picker is built; only RepeatPicker sets it, so Place
    /// can reserve room for its tallest layout.
    /// </summary>
    private double? _tallest;
    /// <summary>
    /// Subtracted from the bottom of the work area in Place, leaving room below a picker.
    /// </summary>
    private const double PopupShadowRoom = 24;
    /// <summary>
    /// Put on the reminder time box's Tag; that box handles Enter itself by adding the typed
    /// reminder.
    /// </summary>
    private const string OwnEnter = "own-enter";

    /// <summary>
    /// Mutated in place by every picker commit and clear; the title is not written back here,
    /// EditedTitle reads the text box instead.
    /// </summary>
    public CaptureDraft Draft { get; }

    private static MelveLia.Voice.App.Controls.DkIcon ChipClear() =>
        new() { Icon = "Close", Size = ChipClearSize };

    private StackPanel ChipAddLabel(string text) => ChipIconLabel("Add", text, "CaptureChipTextStyle");

    /// <summary>
    /// The icon's Foreground is bound to the label's Foreground rather than copied, so the icon
    /// keeps following the text color whenever the style changes it.
    /// </summary>
    private StackPanel ChipIconLabel(string iconName, string text, string textStyle)
    {
        var label = new TextBlock { Text = text, Style = (Style)Root.Resources[textStyle] };
        var icon = new MelveLia.Voice.App.Controls.DkIcon
        {
            Icon = iconName,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetBinding(Control.ForegroundProperty, new Microsoft.UI.Xaml.Data.Binding
        {
            Source = label,
            Path = new PropertyPath("Foreground"),
        });
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { icon, label },
        };
    }

    /// <summary>
    /// The window only raises these; it does not close itself or act on the draft when they fire.
    /// </summary>
    public event EventHandler? AddRequested, DiscardRequested, ConnectRequested;

    public ConfirmCaptureWindow(
        CaptureDraft draft,
        IReadOnlyList<MelveLiaListRow> lists,
        IReadOnlyList<MelveLiaTagRow> tags,
        string? catalogProblem,
        bool remindAtDue)
    {
        Draft = draft;
        // Archived lists are dropped here, so a draft whose list is archived finds no match in
        // ListPicker.
        _lists = lists.Where(l => !l.Archived).ToList();
        // Scope is compared case-insensitively and names are sorted with the current culture
        // ignoring case, so "apple" and "Banana" sort as a reader expects.
        _tags = tags.Where(t => !t.Archived && t.Scope.Equals("tasks", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        _catalogProblem = catalogProblem;
        _remindAtDue = remindAtDue;
        // Must run before anything below that touches named elements such as Root, TitleBox, Chips
        // or AddButton.
        InitializeComponent();
        VoiceDialogChrome.Attach(this, AppTitleBar, width: 400, height: 360, modal: true);
        VoiceDialogChrome.FitHeightToContent(this, Root);
        InsertGuard.BlockWindow(WindowNative.GetWindowHandle(this));
        TitleBox.Text = draft.Title;
        RebuildChips();
        // Without a working account the Add button is swapped for a Connect button worded for a
        // first connection or a reconnection; the chips are still built and editable.
        if (draft.NotConnected || draft.ReconnectNeeded)
        {
            Headline.Text = AccountWords.CaptureHeadline(draft.ReconnectNeeded);
            ConnectButton.Content = AccountWords.CaptureVerb(draft.ReconnectNeeded);
            AddButton.Visibility = Visibility.Collapsed;
            ConnectButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Falls back to an empty string when the box has no text.
    /// </summary>
    public string EditedTitle => TitleBox.Text ?? "";

    /// <summary>
    /// Throws away and redraws the whole chip row from Draft on every change. focusField picks
    /// which element gets keyboard focus afterwards: the chip body for that field, or the Add chip
    /// when the field no longer has a chip. For example, clearing priority removes the priority
    /// chip, so focus lands on Add.
    /// </summary>
    private void RebuildChips(string? focusField = null)
    {
        var d = Draft;
        Chips.Children.Clear();
        Control? focus = null;
        foreach (var chip in CaptureChips.For(d))
        {
            var (pill, body) = MakeChip(chip);
            Chips.Children.Add(pill);
            if (chip.Field == focusField) focus = body;
        }
        var add = MakeAddChip();
        if (add is not null)
        {
            Chips.Children.Add(add);
            if (focusField is not null && focus is null) focus = add;
        }
        // The Add chip is missing only when no field is unset, so the row collapses only when
        // there are neither chips nor unset fields.
        Chips.Visibility = Chips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // List, tag and reminder notes are joined with single spaces, skipping empty ones; when
        // all three are empty the warning line is hidden.
        var warning = string.Join(" ", new[] { d.ListWarning, d.TagWarning, d.ReminderNote }
            .Where(s => !string.IsNullOrEmpty(s)));
        Warning.Text = warning;
        Warning.Visibility = warning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Keyboard users get their place back
        if (focus is not null) UiQueue.Post(DispatcherQueue, () => focus.Focus(FocusState.Keyboard));
    }

    /// <summary>
    /// Returns the chip as a Grid holding the clickable body and a clear button in the same cell,
    /// plus the body alone so RebuildChips can focus it.
    /// </summary>
    private (FrameworkElement, Button?) MakeChip(CaptureChip chip)
    {
        var label = CaptureEdits.FieldNames[chip.Field];
        // Only list and tags depend on the loaded catalog, so only those chips can be disowned.
        var disowned = NeedsCatalog(chip.Field) && _catalogProblem is not null;
        // The deadline chip's value leads with its icon
        var textStyle = chip.Emphasis ? "CaptureChipHighTextStyle" : "CaptureChipTextStyle";
        // Only the deadline chip gets the icon-plus-text content; every other chip gets a plain
        // TextBlock, which the clear button's color lookup below relies on.
        var due = chip.Field == "deadline"
            ? ChipIconLabel(CaptureEdits.FieldIcons["deadline"], chip.Label, textStyle) : null;
        var body = new Button
        {
            Style = (Style)Root.Resources[chip.Emphasis ? "CaptureChipHighStyle" : "CaptureChipStyle"],
            // Right room for the clear button layered over the chip's edge
            Padding = new(10, 0, 28, 0),
            Content = (FrameworkElement?)due ?? new TextBlock { Text = chip.Label, Style = (Style)Root.Resources[textStyle] },
        };
        // A screen reader reads the field first, or a chip that reads as "Low" is a dead end
        var named = chip.Label.StartsWith(label + " ", StringComparison.Ordinal)
            ? chip.Label : label + ": " + chip.Label;
        // For example, if the field name is "Priority" and the chip reads "Low", the name becomes
        // "Priority: Low, edit"; a chip label already starting with the field name and a space is
        // used unchanged.
        AutomationProperties.SetName(body, disowned ? named + ". " + _catalogProblem : named + ", edit");
        // A disowned catalog can't accept an edit - say why instead of a quietly dead button
        if (disowned) ToolTipService.SetToolTip(body, _catalogProblem);
        else body.Click += (_, _) => OpenPicker(chip.Field, body);
        // Backspace or Delete on a chip clears its field
        body.KeyDown += (_, e) =>
        {
            // Only Backspace and Delete are taken; every other key is left unhandled and keeps
            // bubbling.
            if (e.Key is not (VirtualKey.Back or VirtualKey.Delete)) return;
            e.Handled = true;
            ClearField(chip.Field);
        };
        // Always a pill
        body.SizeChanged += (_, e) => body.CornerRadius = new(e.NewSize.Height / 2);
        // The brush is taken from the label once when the chip is built; since chips are rebuilt
        // after each edit, that is enough to follow the emphasis style.
        var clear = new Button
        {
            Style = (Style)Root.Resources["CaptureChipClearStyle"],
            Content = ChipClear(),
            // The clear icon takes the label's color
            Foreground = due?.Children.OfType<TextBlock>().First().Foreground ?? ((TextBlock)body.Content).Foreground,
        };
        AutomationProperties.SetName(clear, "Clear " + label.ToLowerInvariant());
        ToolTipService.SetToolTip(clear, "Clear " + label.ToLowerInvariant());
        clear.Click += (_, _) => ClearField(chip.Field);
        // Both children share the single cell, so the clear button sits over the 28-unit right
        // padding given to the body.
        return (new Grid { Children = { body, clear } }, body);
    }

    /// <summary>
    /// Returns null when every field is already set. The unset list is captured once here; that
    /// stays correct because any edit rebuilds the chips and with them this button.
    /// </summary>
    private Button? MakeAddChip()
    {
        var unset = CaptureEdits.Unset(Draft);
        if (unset.Count == 0) return null;
        var add = new Button
        {
            Style = (Style)Root.Resources["CaptureChipStyle"],
            Content = ChipAddLabel("Add"),
        };
        AutomationProperties.SetName(add, "Add a field");
        add.SizeChanged += (_, e) => add.CornerRadius = new(e.NewSize.Height / 2);
        add.Click += (_, _) =>
        {
            // Each unset field is a menu row; one that can't be set yet says why
            List<AppMenuFlyout.Command> commands = [];
            foreach (var field in unset)
            {
                var label = CaptureEdits.FieldNames[field];
                string? why = null;
                // A catalog field reads as an account problem when the draft is not connected or
                // needs reconnecting, otherwise as a catalog that didn't load; reminders need a
                // due date first, e.g. "Reminders (set a date first)".
                if (NeedsCatalog(field) && _catalogProblem is not null)
                    why = Draft.NotConnected || Draft.ReconnectNeeded
                        ? AccountWords.CaptureFieldWhy(Draft.ReconnectNeeded) : "didn't load";
                else if (field == "reminders" && string.IsNullOrEmpty(Draft.DueDate)) why = "set a date first";
                // A row with a reason is disabled; an enabled row opens the picker anchored on the
                // Add chip itself.
                commands.Add(new(why is null ? label : label + " (" + why + ")",
                    CaptureEdits.FieldIcons[field], why is null, () => OpenPicker(field, add)));
            }
            Show(AppMenuFlyout.Commands(commands), add);
        };
        return add;
    }

    /// <summary>
    /// Wraps AppMenuFlyout.Chooser so the choice is remembered while the menu is open and passed to
    /// pick only after it closes.
    /// </summary>
    private Flyout Chooser(IReadOnlyList<string> labels, int current, Action<int> pick)
    {
        int? chosen = null;
        var flyout = AppMenuFlyout.Chooser(labels, current, i => chosen = i);
        // Applied when the flyout closes
        flyout.Closed += (_, _) => { if (chosen is { } i) pick(i); chosen = null; };
        return flyout;
    }

    /// <summary>
    /// Letting the flyout go past the root bounds allows a picker larger than this small dialog.
    /// Track is hooked before ShowAt so the Opened event is caught.
    /// </summary>
    private void Show(Flyout flyout, FrameworkElement anchor, double? tallest = null)
    {
        flyout.ShouldConstrainToRootBounds = false;
        Track(flyout);
        flyout.ShowAt(anchor, Place(flyout, anchor, tallest));
    }

    private static bool NeedsCatalog(string field) => field is "list" or "tags";

    /// <summary>
    /// Passing the field makes RebuildChips move focus to the Add chip, since the cleared field no
    /// longer has a chip.
    /// </summary>
    private void ClearField(string field)
    {
        CaptureEdits.Clear(Draft, field);
        RebuildChips(field);
    }

    /// <summary>
    /// The edit runs first so the rebuilt chips show it; passing field returns keyboard focus to
    /// that field's chip.
    /// </summary>
    private void Apply(FlyoutBase flyout, string field, Action edit)
    {
        edit();
        flyout.Hide();
        RebuildChips(field);
    }

    /// <summary>
    /// An unknown field name throws ArgumentOutOfRangeException.
    /// </summary>
    private void OpenPicker(string field, FrameworkElement anchor)
    {
        // Each picker measures its own content
        _tallest = null;
        var flyout = field switch
        {
            "list" => ListPicker(),
            "due" => DuePicker(),
            "deadline" => DeadlinePicker(),
            "repeat" => RepeatPicker(),
            "priority" => PriorityPicker(),
            "reminders" => RemindersPicker(),
            "tags" => TagsPicker(),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, null),
        };
        // Reads _tallest after the picker is built, because building RepeatPicker is what sets it.
        Show(flyout, anchor, _tallest);
    }

    private void Track(FlyoutBase flyout)
    {
        flyout.Opened += (_, _) => _openFlyout = flyout;
        // Guards against an older flyout's late Closed event clearing the record of a newer open
        // one.
        flyout.Closed += (_, _) => { if (ReferenceEquals(_openFlyout, flyout)) _openFlyout = null; };
    }

    /// <summary>
    /// Applied through Chooser when the menu closes, so this calls RebuildChips directly instead of
    /// Apply.
    /// </summary>
    private Flyout ListPicker()
    {
        var labels = new List<string>();
        labels.AddRange(_lists.Select(l => l.Title));
        return Chooser(labels,
            _lists.ToList().FindIndex(l => l.Id == Draft.ListId), i =>
        {
            CaptureEdits.SetList(Draft, _lists[i]);
            RebuildChips("list");
        });
    }

    /// <summary>
    /// A null priority is looked up as 0, so it shows "None" as current; a priority of 2 maps to
    /// index 1, "Medium".
    /// </summary>
    private Flyout PriorityPicker()
    {
        var labels = new List<string>();
        labels.AddRange(Priorities.Select(p => p.Name));
        return Chooser(labels,
            Array.FindIndex(Priorities, p => p.Value == (Draft.Priority ?? 0)), i =>
        {
            CaptureEdits.SetPriority(Draft, Priorities[i].Value);
            RebuildChips("priority");
        });
    }

    /// <summary>
    /// Edits a due date with an optional time. An unset or unparsable date starts the calendar on
    /// today; an unparsable time starts with no time. timeOk stays false while the time box holds
    /// an invalid entry, which disables Done and makes the preset chips ignore clicks.
    /// </summary>
    private Flyout DuePicker()
    {
        var (date, time) = CaptureEdits.SplitDue(Draft.DueDate);
        var picked = date is not null && DateTime.TryParse(date,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : DateTime.Today;
        TimeSpan? at = time is not null && TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out var span)
            ? span : null;
        var timeOk = true;
        Flyout? flyout = null;
        Button? ok = null;
        var presets = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var (label, preset) in CaptureTime.DayPresets(DateTime.Today))
        {
            var chip = Chip(label);
            // Presets commit at once, with whatever time is currently set.
            chip.Click += (_, _) => { if (timeOk) Commit(preset); };
            presets.Children.Add(chip);
        }
        // A calendar click only changes picked; nothing is saved until Done.
        var calendar = MonthGrid("Date", picked, day => picked = day);
        // Stores the day as yyyy-MM-dd and the time through CaptureEdits.Hhmm, or no time when at
        // is null, so the due stays all-day.
        void Commit(DateTime day)
        {
            Apply(flyout!, "due", () => CaptureEdits.SetDue(Draft,
                day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                at is { } t ? CaptureEdits.Hhmm(t) : null, _remindAtDue));
        }
        // Time is optional: Add time opens the editor, and a set time shows as a link with a remove button
        var addTime = new HyperlinkButton { Content = "Add time" };
        addTime.Style = (Style)Application.Current.Resources["HitHyperlinkButtonStyle"];
        var shown = new HyperlinkButton();
        shown.Style = (Style)Application.Current.Resources["HitHyperlinkButtonStyle"];
        var remove = new Button
        {
            Style = (Style)Root.Resources["CaptureChipClearStyle"],
            Content = ChipClear(),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetName(remove, "Remove the time");
        ToolTipService.SetToolTip(remove, "Remove the time");
        var setRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        setRow.Children.Add(shown);
        setRow.Children.Add(remove);
        // A valid entry updates at; an invalid one leaves the last valid time in place but blocks
        // every commit path until fixed.
        var (entry, box) = TimeEntry(at, "Time", (value, valid) =>
        {
            timeOk = valid;
            if (valid) at = value;
            ok!.IsEnabled = valid;
        });
        // Starts hidden; ShowEditor reveals it from either the Add time link or the shown time
        // link.
        entry.Visibility = Visibility.Collapsed;
        void ShowView()
        {
            addTime.Visibility = at is null ? Visibility.Visible : Visibility.Collapsed;
            setRow.Visibility = at is null ? Visibility.Collapsed : Visibility.Visible;
            if (at is { } stored)
            {
                var shownNow = CaptureTime.Show(stored, CultureInfo.CurrentCulture);
                shown.Content = shownNow;
                AutomationProperties.SetName(shown, "Time, " + shownNow);
            }
        }
        void ShowEditor()
        {
            addTime.Visibility = setRow.Visibility = Visibility.Collapsed;
            entry.Visibility = Visibility.Visible;
            box.Focus(FocusState.Programmatic);
        }
        addTime.Click += (_, _) => ShowEditor();
        shown.Click += (_, _) => ShowEditor();
        // Clearing both at and the box means the next commit stores the due as all-day.
        remove.Click += (_, _) => { at = null; box.Text = ""; ShowView(); };
        ShowView();
        var timeRow = new StackPanel { Spacing = 8 };
        timeRow.Children.Add(addTime);
        timeRow.Children.Add(setRow);
        timeRow.Children.Add(entry);
        // The Clear button is offered only when a due date is already set.
        var clear = CaptureEdits.IsSet(Draft, "due")
            ? () => Apply(flyout!, "due", () => CaptureEdits.Clear(Draft, "due")) : (Action?)null;
        flyout = Picker("Date", () => { if (timeOk) Commit(picked); },
            clear, out ok, presets, calendar, timeRow);
        return flyout;
    }

    /// <summary>
    /// A date-only picker: Draft.Deadline must parse exactly as yyyy-MM-dd, otherwise the calendar
    /// starts on today. Presets apply at once; a calendar pick waits for Done.
    /// </summary>
    private Flyout DeadlinePicker()
    {
        var picked = Draft.Deadline is { } current
            && DateTime.TryParseExact(current, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date : DateTime.Today;
        Flyout? flyout = null;
        var presets = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        foreach (var (label, preset) in CaptureTime.DayPresets(DateTime.Today))
        {
            var chip = Chip(label);
            chip.Click += (_, _) => Apply(flyout!, "deadline",
                () => CaptureEdits.SetDeadline(Draft, preset.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            presets.Children.Add(chip);
        }
        // The task's title goes under the heading
        var title = Draft.Title.Trim();
        // A picked day waits for Done
        var calendar = MonthGrid("Deadline", picked, day => picked = day);
        void Commit(DateTime day) => Apply(flyout!, "deadline",
            () => CaptureEdits.SetDeadline(Draft, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        var clear = CaptureEdits.IsSet(Draft, "deadline")
            ? () => Apply(flyout!, "deadline", () => CaptureEdits.Clear(Draft, "deadline")) : (Action?)null;
        // The trimmed task title appears in curly quotes under the heading, or not at all when it
        // is empty; the Done button handle is not needed here.
        flyout = PickerParts.Picker(Root.Resources, "Deadline", title.Length > 0 ? "“" + title + "”" : null,
            () => Commit(picked), clear, out _, presets, calendar);
        return flyout;
    }

    /// <summary>
    /// picked is a local copy; every new selection is handed to select so the caller's own variable
    /// follows it.
    /// </summary>
    private static CalendarView MonthGrid(string name, DateTime picked, Action<DateTime> select)
    {
        var calendar = new CalendarView
        {
            SelectionMode = CalendarViewSelectionMode.Single,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetName(calendar, name);
        DueCalendarLook.Apply(calendar);
        calendar.SelectedDates.Add(new DateTimeOffset(picked));
        calendar.SetDisplayDate(new DateTimeOffset(picked));
        // A picked day is passed on as it's picked
        calendar.SelectedDatesChanged += (_, e) =>
        {
            // Re-adding the last pick keeps exactly one date selected at all times.
            if (e.AddedDates.Count > 0) { picked = e.AddedDates[0].Date; select(picked); }
            // A tap on the selected date unselects it, so the last pick is selected again
            else if (calendar.SelectedDates.Count == 0) calendar.SelectedDates.Add(new(picked));
        };
        return calendar;
    }

    private (FrameworkElement, TextBox) TimeEntry(TimeSpan? start, string name,
        Action<TimeSpan?, bool> changed, FrameworkElement? beside = null)
        => PickerParts.TimeEntry(Root.Resources, start, name, changed, beside);

    private Button Chip(string label) => PickerParts.Chip(Root.Resources, label);

    /// <summary>
    /// Index 0 is Sunday; RepeatPicker stores these indexes in Days, so "1,3" means Monday and
    /// Wednesday.
    /// </summary>
    private static readonly string[] DayNames =
        ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];
    private static readonly string[] RepeatTypes =
        ["minutes", "hours", "days", "weeks", "months", "years"];
    /// <summary>
    /// Ordered from High to None; the Value is what CaptureEdits.SetPriority stores, with 0 for
    /// none.
    /// </summary>
    private static readonly (int Value, string Name)[] Priorities =
        [(3, "High"), (2, "Medium"), (1, "Low"), (0, "None")];

    /// <summary>
    /// Radio row 0 is "Never" and row k is RepeatTypes[k-1]: a repeat of "weeks" opens on row 4,
    /// and an unknown type lands on Never. BuiltRepeat turns the controls into a TaskRepeat, or
    /// null for Never, and Sync shows only the rows that apply.
    /// </summary>
    private Flyout RepeatPicker()
    {
        var repeat = Draft.Repeat;
        var unit = new RadioButtons { Style = (Style)Application.Current.Resources["CheckListStyle"], MinWidth = 200 };
        AutomationProperties.SetName(unit, "Repeat");
        var labels = new List<ChoiceOption> { new("Never", "") };
        foreach (var type in RepeatTypes)
            labels.Add(new(char.ToUpperInvariant(type[0]) + type[1..], type));
        PickOne.Fill(unit, ChoiceKind.CheckList, labels,
            repeat is null ? 0 : Math.Max(0, Array.IndexOf(RepeatTypes, repeat.Type) + 1));
        var interval = new NumberBox
        {
            Minimum = 1, Value = repeat?.Interval ?? 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            SmallChange = 1, MinWidth = 0,
        };
        AutomationProperties.SetName(interval, "How many");
        var unitWord = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // The number leads its unit: "Every 2 weeks"
        var label = new TextBlock { Text = "Every", VerticalAlignment = VerticalAlignment.Center };
        var every = new Grid { ColumnSpacing = 8 };
        every.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        every.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        every.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(interval, 1);
        Grid.SetColumn(unitWord, 2);
        every.Children.Add(label);
        every.Children.Add(interval);
        every.Children.Add(unitWord);
        var fromDone = new CheckBox
        {
            Content = "Count from when it's done",
            IsChecked = repeat?.FromCompletion == true, MinWidth = 0,
        };
        var specific = new CheckBox { Content = "Specific days", IsChecked = !string.IsNullOrEmpty(repeat?.Days), MinWidth = 0 };
        // Days is read as comma-separated numbers; any entry that isn't a number becomes -1, which
        // matches no toggle.
        var selected = (repeat?.Days ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var n) ? n : -1).ToHashSet();
        var days = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var toggles = new List<ToggleButton>();
        for (var day = 0; day < 7; day++)
        {
            var toggle = new ToggleButton
            {
                Content = DayNames[day][..1],
                IsChecked = selected.Contains(day), MinWidth = 32,
                Padding = new(0, 5, 0, 6),
            };
            AutomationProperties.SetName(toggle, DayNames[day]);
            toggles.Add(toggle);
            days.Children.Add(toggle);
        }
        var preview = new TextBlock { Style = (Style)Root.Resources["CaptureFlyoutNoteStyle"] };
        string? BuiltType()
            => unit.SelectedIndex > 0 ? RepeatTypes[unit.SelectedIndex - 1] : null;
        TaskRepeat? BuiltRepeat()
        {
            if (BuiltType() is not { } type) return null;
            // An emptied NumberBox reports NaN, which counts as 1; otherwise the value is clamped
            // to the unit's limit, so 2000 months becomes 1200.
            var count = double.IsNaN(interval.Value) ? 1
                : (int)Math.Clamp(interval.Value, 1, RepeatIntervalMax(type));
            var done = fromDone.IsChecked == true;
            // Weekdays are kept only for weekly repeats with Specific days checked and not counted
            // from completion; otherwise they are saved as an empty string.
            var weekdays = type == "weeks" && specific.IsChecked == true && done == false
                ? string.Join(",", toggles.Select((t, i) => (t, i)).Where(x => x.t.IsChecked == true).Select(x => x.i))
                : "";
            return new(type, count, weekdays, done);
        }
        // Runs after every control change so visibility, the unit word after the number, the
        // interval limit and the summary line always match the current choice.
        void Sync()
        {
            var repeats = unit.SelectedIndex > 0;
            every.Visibility = fromDone.Visibility = repeats ? Visibility.Visible : Visibility.Collapsed;
            if (repeats) interval.Maximum = RepeatIntervalMax(RepeatTypes[unit.SelectedIndex - 1]);
            unitWord.Text = BuiltType() is { } t
                ? CaptureChips.RepeatUnitWord(t, interval.Value) : "";
            // Day picking exists only for weeks not counted from completion
            var weeks = BuiltType() == "weeks" && fromDone.IsChecked != true;
            specific.Visibility = weeks ? Visibility.Visible : Visibility.Collapsed;
            days.Visibility = weeks && specific.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            preview.Text = CaptureChips.RepeatSummary(BuiltRepeat());
        }
        unit.SelectionChanged += (_, _) => Sync();
        interval.ValueChanged += (_, _) => Sync();
        fromDone.Checked += (_, _) => Sync();
        fromDone.Unchecked += (_, _) => Sync();
        specific.Checked += (_, _) => Sync();
        specific.Unchecked += (_, _) => Sync();
        foreach (var toggle in toggles) { toggle.Checked += (_, _) => Sync(); toggle.Unchecked += (_, _) => Sync(); }
        Flyout? flyout = null;
        var clear = CaptureEdits.IsSet(Draft, "repeat")
            ? () => Apply(flyout!, "repeat", () => CaptureEdits.SetRepeat(Draft, null)) : (Action?)null;
        flyout = Picker("Repeat", () => Apply(flyout!, "repeat", () => CaptureEdits.SetRepeat(Draft, BuiltRepeat())), clear, out _,
            unit, every, fromDone, specific, days, preview);
        // Every row is shown for the measurement so _tallest reflects the largest layout; Sync
        // then hides the rows that don't apply.
        every.Visibility = fromDone.Visibility = specific.Visibility = days.Visibility = Visibility.Visible;
        // Measured with every row shown, so the tallest shape sets the room
        _tallest = MeasuredContent(flyout);
        Sync();
        return flyout;
    }

    // The largest interval the task accepts for each unit
    private static int RepeatIntervalMax(string type) => type switch
    {
        "minutes" => 527040, "hours" => 8784, "days" => 36600,
        "weeks" => 5300, "months" => 1200, _ => 100,
    };

    /// <summary>
    /// Works on a copy of the draft's reminders, capped at five. Presets already present are hidden
    /// by Key. The "On the day at" row is offered only while the due date has no time.
    /// </summary>
    private Flyout RemindersPicker()
    {
        var pending = CaptureEdits.Reminders(Draft).ToList();
        var allDay = !CaptureEdits.IsTimed(Draft.DueDate);
        var rows = new StackPanel { Spacing = 4 };
        var presets = new WrapPanel { HorizontalSpacing = 6, VerticalSpacing = 6 };
        var custom = new StackPanel
        {
            Spacing = 6,
            Visibility = allDay ? Visibility.Visible : Visibility.Collapsed,
        };
        var full = new TextBlock
        {
            Text = "Up to 5 reminders per task",
            Style = (Style)Root.Resources["CaptureFlyoutNoteStyle"],
        };
        TimeSpan? onTheDay = null;
        var addAt = new Button
        {
            Content = "Add",
            Style = (Style)Application.Current.Resources["HitButtonStyle"],
            IsEnabled = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(addAt, "Add a reminder on the day at this time");
        // Add stays disabled until the box holds a valid time.
        var (entry, box) = TimeEntry(null, "Reminder time on the day", (value, valid) =>
        {
            onTheDay = valid ? value : null;
            addAt.IsEnabled = onTheDay is not null;
        }, addAt);
        box.Tag = OwnEnter;
        // Enter adds the reminder only while Add is enabled, so an invalid time does nothing.
        box.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter || !addAt.IsEnabled) return;
            AddCustom();
        };
        void AddCustom()
        {
            if (onTheDay is not { } at) return;
            // An on-the-day reminder is stored with 0 days and 0 minutes plus the HH:mm time.
            pending.Add(new("day", 0, 0, CaptureEdits.Hhmm(at)));
            box.Text = "";
            Refresh();
        }
        addAt.Click += (_, _) => AddCustom();
        custom.Children.Add(new TextBlock
        {
            Text = "On the day at", VerticalAlignment = VerticalAlignment.Center,
        });
        custom.Children.Add(entry);
        void Refresh()
        {
            // The working list is replaced with TaskPhraseParser's canonical form before drawing,
            // so rows and preset filtering use the normalized set.
            pending = TaskPhraseParser.CanonicalReminders(pending);
            rows.Children.Clear();
            foreach (var reminder in pending)
            {
                var label = CaptureChips.ReminderLabel(reminder);
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
                var removeReminder = new Button
                {
                    Style = (Style)Root.Resources["CaptureChipClearStyle"],
                    Content = ChipClear(),
                };
                AutomationProperties.SetName(removeReminder, "Remove reminder: " + label);
                ToolTipService.SetToolTip(removeReminder, "Remove reminder");
                Grid.SetColumn(removeReminder, 1);
                // Each remove button captures its own reminder, so a click removes that row's
                // reminder from the working list and redraws.
                var gone = reminder;
                removeReminder.Click += (_, _) => { pending.Remove(gone); Refresh(); };
                row.Children.Add(removeReminder);
                rows.Children.Add(row);
            }
            if (pending.Count == 0)
                rows.Children.Add(new TextBlock
                {
                    Text = "No reminders",
                    Style = (Style)Root.Resources["CaptureFlyoutNoteStyle"],
                });
            presets.Children.Clear();
            // Five reminders is the limit: at five, presets and the custom row hide and the "Up to
            // 5" note shows instead.
            var room = pending.Count < 5;
            var have = pending.Select(Key).ToHashSet(StringComparer.Ordinal);
            foreach (var preset in allDay
                ? CaptureEdits.AllDayPresets : CaptureEdits.TimedPresets)
                if (!have.Contains(Key(preset)))
                {
                    var label = CaptureChips.ReminderLabel(preset);
                    var chip = new Button
                    {
                        Style = (Style)Root.Resources["CaptureChipStyle"],
                        Content = ChipAddLabel(label),
                    };
                    AutomationProperties.SetName(chip, "Add reminder: " + label);
                    var add = preset;
                    chip.Click += (_, _) => { pending.Add(add); Refresh(); };
                    presets.Children.Add(chip);
                }
            presets.Visibility = room ? Visibility.Visible : Visibility.Collapsed;
            custom.Visibility = room && allDay ? Visibility.Visible : Visibility.Collapsed;
            full.Visibility = room ? Visibility.Collapsed : Visibility.Visible;
        }
        Refresh();
        // Written back to the draft once, on Done
        Flyout? flyout = null;
        flyout = Picker("Reminders",
            () => Apply(flyout!, "reminders",
                () => CaptureEdits.SetReminders(Draft, pending)),
            rows, presets, custom, full);
        return flyout;
    }

    /// <summary>
    /// Identity for hiding presets: an on-the-day reminder of 1 day at "09:00" becomes "d1@09:00",
    /// a 30-minute reminder "m30".
    /// </summary>
    private static string Key(TaskReminder r) => r.Type == "day"
        ? $"d{r.Days}@{r.Time}" : $"m{r.Minutes}";

    /// <summary>
    /// Each checkbox carries its tag row in Tag; on Done the checked rows, in catalog order, go to
    /// CaptureEdits.SetTags.
    /// </summary>
    private Flyout TagsPicker()
    {
        var boxes = new StackPanel { Spacing = 0 };
        foreach (var tag in _tags)
        {
            var check = new CheckBox
            {
                Content = tag.Name, Tag = tag,
                IsChecked = Draft.TagIds.Contains(tag.Id), MinWidth = 0,
            };
            boxes.Children.Add(check);
        }
        // The ScrollViewer caps the list at 280 and is also the element Place finds and shrinks
        // when the picker won't fit.
        FrameworkElement body = _tags.Count == 0
            ? new TextBlock { Text = "No tags in MelveLia yet.", Style = (Style)Root.Resources["CaptureFlyoutNoteStyle"] }
            : new ScrollViewer { Content = boxes, MaxHeight = 280 };
        Flyout? flyout = null;
        flyout = Picker("Tags", () => Apply(flyout!, "tags",
            () => CaptureEdits.SetTags(Draft,
                boxes.Children.OfType<CheckBox>().Where(b => b.IsChecked == true)
                     .Select(b => (MelveLiaTagRow)b.Tag))), body);
        return flyout;
    }

    private Flyout Picker(string heading, Action done, params UIElement[] content)
        => Picker(heading, done, null, out _, content);

    private Flyout Picker(string heading, Action done, Action? clear, out Button ok, params UIElement[] content)
        => PickerParts.Picker(Root.Resources, heading, done, clear, out ok, content);

    /// <summary>
    /// Starts from a placement below the anchor, aligned left. Window coordinates are in physical
    /// pixels and divided by RasterizationScale: at scale 1.5 a window top of 300 px becomes 200,
    /// and an anchor 50 below that gives anchorTop 250. Content without a ScrollViewer keeps the
    /// default placement.
    /// </summary>
    private FlyoutShowOptions Place(Flyout flyout, FrameworkElement anchor, double? tallest)
    {
        var options = new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        if (BodyOf(flyout.Content) is not { } body) return options;
        try
        {
            var scale = Root.XamlRoot?.RasterizationScale ?? 1.0;
            var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
            var origin = anchor.TransformToVisual(null).TransformPoint(new Point(0, 0));
            var windowTop = AppWindow.Position.Y / scale;
            var anchorTop = windowTop + origin.Y;
            var measured = MeasuredSize(flyout);
            var opening = measured.Height;
            // full is the taller of the current layout and RepeatPicker's tallest one; overhead is
            // the scrolling body's height grown by that difference.
            var full = Math.Max(opening, tallest ?? 0);
            var overhead = body.DesiredSize.Height + full - opening;
            var workTop = work.Y / scale;
            var workBottom = (work.Y + work.Height) / scale - PopupShadowRoom;
            // Keep the picker clear of the overlay while it shows
            if (App.Current.Overlay?.ShownBounds() is { } overlay)
            {
                var anchorLeft = AppWindow.Position.X / scale + origin.X;
                (workTop, workBottom) = PickerPlacement.AroundOverlay(workTop, workBottom,
                    anchorLeft, anchorLeft + measured.Width,
                    overlay.X / scale, overlay.Y / scale, (overlay.X + overlay.Width) / scale, (overlay.Y + overlay.Height) / scale);
            }
            // The theme's maximum flyout height, or no cap when the resource is missing.
            var cap = Resource<double>("FlyoutThemeMaxHeight", double.PositiveInfinity);
            var placed = PickerPlacement.Place(anchorTop, anchorTop + anchor.ActualHeight,
                workTop, workBottom, opening, full, cap);
            // When the picker must be cut, its scrolling body shrinks but never below 80: with
            // overhead 300, a cut of 100 leaves 200 and a cut of 250 leaves 80.
            if (placed.BodyCut > 0)
                body.MaxHeight = Math.Max(80, overhead - placed.BodyCut);
            // The position is given relative to the anchor, so only the vertical offset from the
            // anchor's top is needed.
            options.Position = new(0, placed.Top - anchorTop);
            VoiceLog.Write($"capture picker place top={placed.Top:0} anchor={anchorTop:0}-{anchorTop + anchor.ActualHeight:0} work={workTop:0}-{workBottom:0} cap={cap:0} opening={opening:0} full={full:0} cut={placed.BodyCut:0}");
        }
        catch (Exception ex)
        {
            // Any failure keeps the default placement, so the picker still opens.
            VoiceLog.Write("capture picker place failed", ex);
        }
        return options;
    }

    // The flyout's content height, measured off-screen without showing it
    private double MeasuredContent(Flyout flyout) => MeasuredSize(flyout).Height;

    /// <summary>
    /// The content is taken out of the flyout because an element can have only one parent, placed
    /// on an invisible, non-hit-testable Canvas inside Root, and measured with unlimited room.
    /// </summary>
    private Size MeasuredSize(Flyout flyout)
    {
        var body = (FrameworkElement)flyout.Content;
        flyout.Content = null;
        var stage = new Canvas { Opacity = 0, IsHitTestVisible = false };
        // Spanning every row of the page grid
        Grid.SetRowSpan(stage, Math.Max(1, Root.RowDefinitions.Count));
        Root.Children.Add(stage);
        try
        {
            stage.Children.Add(body);
            body.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            return body.DesiredSize;
        }
        finally
        {
            stage.Children.Clear();
            Root.Children.Remove(stage);
            // Runs even if measuring throws, so the flyout always gets its content back and the
            // temporary Canvas never stays in Root.
            flyout.Content = body;
        }
    }

    // The first ScrollViewer inside a picker's content
    private static ScrollViewer? BodyOf(object element) => element switch
    {
        ScrollViewer sv => sv,
        Border b => BodyOf(b.Child),
        Panel p => p.Children.Select(BodyOf).FirstOrDefault(s => s is not null),
        _ => null,
    };

    private static T Resource<T>(string key, T fallback) => PickerParts.Resource(key, fallback);

    // Outside a flyout Enter adds and Escape discards, like the other dialogs
    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // A flyout has its own Esc/Enter contract and owns the keys while open
        if (_openFlyout is not null) return;
        // Marked handled so the key goes no further once it has raised the event; keys other than
        // Enter and Escape pass through.
        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            AddRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            DiscardRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The buttons raise the same events as the Enter and Escape keys.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e) => AddRequested?.Invoke(this, EventArgs.Empty);
    private void Discard_Click(object sender, RoutedEventArgs e) => DiscardRequested?.Invoke(this, EventArgs.Empty);
    private void Connect_Click(object sender, RoutedEventArgs e) => ConnectRequested?.Invoke(this, EventArgs.Empty);
}
