using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using global::Microsoft.UI.Dispatching;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Automation;
using global::Microsoft.UI.Xaml.Automation.Peers;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Markup;
using global::Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using global::MelveLia.Brand;
using global::MelveLia.Voice.Core;
using Path = global::Microsoft.UI.Xaml.Shapes.Path;

namespace MelveLia.Voice.App.Controls;

// One of the brand's mark shapes as a control. The shape of each is the brand's
// (MelveLiaIcons); this control's part is the stroke discipline, so every glyph
// is drawn at one weight on one grid and reads as the same family.
//
// The stroke is bound to the Foreground, so an icon takes the ink around it.
public sealed class DkIcon : UserControl
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(DkIcon),
            new PropertyMetadata(null, (d, _) => ((DkIcon)d).Draw()));

    // The default Size.
    public const double PointerSize = 16;

    // The grid every mark is drawn on.
    const double Grid = 24;

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(DkIcon),
            new PropertyMetadata(PointerSize, (d, _) => ((DkIcon)d).Fit()));

    // The size in ems. When set, the box follows the rendered type at the
    // reader's text scale instead of Size.
    public static readonly DependencyProperty EmProperty =
        DependencyProperty.Register(nameof(Em), typeof(double), typeof(DkIcon),
            new PropertyMetadata(0d, (d, _) =>
            {
                var icon = (DkIcon)d;
                icon.WatchTextScale(icon.IsLoaded);
            }));

    // Filled in ink as well as stroked.
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(DkIcon),
            new PropertyMetadata(false, (d, _) => ((DkIcon)d).Fill()));

    // The whole brand set, built at first use from the constants themselves so
    // a glyph added to the brand is a glyph a control can name — there is no
    // table here to fall out of step.
    static readonly IReadOnlyDictionary<string, string> Paths = typeof(MelveLiaIcons)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .Where(f => f.IsLiteral && f.FieldType == typeof(string))
        .ToDictionary(f => f.Name, f => (string)f.GetRawConstantValue()!, System.StringComparer.Ordinal);

    readonly Path _path;
    // Whether the text scale subscription is live.
    bool _watching;
    // The right margin last set for the mark's gap.
    double _gap;

    public DkIcon()
    {
        _path = new Path
        {
            Width = Grid,
            Height = Grid,
            Stretch = Stretch.None,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // The Viewbox scales the 24-unit grid to the control's box, so the stroke thins or
        // thickens with the size. At the default of 16, the 2-unit stroke draws at about 1.33.
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = _path };
        IsTabStop = false;

        // No peer: the glyph is drawing, and the control beside it carries the
        // meaning a screen reader should hear once.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        // Fit and Ink run here so the control has a size and ink even before it loads. Loaded
        // binds the ink again, because the ancestor that supplies the ink is only known once the
        // control is in the tree.
        Fit();
        Ink();
        Loaded += (_, _) => { Ink(); WatchTextScale(true); };
        // The IsLoaded check keeps the subscription when Unloaded fires for an element that is
        // already loaded again, as happens when it is re-parented within a tree.
        Unloaded += (_, _) => { if (!IsLoaded) WatchTextScale(false); };
        RegisterPropertyChangedCallback(Control.ForegroundProperty, (_, _) => Ink());
    }

    public string? Icon
    {
        get => (string?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public double Em
    {
        get => (double)GetValue(EmProperty);
        set => SetValue(EmProperty, value);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public static bool Knows(string? name) => name is not null && Paths.ContainsKey(name);

    Binding InkBinding()
    {
        // Without a local Foreground, the ink is the nearest ancestor's that
        // carries one — a ContentPresenter first, then a Control — else this
        // control's own.
        object source = this;
        // A local Foreground wins. Otherwise the search finds the first ancestor whose Foreground
        // is not null, and if there is none the binding falls back to this control.
        if (ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
        {
            for (var cur = VisualTreeHelper.GetParent(this); cur is not null; cur = VisualTreeHelper.GetParent(cur))
            {
                var brush = (cur as ContentPresenter)?.Foreground ?? (cur as Control)?.Foreground;
                if (brush is not null)
                {
                    source = cur;
                    break;
                }
            }
        }
        // Binding to the source's Foreground means a later change of that brush recolours the
        // stroke without another search.
        return new Binding { Source = source, Path = new PropertyPath(nameof(Foreground)) };
    }

    void Ink()
    {
        _path.SetBinding(Shape.StrokeProperty, InkBinding());
        Fill();
    }

    void Draw()
    {
        // An empty, null or unknown name clears the drawing rather than throwing, so the box stays
        // the same size but shows nothing.
        _path.Data = Icon is { Length: > 0 } name && Paths.TryGetValue(name, out var d)
            // The brand keeps its mark-data as strings so non-XAML consumers
            // can carry them; this is the one conversion.
            ? (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), d)
            : null;
    }

    void Fit()
    {
        var size = Em > 0 ? DrawnEm(Em) : Size;
        // The log line is written only in em sizing, and only when the size moves by more than
        // 0.01, so repeated Fits that change nothing stay quiet.
        if (Em > 0 && System.Math.Abs(size - Width) > 0.01)
        {
            VoiceLog.Write($"mark {Icon} em {Em.ToString("0.##", CultureInfo.InvariantCulture)} -> {size.ToString("0.##", CultureInfo.InvariantCulture)} gap {MarkSize.Gap(size).ToString("0.##", CultureInfo.InvariantCulture)}");
        }
        Width = Height = size;
        // The gap sits in the right margin while sized in ems, and is taken
        // back out once the control leaves em sizing.
        if (Em > 0 || _gap > 0)
        {
            _gap = Em > 0 ? MarkSize.Gap(size) : 0;
            Margin = new Thickness(Margin.Left, Margin.Top, _gap, Margin.Bottom);
        }
    }

    // Measured on two disposable TextBlocks at the given size, one following the
    // reader's text scale and one not.
    static double DrawnEm(double em)
    {
        // Measuring with infinite space means the measured height is the line height alone, with
        // no wrapping.
        var size = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var block = new TextBlock { FontSize = em, Text = "M" };
        var bearing = new TextBlock { FontSize = em, Text = "M", IsTextScaleFactorEnabled = false };
        block.Measure(size);
        bearing.Measure(size);
        return MarkSize.Of(em, block.DesiredSize.Height, bearing.DesiredSize.Height);
    }

    // A change of the reader's text scale refits the box. Subscribed only while
    // loaded and sized in ems.
    void WatchTextScale(bool on)
    {
        // Em sizing is a precondition for watching, so Em at 0 also unsubscribes.
        on &= Em > 0;
        // When UISettings cannot be created, nothing is subscribed and _watching stays false. Fit
        // still runs.
        if (on != _watching && TextSettings() is { } ui)
        {
            if (on) ui.TextScaleFactorChanged += OnTextScaleChanged;
            else ui.TextScaleFactorChanged -= OnTextScaleChanged;
            _watching = on;
        }
        Fit();
    }

    void OnTextScaleChanged(UISettings sender, object args) =>
        UiQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, Fit);

    static UISettings? s_ui;
    static UISettings? TextSettings()
    {
        // One UISettings is shared by every icon and created on first use. A failure returns null
        // and is tried again on the next call.
        try { return s_ui ?? (s_ui = new UISettings()); }
        catch (System.Exception) { return null; }
    }

    void Fill()
    {
        // The fill takes the same source as the stroke, so a filled icon matches its outline.
        if (IsOn) _path.SetBinding(Shape.FillProperty, InkBinding());
        else _path.ClearValue(Shape.FillProperty);
    }
}
