using MelveLia.Voice.Core.Config;
using Microsoft.UI.Xaml;

namespace MelveLia.Voice.App;

/// <summary>
/// The theme this run was started in. WinUI takes an application's theme once, before its first
/// window, so the saved choice is read once at launch and kept; a later change of the setting
/// restarts the app (App.RestartIfThemeChanged) rather than repainting half of it.
/// </summary>
internal static class VoiceTheme
{
    /// <summary>True when this run is light.</summary>
    public static bool Light { get; private set; }

    /// <summary>Reads the saved theme (without loading the whole config) and fixes it for the run.</summary>
    public static ApplicationTheme AtLaunch()
    {
        Light = VoiceConfig.PeekLightTheme();
        return Light ? ApplicationTheme.Light : ApplicationTheme.Dark;
    }
}
