/*
 * Shows the voice mark as a square image, Size wide and high. Apply asks BrandArt.MarkFileFor for
 * the asset matching Size and the window's rasterization scale, and reloads the bitmap only when
 * that file name changes. Apply runs at construction, on Size changes, on Loaded and on XamlRoot
 * changes.
 */
using System;
using System.IO;
using MelveLia.Voice.Core;
using MelveLia.Voice.Core.Brand;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelveLia.Voice.App.Controls;

public sealed class VoiceMark : UserControl
{
    private string? _file;
    private readonly Image _image = new() { Stretch = Stretch.Uniform };

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(VoiceMark),
            new PropertyMetadata(16.0, (d, _) => (d as VoiceMark)?.Apply()));

    public VoiceMark()
    {
        Content = _image;
        Loaded += (_, _) =>
        {
            Apply();
            if (XamlRoot is { } root) root.Changed += (_, _) => Apply();
        };
        // Before the control is in a tree, XamlRoot is null, so the first pick assumes a scale of
        // 1.0.
        Apply();
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private void Apply()
    {
        _image.Width = Size;
        _image.Height = Size;
        var file = BrandArt.MarkFileFor(Size, XamlRoot?.RasterizationScale ?? 1.0, "voice-mark");
        // _file holds the last file loaded, so an unchanged pick keeps the current bitmap.
        if (file == _file) return;
        _file = file;
        try { _image.Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", file))); }
        catch (Exception) { /* the view draws without the mark rather than throw */ }
    }
}
