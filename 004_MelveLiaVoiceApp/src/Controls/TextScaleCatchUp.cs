using System;
using System.Collections.Generic;
using MelveLia.Voice.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;

namespace MelveLia.Voice.App.Controls;

// A page loaded again after the text scale changed can keep its fields'
// glyphs at the old scale until something re-measures them. So: the moment a
// page leaves the tree, note the scale it left at; when it comes back and the
// scale has moved, turn text scaling off for its scaling TextBoxes and back on
// on the next dispatcher turn. No change in scale ⇒ no flip, and the page is
// not touched.
public static class TextScaleCatchUp
{
    /// <summary>
    /// One UISettings is created lazily and reused for every page.
    /// </summary>
    private static UISettings? _ui;

    public static void Attach(FrameworkElement page, string name)
    {
        // Seeds the stamp with the scale at attach time, so a page's first Loaded only flips if
        // the scale already moved.
        var stamp = new TextScaleStamp(Scale());
        // Recording on Unloaded means a change made while the page is shown is not compared on its
        // next return.
        page.Unloaded += (_, _) => stamp.Left(Scale());
        page.Loaded += (_, _) =>
        {
            // Returned decides whether the scale differs from the one recorded on leaving; false
            // leaves the page untouched.
            if (!stamp.Returned(Scale())) return;
            var boxes = new List<TextBox>();
            Collect(page, boxes);
            VoiceLog.Write($"text scale catch-up {name} boxes={boxes.Count}");
            // Re-enable on the next turn, once this turn has laid out.
            foreach (var tb in boxes) tb.IsTextScaleFactorEnabled = false;
            // Setting true in the same turn would collapse to no change; the posted turn forces a
            // fresh measure.
            UiQueue.Post(page.DispatcherQueue, () =>
            {
                foreach (var tb in boxes) tb.IsTextScaleFactorEnabled = true;
            });
        };
    }

    private static double Scale()
    {
        try { return (_ui ??= new UISettings()).TextScaleFactor; }
        catch (Exception) { return 1.0; } // no settings? say "no change", not "changed"
    }

    private static void Collect(DependencyObject parent, List<TextBox> into)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(parent); i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(parent, i);
            // Boxes that already have scaling off are skipped so they are not switched on by the
            // flip.
            if (c is TextBox { IsTextScaleFactorEnabled: true } tb) into.Add(tb);
            Collect(c, into);
        }
    }
}
