using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using MelveLia.Voice.App.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Linq;

namespace MelveLia.Voice.App.Views;

/// <summary>
/// A titled page with a bar of tabs; each tab embeds its own page beneath the bar.
/// </summary>
public sealed partial class TabHostPage : Page
{
    /// <summary>
    /// Keys are the bar's items; each maps to the embedded page shown for it.
    /// </summary>
    private readonly Dictionary<SelectorBarItem, Page> _pages = new();

    public TabHostPage()
    {
        InitializeComponent();
    }

    internal TabHostPage(string title, string icon,
        params (string Tag, string Header, Page Page)[] tabs) : this()
    {
        TitleText.Text = title;
        TitleIcon.Icon = icon;
        // The bar gets an accessible name derived from the page title.
        AutomationProperties.SetName(Tabs, title + " tabs");

        foreach (var (tag, header, page) in tabs)
        {
            var item = new SelectorBarItem { Text = header, Tag = tag };
            AutomationProperties.SetName(item, header);
            // A repeated item key would overwrite, but each item is new, so duplicate tags still
            // add separate tabs.
            _pages[item] = PageEmbedding.Embed(page, new Thickness(28, 12, 28, 28));
            TextScaleCatchUp.Attach(_pages[item], tag); // catch up when each embedded child shows
            Tabs.Items.Add(item);
        }
        // Tabs.Items[0] throws when no tabs were passed, so at least one tab is required; content
        // is set directly in case the selection event does not fill it.
        Tabs.SelectedItem = Tabs.Items[0];
        TabContent.Content = _pages[Tabs.Items[0]];
    }

    /// <summary>Whether this host has a tab with the given tag.</summary>
    internal bool Has(string tag) => Tabs.Items.Any(i =>
        string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An unknown tag leaves the selection unchanged; matching ignores case, so the first tag
    /// differing only in case wins.
    /// </summary>
    internal void Select(string tag)
    {
        if (Tabs.Items.FirstOrDefault(i =>
            string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase)) is { } item)
            Tabs.SelectedItem = item;
    }

    private void Tabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Items without an entry in _pages are ignored, leaving the current content shown.
        if (sender.SelectedItem is { } item && _pages.TryGetValue(item, out var page))
            TabContent.Content = page;
    }
}
