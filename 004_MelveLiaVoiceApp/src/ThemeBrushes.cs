using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using MelveLia.Voice.Core;

namespace MelveLia.Voice.App;

/// <summary>
/// The one answer to "what does this brush key resolve to" for code that builds its elements
/// outside a XAML tree.
/// </summary>
internal static class ThemeBrushes
{
    /// <summary>
    /// The brush the key names right now: the app's own resources first, then the theme dictionaries
    /// in effect, high contrast before light before the default set. Reading through
    /// Application.Current.Resources follows a theme switch the moment it happens.
    /// </summary>
    public static Brush Get(string key)
    {
        var resources = Application.Current.Resources;
        // A brush defined directly in the app resources wins over any theme dictionary.
        if (resources.TryGetValue(key, out var direct) && direct is Brush own)
        {
            return own;
        }
        foreach (var name in ThemeOrder())
        {
            if (resources.ThemeDictionaries.TryGetValue(name, out var bucket)
                && bucket is ResourceDictionary dictionary
                && dictionary.TryGetValue(key, out var brush)
                && brush is Brush found)
            {
                return found;
            }
        }
        // A key that resolves nowhere is a gap in the render, not a theme: the row stays invisible
        // rather than repeating someone else's colour.
        VoiceLog.Write("brush missing " + key);
        // A missing key is logged and drawn transparent instead of throwing.
        return new SolidColorBrush(Colors.Transparent);
    }

    private static IEnumerable<string> ThemeOrder()
    {
        // High contrast comes from the system's accessibility settings; the app's own light choice next.
        var highContrast = false;
        // High contrast is read fresh on every call, so a system switch applies on the next
        // lookup.
        try { highContrast = new AccessibilitySettings().HighContrast; } catch { /* no answer, ordinary look */ }
        if (highContrast) yield return "HighContrast";
        if (VoiceTheme.Light) yield return "Light";
        yield return "Default";
    }

}
