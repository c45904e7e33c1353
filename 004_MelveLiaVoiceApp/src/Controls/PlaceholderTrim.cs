using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MelveLia.Voice.Core;

namespace MelveLia.Voice.App.Controls;

/// Keeps a one-line TextBox placeholder on one line.
///
/// Once the box is loaded, its placeholder part is looked up by name; when it is a TextBlock
/// it is trimmed with an ellipsis, otherwise the miss is logged.
public static class PlaceholderTrim
{
    private const string PartName = "PlaceholderTextContentPresenter";

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PlaceholderTrim),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a TextBox switched on is handled; turning the property off leaves the handler and
        // any trimming in place.
        if (d is not TextBox box || e.NewValue is not true) return;
        // The template parts are only there once the box is loaded.
        box.Loaded += (_, _) => Apply(box);
    }

    private static void Apply(TextBox box)
    {
        // A wrapping box is left alone, since trimming would cut a placeholder meant to wrap.
        if (box.TextWrapping != TextWrapping.NoWrap) return;
        if (Find(box, PartName) is TextBlock block)
        {
            block.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        else
        {
            VoiceLog.Write("placeholder part not found in " + (box.Name.Length > 0 ? box.Name : "a text box"));
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree returning the first element with this name, or null
    /// when none is found.
    /// </summary>
    private static FrameworkElement? Find(DependencyObject root, string name)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement el && el.Name == name) return el;
            if (Find(child, name) is { } found) return found;
        }
        return null;
    }
}
