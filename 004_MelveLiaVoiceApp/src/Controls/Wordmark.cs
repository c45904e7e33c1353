using System;
using System.IO;
using MelveLia.Voice.Core.Brand;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelveLia.Voice.App.Controls;

// The product lockup as a control. It draws the shipped SVG artwork from the
// Assets folder — the light or the dark member, picked from ActualTheme and
// swapped when the theme changes — and sizes it from Size through
// BrandArt.LockupLayout and the art's ink box.
public sealed partial class Wordmark : UserControl
{
    /// <summary>
    /// Null until the first draw, so the first ApplySource always loads.
    /// </summary>
    private bool? _drawnLight;

    private static string LockupPath(bool light) =>
        Path.Combine(AppContext.BaseDirectory, "Assets", BrandArt.LockupFileFor(light));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(
            nameof(Size), typeof(double), typeof(Wordmark),
            new PropertyMetadata(15.0, (d, _) => (d as Wordmark)?.ApplySize()));

    // The art's own ink box, read from the SVG the app draws. Fallback = the
    // shipped art's measured box, for hosts without the assets folder.
    private static readonly Lazy<(double X, double Width)> InkBox = new(() =>
    {
        // The dark-theme file is assumed to share the light one's ink box; only it is read.
        try { return BrandArt.ReadInkBox(File.ReadAllText(LockupPath(light: false))); }
        catch (Exception) { return BrandArt.FallbackInkBox; }
    });

    private readonly Image _image = new() { Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top };

    public Wordmark()
    {
        // Screen readers announce the product name; the image itself is kept
        // out of the automation tree.
        AutomationProperties.SetName(this, "MelveLia");
        // Raw view hides the image so the name is announced once, from the control.
        AutomationProperties.SetAccessibilityView(_image, AccessibilityView.Raw);
        Content = _image;
        // Source is chosen from ActualTheme before the control is in the tree and corrected when
        // the theme change event fires.
        ApplySource();
        ActualThemeChanged += (_, _) => ApplySource();
        // Needs InkBox, so the first Wordmark built pays for reading the SVG file.
        ApplySize();
    }

    private void ApplySource()
    {
        var light = ActualTheme == ElementTheme.Light;
        // Theme change events that leave light/dark unchanged do not reload the SVG.
        if (_drawnLight == light) return;
        _drawnLight = light;
        try { _image.Source = new SvgImageSource(new Uri(LockupPath(light))); }
        catch (Exception) { /* the wordmark draws without its ink rather than throw */ }
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new WordmarkPeer(this);

    private void ApplySize()
    {
        // Size is the em: the image is as wide as the art's ink at that em, and its height
        // follows the art through Uniform stretch.
        var (width, _, _) = BrandArt.LockupLayout(Size, InkBox.Value);
        _image.Width = width;
    }

    // Reports the wordmark as an image under its own class name.
    private sealed class WordmarkPeer(Wordmark owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Image;

        protected override string GetClassNameCore() => nameof(Wordmark);
    }
}
