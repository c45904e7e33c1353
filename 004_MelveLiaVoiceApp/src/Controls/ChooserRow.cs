using MelveLia.Voice.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace MelveLia.Voice.App.Controls;

// A labeled setting whose value reads as a control and whose whole surface opens
// a short list: the value with a chevron, pale until the pointer or the open list
// is over it. One component for every picker row so they carry the same
// value-then-chevron order and the same hover reveal.
public sealed class ChooserRow : Button
{
    // The widest the value may grow beside a title; without one it takes the row.
    const double RowValueMaxWidth = 240;

    readonly TextBlock _title = new()
    {
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
    };
    readonly TextBlock _description = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed,
    };
    readonly TextBlock _value = new()
    {
        // Truncate rather than grow into the chevron.
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
        MaxWidth = RowValueMaxWidth,
    };
    readonly DkIcon _chevron = new() { Icon = "ChevronDown", VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _text = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
    readonly Grid _trailing = new() { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
    bool _pointerOver;
    bool _open;

    /// <summary>
    /// Replaced whole by SetOptions; the selected index always refers into this list or is -1.
    /// </summary>
    List<ChoiceOption> _options = [];
    int _selectedIndex = -1;

    public ChooserRow()
    {
        _title.Foreground = Ink("FirInkBrush");
        _description.Foreground = Ink("TextSecondaryBrush");

        _text.Children.Add(_title);
        _text.Children.Add(_description);

        // The value takes what the chevron leaves of the trailing grid.
        _trailing.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _trailing.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _trailing.Children.Add(_value);
        Grid.SetColumn(_chevron, 1);
        _trailing.Children.Add(_chevron);
        ShowValueInk();

        var outer = new Grid { ColumnSpacing = 16 };
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outer.Children.Add(_text);
        Grid.SetColumn(_trailing, 1);
        outer.Children.Add(_trailing);

        Content = outer;

        // The whole row surface opens the list.
        Click += (_, _) => Open();
        PointerEntered += (_, _) => SetPointerOver(true);
        PointerExited += (_, _) => SetPointerOver(false);
        PointerCanceled += (_, _) => SetPointerOver(false);
    }

    public event SelectionChangedEventHandler? SelectionChanged;

    public string Title
    {
        get => _title.Text;
        set
        {
            _title.Text = value ?? "";
            UpdateName();
        }
    }

    public string Description
    {
        get => _description.Text;
        set
        {
            _description.Text = value ?? "";
            _description.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public bool ShowTitle
    {
        get => _text.Visibility == Visibility.Visible;
        set
        {
            _text.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Without a title the trailing grid spans both columns and takes the whole row.
            Grid.SetColumn(_trailing, value ? 1 : 0);
            Grid.SetColumnSpan(_trailing, value ? 1 : 2);
            // Without a title the value is the row's content and may take the
            // whole width.
            _value.MaxWidth = value ? RowValueMaxWidth : double.PositiveInfinity;
        }
    }

    public IReadOnlyList<ChoiceOption> Options => _options;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set => Select(value, raise: true);
    }

    public object? SelectedTag => _selectedIndex >= 0 && _selectedIndex < _options.Count
        ? _options[_selectedIndex].Tag
        : null;

    public void SetOptions(IEnumerable<ChoiceOption> options, int selected)
    {
        _options = options.ToList();
        Select(selected, raise: false);
    }

    void Select(int index, bool raise)
    {
        // Any out-of-range index, including one past the end after new options, falls back to -1,
        // no selection.
        if (index < -1 || index >= _options.Count) index = -1;
        // Skips only when both the index and the shown label already match, so new options with
        // the same index still refresh the label.
        if (index == _selectedIndex && _value.Text == Label(index)) return;

        // Captured before the index changes, so the event reports the old and the new item.
        var before = Item(_selectedIndex);
        _selectedIndex = index;
        _value.Text = Label(index);
        UpdateName();

        if (raise) SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(before, Item(index)));
    }

    void Open()
    {
        // An empty list opens nothing; a row with no options stays inert on click.
        if (_options.Count == 0) return;

        var flyout = AppMenuFlyout.Chooser(
            _options.Select(o => o.Title).ToList(),
            _selectedIndex,
            i => SelectedIndex = i);
        flyout.Opened += (_, _) => SetOpen(true);
        flyout.Closed += (_, _) => SetOpen(false);
        flyout.ShowAt(this, Place(flyout));
    }

    // The card opens where MenuPlacement puts it within the window, its right edge
    // on the row's, and is capped to the room there when it would not fit. Without
    // a XamlRoot only the default placement remains; a measurement that throws is
    // logged and leaves the options as far as they got.
    FlyoutShowOptions Place(Flyout flyout)
    {
        var options = new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        try
        {
            if (XamlRoot is not { } root) return options;
            // The row's top in window coordinates, the reference MenuPlacement measures from.
            var top = TransformToVisual(null).TransformPoint(new Point()).Y;
            var card = AppMenuFlyout.ChooserCardHeight(_options.Count);
            // Zero and the window height bound the room the card may use.
            var placed = MenuPlacement.Place(top, top + ActualHeight, 0, root.Size.Height, card);
            if (placed.Cap is { } measured)
            {
                // When the card would not fit, the list is capped to the measured height and that
                // height is used for the position.
                AppMenuFlyout.CapChooser(flyout, measured);
                card = measured;
            }
            // The log records where the card went and what was left over, so the
            // placement is checkable without a screenshot.
            options.Position = new Point(ActualWidth, placed.Top - AppMenuFlyout.ChooserMargin - top);
            VoiceLog.Write($"chooser place top={placed.Top:0} row={top:0}-{top + ActualHeight:0} " +
                $"window={root.Size.Height:0} card={card:0} cap={(placed.Cap is null ? "none" : "yes")}");
        }
        catch (Exception exception)
        {
            VoiceLog.Write("chooser place failed", exception);
        }
        return options;
    }

    void SetPointerOver(bool over)
    {
        _pointerOver = over;
        ShowValueInk();
    }

    void SetOpen(bool open)
    {
        _open = open;
        ShowValueInk();
    }

    void ShowValueInk()
    {
        // The brush key depends on both hover and open state, so the value stays revealed while
        // the list is open even after the pointer leaves.
        var brush = Ink(Choosing.ChooserValueInkKey(_pointerOver, _open));
        _value.Foreground = brush;
        _chevron.Foreground = brush;
    }

    string Label(int index) => index >= 0 && index < _options.Count ? _options[index].Title : "";

    /// <summary>
    /// An empty list stands for no selection in the SelectionChanged arguments.
    /// </summary>
    List<object> Item(int index) =>
        index >= 0 && index < _options.Count ? [_options[index]] : [];

    /// <summary>
    /// With no value chosen the accessible name is just the title; otherwise, for example,
    /// "Language, English".
    /// </summary>
    void UpdateName() => AutomationProperties.SetName(this, _value.Text.Length == 0
        ? _title.Text
        : $"{_title.Text}, {_value.Text}");

    static Brush Ink(string key) => (Brush)Application.Current.Resources[key];
}
