using System;
using MelveLia.Voice.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace MelveLia.Voice.App.Controls;

// Attached property that recolours the selection highlight of a TextBox,
// NumberBox or TextBlock in the pine accent. The look is always chosen for the
// light treatment (SelectionWashColor.For); under high contrast the highlight
// is cleared back to the system default. TextBox and NumberBox are recoloured
// when they get focus, TextBlock when it is loaded.
public static class SelectionWash
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(SelectionWash),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Turning the property off detaches nothing; handlers added earlier stay, and setting it
        // true again adds another.
        if (e.NewValue is not true) return;
        switch (d)
        {
            // TextBox and NumberBox recolour on each focus, so a high-contrast switch is picked up
            // next time the field is focused.
            case TextBox tb: tb.GotFocus += (_, _) => Apply(tb); break;
            case NumberBox nb: nb.GotFocus += (_, _) => Apply(nb); break;
            // TextBlock recolours only on Loaded, so a theme or contrast change while it is shown
            // is not reflected.
            case TextBlock tbs: tbs.Loaded += (_, _) => Apply(tbs); break;
        }
    }

    private static void Apply(FrameworkElement el)
    {
        if (HighContrast())
        {
            Clear(el);
            return;
        }

        // Throws if the resource is not a SolidColorBrush; only its RGB is used, the alpha is set
        // per look.
        Color accent = ((SolidColorBrush)ThemeBrushes.Get("DkPinePrimaryBrush")).Color;
        // The theme argument is fixed to light, so the look never follows the dark theme.
        var look = SelectionWashColor.For(VoiceTheme.Light, el is TextBlock);

        SolidColorBrush wash;
        switch (look)
        {
            // Pine ink at a 40 % share.
            case SelectionWashColor.Look.Alpha:
                // 102 of 255 is 40 % alpha, letting the text ground show through.
                wash = new SolidColorBrush(Color.FromArgb(102, accent.R, accent.G, accent.B));
                break;
            // Full pine.
            case SelectionWashColor.Look.Solid:
                wash = new SolidColorBrush(Color.FromArgb(255, accent.R, accent.G, accent.B));
                break;
            // Pine laid over whatever the field's ground resolves to, made
            // opaque so the highlight does not blend with what sits beneath it.
            default:
                // Resolved at apply time; a ground that changes later keeps the old blend until
                // the next Loaded or focus.
                Color ground = Ground(el);
                var (r, g, b) = SelectionWashColor.Over((ground.R, ground.G, ground.B), (accent.R, accent.G, accent.B));
                wash = new SolidColorBrush(Color.FromArgb(255, r, g, b));
                break;
        }

        switch (el)
        {
            // Each type exposes its own SelectionHighlightColor, hence one case per type rather
            // than a shared base.
            case TextBlock tb: tb.SelectionHighlightColor = wash; break;
            case TextBox tb: tb.SelectionHighlightColor = wash; break;
            case NumberBox nb: nb.SelectionHighlightColor = wash; break;
        }
    }

    private static void Clear(FrameworkElement el)
    {
        switch (el)
        {
            // ClearValue, not a null brush, so the system high-contrast highlight comes back.
            case TextBox tb: tb.ClearValue(TextBox.SelectionHighlightColorProperty); break;
            case NumberBox nb: nb.ClearValue(NumberBox.SelectionHighlightColorProperty); break;
            case TextBlock tb: tb.ClearValue(TextBlock.SelectionHighlightColorProperty); break;
        }
    }

    // The ground a surface's text actually sits on, found by walking up the
    // visual tree to the nearest opaque Panel / Border / Control /
    // ContentPresenter background — Apply is called on Loaded and GotFocus,
    // when the tree is real. Falls back to the page ground.
    private static Color Ground(DependencyObject el)
    {
        // Starts at the parent: the element's own background is not the ground its text sits on.
        for (var cur = VisualTreeHelper.GetParent(el); cur != null; cur = VisualTreeHelper.GetParent(cur))
        {
            Brush? b = cur switch
            {
                Panel p => p.Background,
                Border bd => bd.Background,
                Control c => c.Background,
                ContentPresenter cp => cp.Background,
                _ => null
            };
            // Only fully opaque solid brushes count; a translucent or gradient layer is skipped
            // and the walk goes on upward.
            if (b is SolidColorBrush s && s.Color.A == 255 && s.Opacity >= 1) return s.Color;
        }
        return ((SolidColorBrush)ThemeBrushes.Get("DkAppPageBrush")).Color;
    }

    private static bool HighContrast()
    {
        // Any failure reading the setting is treated as not high contrast, so the pine wash is
        // applied.
        try { return new AccessibilitySettings().HighContrast; }
        catch (Exception) { return false; }
    }
}
