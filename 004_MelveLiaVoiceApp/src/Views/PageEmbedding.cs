/*
 * Hides the page's title row and moves its padding from the outer ScrollViewer to the root Grid or
 * StackPanel, so another view can host it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelveLia.Voice.App.Views;

internal static class PageEmbedding
{
  internal static T Embed<T>(T page, Thickness padding) where T : Page
  {
    if (page.FindName("TitleRow") is UIElement titleRow)
      titleRow.Visibility = Visibility.Collapsed;

    if (page.Content is ScrollViewer scroll) scroll.Padding = new Thickness(0);
    var root = page.FindName("PageRoot");
    if (root is Grid grid) grid.Padding = padding;
    else if (root is StackPanel sp) sp.Padding = padding;
    return page;
  }
}
