using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace MelveLia.Voice.App;

/// <summary>
/// A short-lived acrylic the pages put behind their header band while it scrolls under the
/// titlebar, so the text above the grid is legible. Acrylic so only the band blurs the content
/// scrolling through it; the tint is the page background, so nothing shows until that happens.
/// </summary>
internal sealed class PageColorBackdrop : SystemBackdrop
{
    private DesktopAcrylicController? _controller;
    private SystemBackdropConfiguration? _config;
    private Color _color;

    public PageColorBackdrop(Color color)
    {
        _color = color;
    }

    public Color Color
    {
        get => _color;
        set
        {
            _color = value;
            // Before a target connects there is no controller, so the colour is only stored here
            // and applied when the controller is built.
            if (_controller is { } c)
            {
                c.TintColor = value;
                c.FallbackColor = value;
            }
        }
    }

    protected override void OnTargetConnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop connectedTarget, XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        // Any failure to build the acrylic is logged and the band draws without it; the page keeps
        // working.
        try
        {
            _config = GetDefaultSystemBackdropConfiguration(connectedTarget, xamlRoot);
            _controller = new DesktopAcrylicController
            {
                TintColor = _color,
                // With Acrylic not allowed the controller draws its Colors.Black fallback; pin the page color whether or not the blur runs.
                FallbackColor = _color,
                TintOpacity = 1.0f,
                LuminosityOpacity = 1.0f
            };
            // The configuration is set before the target is added, so the first frame already
            // follows the window's input state.
            _controller.SetSystemBackdropConfiguration(_config);
            _controller.AddSystemBackdropTarget(connectedTarget);
        }
        catch (Exception e)
        {
            Core.VoiceLog.Write("backdrop connect", e);
        }
    }

    protected override void OnTargetDisconnected(Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        try
        {
            _controller?.RemoveSystemBackdropTarget(disconnectedTarget);
            // Each connection gets its own controller; disposing it here lets a later reconnect
            // build a fresh one from the current colour.
            _controller?.Dispose();
        }
        catch (Exception) { /* the target is gone; the controller is too */ }
        _controller = null;
        _config = null;
        base.OnTargetDisconnected(disconnectedTarget);
    }

    protected override void OnDefaultSystemBackdropConfigurationChanged(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target, XamlRoot xamlRoot)
    {
        // Null means no target is connected, so there is no configuration to update.
        if (_config is null) return;
        try
        {
            var config = GetDefaultSystemBackdropConfiguration(target, xamlRoot);
            // Only the input-active flag is copied into the one configuration the controller
            // already holds, rather than swapping in a new object.
            _config.IsInputActive = config.IsInputActive;
        }
        catch (Exception) { /* the target is gone */ }
    }
}
